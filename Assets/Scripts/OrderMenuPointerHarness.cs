/*
 * Drives the real delivery-order desk, the gallery exhibition desk and the pause-menu handoffs
 * with simulated mouse-device input, and throws on the first broken expectation. Run installs a
 * SmokePointerInput as the input module's override, then clicks through exhibition briefs,
 * dropdowns, Surprise, Send and cancel, the recovery routes for open, broke or exhausted
 * galleries, and the pause menu routes. Each stage yields frames or real-time waits so Unity
 * processes the input before the checks read ExhibitionState, DorsatorGate and the order callback.
 * Shared state such as ExhibitionState.Current, Random state, focus, selection and the four
 * ArtOrder PlayerPrefs keys is saved first and restored in finally blocks, even when a check
 * throws.
 */
using System.Collections;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

/// <summary>
/// Batch-mode real input-device proof for the delivery desk and the active
/// pause/UI Toolkit handoffs. This intentionally does not decorate a button or
/// replay through the component under test; Unity receives mouse-device state.
/// </summary>
public static class OrderMenuPointerHarness
{
    public static IEnumerator Run()
    {
        // Everything captured from here to the try block is put back in the finally block, so a
        // failed check does not leak test state into later scenes or proofs.
        var previous = ExhibitionState.Current;
        // Restored at the end so any draws this run makes from UnityEngine.Random, such as those
        // behind Surprise me, do not shift later random sequences.
        var randomState = UnityEngine.Random.state;
        var events = EventSystem.current;
        // Exactly one EventSystem must exist, because the override and focus changes below apply
        // only to EventSystem.current.
        Require(events != null && Object.FindObjectsByType<EventSystem>(FindObjectsSortMode.None).Length == 1, "Expected one EventSystem.");
        var module = events.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
        Require(module != null && module.isActiveAndEnabled, "Mouse input module is missing or disabled.");
        // The previous override, focus flag and selection are reinstated in finally, in that
        // order, after the pointer stops driving the module.
        var oldInput = module.inputOverride;
        var oldFocus = events.isFocused;
        var selection = events.currentSelectedGameObject;
        // The pointer component lives on the event system's object and is destroyed in finally;
        // its Click calls drive the module once it becomes inputOverride.
        var pointer = events.gameObject.AddComponent<SmokePointerInput>();
        string[] keys = { "ArtOrder.Quantity", "ArtOrder.Artist", "ArtOrder.Van", "ArtOrder.Arrival" };
        // Records which keys existed so finally can either restore the saved value or delete a key
        // the order screen created during the run.
        var had = keys.Select(PlayerPrefs.HasKey).ToArray();
        int quantityPref = PlayerPrefs.GetInt(keys[0]);
        int vanPref = PlayerPrefs.GetInt(keys[2]);
        string artistPref = PlayerPrefs.GetString(keys[1]);
        int arrivalPref = PlayerPrefs.GetInt(keys[3]);
        var exhibition = Object.FindFirstObjectByType<ExhibitionLoop>();
        // Declared outside try so finally can close whichever order screen is still open when a
        // check throws.
        ArtDeliveryOrder order = null;
        try
        {
            module.inputOverride = pointer;
            // Sets the EventSystem's focus flag to true, as isFocused reports it; the original
            // flag is sent back in finally.
            events.SendMessage("OnApplicationFocus", true);
            ExhibitionState.Current = FullFeatureState();
            int submissions = 0;
            int sentCount = 0;
            string sentArtist = null;
            bool sentVan = false;
            // The callback only records what the desk submitted; the checks compare submissions
            // and the sent values with what the dropdowns showed before Send.
            System.Action<int, string, bool> submit = (count, artist, van) =>
            {
                submissions++;
                sentCount = count;
                sentArtist = artist;
                sentVan = van;
            };

            // Cycle 0 browses briefs and dropdowns, then cancels; cycle 1 repeats the dropdown
            // pass, picks brief 2 and sends, so exactly one submission is expected afterwards.
            for (int cycle = 0; cycle < 2; cycle++)
            {
                ArtDeliveryOrder.Show(submit);
                // Every later Button(order, ...) call, including those after new Show calls,
                // reuses this reference, so the harness depends on Show reusing the same
                // ArtDeliveryOrder object.
                order = Object.FindFirstObjectByType<ArtDeliveryOrder>();
                // One frame lets the UI Toolkit view build and lay out before its elements are
                // queried and tested for reachability.
                yield return null;
                var dropdowns = order.View.Query<DropdownField>().ToList().ToArray();
                // Only visible buttons must be reachable; dropdowns are all checked, since each
                // one is clicked later.
                var buttons = order.View.Query<Button>().ToList().Where(OrderToolkitPointer.Visible);
                foreach (var button in buttons) OrderToolkitPointer.AssertReachable(button);
                foreach (var dropdown in dropdowns) OrderToolkitPointer.AssertReachable(dropdown);
                if (cycle == 0)
                {
                    var briefs = ArtOrderOptions.ExhibitionBriefs(ExhibitionState.Current.show, 0);
                    for (int i = 0; i < briefs.Length; i++)
                    {
                        // Clicking brief i must configure the dropdowns exactly as briefs[i]
                        // advertises; captures are taken after the first two briefs at the listed
                        // resolutions.
                        yield return OrderToolkitPointer.Click(BriefButton(order, i));
                        AssertBrief(dropdowns, briefs[i]);
                        if (i == 0) {
                            yield return Capture("order-exhibition-ideas", 1280, 720);
                            yield return Capture("order-exhibition-ideas", 1600, 900);
                            yield return Capture("order-exhibition-ideas", 1024, 768);
                        } else if (i == 1) yield return Capture("order-artist-brief", 1280, 720);
                    }
                    // More ideas must not change the current selection, so the dropdowns still
                    // match briefs[2], the last brief clicked.
                    yield return OrderToolkitPointer.Click(Button(order, "More ideas"));
                    AssertBrief(dropdowns, briefs[2]);
                    // ExhibitionBriefs with second argument 1 is the set More ideas is expected to
                    // show; its entry 1 must appear on brief button 1 and then configure the
                    // dropdowns.
                    var next = ArtOrderOptions.ExhibitionBriefs(ExhibitionState.Current.show, 1)[1];
                    Require(BriefButton(order, 1).Query<Label>().ToList().Any(label => label.text.Contains(next.Artist.FullName)),
                        "More ideas did not display the real next artist.");
                    yield return OrderToolkitPointer.Click(BriefButton(order, 1));
                    AssertBrief(dropdowns, next);
                    // Browsing must leave FullFeatureState's starting resources untouched: 120
                    // funds, 3 orders and no callback.
                    Require(submissions == 0 && ExhibitionState.Current.funds == 120 && ExhibitionState.Current.orders == 3,
                        "Browsing exhibition briefs spent money or an order.");
                }
                // For each dropdown: open it, pick option 1, and confirm it closed with index 1.
                // The 0.2 s waits are real time, so they still end if Time.timeScale is zero.
                foreach (var dropdown in dropdowns)
                {
                    yield return OrderToolkitPointer.Click(dropdown);
                    yield return new WaitForSecondsRealtime(0.2f);
                    Require(OrderToolkitPointer.IsExpanded(dropdown), "Pointer did not open " + dropdown.name);
                    // At least two choices are needed, because option 1 is what gets clicked.
                    Require(dropdown.choices.Count >= 2, "Dropdown has no clickable options: " + dropdown.name);
                    yield return OrderToolkitPointer.Click(OrderToolkitPointer.Option(dropdown, 1));
                    yield return new WaitForSecondsRealtime(0.2f);
                    Require(dropdown.index == 1 && !OrderToolkitPointer.IsExpanded(dropdown), "Pointer did not select " + dropdown.name);
                }
                yield return OrderToolkitPointer.Click(Button(order, "Surprise me"));
                // Surprise me must land on an order the current funds can pay for, shown by Send
                // staying enabled.
                Require(Button(order, "Send my order").enabledInHierarchy, "Surprise created an unaffordable order.");
                if (cycle == 0)
                {
                    yield return OrderToolkitPointer.Click(Button(order, "Never mind · Esc"));
                    // Cancel must neither submit nor leave the delivery-order gate held.
                    Require(submissions == 0 && !DorsatorGate.DeliveryOrderActive, "Pointer cancel did not close cleanly.");
                }
                else
                {
                    yield return OrderToolkitPointer.Click(BriefButton(order, 2));
                    AssertBrief(dropdowns, ArtOrderOptions.ExhibitionBriefs(ExhibitionState.Current.show, 0)[2]);
                    // The expected payload is derived from the dropdowns the same way AssertBrief
                    // does: quantity index into Quantities, artist index 0 as null, van when
                    // Arrival index is 1.
                    int expectedCount = ArtOrderOptions.Quantities[dropdowns.Single(d => d.name == "How many?").index];
                    int artistIndex = dropdowns.Single(d => d.name == "Artist").index;
                    string expectedArtist = artistIndex == 0 ? null : WikimediaArtSource.Roster.OrderBy(a => a.FullName).ElementAt(artistIndex - 1).Source;
                    bool expectedVan = dropdowns.Single(d => d.name == "Arrival").index == 1;
                    yield return OrderToolkitPointer.Click(Button(order, "Send my order"));
                    Require(submissions == 1 && sentCount == expectedCount && sentArtist == expectedArtist
                        && sentVan == expectedVan && !DorsatorGate.DeliveryOrderActive,
                        "Pointer Send lost the order or did not close.");
                }
            }
            // Both helpers set and restore ExhibitionState.Current themselves, and they run with
            // the pointer still installed.
            yield return ArtistScrollingAndRecovery(pointer);
            yield return LockedAndTypedArrivalChoices();

            // Once the gallery is open, ordering is unavailable until the show
            // rolls over. Its visible recovery action still has a keyboard and
            // pointer route to the exhibition desk.
            ExhibitionState.Current.opened = true;
            // Zero funds and orders together with an open show make every order path blocked, so
            // only the review action should be usable.
            ExhibitionState.Current.funds = 0;
            ExhibitionState.Current.orders = 0;
            // No new FindFirstObjectByType call follows; the order reference from the loop is
            // reused.
            ArtDeliveryOrder.Show(submit);
            yield return null;
            Require(!Button(order, "Send my order").enabledInHierarchy, "An open show allowed an order.");
            Require(OrderToolkitPointer.Focused(Button(order, "Review current show")), "Open-show recovery focused a hidden order choice instead of its visible action.");
            yield return OrderToolkitPointer.Click(Button(order, "Review current show"));
            Require(!DorsatorGate.DeliveryOrderActive && DorsatorGate.ExhibitionActive, "Blocked delivery has no working pointer route to review/close the show.");
            // Closing the show through the uGUI button must settle it: opened resets, orders go
            // back to 3 and funds to 60, enough to order one work without the van.
            yield return pointer.Click(exhibition.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "Close exhibition").gameObject);
            Require(!ExhibitionState.Current.opened && ExhibitionState.Current.orders == 3
                && ExhibitionState.Current.funds == 60 && ExhibitionState.Current.CanOrder(1, false),
                "Pointer settlement did not renew orders and recover a broke gallery.");
            // The exhibition's Order artwork button is found by its TMP caption and must hand
            // input straight to the delivery desk.
            yield return pointer.Click(exhibition.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "Order artwork").gameObject);
            Require(DorsatorGate.DeliveryOrderActive && !DorsatorGate.ExhibitionActive,
                "Closing a show did not provide a working next-delivery control.");
            yield return OrderToolkitPointer.Click(Button(order, "Never mind · Esc"));

            // Opening the review without going through an order must not submit; submissions stays
            // at the single Send from cycle 1.
            exhibition.Show();
            yield return null;
            var showAgain = exhibition.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("Return to gallery"));
            yield return pointer.Click(showAgain.gameObject);
            Require(!DorsatorGate.ExhibitionActive && submissions == 1, "Show review did not return input or submitted an order.");
            // Cycle 0 covers zero funds with 3 orders; cycle 1 covers 120 funds with 0 orders.
            // Both must focus and follow Prepare next show into the exhibition desk.
            bool[] recoveries = { false, true };
            for (int cycle = 0; cycle < recoveries.Length; cycle++)
            {
                bool ordersExhausted = recoveries[cycle];
                ExhibitionState.Current = new ExhibitionState { funds = ordersExhausted ? 120 : 0, orders = ordersExhausted ? 0 : 3 };
                ArtDeliveryOrder.Show(submit);
                yield return null;
                var recovery = Button(order, "Prepare next show");
                Require(OrderToolkitPointer.Focused(recovery), "Blocked order focused a hidden control.");
                yield return OrderToolkitPointer.Click(recovery);
                Require(DorsatorGate.ExhibitionActive && !DorsatorGate.DeliveryOrderActive,
                    "No pointer recovery for " + (ordersExhausted ? "exhausted orders" : "insufficient funds"));
                // Return to gallery closes the exhibition desk before the next cycle reopens the
                // order screen.
                yield return pointer.Click(exhibition.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("Return to gallery")).gameObject);
            }

            yield return ExhibitionReviewRuntimeHarness.Run();

            // The menu routes start from a fresh unlocked state, so the nested review harness's
            // changes do not affect them.
            ExhibitionState.Current = FullFeatureState();
            yield return MenuRoutes(pointer, exhibition);
        }
        finally
        {
            // Cleanup runs whether the iterator finishes, throws or is disposed, and closes the UI
            // before input settings are restored.
            if (order != null) order.Close();
            exhibition.Hide();
            ExhibitionState.Current = previous;
            UnityEngine.Random.state = randomState;
            module.inputOverride = oldInput;
            events.SendMessage("OnApplicationFocus", oldFocus);
            events.SetSelectedGameObject(selection);
            Object.Destroy(pointer);
            // Each key is restored with its own type: Artist is a string, the other three are
            // ints.
            if (had[0]) PlayerPrefs.SetInt(keys[0], quantityPref); else PlayerPrefs.DeleteKey(keys[0]);
            if (had[1]) PlayerPrefs.SetString(keys[1], artistPref); else PlayerPrefs.DeleteKey(keys[1]);
            if (had[2]) PlayerPrefs.SetInt(keys[2], vanPref); else PlayerPrefs.DeleteKey(keys[2]);
            if (had[3]) PlayerPrefs.SetInt(keys[3], arrivalPref); else PlayerPrefs.DeleteKey(keys[3]);
            // Saves so the restored or deleted keys reach persistent storage, not only memory.
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Tests the end of the scrollable artist list, then the desk's reaction to low funds, funds
    /// changing while it is open, and a show opening while it is open. It keeps its own submission
    /// counter, separate from Run's.
    /// </summary>
    static IEnumerator ArtistScrollingAndRecovery(SmokePointerInput pointer)
    {
        var previous = ExhibitionState.Current;
        ArtDeliveryOrder order = null;
        int submissions = 0;
        int sentCount = 0;
        string sentArtist = null;
        bool sentVan = false;
        System.Action<int, string, bool> submit = (count, artist, van) =>
        {
            submissions++;
            sentCount = count;
            sentArtist = artist;
            sentVan = van;
        };
        try
        {
            // Both the local state and ExhibitionState.Current point at the same object, so later
            // edits to state.funds or state.opened are what the open desk sees.
            var state = ExhibitionState.Current = FullFeatureState();
            ArtDeliveryOrder.Show(submit);
            order = Object.FindFirstObjectByType<ArtDeliveryOrder>();
            yield return null;
            var dropdowns = order.View.Query<DropdownField>().ToList().ToArray();
            var quantity = dropdowns.Single(dropdown => dropdown.name == "How many?");
            var artist = dropdowns.Single(dropdown => dropdown.name == "Artist");
            var arrival = dropdowns.Single(dropdown => dropdown.name == "Arrival");

            // Select the third brief through a Toolkit button and prove the
            // artist list remains available. Its only pointer route is wheel,
            // then click the final member firmly: no keyboards, sorting hooks, or
            // serialized UI references are involved.
            yield return OrderToolkitPointer.Click(BriefButton(order, 2));
            AssertBrief(dropdowns, ArtOrderOptions.ExhibitionBriefs(state.show, 0)[2]);
            // Option order is assumed to be "no artist" at index 0, then the roster sorted by
            // FullName, so the last artist is option artists.Length.
            var artists = WikimediaArtSource.Roster.OrderBy(entry => entry.FullName).ToArray();
            var lastArtist = artists.Last();
            yield return OrderToolkitPointer.Click(artist);
            yield return new WaitForSecondsRealtime(0.2f);
            Require(OrderToolkitPointer.IsExpanded(artist), "The artist list did not open for the end-of-list check.");
            var lastOption = OrderToolkitPointer.Option(artist, artists.Length);
            // Fails unless the option starts outside the viewport, so the following ScrollTo has
            // to scroll the list.
            RequireOutsideViewport(lastOption);
            yield return OrderToolkitPointer.ScrollTo(lastOption);
            OrderToolkitPointer.AssertReachable(lastOption);
            yield return Capture("order-artist-last-option", 1280, 720);
            // Looked up again after scrolling and capturing, so the click targets whatever element
            // holds that option at this point.
            lastOption = OrderToolkitPointer.Option(artist, artists.Length);
            yield return OrderToolkitPointer.Click(lastOption);
            yield return new WaitForSecondsRealtime(0.2f);
            Require(artist.index == artists.Length && !OrderToolkitPointer.IsExpanded(artist),
                "A real wheel-and-click selection did not reach the last artist.");
            yield return OrderToolkitPointer.Click(arrival);
            yield return new WaitForSecondsRealtime(0.2f);
            // Arrival option 1 is the van, so sentVan must be true after Send.
            yield return OrderToolkitPointer.Click(OrderToolkitPointer.Option(arrival, 1));
            yield return new WaitForSecondsRealtime(0.2f);
            int expectedCount = ArtOrderOptions.Quantities[quantity.index];
            Require(state.funds == 120 && state.orders == 3 && submissions == 0,
                "Artist scrolling or arrival selection spent funds or submitted an order.");
            yield return OrderToolkitPointer.Click(Button(order, "Send my order"));
            Require(submissions == 1 && sentCount == expectedCount && sentArtist == lastArtist.Source && sentVan
                && !DorsatorGate.DeliveryOrderActive,
                "The final artist or chosen arrival changed between pointer selection and the delivery callback.");

            // A fresh open can afford the physical minimum but not Custom's
            // 18-credit artwork add-on. Selecting it must disable Send without
            // mutating its price, quantity, artist, arrival, or submitting.
            state = ExhibitionState.Current = new ExhibitionState { funds = 10, orders = 1 };
            ArtDeliveryOrder.Show(submit);
            yield return null;
            dropdowns = order.View.Query<DropdownField>().ToList().ToArray();
            quantity = dropdowns.Single(dropdown => dropdown.name == "How many?");
            artist = dropdowns.Single(dropdown => dropdown.name == "Artist");
            var expensiveBrief = ArtOrderOptions.ExhibitionBriefs(state.show, 0)[2];
            // Fails early if the brief data changes, because the low-funds checks depend on brief
            // 2 costing 18 for one work.
            Require(expensiveBrief.Price == 18 && expensiveBrief.Count == 1,
                "The low-funds fixture needs the advertised one-work artist brief.");
            yield return OrderToolkitPointer.Click(BriefButton(order, 2));
            AssertBrief(dropdowns, expensiveBrief);
            // Choosing the unaffordable brief must only disable Send; funds, orders and the
            // earlier single submission stay as they were.
            Require(!Button(order, "Send my order").enabledInHierarchy && state.funds == 10
                && state.orders == 1 && submissions == 1,
                "Selecting an unaffordable brief spent money or left Send enabled.");
            yield return Capture("order-low-funds", 1280, 720);
            yield return Capture("order-low-funds", 1024, 768);
            yield return OrderToolkitPointer.Click(Button(order, "Surprise me"));
            // At ten funds, Surprise must reset to quantity index 0 and artist index 0, the mixed
            // single work, and keep Send enabled.
            Require(quantity.index == 0 && artist.index == 0 && Button(order, "Send my order").enabledInHierarchy
                && state.funds == 10 && state.orders == 1 && submissions == 1,
                "At ten credits Surprise must choose one affordable mixed work without purchasing it.");
            yield return Capture("order-affordable-surprise", 1280, 720);
            yield return OrderToolkitPointer.Click(quantity);
            yield return new WaitForSecondsRealtime(0.2f);
            yield return OrderToolkitPointer.Click(OrderToolkitPointer.Option(quantity, 0));
            yield return new WaitForSecondsRealtime(0.2f);
            // After a mouse choice, focus must return to the dropdown rather than fall to a hidden
            // or unrelated element.
            Require(OrderToolkitPointer.Focused(quantity), "The quantity picker did not return focus after selection.");

            // Funds can drop while the desk is open. The choices must hide and
            // focus must move to the visible recovery action.
            state.funds = 0;
            // The checks run after two frames so the open desk has had frames to notice the
            // changed funds.
            yield return null;
            yield return null;
            var recovery = Button(order, "Prepare next show");
            Require(dropdowns.All(dropdown => !OrderToolkitPointer.Visible(dropdown))
                && OrderToolkitPointer.Visible(recovery) && OrderToolkitPointer.Focused(recovery),
                "A live funds change hid choices without focusing its visible recovery action.");
            OrderToolkitPointer.AssertReachable(recovery);
            Require(!Button(order, "Send my order").enabledInHierarchy && submissions == 1,
                "Live recovery allowed or submitted an unavailable order.");
            yield return Capture("order-recovery-low-funds", 1280, 720);
            yield return Capture("order-recovery-low-funds", 1024, 768);
            state.funds = 120;
            yield return null;
            yield return null;
            // Restoring funds must show the choices again, re-enable Send and leave keyboard focus
            // on a visible element.
            Require(dropdowns.All(dropdown => OrderToolkitPointer.Visible(dropdown))
                && Button(order, "Send my order").enabledInHierarchy
                && OrderToolkitPointer.Visible(order.View.focusController.focusedElement as VisualElement),
                "Restored funds left the editable order hidden or keyboard focus on a hidden recovery button.");
            // With funds back, the total must show the price again; AssertDeliveryText works out
            // which text is expected.
            AssertDeliveryText(order);

            // A still-open desk can discover after the fact that today's show
            // has opened. Focus must move to its one honest next action.
            state.opened = true;
            yield return null;
            yield return null;
            var review = Button(order, "Review current show");
            Require(dropdowns.All(dropdown => !OrderToolkitPointer.Visible(dropdown)) && OrderToolkitPointer.Focused(review),
                "A show opening while the desk was visible failed to focus Review current show.");
            OrderToolkitPointer.AssertReachable(review);
            yield return Capture("order-recovery-open-show", 1600, 900);
            // Cancelling from the open-show recovery view must still free the delivery gate
            // without submitting.
            yield return OrderToolkitPointer.Click(Button(order, "Never mind · Esc"));
            Require(submissions == 1 && !DorsatorGate.DeliveryOrderActive,
                "Cancelling live recovery submitted an order or retained its input gate.");
        }
        finally
        {
            // Closes the desk and restores the caller's ExhibitionState even if a check above
            // throws.
            if (order != null) order.Close();
            ExhibitionState.Current = previous;
        }
    }

    /// <summary>
    /// Sets only the unlock list; funds and orders keep ExhibitionState's defaults, which the
    /// callers check as 120 and 3.
    /// </summary>
    static ExhibitionState FullFeatureState()
        => new ExhibitionState { progression = new GalleryProgressionState
        {
            unlocked = new System.Collections.Generic.List<string> { "orders_6", "arrival_van" }
        } };

    /// <summary>
    /// Checks that locked quantity and arrival choices cannot be sent through the typed
    /// ArtworkArrival callback, and that unlocked ones arrive intact. Funds of 500 keep price out
    /// of the way, so only the unlocks decide whether Send is available.
    /// </summary>
    static IEnumerator LockedAndTypedArrivalChoices()
    {
        var previous = ExhibitionState.Current;
        var state = ExhibitionState.Current = new ExhibitionState { funds = 500, orders = 3 };
        ArtDeliveryOrder order = null;
        int submissions = 0;
        int countSent = 0;
        // Starts as Tumble so a Float result can only come from the callback.
        ArtworkArrival arrivalSent = ArtworkArrival.Tumble;
        System.Action<int, string, ArtworkArrival> submit = (count, source, style) => { submissions++; countSent = count; arrivalSent = style; };
        try
        {
            ArtDeliveryOrder.ShowWithArrival(submit);
            order = Object.FindFirstObjectByType<ArtDeliveryOrder>();
            yield return null;
            yield return null;
            var quantity = order.View.Q<DropdownField>("How many?");
            var artist = order.View.Q<DropdownField>("Artist");
            var arrival = order.View.Q<DropdownField>("Arrival");
            // Artist index 0 is the no-specific-artist choice, as in AssertBrief, so only quantity
            // and arrival can decide whether the order is allowed.
            artist.index = 0;
            yield return OrderToolkitPointer.Click(quantity);
            // Option 3 is the nine-work quantity, which needs orders_9, absent from this state's
            // unlocks.
            yield return OrderToolkitPointer.Click(OrderToolkitPointer.Option(quantity, 3));
            Require(ArtOrderOptions.Quantities[quantity.index] == 9 && !Button(order, "Send my order").enabledInHierarchy,
                "Locked nine-work choice allowed a delivery.");
            // Calls the non-public Send by reflection to bypass the disabled button, and checks
            // that nothing is submitted even then.
            typeof(ArtDeliveryOrder).GetMethod("Send", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(order, null);
            quantity.index = 0;
            yield return OrderToolkitPointer.Click(arrival);
            // Arrival option 2 is Float, which needs arrival_float, also not unlocked here.
            yield return OrderToolkitPointer.Click(OrderToolkitPointer.Option(arrival, 2));
            Require(arrival.index == 2 && !Button(order, "Send my order").enabledInHierarchy,
                "Locked Float choice allowed a delivery.");
            typeof(ArtDeliveryOrder).GetMethod("Send", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(order, null);
            // After both forced sends: no callback, no spending, and the desk still open.
            Require(submissions == 0 && state.funds == 500 && state.orders == 3 && DorsatorGate.DeliveryOrderActive,
                "Locked quantity or arrival submitted art, spent resources, or closed the desk.");
            order.Close();
            // Unlocking both then reopening must let the same nine-work Float choice through.
            state.progression = new GalleryProgressionState
            {
                unlocked = new System.Collections.Generic.List<string> { "orders_6", "orders_9", "arrival_van", "arrival_float" }
            };
            // quantity and arrival are not queried again after this Show, so the test relies on
            // the reopened desk reusing those elements.
            ArtDeliveryOrder.ShowWithArrival(submit);
            yield return null;
            yield return null;
            yield return OrderToolkitPointer.Click(quantity);
            yield return OrderToolkitPointer.Click(OrderToolkitPointer.Option(quantity, 3));
            yield return OrderToolkitPointer.Click(arrival);
            yield return OrderToolkitPointer.Click(OrderToolkitPointer.Option(arrival, 2));
            Require(Button(order, "Send my order").enabledInHierarchy, "Unlocked nine-work Float order is unavailable.");
            yield return OrderToolkitPointer.Click(Button(order, "Send my order"));
            Require(submissions == 1 && countSent == 9 && arrivalSent == ArtworkArrival.Float && !DorsatorGate.DeliveryOrderActive,
                "The typed pointer submission lost nine works or the Float arrival.");

            // The three-argument callback with a bool van cannot express Float, so the desk must
            // refuse a Float choice instead of sending it as something else.
            ArtDeliveryOrder.Show((count, source, van) => submissions++);
            yield return null;
            // Set directly without a click, since only the Send availability and the forced Send
            // matter here.
            arrival.index = 2;
            Require(!Button(order, "Send my order").enabledInHierarchy, "Legacy bool callback offered Float arrival.");
            typeof(ArtDeliveryOrder).GetMethod("Send", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(order, null);
            Require(submissions == 1 && DorsatorGate.DeliveryOrderActive, "Legacy callback silently downgraded Float arrival.");
        }
        finally
        {
            if (order != null) order.Close();
            ExhibitionState.Current = previous;
        }
    }

    /// <summary>
    /// Compares the centre of the option's bounds with the world bounds of the nearest ScrollView's
    /// content viewport.
    /// </summary>
    static void RequireOutsideViewport(VisualElement option)
    {
        var scroller = option.GetFirstAncestorOfType<ScrollView>();
        Require(scroller != null, "The artist list has no scrollable viewport.");
        var viewport = scroller.contentViewport.worldBound;
        Require(!viewport.Contains(option.worldBound.center),
            "The final artist must start outside the viewport to exercise real mouse-wheel scrolling.");
    }

    /// <summary>
    /// Opens the pause menu and follows each route by pointer: Controls and back, Get started,
    /// Order artwork, Gallery, Settings, Accessibility and Resume. Each must unpause and later
    /// return world input and the original Time.timeScale.
    /// </summary>
    static IEnumerator MenuRoutes(SmokePointerInput pointer, ExhibitionLoop exhibition)
    {
        var pause = Object.FindFirstObjectByType<PauseMenuManager>();
        var tutorial = Object.FindFirstObjectByType<TutorialManager>();
        var settings = Object.FindFirstObjectByType<SettingsManager>();
        var accessibility = Object.FindFirstObjectByType<AccessibilityManager>();
        // Routes are compared against this saved time scale, and finally restores it.
        float clock = Time.timeScale;
        try
        {
            pause.ShowMenu();
            yield return null;
            // Every uGUI button in the pause menu must be hit-testable by the pointer before any
            // route is taken.
            foreach (var button in pause.GetComponentsInChildren<UnityEngine.UI.Button>()) pointer.AssertReachable(button.gameObject);
            yield return pointer.Click(MenuButton(pause, "Controls").gameObject);
            // The Back to menu button is found by its TMP caption, while MenuButton finds buttons
            // by GameObject name.
            yield return pointer.Click(pause.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "Back to menu").gameObject);
            yield return pointer.Click(MenuButton(pause, "GetStarted").gameObject);
            Require(tutorial.IsTutorialActive && !pause.IsPaused && Time.timeScale == clock, "Get started pointer handoff failed.");
            // The tutorial is ended directly rather than by pointer, because only the handoff into
            // it is being tested.
            tutorial.EndTutorial();
            pause.ShowMenu();
            yield return null;
            yield return pointer.Click(MenuButton(pause, "OrderArtwork").gameObject);
            Require(DorsatorGate.DeliveryOrderActive && !pause.IsPaused, "Order artwork pointer handoff failed.");
            var order = Object.FindFirstObjectByType<ArtDeliveryOrder>();
            yield return OrderToolkitPointer.Click(Button(order, "Never mind · Esc"));
            Require(!DorsatorGate.WorldInputBlocked && Time.timeScale == clock, "Delivery cancel did not return world input and time.");
            pause.ShowMenu();
            yield return null;
            yield return pointer.Click(MenuButton(pause, "Gallery").gameObject);
            Require(DorsatorGate.ExhibitionActive && !pause.IsPaused, "Gallery desk pointer handoff failed.");
            yield return pointer.Click(exhibition.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("Return to gallery")).gameObject);
            pause.ShowMenu();
            yield return null;
            yield return pointer.Click(MenuButton(pause, "Settings").gameObject);
            Require(settings.IsOpen && !pause.IsPaused, "Settings pointer handoff failed.");
            yield return pointer.Click(settings.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "CANCEL").gameObject);
            Require(!settings.IsOpen && !DorsatorGate.WorldInputBlocked && Time.timeScale == clock, "Settings cancel did not return world input and time.");
            pause.ShowMenu();
            yield return null;
            yield return pointer.Click(MenuButton(pause, "Accessibility").gameObject);
            Require(accessibility.IsOpen && !pause.IsPaused, "Accessibility pointer handoff failed.");
            yield return pointer.Click(accessibility.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMP_Text>().text == "CLOSE").gameObject);
            Require(!accessibility.IsOpen && !DorsatorGate.WorldInputBlocked && Time.timeScale == clock,
                "Accessibility close did not return world input and time.");
            pause.ShowMenu();
            yield return null;
            yield return pointer.Click(MenuButton(pause, "Resume").gameObject);
            Require(!pause.IsPaused && !DorsatorGate.WorldInputBlocked && Time.timeScale == clock, "Resume pointer did not return world input and time.");
        }
        finally
        {
            // Never leave a held gate or overridden clock for the remaining
            // visual/runtime proofs if an interaction assertion throws.
            tutorial.EndTutorial();
            settings.CloseSettings();
            accessibility.CloseAccessibilityMenu();
            exhibition.Hide();
            pause.HideMenu();
            Time.timeScale = clock;
        }
    }

    /// <summary>
    /// Single throws unless exactly one button in the pause menu has that GameObject name.
    /// </summary>
    static UnityEngine.UI.Button MenuButton(PauseMenuManager pause, string id)
        => pause.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == id);

    /// <summary>
    /// Checks the delivery text whenever the desk is open, then writes a screenshot only if the
    /// command line has a -release-captures= argument. For example, -release-captures=out with
    /// "order-low-funds", 1280, 720 creates out and saves out/order-low-funds-1280x720.png.
    /// </summary>
    public static IEnumerator Capture(string name, int width, int height)
    {
        var order = Object.FindFirstObjectByType<ArtDeliveryOrder>();
        if (order != null && DorsatorGate.DeliveryOrderActive) AssertDeliveryText(order);
        string outputDirectory = System.Environment.GetCommandLineArgs().FirstOrDefault(value => value.StartsWith("-release-captures="));
        // Without the argument the coroutine ends after the text check, so captures are optional
        // while the checks still run.
        if (outputDirectory == null) yield break;
        string folder = outputDirectory.Substring("-release-captures=".Length);
        Directory.CreateDirectory(folder);
        yield return ReleaseMenuCapture.SaveFrame(Path.Combine(folder, name + "-" + width + "x" + height + ".png"), width, height);
    }

    /// <summary>
    /// Brief buttons are named by their zero-based index, so index 2 finds "Exhibition brief 2".
    /// </summary>
    static Button BriefButton(ArtDeliveryOrder order, int index)
        => order.View.Q<Button>("Exhibition brief " + index);

    /// <summary>
    /// Rebuilds the order from the dropdowns: quantity index into Quantities, artist index 0 as
    /// null or else the roster entry at index minus one sorted by FullName, and Arrival index 1 as
    /// van. For example, artist index 3 maps to the third name alphabetically.
    /// </summary>
    static void AssertBrief(DropdownField[] dropdowns, ArtOrderOptions.Brief expected)
    {
        int count = ArtOrderOptions.Quantities[dropdowns.Single(d => d.name == "How many?").index];
        int artistIndex = dropdowns.Single(d => d.name == "Artist").index;
        string artist = artistIndex == 0 ? null : WikimediaArtSource.Roster.OrderBy(a => a.FullName).ElementAt(artistIndex - 1).Source;
        bool van = dropdowns.Single(d => d.name == "Arrival").index == 1;
        Require(count == expected.Count && artist == expected.Source && van == expected.Van,
            "An exhibition brief did not configure its advertised quantity, real artist, and arrival.");
        // Every brief check also checks the labels and total of the open desk.
        AssertDeliveryText(Object.FindFirstObjectByType<ArtDeliveryOrder>());
    }

    /// <summary>
    /// Each delivery label must have text, visible non-zero bounds, and a measured text height no
    /// more than 2 units above its content height at the current width. The total must read ON HOLD
    /// when NeedsShow is true, or else the price formatted with N0.
    /// </summary>
    static void AssertDeliveryText(ArtDeliveryOrder order)
    {
        Require(order != null && DorsatorGate.DeliveryOrderActive, "Delivery text checks need an open order screen.");
        var heading = order.View.Q<Label>("Delivery heading");
        var total = order.View.Q<Label>("Delivery total");
        var note = order.View.Q<Label>("Delivery arrival note");
        foreach (var label in new[] { heading, total, note })
        {
            Require(label != null && !string.IsNullOrWhiteSpace(label.text), "A delivery label has no readable text.");
            Require(OrderToolkitPointer.Visible(label) && label.worldBound.width > 0f && label.worldBound.height > 0f,
                label.name + " has no visible layout.");
            // Measures text height with width limited to the content width and height left open,
            // so wrapped lines count toward the height.
            float need = label.MeasureTextSize(label.text, label.contentRect.width, VisualElement.MeasureMode.AtMost, 0, VisualElement.MeasureMode.Undefined).y;
            Require(need <= label.contentRect.height + 2f, label.name + " clips its text vertically.");
        }
        var state = ExhibitionState.Current;
        int count = ArtOrderOptions.Quantities[order.View.Q<DropdownField>("How many?").index];
        // Any artist index other than 0 is priced as a custom order.
        bool custom = order.View.Q<DropdownField>("Artist").index != 0;
        string expected = ArtOrderOptions.NeedsShow(state)
            ? "ON HOLD" : ExhibitionState.Price(count, custom).ToString("N0");
        Require(total.text.Trim() == expected,
            "Delivery total disagrees with the selected order or recovery state: expected " + expected + ", got " + total.text + ".");
    }

    /// <summary>
    /// Single throws if no button, or more than one button, has that caption, so desk captions must
    /// be unique.
    /// </summary>
    static Button Button(ArtDeliveryOrder order, string caption)
        => order.View.Query<Button>().ToList().Single(button => button.text == caption);

    static void Require(bool condition, string message)
    {
        // The exception ends the coroutine that called it and runs the finally blocks of every
        // enclosing iterator that has one.
        if (!condition) throw new System.InvalidOperationException(message);
    }
}
