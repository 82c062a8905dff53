/*
 * Drives a booted game through card handling: taking, carrying, turning, framing, putting back,
 * throwing, hanging on walls, close inspection, the caption, the organizer line, and saving and
 * reloading. The helpers make a bundled work into a still card in front of the main camera, stand
 * the player facing the gallery's north wall, and hold each input for a frame so the game's update
 * loop sees both the press and the release. Each test starts its own GameSession, and Hand is
 * looked up in the scene on every read. The save test reuses one data folder across two sessions
 * so the second session loads what the first one saved.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tests
{
    public class CardTests
    {
        /// <summary>
        /// Found anew on each read, so it always belongs to the scene of the session now running;
        /// FaceGalleryWall relies on the same object carrying the CharacterController.
        /// </summary>
        static CardInteraction Hand => Object.FindFirstObjectByType<CardInteraction>();

        // The bundled works in a fixed order, whatever the manifest's order.
        static System.Collections.Generic.List<ArtworkRecord> Works =>
            BundledArtworkLibrary.Records().OrderBy(work => work.id, System.StringComparer.Ordinal).ToList();

        // A bundled work made into a card the game's way, face to the camera, 2 m ahead.
        static CardData SpawnAhead(int index = 0, float distance = 2f)
        {
            // Instantiating the spawner's own prefab gives the card the same Rigidbody and
            // CardData as a delivered card; Initialize then fills it from the record.
            var card = Object.Instantiate(Object.FindFirstObjectByType<CardSpawner>().cardPrefab).GetComponent<CardData>();
            // Tests ask for indexes 0 to 2, so this needs at least three bundled works.
            card.Initialize(Works[index]);
            Transform eye = Camera.main.transform;
            // FromToRotation turns the card's local up axis toward the camera, so its up axis is
            // its face. With the camera looking along +z, the card sits 2 m further along z with
            // its up pointing along -z.
            card.transform.SetPositionAndRotation(eye.position + eye.forward * distance,
                Quaternion.FromToRotation(Vector3.up, -eye.forward));
            // Held still, as on an easel, until a hand takes it.
            card.GetComponent<Rigidbody>().isKinematic = true;
            // Without this, a raycast made before the next physics step, such as the hand's focus
            // check, would still see the card's old pose.
            Physics.SyncTransforms();
            return card;
        }

        // Stands the player in the gallery 2.5 m from its north wall, looking at it.
        static void FaceGalleryWall(GameSession game)
        {
            // The controller is switched off while the transform is set, so its own motion cannot
            // override the move, and it is switched back on afterwards.
            var body = Hand.GetComponent<CharacterController>();
            body.enabled = false;
            // y puts the bottom of the capsule 5 cm above the floor: with a height of 2 and a
            // center.y of 1 it gives 0.05. z stands 2.5 m short of the wall at half the gallery
            // depth past its center, and identity faces +z, toward that wall.
            Hand.transform.SetPositionAndRotation(new Vector3(0f, body.height * .5f - body.center.y + .05f,
                ArtWorldLayout.GalleryCenter.z + ArtWorldLayout.GalleryD * .5f - 2.5f), Quaternion.identity);
            body.enabled = true;
            game.Frames(2);
        }

        /// <summary>
        /// The button stays down for one frame and up for the next, so both edges are seen. Unity
        /// numbers the buttons 0 left, 1 right and 2 middle.
        /// </summary>
        static void Click(GameSession game, int button)
        {
            InputState.SetMouseButton(button, true);
            game.Frames(1);
            InputState.SetMouseButton(button, false);
            game.Frames(1);
        }

        static void Grab(GameSession game, CardData card)
        {
            // One frame lets the hand's focus pick up the card before E is pressed; the 0.7 s at
            // the end gives the pick-up time to finish before the caller reads the card's pose.
            game.Frames(1);
            Assert.Equal(card.gameObject, Hand.FocusedCard);
            game.Tap(KeyCode.E);
            Assert.Equal(card.gameObject, Hand.HeldCard);
            game.Seconds(.7f);
        }

        [Fact]
        public void HandleACard()
        {
            using var game = GameSession.Start();
            game.Seconds(1f);
            var card = SpawnAhead();
            // Kept so that the middle click later can be checked to put the card back where it was
            // taken.
            Vector3 origin = card.transform.position;
            Grab(game, card);
            Assert.Equal(CardInteractionState.Held, Hand.SessionState);
            Assert.Equal(Camera.main.transform, card.transform.parent);
            Assert.True(card.GetComponent<Rigidbody>().isKinematic);
            float low = card.transform.localPosition.y;
            // Scrolling up by 5 has to raise the carry height by more than 4 cm.
            InputState.AddScroll(new Vector2(0f, 5f));
            game.Frames(2);
            Assert.True(card.transform.localPosition.y > low + .04f);
            game.Tap(KeyCode.R);
            Assert.Equal(90f, Hand.HeldAngle);
            // The number keys choose a frame style one below the key: Alpha3 gives 2, and Alpha2
            // in the save test gives 1.
            game.Tap(KeyCode.Alpha3);
            Assert.Equal(2, card.GetFrameStyle());
            // A middle click puts the card back: it is unparented and lands within 5 cm of where
            // it was taken.
            Click(game, 2);
            Assert.Null(Hand.HeldCard);
            Assert.Null(card.transform.parent);
            Assert.True(Vector3.Distance(origin, card.transform.position) < .05f);

            // The card is moved back to exactly 2 m ahead so the hand can focus it again.
            card.transform.position = Camera.main.transform.position + Camera.main.transform.forward * 2f;
            Physics.SyncTransforms();
            Grab(game, card);
            // A left click while simply holding lets go with physics on, so the card falls more
            // than 0.3 m in half a second.
            Click(game, 0);
            Assert.Null(Hand.HeldCard);
            var body = card.GetComponent<Rigidbody>();
            Assert.False(body.isKinematic);
            float y = card.transform.position.y;
            game.Seconds(.5f);
            Assert.True(card.transform.position.y < y - .3f);
        }

        [Fact]
        public void HandlingComesBackAfterTheAppResumes()
        {
            using var game = GameSession.Start();
            game.Seconds(1f);
            var card = SpawnAhead();
            Grab(game, card);
            // The host pauses the player: the hand lets go of its card.
            Engine.Pause(true);
            Engine.Pause(false);
            // Pausing and resuming has emptied the hand. The released card is dynamic, so it is
            // made still again and moved back into reach before the second grab.
            Assert.Null(Hand.HeldCard);
            card.GetComponent<Rigidbody>().isKinematic = true;
            card.transform.position = Camera.main.transform.position + Camera.main.transform.forward * 2f;
            Physics.SyncTransforms();
            // The card can be focused and taken again, and the carry follows the scroll wheel.
            Grab(game, card);
            float low = card.transform.localPosition.y;
            InputState.AddScroll(new Vector2(0f, 5f));
            game.Frames(2);
            Assert.True(card.transform.localPosition.y > low + .04f);
        }

        [Fact]
        public void HangACard()
        {
            using var game = GameSession.Start();
            game.Seconds(1f);
            FaceGalleryWall(game);
            var card = SpawnAhead();
            Grab(game, card);
            // Pin mode: P held shows the ghost, its release hangs the card on the wall ahead.
            InputState.Press(KeyCode.P);
            game.Frames(5);
            Assert.True(DorsatorGate.PlacementActive);
            InputState.Release(KeyCode.P);
            game.Frames(2);
            Assert.False(DorsatorGate.PlacementActive);
            Assert.True(card.IsPinned());
            Assert.Null(Hand.HeldCard);
            Assert.True(card.GetComponent<Rigidbody>().isKinematic);
            // Hanging a card also puts up its placard.
            Assert.NotNull(GameObject.Find("ArtWallPlacard"));

            // A click while the held card is near a wall hangs it too.
            Grab(game, card);
            Assert.False(card.IsPinned());
            // Taken up again next to the wall, the card is in PlacementPreview rather than Held,
            // which is why the left click below hangs it instead of throwing it as in HandleACard.
            Assert.Equal(CardInteractionState.PlacementPreview, Hand.SessionState);
            Click(game, 0);
            Assert.True(card.IsPinned());

            // The wall goes: the card falls and its placard with it.
            Assert.True(Physics.Raycast(card.transform.position, -card.transform.up, out RaycastHit wall, .5f));
            Assert.NotNull(wall.collider.GetComponent<WallPinSurface>());
            float y = card.transform.position.y;
            wall.collider.gameObject.SetActive(false);
            game.Seconds(1.5f);
            Assert.False(card.IsPinned());
            Assert.True(card.transform.position.y < y - .3f);
            game.Frames(2);
            Assert.Null(GameObject.Find("ArtWallPlacard"));
        }

        [Fact]
        public void InspectAHeldCard()
        {
            using var game = GameSession.Start();
            game.Seconds(1f);
            var card = SpawnAhead();
            Grab(game, card);
            // The carry pose is kept to check that leaving inspect brings the card back within 1
            // cm of it.
            Vector3 grip = card.transform.localPosition;
            game.Tap(KeyCode.X);
            Assert.True(DorsatorGate.InspectActive);
            game.Seconds(.5f);
            // Inspect brings the card to about 0.62 m ahead; scrolling pulls it under 0.45 m, and
            // holding D moves it to x below -0.1.
            Assert.Equal(.62f, card.transform.localPosition.z, .02f);
            InputState.AddScroll(new Vector2(0f, 5f));
            game.Seconds(.5f);
            Assert.True(card.transform.localPosition.z < .45f);
            InputState.Press(KeyCode.D);
            game.Seconds(.5f);
            InputState.Release(KeyCode.D);
            Assert.True(card.transform.localPosition.x < -.1f);
            Quaternion level = card.transform.localRotation;
            InputState.MoveMouse(new Vector2(40f, 0f));
            game.Frames(6);
            Assert.True(Quaternion.Angle(level, card.transform.localRotation) > 1f);
            // After mouse motion has tilted the card, a right click turns it round by more than
            // 170 degrees within a second.
            Click(game, 1);
            game.Seconds(1f);
            Assert.True(Quaternion.Angle(level, card.transform.localRotation) > 170f);
            game.Tap(KeyCode.X);
            game.Seconds(.5f);
            Assert.False(DorsatorGate.InspectActive);
            Assert.True(Vector3.Distance(grip, card.transform.localPosition) < .01f);
            // Esc closes it too, without opening the pause menu.
            game.Tap(KeyCode.X);
            game.Seconds(.5f);
            game.Tap(KeyCode.Escape);
            game.Seconds(.5f);
            Assert.False(DorsatorGate.InspectActive);
            Assert.False(DorsatorGate.PauseActive);
            Assert.Equal(card.gameObject, Hand.HeldCard);
        }

        [Fact]
        public void CaptionNamesTheObservedAndTheHeldCard()
        {
            using var game = GameSession.Start();
            game.Seconds(1f);
            // Passing true includes inactive children, so the label is found while it is still
            // hidden.
            var label = GameObject.Find("[DorsatorCaption]").GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            Assert.False(label.gameObject.activeSelf);
            var card = SpawnAhead();
            game.Seconds(.5f);
            Assert.True(label.gameObject.activeSelf);
            // The card is Works[0], the first bundled work by ordinal id, so the caption reads
            // title, then artist · year · width × height.
            Assert.Equal("Portrait of a Reader in Grey\nJohannes Vermeer · 1662 · 60 × 90 cm", label.text);
            game.Tap(KeyCode.E);
            game.Seconds(.8f);
            Assert.Equal(card.gameObject, Hand.HeldCard);
            Assert.True(label.gameObject.activeSelf);
            Assert.StartsWith(card.GetTitle(), label.text);
            // Reading the card up close (inspect) hides the caption.
            game.Tap(KeyCode.X);
            game.Seconds(.3f);
            Assert.False(label.gameObject.activeSelf);
            game.Tap(KeyCode.X);
            game.Seconds(.5f);
        }

        [Fact]
        public void OrganizerLinesCardsUpAndScattersThemBack()
        {
            using var game = GameSession.Start();
            game.Seconds(1f);
            var cards = Enumerable.Range(0, 3).Select(i => SpawnAhead(i, 2f + i)).ToArray();
            var before = cards.Select(c => c.transform.position).ToArray();
            var organizer = new GameObject("Organizer").AddComponent<CardOrganizer>();
            // Going by the asserts, the third value is the 1.5 m gap between cards and the fourth
            // the 1.4 m height. Positions are sorted by x, so the test does not care which card
            // lands where: the x values are -2.25, -0.75 and 0.75.
            organizer.Configure(Camera.main, 2f, 1.5f, 1.4f);
            organizer.Toggle();
            game.Until(() => !organizer.IsTransitioning, 3f, "the line");
            var line = cards.Select(c => c.transform.position).OrderBy(p => p.x).ToArray();
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(-2.25f + 1.5f * i, line[i].x, .05f);
                Assert.Equal(1.4f, line[i].y, .15f);
            }
            organizer.Toggle();
            // One frame lets the second toggle start before the wait tests IsTransitioning, so the
            // wait does not end at once on the state the line left.
            game.Frames(1);
            game.Until(() => !organizer.IsTransitioning, 3f, "the scatter");
            for (int i = 0; i < 3; i++) Assert.True(Vector3.Distance(before[i], cards[i].transform.position) < .1f);
        }

        static string SaveFile(GameSession game) => Path.Combine(game.DataPath, "CardPositions.json");

        [Fact]
        public void SaveAndReloadBringBackCardsParcelsFramesPinsAndTheShow()
        {
            // Kept so the second session can load the first session's save.
            string data;
            using (var game = GameSession.Start())
            {
                data = game.DataPath;
                game.Seconds(1f);
                FaceGalleryWall(game);
                // The record is changed before Initialize, so the parcel starts with style 1, 5
                // removed and one cut, and the reload must bring all three back.
                var record = Works[1];
                record.parcelStyle = 1;
                record.parcelRemoved = 5;
                record.artCuts = new System.Collections.Generic.List<ArtCut> { new ArtCut { from = new Vector3(-.2f, 0f, 0f), to = new Vector3(.2f, 0f, .1f) } };
                var parcel = Object.Instantiate(Object.FindFirstObjectByType<CardSpawner>().cardPrefab, new Vector3(2f, .5f, ArtWorldLayout.GalleryCenter.z), Quaternion.identity).GetComponent<CardData>();
                parcel.Initialize(record);
                ExhibitionState.Current.funds = 777;
                var card = SpawnAhead();
                Grab(game, card);
                game.Tap(KeyCode.Alpha2);
                InputState.Press(KeyCode.P);
                game.Frames(5);
                InputState.Release(KeyCode.P);
                game.Frames(2);
                Assert.True(card.IsPinned());
            }
            // Funds are cleared between sessions, so the 777 seen after the reload must have come
            // from the save.
            ExhibitionState.Current.funds = 0;
            using (var game = GameSession.Start(data))
            {
                game.Seconds(2f);
                // Only the parcel and the hung card exist: one is pinned with frame style 1 and
                // the other is the parcel.
                Assert.Equal(2, CardData.All.Count);
                var hung = CardData.All.Single(c => c.IsPinned());
                Assert.Equal(1, hung.GetFrameStyle());
                Assert.True(hung.GetComponent<Rigidbody>().isKinematic);
                Assert.NotNull(GameObject.Find("ArtWallPlacard"));
                var box = CardData.All.Single(c => !c.IsPinned()).GetComponent<ArtParcel>();
                Assert.Equal((1, 5, 1), (box.Style, box.Removed, box.Cuts.Count));
                Assert.Equal(777, ExhibitionState.Current.funds);
            }
        }

        [Fact]
        public void ANewerOrBrokenSaveIsKeptAndBlocksSaving()
        {
            // Three saves: a version of 99, JSON cut off in the middle, and a bare array with no
            // version. Each gets a fresh folder; the game must refuse to save and leave the file
            // byte for byte as written.
            foreach (string json in new[] { "{\"version\":99,\"cards\":[]}", "{\"version\":6,\"cards\":[{\"cardId\":", "[{\"cardId\":\"\"}]" })
            {
                string data = Path.Combine(Path.GetTempPath(), "dorsator-cards-" + System.Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(data);
                File.WriteAllText(Path.Combine(data, "CardPositions.json"), json);
                using var game = GameSession.Start(data);
                game.Seconds(1f);
                Assert.False(CardManager.Instance.TrySaveCardPositions());
                Assert.Equal(json, File.ReadAllText(SaveFile(game)));
            }
        }

        [Fact]
        public void AnUnsupportedPinFallsAndAGhostIsNeverSaved()
        {
            using var game = GameSession.Start();
            game.Seconds(1f);
            // A card 3 m ahead has nothing behind it, so asking to pin it is refused and it stays
            // dynamic.
            var loose = SpawnAhead(1, 3f);
            loose.SetPinned(true);
            Assert.False(loose.IsPinned());
            Assert.False(loose.GetComponent<Rigidbody>().isKinematic);

            // Pin mode with no wall in reach lets the card fall.
            var card = SpawnAhead();
            Grab(game, card);
            InputState.Press(KeyCode.P);
            game.Frames(5);
            InputState.Release(KeyCode.P);
            game.Frames(2);
            Assert.Null(Hand.HeldCard);
            Assert.False(card.IsPinned());
            float y = card.transform.position.y;
            game.Seconds(.5f);
            Assert.True(card.transform.position.y < y - .3f);

            // At a wall pin mode shows a ghost copy of the held card; a save keeps the card once.
            FaceGalleryWall(game);
            var held = SpawnAhead(2);
            Grab(game, held);
            InputState.Press(KeyCode.P);
            game.Frames(5);
            // The ghost is named after the held card plus "_Ghost". CardData.All still counts
            // three (loose, card, held), and the save lists three with the held card's id just
            // once.
            Assert.NotNull(GameObject.Find(held.name + "_Ghost"));
            Assert.Equal(3, CardData.All.Count);
            Assert.True(CardManager.Instance.TrySaveCardPositions());
            var saved = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(SaveFile(game)))["cards"];
            Assert.Equal(3, saved.Count());
            Assert.Single(saved, c => (string)c["cardId"] == held.id);
        }
    }
}
