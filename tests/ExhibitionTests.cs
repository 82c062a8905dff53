/*
 * Drives an exhibition from start to finish in a live game session, then checks the exhibition
 * rules directly on plain state. The first test hangs two cards and opens the show from the
 * console. It waits for visitor thoughts and offers on both cards, decides them on the paused
 * review desk and closes, checking money, counters, points and saved positions. The second test
 * calls VisitorReaction.Evaluate and ExhibitionRules with no world or visitors, so reactions,
 * offer refusals and settlement are checked on their own. Each test starts its own GameSession,
 * which resets the world when disposed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ExhibitionTests
    {
        [Fact]
        public void TheGalleryConsoleOpensAShowVisitorsThinkAndOfferAndClosingSettles()
        {
            using var game = GameSession.Start();
            // The spawner and the artwork records are looked up only after the console exists, so
            // the world has been built by the time they are used.
            game.Until(() => Object.FindFirstObjectByType<GalleryConsole>() != null, 5f, "the gallery console");
            var spawner = Object.FindFirstObjectByType<CardSpawner>();
            // Sorting by area from smallest to largest makes records[0] and records[1] the two
            // smallest works that pass FitsFirstGallery; the test needs at least two such records.
            var records = BundledArtworkLibrary.Records()
                .Where(ArtDeliverySizing.FitsFirstGallery).OrderBy(w => w.art_width_m * w.art_height_m).ToList();
            // The two smallest works (within the visitors' budgets) hung on the north wall, as the smoke test hangs its fixture.
            var hung = new CardData[2];
            for (int i = 0; i < 2; i++)
            {
                hung[i] = Object.Instantiate(spawner.cardPrefab).GetComponent<CardData>();
                hung[i].Initialize(records[i]);
                // The two cards sit 2.4 m apart, at x = -1.2 and 1.2 and 1.6 m up, placed 0.245 m
                // short of the point half the gallery depth past its centre.
                hung[i].transform.SetPositionAndRotation(new Vector3(-1.2f + 2.4f * i, 1.6f,
                    ArtWorldLayout.GalleryCenter.z + ArtWorldLayout.GalleryD * .5f - .245f), Quaternion.Euler(-90f, 0f, 0f));
                // Pinning matters later: after closing, the declined card must still report
                // IsPinned.
                hung[i].SetPinned(true);
            }
            var state = ExhibitionState.Current;
            // Zeroing funds and orders lets the closing checks use exact figures: funds end at
            // max(60, sold amount) and orders at 3.
            state.funds = 0;
            state.orders = 0;

            // The player stands before the gallery console, looks at it and presses E.
            var console = Object.FindFirstObjectByType<GalleryConsole>();
            var player = Object.FindFirstObjectByType<FirstPersonController>();
            var body = player.GetComponent<CharacterController>();
            // An enabled CharacterController can override a transform set directly, so it is
            // switched off for the teleport and switched back on afterwards.
            body.enabled = false;
            // The stand point is 2 m back from the interaction point along the console's forward
            // axis, so looking along that axis faces the console.
            Vector3 stand = console.InteractionPoint - console.transform.forward * 2f;
            // This puts the capsule's bottom 0.05 m above y = 0; for example, with height 2 and
            // center.y 1 the player's y becomes 1 - 1 + 0.05 = 0.05.
            stand.y = body.height * .5f - body.center.y + .05f;
            player.transform.SetPositionAndRotation(stand, Quaternion.LookRotation(console.transform.forward));
            body.enabled = true;
            // The camera is aimed straight at the interaction point before E is pressed.
            Camera.main.transform.LookAt(console.InteractionPoint);
            game.Tap(KeyCode.E);
            // If the show does not open, the console's status text becomes the failure message.
            Assert.True(state.opened, console.StatusText);
            Assert.Equal(2, state.works.Count);

            // Visitors walk to the works, think about them in their bubbles and make offers on both.
            bool thought = false;
            // thought is held outside the lambda, so a matching bubble seen on one frame still
            // counts on later frames while offers arrive. The wait ends only when some visitor
            // within 5 m of its artwork shows bubble texts equal to its current reaction, and
            // every hung card has an offer.
            game.Until(() =>
            {
                foreach (var visitor in Object.FindObjectsByType<ExhibitionVisitorPresence>(FindObjectsSortMode.None))
                    if (visitor.CurrentReaction != null && visitor.Bubble.ArtText == visitor.CurrentReaction.Art.Text &&
                        visitor.Bubble.ArrangementText == visitor.CurrentReaction.Arrangement.Text &&
                        Vector3.Distance(visitor.transform.position, visitor.CurrentArtwork.transform.position) < 5f)
                        thought = true;
                return thought && hung.All(card => state.offers.Any(o => o.id == card.GetCardId()));
            }, 70f, "thoughts and an offer on each hung work");
            // Every exhibited work must have at least one visit and a positive viewing time.
            Assert.All(state.works, work => Assert.True(work.visits > 0 && work.seconds > 0f));

            // Back at the console the review desk opens (paused); one offer is accepted, one declined.
            game.Tap(KeyCode.E);
            var loop = Object.FindFirstObjectByType<ExhibitionLoop>();
            // A time scale of 0 together with an existing review view shows that the desk opened
            // paused.
            Assert.True(DorsatorGate.ExhibitionActive && Time.timeScale == 0f && loop.ReviewView != null);
            var sold = state.offers.First(o => o.id == hung[0].GetCardId());
            var declined = state.offers.First(o => o.id == hung[1].GetCardId());
            loop.Decide(sold, true);
            loop.Decide(declined, false);
            // Deciding an offer moves no money; funds stay at 0 until closing settles them.
            Assert.True(sold.accepted && declined.declined && state.funds == 0);
            // The accepted work flies into the receipt while the clock stays paused.
            Assert.Single(loop.ReviewView.Canvas.GetComponentsInChildren<OfferAcceptanceFlight>());
            // The flight must finish within 3 s of frames even though the time scale stays 0, as
            // the next assertion confirms.
            game.Until(() => loop.ReviewView.Canvas.GetComponentsInChildren<OfferAcceptanceFlight>().Length == 0, 3f, "the flight to end");
            Assert.Equal(0f, Time.timeScale);

            loop.CloseExhibition();
            // Unity destroys objects at the end of a frame, so one frame is needed before the sold
            // card compares equal to null.
            game.Frames(1);
            Assert.False(state.opened);
            Assert.Equal(2, state.show);
            Assert.Equal(3, state.orders);
            // Funds were 0 before closing, so they equal the sale amount raised to at least 60; an
            // offer of 25 ends at 60, while one of 90 ends at 90.
            Assert.Equal(Mathf.Max(60, sold.amount), state.funds);
            Assert.True(state.lastSaleReport.curatorPointsEarned >= 2);
            Assert.Equal(state.lastSaleReport.curatorPointsEarned, state.progression.points);
            // The sold card has left the world while the declined one stays hung and pinned; the
            // saved card positions below must agree.
            Assert.True(hung[0] == null && hung[1] != null && hung[1].IsPinned());
            var saved = CardManager.Instance.LoadCardPositions();
            Assert.True(saved.Exists(c => c.cardId == records[1].id) && !saved.Exists(c => c.cardId == records[0].id));
        }

        [Fact]
        public void ReactionsOffersAndClosingFollowTheRules()
        {
            using var game = GameSession.Start();
            // Size: a lover of large works likes a 2.4 m² work and not a half-metre one.
            var large = VisitorReaction.Evaluate(2.4, true, false, 0, 0, 1.5f, false, 0);
            Assert.True(large.SizeMatch && large.Art.Positive && !large.Crowded && large.Arrangement.Positive);
            Assert.Equal(VisitorThoughtIcon.LargeWork, large.Art.Icon);
            Assert.Equal(GameCopy.Get("VisitorReaction.large_liked"), large.Art.Text);
            Assert.Equal(GameCopy.Get("VisitorReaction.reason_large"), large.Reason);
            var small = VisitorReaction.Evaluate(0.5, true, false, 0, 0, 1.5f, false, 0);
            Assert.False(small.SizeMatch || small.Art.Positive);

            // Artist: a favourite matches its author whatever the case; the art thought is then positive.
            Assert.True(VisitorReaction.MatchesArtist("Johannes Vermeer", "johannes vermeer"));
            Assert.False(VisitorReaction.MatchesArtist("Frans Hals", "Johannes Vermeer"));
            // The same 0.5 m² work that failed on size now gets a positive art thought, because
            // the artist match is enough by itself.
            var artist = VisitorReaction.Evaluate(0.5, true, true, 0, 0, 1.5f, true, 1);
            Assert.True(artist.ArtistMatch && artist.Art.Positive);
            Assert.Equal(VisitorThoughtIcon.Artist, artist.Art.Icon);
            Assert.Equal(GameCopy.Get("VisitorReaction.artist_2"), artist.Art.Text);
            Assert.Equal(GameCopy.Get("VisitorReaction.reason_artist"), artist.Reason);

            // Hanging: an overlap or a close neighbour crowds the work and the hanging thought turns negative.
            var crowded = VisitorReaction.Evaluate(2.4, true, false, 0, 2, 1.5f, true, 0);
            Assert.True(crowded.Crowded && !crowded.Arrangement.Positive);
            Assert.Equal(VisitorThoughtIcon.Spacing, crowded.Arrangement.Icon);
            Assert.Equal(GameCopy.Get("VisitorReaction.crowded"), crowded.Arrangement.Text);
            var overlapped = VisitorReaction.Evaluate(2.4, true, false, 1, 0, 1.5f, true, 0);
            Assert.True(overlapped.Crowded && overlapped.Arrangement.Icon == VisitorThoughtIcon.Overlap);

            // A sold work takes no further offer and cannot be sold twice.
            var state = new ExhibitionState { funds = 20, orders = 0 };
            Assert.True(ExhibitionRules.TryOpen(state, new[] { new ExhibitionWork { id = "a", title = "A" } }));
            var first = new ExhibitionOffer { id = "a", title = "A", visitor = "Visitor 1", amount = 25 };
            var second = new ExhibitionOffer { id = "a", title = "A", visitor = "Visitor 2", amount = 90 };
            state.offers.Add(first);
            // Accepting the first offer marks work "a" as sold. From then on CanOffer refuses it,
            // and a second acceptance is refused even for the higher offer of 90.
            Assert.True(ExhibitionRules.TryDecide(state, first, true));
            Assert.False(ExhibitionRules.CanOffer(state, "a"));
            state.offers.Add(second);
            Assert.False(ExhibitionRules.TryDecide(state, second, true));
            Assert.False(second.accepted);

            // Closing settles once (20 + 25 topped up to 60); a second close changes nothing.
            Assert.True(ExhibitionRules.TryClose(state, out var settlement));
            Assert.True(settlement.IncludesWork("a") && settlement.Revenue == 25 && settlement.Grant == 15);
            Assert.True(state.funds == 60 && state.show == 2 && state.orders == 3 && !state.opened);
            // Points and the report are captured so the refused second close can be shown to leave
            // them unchanged.
            int points = state.progression.points;
            string report = state.report;
            Assert.False(ExhibitionRules.TryClose(state, out _));
            Assert.True(state.funds == 60 && state.show == 2 && state.orders == 3 && state.progression.points == points && state.report == report);
        }
    }
}
