/*
 * Runs a scripted end-to-end check of the exhibition review screen inside the isolated smoke
 * session, driving it with a synthetic pointer instead of calling UI handlers directly. Run
 * captures the exhibition desk's private fields, time scale, cursor and input state, then builds
 * nine bundled artwork cards and a hand-made ExhibitionState of offers. It then walks through
 * close-warning cancellation, selection, accept with its flight animation, decline, settlement,
 * the receipt screens and the return to the gallery. Any failed Require throws and ends the
 * coroutine, and the finally block puts back every value captured at the start. The helpers below
 * supply named-button lookup, reflection access to private fields, texture loading and optional
 * screenshot capture.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// SMOKE-only fixtures that create isolated artwork, patron and exhibition states.
/// </summary>
public static class ExhibitionReviewRuntimeHarness
{
    public static IEnumerator Run()
    {
        // Refuses to run outside the smoke session, because the run overwrites
        // ExhibitionState.Current and the global card registry.
        Require(DorsatorSystems.IsSmokeTest, "Review checks require the isolated smoke session.");
        var exhibition = UnityEngine.Object.FindFirstObjectByType<ExhibitionLoop>();
        var system = EventSystem.current;
        Require(exhibition != null && system != null, "The exhibition desk or EventSystem is missing.");
        var module = system.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
        Require(module != null && module.isActiveAndEnabled, "The production mouse module is unavailable.");
        var previousState = ExhibitionState.Current;
        var previousTimeScale = Time.timeScale;
        var previousCursor = Cursor.lockState;
        var previousCursorVisible = Cursor.visible;
        var previousFocus = system.isFocused;
        var previousOverride = module.inputOverride;
        var previousSelected = system.currentSelectedGameObject;
        string[] privateNames = { "showEndsAt", "showExpired", "closePromptAt", "deskFeedback",
            "closingFeedback", "celebratedSettlement" };
        // Snapshots the desk's private timing and feedback fields by reflection so the finally
        // block can write them back in the same order as privateNames.
        var privateValues = privateNames.Select(name => Field(exhibition, name).GetValue(exhibition)).ToArray();
        // The harness pointer is added to the EventSystem's object so the UI module can use it as
        // its input override. It is destroyed in the finally block.
        var pointer = system.gameObject.AddComponent<SmokePointerInput>();
        BaseInput joystick = null;
        var container = new GameObject("[ExhibitionReviewRuntimeHarness]");
        // Cards are built under an inactive parent, so Unity defers Awake and never calls Update
        // on their components while the harness owns them.
        container.SetActive(false);
        var cards = new System.Collections.Generic.List<CardData>();
        var paintings = new System.Collections.Generic.List<UnityEngine.Texture2D>();
        var preexistingCards = new System.Collections.Generic.List<CardData>();
        try
        {
            module.inputOverride = pointer;
            // Marks the EventSystem as focused so synthetic clicks are processed even if the
            // player window lacks OS focus. The previous focus is sent back in the finally block.
            system.SendMessage("OnApplicationFocus", true);
            var state = new ExhibitionState { opened = true, attendance = 6 };
            ExhibitionState.Current = state;
            // The 300-second deadline keeps the show open for the whole run.
            Set(exhibition, "showEndsAt", Time.time + 300f); // Warm, not urgent.
            Set(exhibition, "showExpired", false);
            var artworks = ReviewArtworks();
            var artworkIds = new System.Collections.Generic.HashSet<string>(artworks.Select(art => art.id));
            // Any registered cards that share an id with a review artwork are set aside, so id
            // lookups resolve to the harness cards during the run. They are re-added in the
            // finally block.
            preexistingCards.AddRange(CardData.All.Where(card => card != null && artworkIds.Contains(card.id)));
            foreach (var card in preexistingCards)
            {
                CardData.All.Remove(card);
            }
            for (var i = 0; i < artworks.Count; i++)
            {
                var texture = LoadPainting(artworks[i]);
                paintings.Add(texture);
                // Index 2 is the one work created with an unknown acquisition cost. Every other
                // work costs 10, which later separates known profit from unrecorded costs.
                var card = MakeCard(container.transform, artworks[i], texture, i != 2);
                cards.Add(card);
                state.works.Add(new ExhibitionWork
                {
                    id = card.id,
                    title = card.title,
                    acquisitionCostKnown = i != 2,
                    acquisitionCost = 10,
                    noticed = 3 + i,
                    visits = 2 + i,
                    seconds = 11.25f + i
                });
            }
            // Seven offers for cards[0], numbered Visitor 1 to 7 with amounts 31 to 37, make the
            // offer column long enough to need scrolling.
            for (var i = 0; i < 7; i++)
            {
                state.offers.Add(new ExhibitionOffer
                {
                    id = cards[0].id, title = cards[0].title, visitor = "Visitor " + (i + 1),
                    amount = 31 + i,
                    reason = "The warm shapes and generous space around this painting make me want to " +
                             "take a longer look. Its quiet colour would be a lovely reminder of today's " +
                             "gallery visit."
                });
            }
            // The eighth offer, on a different work, is answered with Decline later. Together with
            // the seven above it makes the 8 unanswered offers named by the close warning.
            var declineOffer = new ExhibitionOffer
            {
                id = cards[1].id, title = cards[1].title, visitor = "Visitor 8", amount = 42,
                reason = "I like the broad horizon and the room this work has to breathe."
            };
            state.offers.Add(declineOffer);
            // A non-default scale of 0.625 lets the later check prove that returning from review
            // restores the previous scale rather than resetting it to 1.
            const float reviewTimeScale = 0.625f;
            Time.timeScale = reviewTimeScale;
            Cursor.lockState = CursorLockMode.None;
            // The cursor starts hidden, so the check after Show can prove that opening the review
            // made it visible.
            Cursor.visible = false;
            exhibition.Show();
            // Two frames pass so Show can create and lay out the review view before it is looked
            // up.
            yield return null;
            yield return null;
            var view = UnityEngine.Object.FindFirstObjectByType<ExhibitionReviewView>();
            Require(view != null && view.Canvas != null, "The new review view was not created.");
            Require(Time.timeScale == 0f && Cursor.visible && Cursor.lockState == CursorLockMode.None,
                "Opening review did not pause the gallery and release its pointer.");
            Require(view.ArtworkScroll != null && view.OfferScroll != null,
                "The artwork and offer columns need independent scrolling.");
            // With -joy-playtest the run hands input to a plain BaseInput and waits forever for
            // manual play. The scripted checks below then never run.
            if (Array.Exists(Environment.GetCommandLineArgs(), value => value == "-joy-playtest"))
            {
                joystick = system.gameObject.AddComponent<BaseInput>();
                module.inputOverride = joystick;
                Cursor.visible = true;
                Debug.LogWarning("[JoyPlaytest] Ready: isolated local paintings, live offer controls, " +
                                 "real settlement and ordering.");
                while (true) yield return null;
            }
            Require(view.GetComponentsInChildren<TMP_Text>().Any(label =>
                label.text.Contains("credits profit if sold")),
                "A costed offer did not explain its profit before the decision.");

            // The first Close press only warns, because eight offers are still unanswered.
            var closeWarning = NamedButton(view, "Close exhibition");
            yield return pointer.Click(closeWarning.gameObject);
            Require(view.GetComponentsInChildren<TMP_Text>().Any(label =>
                label.text.Contains("8 unanswered offers will be declined")),
                "Closing with pending decisions did not explain the unanswered offers.");
            var keepReviewing = NamedButton(view, "Keep reviewing");
            yield return pointer.Click(keepReviewing.gameObject);
            // Cancelling must leave the show open, the clock paused and every offer untouched.
            Require(state.opened && Time.timeScale == 0f &&
                    state.offers.All(offer => !offer.accepted && !offer.declined),
                "Cancelling close settled the exhibition, changed offers, or resumed its clock.");

            // A real mouse click enters the work viewer.
            yield return Select(pointer, view, cards[8], paintings[8]);
            yield return Select(pointer, view, cards[0], paintings[0]);
            Capture("review-portrait", 1280, 720);

            // Exercise the mouse, not OfferRow's handler, on an offscreen decision.
            var acceptOffer = state.offers[6];
            var accept = NamedButton(view, "Accept offer " + acceptOffer.id + " " + acceptOffer.visitor);
            yield return pointer.ScrollTo(accept.gameObject);
            yield return pointer.Click(accept.gameObject);
            // Accepting only reserves the work. Funds must read 120 here and change only when the
            // show closes.
            Require(acceptOffer.accepted && state.offers.Count(offer => offer.accepted) == 1 &&
                    state.funds == 120, "Accept did not reserve exactly one work with payment deferred until closing.");

            var flights = view.Canvas.GetComponentsInChildren<OfferAcceptanceFlight>();
            Require(flights.Length == 1, "One acceptance must create one visible artwork flight.");
            var flight = flights[0];
            var flying = flight.GetComponentsInChildren<RawImage>().Single(image => image.name == "Flying artwork");
            Require(flying.texture == paintings[0] && !flying.raycastTarget,
                "The flight lost the actual selected artwork or blocked pointer input.");
            // The start position is recorded so a later check can confirm the flight moved while
            // timeScale is 0.
            var flightStart = flying.rectTransform.position;
            // A second press on the same frames must neither accept again nor start a second
            // flight.
            yield return RepeatClick(pointer);
            Require(state.offers.Count(offer => offer.accepted) == 1 &&
                    state.funds == 120 &&
                    view.Canvas.GetComponentsInChildren<OfferAcceptanceFlight>().Length <= 1,
                "A repeated mouse click duplicated acceptance or its flight.");

            yield return new WaitForSecondsRealtime(0.12f);
            // Unity's overloaded null check is true once the flight object is destroyed, so an
            // already finished flight also passes.
            Require(flight == null || (flying.rectTransform.position - flightStart).sqrMagnitude > 0.01f,
                "The accepted artwork did not move while the gallery clock was paused.");
            Require(Time.timeScale == 0f, "The sale animation unpaused the gallery.");
            // The wait is measured in real time because scaled time is frozen. The flight must
            // finish within 3 real seconds.
            var flightDeadline = Time.realtimeSinceStartup + 3f;
            while (flight != null)
            {
                Require(Time.realtimeSinceStartup < flightDeadline,
                    "The artwork flight failed to finish on the paused clock.");
                yield return null;
            }

            // Reserving cards[0] must also decline the six other offers made for the same work.
            Require(state.offers.Where(offer => offer.id == acceptOffer.id && offer != acceptOffer)
                    .All(offer => offer.declined), "Other offers for the reserved painting were not resolved.");
            yield return Select(pointer, view, cards[1], paintings[1]);
            Capture("review-landscape", 1600, 900);
            var decline = NamedButton(view, "Decline offer " + declineOffer.id + " " + declineOffer.visitor);
            yield return pointer.ScrollTo(decline.gameObject);
            yield return pointer.Click(decline.gameObject);
            Require(declineOffer.declined && !declineOffer.accepted &&
                    state.offers.Count(offer => offer.accepted) == 1,
                "Decline changed the wrong offer or the already accepted sale.");
            yield return Select(pointer, view, cards[2], paintings[2]);
            Capture("review-near-square", 1920, 1080);

            // With every offer answered, Close settles at once. Funds rise from 120 by the
            // 37-credit sale to 157, and profit is 37 minus the 10-credit cost, giving 27.
            yield return pointer.Click(NamedButton(view, "Close exhibition").gameObject);
            Require(!state.opened && state.lastSaleReport != null &&
                    state.lastSaleReport.knownTradingProfit == 27 &&
                    state.funds == 157,
                "The completed show did not pay the reserved sale and record its 27-credit profit.");
            Require(view.GetComponentsInChildren<TMP_Text>().Any(label => label.text == "CREDITS PROFIT"),
                "The completed sale did not get a profit payoff screen.");
            // Watch the fireworks animate with the gallery clock paused, as a real
            // patron sees them before tapping through to the hanging again.
            var celebrationDeadline = Time.realtimeSinceStartup + 3f;
            // The null-conditional makes a missing celebration component end the wait, as well as
            // one that has finished playing.
            while (view.GetComponentInChildren<ExhibitionReceiptCelebration>()?.IsPlaying == true)
            {
                Require(Time.timeScale == 0f && Time.realtimeSinceStartup < celebrationDeadline,
                    "Settlement celebration failed to finish while paused.");
                yield return null;
            }
            Capture("joy-profit-receipt", 1280, 720);
            Capture("joy-profit-receipt-large", 1920, 1080);
            yield return pointer.Click(NamedButton(view, "See your hanging").gameObject);
            Require(!view.GetComponentsInChildren<RectTransform>().Any(rect =>
                rect.name == "Your exhibition receipt"),
                "The receipt could not be dismissed back to the hanging.");
            yield return pointer.Click(NamedButton(view, "Return to gallery").gameObject);
            // Returning must restore the 0.625 scale and the hidden, unlocked cursor captured when
            // the review opened.
            Require(!DorsatorGate.ExhibitionActive && Time.timeScale == reviewTimeScale &&
                    Cursor.lockState == CursorLockMode.None && !Cursor.visible,
                "Returning to the gallery lost its previous clock or cursor state.");
            // Reopening from an already paused gallery sets up the final check that review never
            // resumes a clock it did not pause.
            Time.timeScale = 0f;
            exhibition.Show();
            yield return null;
            view = UnityEngine.Object.FindFirstObjectByType<ExhibitionReviewView>();
            Require(view.GetComponentInChildren<ExhibitionReceiptCelebration>()?.IsPlaying != true,
                "Reopening a settled show replayed its celebration.");

            // A real RESTORE can have last sale facts without recorded acquisition
            // costs. The receipt must neither invent cash-positive origins nor
            // fabricate profit from that incomplete sample.
            var settledReport = state.lastSaleReport;
            // The report is rebuilt from a single sale of cards[2], whose cost is unknown, so no
            // profit figure can be derived.
            state.lastSaleReport = ExhibitionProfit.Summarize(
                state,
                new[]
                {
                    new ExhibitionOffer
                    {
                        id = cards[2].id, title = cards[2].title, visitor = "Legacy collector",
                        amount = 40
                    }
                },
                0,
                state.funds);
            exhibition.Show();
            yield return null;
            // The view found after the reopen is reused, so each later Show is expected to refresh
            // that same view.
            Require(view.GetComponentsInChildren<TMP_Text>().Any(label =>
                label.text == "Purchase costs unrecorded") &&
                !view.GetComponentsInChildren<TMP_Text>().Any(label =>
                label.text == "CREDITS PROFIT"),
                "Legacy artwork was presented as free stock or fabricated profit.");
            Capture("joy-legacy-receipt", 1280, 720);
            // Mixed known/unknown origins still have comparable income and must not
            // look like no profit. Options receipt copy names the qualified amount.
            state.lastSaleReport = ExhibitionProfit.Summarize(
                state,
                new[]
                {
                    new ExhibitionOffer
                    {
                        id = cards[1].id, title = cards[1].title, visitor = "New collector", amount = 45
                    },
                    new ExhibitionOffer
                    {
                        id = cards[2].id, title = cards[2].title, visitor = "Legacy collector",
                        amount = 40
                    }
                },
                0,
                state.funds);
            exhibition.Show();
            yield return null;
            Require(view.GetComponentsInChildren<TMP_Text>().Any(label =>
                label.text.Contains("+35 credits profit on 1 work with recorded cost")) &&
                !view.GetComponentsInChildren<TMP_Text>().Any(label =>
                label.text == "CREDITS PROFIT"),
                "A mixed-cost receipt presented partial profit as the whole show's profit.");
            Capture("joy-mixed-receipt", 1280, 720);
            // An empty sale list checks that a show with no sales leads with visitor attendance
            // instead.
            state.lastSaleReport = ExhibitionProfit.Summarize(
                state, new ExhibitionOffer[0], 0, state.funds);
            exhibition.Show();
            yield return null;
            Require(view.GetComponentsInChildren<TMP_Text>().Any(label =>
                label.text == "VISITORS WELCOMED"),
                "A no-sale show did not lead with its visitors.");
            Capture("joy-no-sale-receipt", 1280, 720);
            // The real settled report is put back before the final return, so the finally block
            // leaves no fabricated report in the live state.
            state.lastSaleReport = settledReport;
            exhibition.Show();
            yield return null;
            yield return pointer.Click(NamedButton(view, "Return to gallery").gameObject);
            // The gallery was paused when this last review opened, so timeScale must stay 0 after
            // leaving it.
            Require(Time.timeScale == 0f && !DorsatorGate.ExhibitionActive &&
                    !Cursor.visible,
                "Review incorrectly resumed an already paused gallery.");
        }
        finally
        {
            // Restoration runs on success and on any Require failure. It hides the desk before
            // private fields and global state are written back.
            exhibition.Hide();
            ExhibitionState.Current = previousState;
            for (var i = 0; i < privateNames.Length; i++) Set(exhibition, privateNames[i], privateValues[i]);
            foreach (var card in cards) CardData.All.Remove(card);
            // Set-aside cards are re-added only when absent, so a card never appears twice in the
            // registry.
            foreach (var card in preexistingCards) if (card != null && !CardData.All.Contains(card)) CardData.All.Add(card);
            UnityEngine.Object.Destroy(container);
            foreach (var texture in paintings) UnityEngine.Object.Destroy(texture);
            module.inputOverride = previousOverride;
            system.SendMessage("OnApplicationFocus", previousFocus);
            system.SetSelectedGameObject(previousSelected);
            UnityEngine.Object.Destroy(pointer);
            if (joystick != null) UnityEngine.Object.Destroy(joystick);
            Time.timeScale = previousTimeScale;
            Cursor.lockState = previousCursor;
            Cursor.visible = previousCursorVisible;
            // Card positions are saved after the harness cards have been removed from the
            // registry.
            CardManager.Instance?.SaveCardPositions();
        }
        yield return null;
        Debug.LogWarning("[ExhibitionReviewRuntimeHarness] PASS — local artwork previews, both scroll columns, " +
                         "real pointer accept/decline/back, close confirmation cancellation, one " +
                         "paused-clock artwork flight, duplicate-click protection, and clock/cursor restoration.");
    }

    /// <summary>
    /// Clicks an artwork row and checks that the large preview shows that card's own texture with
    /// the texture's aspect ratio.
    /// </summary>
    private static IEnumerator Select(SmokePointerInput pointer, ExhibitionReviewView view,
        CardData card, Texture texture)
    {
        var row = NamedButton(view, "Artwork row " + card.id);
        yield return pointer.ScrollTo(row.gameObject);
        yield return pointer.Click(row.gameObject);
        Require(view.SelectedWorkId == card.id && view.SelectedPreview.texture == texture,
            "Selecting " + card.id + " did not show that work's actual texture.");
        var bounds = view.SelectedPreview.rectTransform.rect;
        Require(bounds.width > 0 && bounds.height > 0, "The artwork preview has no visible area.");
        // The artwork its row represented stays fixed if a rebuild changes the
        // list's selected position: even at a different viewport shape, the
        // selected preview remains undistorted.
        Require(Mathf.Abs(bounds.width / bounds.height - (float)texture.width / texture.height) < 0.02f,
            "The selected artwork preview distorted the actual scan's proportions.");
    }
    /// <summary>
    /// Single throws unless exactly one button carries the name, so duplicated or missing controls
    /// fail the run.
    /// </summary>
    private static UnityEngine.UI.Button NamedButton(ExhibitionReviewView view, string name)
        => view.GetComponentsInChildren<UnityEngine.UI.Button>().Single(button => button.name == name);

    /// <summary>
    /// Writes the pointer's private press and release frames directly: the press lands next frame,
    /// the release the frame after, then both are cleared with -1. This repeats a click at the
    /// pointer's current target without moving it.
    /// </summary>
    private static IEnumerator RepeatClick(SmokePointerInput pointer)
    {
        Set(pointer, "downFrame", Time.frameCount + 1);
        Set(pointer, "upFrame", -1);
        yield return null;
        Set(pointer, "upFrame", Time.frameCount + 1);
        yield return null;
        Set(pointer, "downFrame", -1);
        Set(pointer, "upFrame", -1);
        yield return null;
    }

    /// <summary>
    /// Builds one registered card for an artwork. The cost fields are set on the record itself,
    /// before SetCardInfo reads it.
    /// </summary>
    private static CardData MakeCard(Transform parent, ArtworkRecord artwork, Texture2D texture,
        bool knownCost)
    {
        var card = new GameObject("Review bundled painting " + artwork.id);
        card.transform.SetParent(parent, false);
        var data = card.AddComponent<CardData>();
        artwork.acquisitionCostKnown = knownCost;
        artwork.acquisitionCost = knownCost ? 10 : 0;
        // SetCardInfo is private, so it is found and invoked by reflection. A missing method fails
        // the run through Require.
        var info = typeof(CardData).GetMethod("SetCardInfo", BindingFlags.NonPublic | BindingFlags.Instance);
        Require(info != null, "The card metadata normalization seam is unavailable.");
        info.Invoke(data, new object[] { artwork });
        // Marking art loading finished and giving the view the texture directly means no image
        // load is started for the card.
        Set(data, "artLoadFinished", true);
        var view = card.AddComponent<TradingCardView>();
        Set(view, "artTexture", texture);
        if (!CardData.All.Contains(data)) CardData.All.Add(data);
        return data;
    }

    /// <summary>
    /// The nine ids are looked up in the bundled library in list order, so index numbers used above
    /// refer to positions in this list.
    /// </summary>
    private static System.Collections.Generic.List<ArtworkRecord> ReviewArtworks()
    {
        var result = new[]
        {
            "wm21857470", // Tall portrait
            "wm22177953", // Near-square
            "wm64819845", // Broad landscape
            "wm21996808", // Portrait near-square-tall boundary
            "wm22007598", // Wide boundary
            "wm23608545", // Extremely wide
            "wm22144116", // Severe multi-word title wrapping
            "wm22007111", // Tall long-title wrapping
            "wm29097021"  // Extremely tall
        }.Select(BundledArtworkLibrary.FindById).ToList();
        // FindById results are checked for null, so a missing id fails here instead of during card
        // creation.
        Require(result.All(artwork => artwork != null), "A required real artwork is missing from the bundled review library.");
        return result;
    }

    private static Texture2D LoadPainting(ArtworkRecord artwork)
    {
        var path = BundledArtworkLibrary.ResolvePath(artwork.screenshot_url);
        Require(!string.IsNullOrEmpty(path) && System.IO.File.Exists(path),
            "Bundled artwork has no verified local image: " + artwork.id);
        // The 2x2 size is only a starting size. LoadImage replaces the size and contents with the
        // decoded file.
        var texture = new Texture2D(2, 2, TextureFormat.RGB24, false)
        { name = artwork.title + " · " + artwork.id };
        try
        {
            var loaded = ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path));
            Require(loaded, "The real artwork scan could not be decoded: " + artwork.id);
            // The longer side of each scan must be at least 1600 pixels.
            Require(Math.Max(texture.width, texture.height) >= 1600,
                "A bundled review scan is below the high-resolution floor: " + artwork.id);
            return texture;
        }
        catch
        {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// Screenshots are taken only when a -release-captures=&lt;directory&gt; argument is given.
    /// Each one is saved as name-WIDTHxHEIGHT.png in that directory, which is created if needed.
    /// </summary>
    private static void Capture(string name, int width, int height)
    {
        var root = Environment.GetCommandLineArgs()
            .FirstOrDefault(value => value.StartsWith("-release-captures="));
        if (root == null) return;
        var directory = root.Substring("-release-captures=".Length);
        System.IO.Directory.CreateDirectory(directory);
        ReleaseMenuCapture.Save(System.IO.Path.Combine(directory,
            name + "-" + width + "x" + height + ".png"), width, height);
    }
    private static void Set(object target, string name, object value) { Field(target, name).SetValue(target, value); }
    /// <summary>
    /// Only non-public instance fields declared on the target's runtime type are searched. Private
    /// fields of a base class are not found, and the run fails instead.
    /// </summary>
    private static FieldInfo Field(object target, string name)
    {
        var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        Require(field != null, "Missing fixture field " + name + ".");
        return field;
    }
    /// <summary>
    /// Every failed check throws with the harness prefix, which ends the coroutine and triggers the
    /// restoring finally block.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("[ExhibitionReviewRuntimeHarness] " + message);
    }
}
