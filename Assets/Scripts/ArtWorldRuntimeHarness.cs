/*
 * Runs a fixed sequence of runtime smoke scenarios against the live scene's singletons and UI, and
 * reports one pass or fail. Run steps the Scenarios iterator by hand with a stack, so any nested
 * IEnumerator a scenario yields runs inline, and an exception thrown by Require anywhere in the
 * chain is caught and logged. The shared scenario field labels each stage for Pass and for the
 * failure log. Each scenario restores the global state it changes (time scale, cursor,
 * PlayerPrefs, random state, camera pose, spawned objects) in finally blocks. The order matters:
 * the startup checks must run before anything spawns cards, and the delivery service captured at
 * startup is reused by the last scenario.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ArtWorldRuntimeHarness
{
    /// <summary>
    /// Label of the stage in progress, assigned before each stage. A failure is reported under
    /// whichever label was assigned last, so a throw inside a nested harness is blamed on the stage
    /// that yielded it.
    /// </summary>
    string scenario;

    /// <summary>
    /// Reset to false when Run starts and set to true only after every stacked enumerator finishes
    /// without an exception, so a caller reads it once the coroutine ends.
    /// </summary>
    public bool Passed { get; private set; }

    /// <summary>
    /// A C# iterator cannot place yield return inside a try that has a catch clause. So each
    /// MoveNext is wrapped on its own, and the yield happens outside that inner try. This lets a
    /// failure at any nesting depth be caught, named and turned into a clean stop instead of an
    /// unhandled coroutine exception.
    /// </summary>
    public IEnumerator Run()
    {
        Passed = false;
        // Iterators run lazily, so this guard throws on the caller's first MoveNext, before any
        // scenario touches the scene.
        if (!DorsatorSystems.IsSmokeTest)
            throw new InvalidOperationException("Runtime harness requires an isolated smoke session.");
        // The top of the stack is always the innermost running iterator. Scenarios is the root,
        // and each nested harness or WaitUntil is pushed above its caller.
        var stack = new Stack<IEnumerator>(); stack.Push(Scenarios());
        try
        {
            while (stack.Count > 0)
            {
                object current = null; Exception failure = null; bool advanced = false;
                // Only the top enumerator is advanced. Its exception is captured instead of
                // rethrown so it can be logged with the scenario label.
                try { advanced = stack.Peek().MoveNext(); if (advanced) current = stack.Peek().Current; }
                catch (Exception exception) { failure = exception; }
                // Leaving here keeps Passed false. The outer finally then disposes every
                // enumerator still stacked, which runs their pending finally blocks so each
                // scenario still restores the state it changed.
                if (failure != null) { Debug.LogError("[RuntimeHarness] FAIL " + scenario + ": " + failure); yield break; }
                // An exhausted iterator is popped and disposed. The next pass resumes its parent
                // just after the yield that produced it.
                if (!advanced) { (stack.Pop() as IDisposable)?.Dispose(); continue; }
                // A nested IEnumerator is pushed and stepped on the next pass instead of being
                // handed out. Anything else (null, WaitForSeconds) goes to the caller's scheduler.
                // For example, DeliveryLifecycle yields WaitUntil, which is pushed, and each null
                // it yields then passes out as one frame.
                if (current is IEnumerator nested) stack.Push(nested); else yield return current;
            }
            Passed = true; Debug.LogWarning("[RuntimeHarness] PASS all scenarios");
        }
        finally { while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose(); }
    }

    /// <summary>
    /// Each stage assigns scenario, runs, then logs Pass. The first Require that fails ends the
    /// whole run, so later stages never see state left by a failed one.
    /// </summary>
    IEnumerator Scenarios()
    {
        scenario = "startup idempotency";
        // Any non-null CardData at this point means cards exist before the harness has spawned
        // anything.
        Require(!CardData.All.Any(c => c != null), "Smoke startup restored artworks from an earlier run.");
        Require(!DorsatorSessionState.HasRestoredSession, "Smoke startup restored a player pose from an earlier preview.");
        // Both instances are captured before reinstalling, so the checks below catch replacement
        // as well as duplication.
        var delivery = ArtDelivery.Instance; var exhibition = UnityEngine.Object.FindFirstObjectByType<ExhibitionLoop>();
        // Installing three more times must leave the same singleton reference and exactly one
        // object of each type.
        for (int i = 0; i < 3; i++) { ArtDelivery.Install(); ExhibitionLoop.Install(); }
        Require(ArtDelivery.Instance == delivery && UnityEngine.Object.FindObjectsByType<ArtDelivery>(FindObjectsSortMode.None).Length == 1,
            "Repeated installation duplicated the delivery service.");
        Require(UnityEngine.Object.FindFirstObjectByType<ExhibitionLoop>() == exhibition && UnityEngine.Object.FindObjectsByType<ExhibitionLoop>(FindObjectsSortMode.None).Length == 1,
            "Repeated installation duplicated the exhibition service.");
        Pass();

        scenario = "modal lifecycle";
        yield return ModalLifecycle(exhibition); Pass();

        scenario = "order slip affordability and stale submission";
        yield return OrderSlipChoices(); Pass();

        scenario = "delivery menu actual pointer clicks";
        yield return OrderMenuPointerHarness.Run(); Pass();

        scenario = "visitor thought bubbles";
        yield return VisitorReactionHarness.Run(); Pass();

        scenario = "toy visitor feelings";
        yield return ToyVisitorRuntimeHarness.Run(); Pass();

        scenario = "card intents, resting saves, and cloning";
        yield return CardLifecycle(); Pass();

        scenario = "wall-only pinning and release";
        yield return WallPinRuntimeHarness.Run(); Pass();

        scenario = "delivery spawn containment";
        yield return DeliveryContainment(); Pass();

        scenario = "delivery completion and busy rejection";
        // Receives the delivery instance captured at startup, which the installation checks proved
        // is still the only one.
        yield return DeliveryLifecycle(delivery); Pass();
    }

    /// <summary>
    /// Runs three open/close cycles on both modal surfaces. Cycle 1 disables the component instead
    /// of calling Hide or Close, so the disable path must release the pause, input gate and cursor
    /// exactly as an explicit close does.
    /// </summary>
    IEnumerator ModalLifecycle(ExhibitionLoop exhibition)
    {
        var player = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
        var interaction = UnityEngine.Object.FindFirstObjectByType<CardInteraction>();
        // The caller's time scale and cursor state are saved so the finally can put them back even
        // if a check throws mid-cycle.
        float previousTime = Time.timeScale;
        var cursor = Cursor.lockState; bool visible = Cursor.visible;
        try
        {
            for (int cycle = 0; cycle < 3; cycle++)
            {
                // A time scale of 0.65 rather than 1 shows whether closing restores the previous
                // value or just a default. Show is called twice to test idempotence, and one frame
                // passes before the checks.
                Time.timeScale = 0.65f; exhibition.Show(); exhibition.Show(); yield return null;
                Require(Time.timeScale == 0 && DorsatorGate.ExhibitionActive && !player.canMove && !interaction.enabled,
                    "Exhibition desk does not own pause and input.");
                Require(exhibition.GetComponentsInChildren<Canvas>().Length == 1, "Repeated Show leaked a canvas.");
                if (cycle == 1) exhibition.enabled = false; else exhibition.Hide();
                yield return null;
                Require(!DorsatorGate.ExhibitionActive && Time.timeScale == 0.65f && player.canMove && interaction.enabled,
                    "Closing/disabling the exhibition desk failed to restore time or input (cycle " + cycle + ").");
                Require(Cursor.lockState == cursor && Cursor.visible == visible, "Exhibition desk failed to restore cursor state.");
                // Re-enabling here lets the next cycle, and the finally, start from an enabled
                // desk.
                exhibition.enabled = true;

                int submitted = 0;
                // Both Show calls register a counting callback. The instance is looked up between
                // them, and the later checks require the second call to reuse that same object
                // with one UIDocument.
                ArtDeliveryOrder.Show((count, source, van) => submitted++);
                var order = UnityEngine.Object.FindFirstObjectByType<ArtDeliveryOrder>();
                ArtDeliveryOrder.Show((count, source, van) => submitted++);
                yield return null;
                Require(DorsatorGate.DeliveryOrderActive && !player.canMove && !interaction.enabled, "Order slip failed to block player input.");
                Require(order.Document != null && order.View.panel != null &&
                    order.GetComponentsInChildren<UnityEngine.UIElements.UIDocument>(true).Length == 1 &&
                    order.GetComponentsInChildren<Canvas>(true).Length == 0,
                    "Repeated Show must keep one UI Toolkit document and no legacy order canvas.");
                if (cycle == 1) order.enabled = false; else order.Close();
                yield return null;
                // Cancelling or disabling is never a submission, so neither callback may have run.
                Require(submitted == 0 && !DorsatorGate.DeliveryOrderActive && !DorsatorGate.WorldInputBlocked,
                    "Cancel/disable submitted an order or left a stuck input gate.");
                Require(player.canMove && interaction.enabled && Cursor.lockState == cursor && Cursor.visible == visible,
                    "Order slip failed to restore player/cursor state.");
                order.enabled = true;
            }
        }
        finally
        {
            // Runs after a failure too, whether raised here or at the stage's disposal by Run. It
            // closes any open slip and restores time and cursor regardless of where the cycle
            // stopped.
            exhibition.Hide(); exhibition.enabled = true;
            var cleanupOrder = UnityEngine.Object.FindFirstObjectByType<ArtDeliveryOrder>();
            if (cleanupOrder != null) { cleanupOrder.Close(); cleanupOrder.enabled = true; }
            Time.timeScale = previousTime; Cursor.lockState = cursor; Cursor.visible = visible;
        }
    }

    /// <summary>
    /// Drives the order slip's non-public Surprise and Send methods by reflection against a
    /// fabricated ExhibitionState. It checks affordability filtering, rejection of stale clicks,
    /// reaction to funds and show changes, and that the last submitted choices are remembered.
    /// </summary>
    IEnumerator OrderSlipChoices()
    {
        var previousState = ExhibitionState.Current;
        var random = UnityEngine.Random.state;
        // GetInt and GetString return defaults for missing keys, so key existence is recorded
        // separately. The finally then deletes keys that did not exist instead of writing defaults
        // into them.
        bool hadQuantity = PlayerPrefs.HasKey("ArtOrder.Quantity");
        bool hadArtist = PlayerPrefs.HasKey("ArtOrder.Artist");
        bool hadVan = PlayerPrefs.HasKey("ArtOrder.Van");
        bool hadArrival = PlayerPrefs.HasKey("ArtOrder.Arrival");
        int savedArrival = PlayerPrefs.GetInt("ArtOrder.Arrival");
        int savedQuantity = PlayerPrefs.GetInt("ArtOrder.Quantity");
        int savedVan = PlayerPrefs.GetInt("ArtOrder.Van");
        string savedArtist = PlayerPrefs.GetString("ArtOrder.Artist");
        ArtDeliveryOrder order = null;
        try
        {
            // The checks below expect a budget of 18 with the van unlocked to allow only the first
            // quantity option, while still allowing both the mixed and the specific-artist
            // choices.
            var state = new ExhibitionState { funds = 18, orders = 1 };
            state.progression = new GalleryProgressionState();
            state.progression.unlocked.Add("arrival_van");
            ExhibitionState.Current = state;
            int submissions = 0, sentCount = 0; string sentSource = null; bool sentVan = false;
            Action<int, string, bool> submitted = (count, source, van) => { submissions++; sentCount = count; sentSource = source; sentVan = van; };
            ArtDeliveryOrder.Show(submitted);
            order = UnityEngine.Object.FindFirstObjectByType<ArtDeliveryOrder>();
            yield return null;
            // Controls are found through UI Toolkit's Q by element name. A renamed element returns
            // null and fails at its first use.
            var surprise = order.View.Q<UnityEngine.UIElements.Button>("Surprise me");
            var send = order.View.Q<UnityEngine.UIElements.Button>("Send my order");
            var quantity = order.View.Q<UnityEngine.UIElements.DropdownField>("How many?");
            var artist = order.View.Q<UnityEngine.UIElements.DropdownField>("Artist");

            // A fixed seed makes the 64 Surprise draws repeatable. The previous random state is
            // restored in the finally.
            UnityEngine.Random.InitState(971);
            // If Surprise is renamed, GetMethod returns null and Invoke throws, so the stage fails
            // instead of passing silently.
            var surpriseMethod = typeof(ArtDeliveryOrder).GetMethod("Surprise", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            bool mixedSeen = false, artistSeen = false;
            for (int i = 0; i < 64; i++)
            {
                surpriseMethod.Invoke(order, null);
                Require(quantity.index == 0 && send.enabledInHierarchy, "Surprise me selected an unaffordable order.");
                // Artist index 0 counts as the mixed choice and higher indices as specific
                // artists. Both kinds must appear among the draws.
                mixedSeen |= artist.index == 0; artistSeen |= artist.index > 0;
            }
            Require(mixedSeen && artistSeen, "Affordable surprises lost either mixed or artist choices.");
            Require(state.funds == 18 && state.orders == 1 && submissions == 0, "Browsing spent funds or submitted art.");

            // Funds drop with no frame passing, so Send acts on controls still enabled from
            // before, which is the stale-click case. Send must recheck funds, keep the slip open
            // and disable itself.
            state.funds = 0;
            typeof(ArtDeliveryOrder).GetMethod("Send", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(order, null);
            Require(submissions == 0 && DorsatorGate.DeliveryOrderActive && !send.enabledInHierarchy,
                "A stale Send click submitted or closed an invalid order.");
            Require(!surprise.enabledInHierarchy, "An impossible surprise remains enabled.");
            // A rejected order must leave each preference key's existence and value exactly as
            // snapshotted.
            Require(PlayerPrefs.HasKey("ArtOrder.Quantity") == hadQuantity && PlayerPrefs.HasKey("ArtOrder.Artist") == hadArtist &&
                PlayerPrefs.HasKey("ArtOrder.Van") == hadVan && PlayerPrefs.GetInt("ArtOrder.Quantity") == savedQuantity &&
                PlayerPrefs.GetInt("ArtOrder.Van") == savedVan && PlayerPrefs.GetString("ArtOrder.Artist") == savedArtist,
                "A rejected order wrote player preferences.");
            Require(PlayerPrefs.HasKey("ArtOrder.Arrival") == hadArrival && PlayerPrefs.GetInt("ArtOrder.Arrival") == savedArrival,
                "A rejected order wrote an arrival preference.");

            // One frame is enough for the slip to notice the raised funds and re-enable its
            // controls.
            state.funds = 120;
            yield return null;
            Require(send.enabledInHierarchy && surprise.enabledInHierarchy, "Order controls did not recover after funds changed.");
            // An opened show must disable ordering even though funds are ample.
            state.opened = true;
            yield return null;
            Require(!send.enabledInHierarchy && !surprise.enabledInHierarchy,
                "Order controls did not update when a show opened.");
            state.opened = false; yield return null;

            quantity.index = 1; artist.index = 1;
            var arrival = order.View.Q<UnityEngine.UIElements.DropdownField>("Arrival");
            // Artist index 1 is expected to map to the first roster entry when sorted by FullName,
            // because index 0 is the mixed choice. The check also requires quantity index 1 to
            // send a count of 3.
            arrival.index = 1; string artistSource = WikimediaArtSource.Roster.OrderBy(a => a.FullName).First().Source;
            typeof(ArtDeliveryOrder).GetMethod("Send", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(order, null);
            // The second Send must be a no-op, so exactly one submission is counted.
            typeof(ArtDeliveryOrder).GetMethod("Send", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(order, null);
            Require(submissions == 1 && sentCount == 3 && sentSource == artistSource && sentVan && !DorsatorGate.DeliveryOrderActive,
                "Successful Send lost choices, duplicated its callback, or retained input.");
            yield return null;
            // Reopening reads back the same element references queried earlier, so this check also
            // relies on the slip keeping those elements across Close and Show.
            ArtDeliveryOrder.Show(submitted); yield return null;
            Require(quantity.index == 1 && artist.index == 1 && arrival.index == 1, "Reopening the order slip did not remember the last submitted choices.");
        }
        finally
        {
            // Close comes first so the slip releases its gates before the state it was reading is
            // swapped back. Save then flushes the restored preferences.
            if (order != null) order.Close();
            ExhibitionState.Current = previousState;
            UnityEngine.Random.state = random;
            if (hadQuantity) PlayerPrefs.SetInt("ArtOrder.Quantity", savedQuantity); else PlayerPrefs.DeleteKey("ArtOrder.Quantity");
            if (hadArtist) PlayerPrefs.SetString("ArtOrder.Artist", savedArtist); else PlayerPrefs.DeleteKey("ArtOrder.Artist");
            if (hadVan) PlayerPrefs.SetInt("ArtOrder.Van", savedVan); else PlayerPrefs.DeleteKey("ArtOrder.Van");
            if (hadArrival) PlayerPrefs.SetInt("ArtOrder.Arrival", savedArrival); else PlayerPrefs.DeleteKey("ArtOrder.Arrival");
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Builds one fixture card in an isolated spot, aims the real camera at it, and walks it
    /// through pickup, the delivery slip, saving, pin preview, inspection, drop and cloning. Events
    /// for the fixture's id are collected in beats so each outcome can be counted.
    /// </summary>
    IEnumerator CardLifecycle()
    {
        var manager = CardManager.Instance;
        manager.ClearAllCards(); yield return null;
        var spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
        var interaction = UnityEngine.Object.FindFirstObjectByType<CardInteraction>();
        var player = interaction.GetComponent<FirstPersonController>();
        var camera = interaction.GetComponentInChildren<Camera>();
        var inspect = DorsatorInspect.Instance;
        var cameraPosition = camera.transform.localPosition; var cameraRotation = camera.transform.localRotation; bool moving = player.canMove;
        GameObject fixture = null, clone = null;
        var beats = new List<CardInteractionEventType>();
        Action<CardInteractionEventData> observe = data => { if (data.cardId == "lifecycle-fixture") beats.Add(data.type); };
        CardInteractionEvents.Raised += observe;
        try
        {
            // Freezing the player keeps the camera pose set below from being overwritten by
            // movement.
            player.canMove = false;
            // At (0,100,0) with identity rotation the camera looks along +z. The fixture placed at
            // (0,100,2) is therefore 2 units straight ahead, far above the gallery.
            camera.transform.SetPositionAndRotation(new Vector3(0, 100, 0), Quaternion.identity);
            fixture = UnityEngine.Object.Instantiate(spawner.cardPrefab);
            var card = fixture.GetComponent<CardData>();
            card.Initialize(Record("lifecycle-fixture")); card.SetFrameStyle(2);
            fixture.transform.SetPositionAndRotation(new Vector3(0, 100, 2), Quaternion.Euler(-90, 0, 0));
            // The card is kinematic so it stays put. Its position here is the resting pose the
            // save checks expect.
            fixture.GetComponent<Rigidbody>().isKinematic = true;
            var restingPosition = fixture.transform.position;
            // Colliders are synced now so the focus raycast sees the fixture where it was just
            // placed.
            Physics.SyncTransforms();  // assert the intended mesh pose, not last frame's tree
            // The private targeter is read by reflection and ticked once by hand, so focus is
            // resolved on this frame instead of a later Update.
            var resolver = (CardFocusTargeter)typeof(CardInteraction).GetField("cardFocusTargeter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(interaction);
            resolver.SetActive(true); resolver.Tick(false, true);
            Require(interaction.FocusedCard == fixture, "Real aim ray failed to focus the fixture.");

            Require(interaction.SubmitIntent(Intent(CardActionIntentType.PrimaryDown)), "Pickup intent was rejected.");
            // Pickup completes over several frames. The wait uses real time and fails after 3
            // seconds.
            yield return WaitUntil(() => interaction.SessionState == CardInteractionState.Held, 3f, "pickup completion");
            Require(interaction.HeldCard == fixture && fixture.GetComponent<Rigidbody>().isKinematic, "Pickup failed to establish kinematic hand ownership.");
            ArtDeliveryOrder.Show((count, source, van) => { }); yield return null;
            Require(interaction.HeldCard == fixture && fixture.GetComponent<Rigidbody>().isKinematic && !interaction.enabled,
                "Opening the delivery slip dropped the carried work.");
            UnityEngine.Object.FindFirstObjectByType<ArtDeliveryOrder>().Close(); yield return null;
            Require(interaction.HeldCard == fixture && interaction.enabled, "Closing the delivery slip lost carried-work ownership.");
            // While the card is held, its resting pose must still be the pre-pickup position
            // rather than the hand position.
            Require(interaction.TryGetRestingPose(fixture, out var intendedPosition, out _, out bool wallMounted) && intendedPosition == restingPosition && !wallMounted,
                "Held card lost its resting save pose.");
            manager.SaveCardPositions();
            // Single throws when there are zero or several entries for the id, so a missing or
            // duplicated save also fails the stage.
            var saved = manager.LoadCardPositions().Single(c => c.cardId == card.id);
            Require(saved.position == restingPosition && saved.frameStyle == 2, "Actual held-card save used the hand pose or dropped frame style.");

            Require(interaction.SubmitIntent(Intent(CardActionIntentType.PinStart)), "Pin preview did not start.");
            // Inspection must refuse to start while a pin preview owns the card.
            Require(!inspect.SubmitIntent(Intent(CardActionIntentType.InspectToggle)), "Inspection stole a pin-preview session.");
            Require(interaction.SubmitIntent(Intent(CardActionIntentType.PinCancel)), "Pin cancel failed.");
            Require(interaction.HeldCard == fixture && !DorsatorGate.PlacementActive, "Pin cancel lost ownership or left the placement gate.");

            Require(inspect.SubmitIntent(Intent(CardActionIntentType.InspectToggle)), "Inspect intent was rejected.");
            Require(DorsatorGate.InspectActive, "Inspection did not own its input gate.");
            Require(inspect.SubmitIntent(Intent(CardActionIntentType.InspectFlip)), "Inspect flip was rejected.");
            Require(inspect.SubmitIntent(Intent(CardActionIntentType.InspectClose)), "Inspect close was rejected.");
            yield return WaitUntil(() => !DorsatorGate.InspectActive, 3f, "inspect closing");
            Require(interaction.HeldCard == fixture, "Inspection released the held card.");

            // PrimaryDown while holding drops the card, which must become non-kinematic and
            // unparented.
            Require(interaction.SubmitIntent(Intent(CardActionIntentType.PrimaryDown)), "Drop intent failed.");
            yield return null;
            Require(interaction.HeldCard == null && !fixture.GetComponent<Rigidbody>().isKinematic && fixture.transform.parent == null,
                "Drop failed to return the card to independent physics.");
            // Each listed beat must fire exactly once. PinCancel and other event types are not
            // counted.
            foreach (var beat in new[] { CardInteractionEventType.PickupStarted, CardInteractionEventType.PickupCompleted,
                CardInteractionEventType.PinStarted, CardInteractionEventType.InspectStarted, CardInteractionEventType.InspectFlipped,
                CardInteractionEventType.InspectFinished, CardInteractionEventType.Dropped })
                Require(beats.Count(b => b == beat) == 1, "Expected one outcome event: " + beat);

            // The source is locked before cloning so the copy's locked state can be checked.
            card.SetLocked(true);
            clone = manager.SpawnCard(card, new Vector3(3, 100, 2)); var copy = clone.GetComponent<CardData>();
            // 0.6 and 0.8 are the fixture size set by Record, and the author comes from its
            // byline.
            Require(copy.GetArtWidthM() == .6 && copy.GetArtHeightM() == .8 && copy.GetFrameStyle() == 2 && copy.IsLocked() && copy.GetAuthor() == "Fixture artist",
                "Live cloning lost artwork metadata or presentation.");
            // Clearing the clone's tags must leave the source's single tag, which proves the list
            // is not shared.
            copy.GetTags().Clear(); Require(card.GetTags().Count == 1, "Clone edits mutated the source card.");
        }
        finally
        {
            CardInteractionEvents.Raised -= observe;
            // Object.Destroy takes effect at the end of the frame. The trailing yield below lets
            // both cards be gone before the next stage runs.
            if (clone != null) UnityEngine.Object.Destroy(clone);
            if (fixture != null) UnityEngine.Object.Destroy(fixture);
            camera.transform.localPosition = cameraPosition; camera.transform.localRotation = cameraRotation;
            player.canMove = moving;
        }
        yield return null;
    }

    /// <summary>
    /// Spawns four imported cards hard against the receiving room's corners and checks that each
    /// lands inside it. For example, i = 0 places a 2.4 by 1.7 card at the left edge near the
    /// ceiling, and i = 3 places a default-size card at the right edge near the floor, both at the
    /// back wall.
    /// </summary>
    IEnumerator DeliveryContainment()
    {
        var spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
        var receiving = ArtWorldLayout.Current.receiving; var spawned = new List<GameObject>();
        try
        {
            for (int i = 0; i < 4; i++)
            {
                var record = Record("delivery-boundary-" + i);
                if (i % 2 == 0) { record.art_width_m = 2.4; record.art_height_m = 1.7; }
                // Each point sits 0.01 inside a wall and inside the floor or ceiling, so placement
                // must push the card inward.
                Vector3 deliveryPoint = receiving.center.V + new Vector3(
                    (i < 2 ? -1 : 1) * (receiving.width / 2f - 0.01f),
                    i % 2 == 0 ? receiving.height - .01f : .01f,
                    -receiving.depth / 2f + .01f);
                spawner.SpawnImportedCards(new List<ArtworkRecord> { record }, deliveryPoint, 0, 0, false, 2, false);
                // Single requires exactly one spawned card with this id.
                var spawnedCard = CardData.All.Single(c => c != null && c.id == record.id);
                var card = spawnedCard.gameObject; spawned.Add(card);
                // Freezing the card before reading renderer bounds stops physics from moving it
                // between spawn and the check.
                card.GetComponent<Rigidbody>().isKinematic = true;
                var bounds = card.GetComponent<Renderer>().bounds;
                // The horizontal sides need about 0.25 of clearance from the room centre's
                // extents. The vertical check uses absolute heights of 0.049 and height minus
                // 0.049, so it treats the room floor as world y 0.
                Require(bounds.min.x >= receiving.center.x - receiving.width / 2f + .249f && bounds.max.x <= receiving.center.x + receiving.width / 2f - .249f &&
                    bounds.min.z >= receiving.center.z - receiving.depth / 2f + .249f && bounds.max.z <= receiving.center.z + receiving.depth / 2f - .249f &&
                    bounds.min.y >= .049f && bounds.max.y <= receiving.height - .049f,
                    "Imported physical card crossed a receiving wall, floor or ceiling.");
            }
        }
        finally
        {
            foreach (var card in spawned) if (card != null) UnityEngine.Object.Destroy(card);
        }
        yield return null;
    }

    /// <summary>
    /// An idle service must accept a batch, reject an overlapping one without calling its
    /// callbacks, deliver every record in order and complete exactly once. It must also reject an
    /// empty batch without becoming busy.
    /// </summary>
    IEnumerator DeliveryLifecycle(ArtDelivery delivery)
    {
        var received = new List<string>(); int completed = 0, rejectedCallbacks = 0;
        var records = new List<ArtworkRecord> { Record("delivery-a"), Record("delivery-b"), Record("delivery-c") };
        Require(delivery.DeliverJoyfully(records, (delivered, point) => received.AddRange(delivered.Select(r => r.id)), () => completed++),
            "An idle delivery service rejected a local batch.");
        Require(!delivery.DeliverJoyfully(records, (_, __) => rejectedCallbacks++, () => rejectedCallbacks++),
            "Busy delivery accepted an overlapping batch.");
        // The wait is capped at 8 real seconds. Completion and the idle flag must both hold before
        // it ends.
        yield return WaitUntil(() => completed == 1 && !delivery.IsBusy, 8f, "delivery completion");
        Require(received.SequenceEqual(new[] { "delivery-a", "delivery-b", "delivery-c" }) && rejectedCallbacks == 0,
            "Delivery duplicated/lost work or invoked a rejected callback.");
        // The extra half second gives a late duplicate completion time to show up.
        yield return new WaitForSeconds(.5f); Require(completed == 1, "Delivery completion fired twice.");
        Require(!delivery.DeliverJoyfully(new List<ArtworkRecord>(), (_, __) => rejectedCallbacks++, () => rejectedCallbacks++) && rejectedCallbacks == 0 && !delivery.IsBusy,
            "An empty batch consumed a delivery lifecycle.");
    }

    /// <summary>
    /// Fixture records default to a 0.6 by 0.8 painting with the single tag "fixture" and the
    /// byline "Fixture artist", which the clone check reads back through GetAuthor.
    /// </summary>
    static ArtworkRecord Record(string id) => new()
    {
        id = id, title = "Local fixture", type = "painting", art_width_m = .6, art_height_m = .8,
        tags = new List<string> { "fixture" }, metadata = new Metadata { contentExtraction = new ContentExtractionMetadata { byline = "Fixture artist" } }
    };
    static CardActionIntent Intent(CardActionIntentType type) => new(type, CardActionIntentSource.Replay);
    /// <summary>
    /// The wait runs on real time, so it still ends under a zero time scale. On timeout, Require
    /// throws and Run reports the failure.
    /// </summary>
    static IEnumerator WaitUntil(Func<bool> condition, float seconds, string operation)
    {
        float deadline = Time.realtimeSinceStartup + seconds;
        while (!condition()) { Require(Time.realtimeSinceStartup < deadline, "Timed out: " + operation); yield return null; }
    }
    void Pass() => Debug.LogWarning("[RuntimeHarness] PASS " + scenario);
    static void Require(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }
}
