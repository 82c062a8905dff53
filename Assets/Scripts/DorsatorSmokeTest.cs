/*
 * Runs a scripted end-to-end check of the game inside a running build and reports the result
 * through the process exit code. DorsatorSystems.Install runs once the first scene has loaded and
 * installs the shared views and input support; when the command line contains "-smoketest", it
 * also creates a persistent object carrying DorsatorSmokeTest. That component's Start coroutine
 * waits, then either hands control to a harness chosen by a further flag or runs the default
 * sequence: fonts, route physics, tutorial, delivery menu, exhibition menu, a staged sale and
 * refusal, then a reload from disk. Most failed checks log an error and quit with code 1, and a
 * full pass quits with 0. A SmokeLogGuard created in Awake collects logged errors, and the
 * sequence consults it before it reports a pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Added at runtime by DorsatorSystems.Install and kept across scene loads. Each failing check ends
/// the coroutine at once, so later checks can assume every earlier one passed.
/// </summary>
public class DorsatorSmokeTest : MonoBehaviour
{
    /// <summary>
    /// Created in Awake, so it is already collecting during Start's initial wait. It is read only
    /// on the joy-ui-check path and at the very end of the default sequence.
    /// </summary>
    private SmokeLogGuard errors;

    private void Awake() => errors = new SmokeLogGuard();

    private void OnDestroy() => errors?.Dispose();

    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine, so each yield spreads the checks over frames
    /// and real time.
    /// </summary>
    private IEnumerator Start()
    {
        Debug.LogWarning("[SmokeTest] armed");
        // Unscaled wait, so it still elapses if Time.timeScale is zero. Every check starts after
        // ten real seconds of scene startup.
        yield return new WaitForSecondsRealtime(10f);
        // A requested room preview takes priority over every test and exits with success without
        // running any check.
        if (RoomPreviewCapture.Requested())
        {
            Application.Quit(0);
            yield break;
        }

        // Mode flags are tested in this order, and the first match runs alone and ends the
        // coroutine. These branches do not quit here, so the exit depends on the harness.
        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-gamepadcheck"))
        {
            yield return GamepadRuntimeHarness.Run();
            yield break;
        }
        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-progressiontest"))
        {
            yield return GalleryProgressionRuntimeHarness.Run();
            yield break;
        }

        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-parceltest"))
        {
            yield return ArtParcelRuntimeHarness.Run();
            yield break;
        }

        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-art-cache-check"))
        {
            yield return OfflineArtworkHarness.Run();
            yield break;
        }

        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-thumbnailtest"))
        {
            yield return LiveThumbnailHarness.Run();
            yield break;
        }

        // A fresh ExhibitionState keeps the manual session apart from earlier progress. This
        // branch returns without quitting, so the build stays open for a person to play.
        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-manual-playtest"))
        {
            ExhibitionState.Current = new ExhibitionState();
            if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-at-gallery-button"))
            {
                var console = UnityEngine.Object.FindFirstObjectByType<GalleryConsole>();
                var manualPlayer = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
                var manualBody = manualPlayer.GetComponent<CharacterController>();
                // The CharacterController is switched off while the transform is moved, because an
                // active controller can override a direct position change.
                manualBody.enabled = false;
                // A CharacterController capsule bottom sits at transform.y + center.y - height/2,
                // so this puts the feet 0.05 above y = 0. Example: height 2 and center.y 1 give y
                // = 1 - 1 + 0.05 = 0.05.
                float y = manualBody.height * 0.5f - manualBody.center.y + 0.05f;
                // Stands 2.4 m along +z from the console, turned 180 degrees to face back toward
                // it, with movement frozen and the camera aimed at the button.
                manualPlayer.transform.SetPositionAndRotation(
                    new Vector3(console.InteractionPoint.x, y, console.InteractionPoint.z + 2.4f),
                    Quaternion.Euler(0f, 180f, 0f));
                manualBody.enabled = true;
                manualPlayer.canMove = false;
                Camera.main.transform.LookAt(console.InteractionPoint);
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                yield break;
            }
            var deliverySpawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
            // Connects the order menu to the real spawner, so choices made by hand place actual
            // deliveries.
            ArtDeliveryOrder.ShowWithArrival((count, source, arrival) =>
                deliverySpawner.RequestArtworkDelivery(count, source, arrival));
            Debug.LogWarning("[SmokeTest] Manual playtest ready: isolated save, real delivery controls.");
            yield break;
        }

        // The default path and joy-ui-check both require this lifecycle harness to pass first.
        ArtWorldRuntimeHarness lifecycle = new ArtWorldRuntimeHarness();
        yield return lifecycle.Run();
        if (!lifecycle.Passed)
        {
            Application.Quit(1);
            yield break;
        }
        // Stops after the lifecycle harness. It passes only if the guard recorded no errors during
        // startup and the harness.
        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-joy-ui-check"))
        {
            if (errors.Failed)
            {
                Debug.LogError("[JoyPlaytest] UI check logged errors:\n" + errors.Report);
                Application.Quit(1);
                yield break;
            }
            Debug.LogWarning("JOY UI CHECK COMPLETE");
            Application.Quit(0);
            yield break;
        }
        // Inactive labels are included. A label with no font, or with a font whose name does not
        // start with "IBM Plex Sans", fails the run.
        foreach (var label in UnityEngine.Object.FindObjectsByType<TMP_Text>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (label.font == null || !label.font.name.StartsWith("IBM Plex Sans"))
            {
                Debug.LogError($"[SmokeTest] NON-PLEX TEXT: {label.name}");
                Application.Quit(1);
                yield break;
            }
        }
        // Legacy world TextMesh objects must use exactly the DorsatorUI.Font object, not just a
        // font with a matching name.
        foreach (var mesh in UnityEngine.Object.FindObjectsByType<TextMesh>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (mesh.font != DorsatorUI.Font)
            {
                Debug.LogError($"[SmokeTest] DEFAULT WORLD FONT: {mesh.name}");
                Application.Quit(1);
                yield break;
            }
        }
        Debug.LogWarning("[SmokeTest] Plex Sans assigned to UI, cards, and world text");

        // Both points lie on the x = 0 centre line at 1.4 m height. Only their separation and
        // direction are used for the sweep.
        Vector3 warehouse = new Vector3(0f, 1.4f, ArtWorldLayout.WarehouseCenter.z);
        Vector3 gallery = new Vector3(0f, 1.4f, ArtWorldLayout.GalleryCenter.z);
        CharacterController body =
            UnityEngine.Object.FindFirstObjectByType<FirstPersonController>().GetComponent<CharacterController>();
        // Scales the controller to world size. The radius uses the larger horizontal scale, and
        // the height is at least one diameter so the capsule's two sphere centres do not cross.
        // Example: radius 0.5 with scale x 2 gives 1.0; height 1.8 at scale 1 is then raised to
        // 2.0.
        float walkerRadius = body.radius * Mathf.Max(
            Mathf.Abs(body.transform.lossyScale.x), Mathf.Abs(body.transform.lossyScale.z));
        float walkerHeight = Mathf.Max(walkerRadius * 2f,
            body.height * Mathf.Abs(body.transform.lossyScale.y));
        // The capsule starts 0.1 m above the floor, so floor contact is not reported as a blocker.
        // Its bottom sphere centre is one radius above the base, and its top centre is one radius
        // below the full height.
        Vector3 walkerBase = new Vector3(warehouse.x, 0.1f, warehouse.z);
        foreach (var hit in Physics.CapsuleCastAll(
                     walkerBase + Vector3.up * walkerRadius,
                     walkerBase + Vector3.up * (walkerHeight - walkerRadius),
                     walkerRadius, (gallery - warehouse).normalized,
                     Vector3.Distance(warehouse, gallery), Physics.DefaultRaycastLayers,
                     QueryTriggerInteraction.Ignore))
        {
            // Cards, triggers and the player's own collider are ignored. Any other hit along the
            // warehouse-to-gallery sweep fails the run.
            if (hit.collider.GetComponentInParent<CardData>() != null
                || hit.collider.isTrigger
                || hit.collider.GetComponentInParent<FirstPersonController>() != null)
            {
                continue;
            }
            Debug.LogError($"[SmokeTest] GALLERY ROUTE BLOCKED: {hit.collider.name}");
            Application.Quit(1);
            yield break;
        }
        // The probe sits midway between the warehouse north edge and the gallery south edge. It
        // must hit something within 2 m above and below, and within the door half-width plus 0.5 m
        // to each side.
        Vector3 doorway = new Vector3(
            0f, 1.4f, (ArtWorldLayout.WarehouseNorthZ + ArtWorldLayout.GallerySouthZ) * .5f);
        if (!Physics.Raycast(doorway, Vector3.down, 2f)
            || !Physics.Raycast(doorway, Vector3.left, ArtWorldLayout.DoorHalfWidth + .5f)
            || !Physics.Raycast(doorway, Vector3.right, ArtWorldLayout.DoorHalfWidth + .5f)
            || !Physics.Raycast(doorway, Vector3.up, 2f))
        {
            Debug.LogError("[SmokeTest] GALLERY PASSAGE NOT ENCLOSED");
            Application.Quit(1);
            yield break;
        }
        Debug.LogWarning("[SmokeTest] warehouse-to-gallery route clear; passage enclosed");

        // The tutorial must open without setting the world-input gate or stopping player movement.
        // One frame passes first so its UI is built before the checks and the capture.
        TutorialManager tutorial = UnityEngine.Object.FindFirstObjectByType<TutorialManager>();
        tutorial.StartTutorial();
        yield return null;
        Capture("tutorial");
        if (!tutorial.IsTutorialActive
            || DorsatorGate.WorldInputBlocked
            || !UnityEngine.Object.FindFirstObjectByType<FirstPersonController>().canMove)
        {
            Debug.LogError("[SmokeTest] Live tutorial took player input or failed to open");
            Application.Quit(1);
            yield break;
        }
        tutorial.EndTutorial();
        yield return null;

        // Set only if the order menu submits. The cancel path later requires it to still be false.
        bool submitted = false;
        ArtDeliveryOrder.Show((count, source, van) => submitted = true);
        yield return new WaitForSecondsRealtime(.2f);
        yield return OrderMenuPointerHarness.Capture("delivery", 1600, 900);
        yield return new WaitForSecondsRealtime(.5f);
        ArtDeliveryOrder order = UnityEngine.Object.FindFirstObjectByType<ArtDeliveryOrder>();
        // Exactly three dropdowns are required, and the delivery gate must be raised while the
        // menu is shown.
        var orderDropdowns = order.View
            .Query<UnityEngine.UIElements.DropdownField>()
            .ToList()
            .ToArray();
        if (orderDropdowns.Length != 3 || !DorsatorGate.DeliveryOrderActive)
        {
            Debug.LogError("[SmokeTest] DELIVERY CONTROLS MISSING OR UNGATED");
            Application.Quit(1);
            yield break;
        }
        // Opens each dropdown through simulated pointer input and inspects the option at its
        // current index. It then scrolls to that option and clicks it, which must collapse the
        // list.
        foreach (var dropdown in orderDropdowns)
        {
            yield return OrderToolkitPointer.Click(dropdown);
            yield return null;
            var option = OrderToolkitPointer.Option(dropdown, dropdown.index);
            var optionLabel = option.Q<UnityEngine.UIElements.Label>();
            Font optionFont = optionLabel.resolvedStyle.unityFont;
            var optionDefinition = optionLabel.resolvedStyle.unityFontDefinition.fontAsset;
            // Passes if the resolved legacy font is the shared font, or if the font-definition
            // asset was generated from that same source file. Failing both fails the run.
            if (optionFont != DorsatorUI.Font
                && (optionDefinition == null
                    || optionDefinition.sourceFontFile != DorsatorUI.Font))
            {
                Debug.LogError("[SmokeTest] DELIVERY LIST HAS WRONG FONT");
                Application.Quit(1);
                yield break;
            }
            yield return OrderToolkitPointer.ScrollTo(option);
            yield return OrderToolkitPointer.Click(option);
            if (OrderToolkitPointer.IsExpanded(dropdown))
            {
                Debug.LogError("[SmokeTest] DELIVERY LIST FAILED TO CLOSE");
                Application.Quit(1);
                yield break;
            }
        }
        // Closing must submit nothing, lower the delivery gate and hide the view, all within one
        // frame.
        order.Close();
        yield return null;
        if (submitted || DorsatorGate.DeliveryOrderActive
            || OrderToolkitPointer.Visible(order.View))
        {
            Debug.LogError("[SmokeTest] DELIVERY CANCEL DID NOT RELEASE THE MENU");
            Application.Quit(1);
            yield break;
        }
        Debug.LogWarning("[SmokeTest] delivery dropdowns open and close; cancel submits nothing and releases input");

        // Places a real paid order on a fresh state. The snapshot lets the new card be found as
        // the one not present before.
        if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "-livedeliverytest"))
        {
            ExhibitionState.Current = new ExhibitionState();
            int initialCards = CardData.All.Count;
            HashSet<CardData> previousCards = new HashSet<CardData>(CardData.All);
            CardSpawner deliverySpawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
            deliverySpawner.RequestArtworkDelivery(1, null, false);
            // Waits up to 90 real seconds. A request still in flight afterwards fails the run, as
            // does anything other than exactly one new card, 110 funds and 2 orders.
            float timeoutAt = Time.realtimeSinceStartup + 90f;
            while (deliverySpawner.DeliveryRequestInFlight && Time.realtimeSinceStartup < timeoutAt)
                yield return null;
            if (deliverySpawner.DeliveryRequestInFlight
                || CardData.All.Count != initialCards + 1
                || ExhibitionState.Current.funds != 110
                || ExhibitionState.Current.orders != 2)
            {
                Debug.LogError("[SmokeTest] Live catalogue delivery did not complete with matching charge and order usage");
                Application.Quit(1);
                yield break;
            }
            CardData delivered = CardData.All.Find(c => c != null && !previousCards.Contains(c));
            // The new card must report a known acquisition cost of exactly 10.
            if (delivered == null || !delivered.HasKnownAcquisitionCost || delivered.GetAcquisitionCost() != 10)
            {
                Debug.LogError("[SmokeTest] Paid artwork did not keep its actual 10-credit purchase cost");
                Application.Quit(1);
                yield break;
            }
            // Waits up to 60 s for the image. Readiness is checked afterwards, so a timeout and a
            // failed load both fail the run.
            timeoutAt = Time.realtimeSinceStartup + 60f;
            while (delivered.IsArtLoading && Time.realtimeSinceStartup < timeoutAt)
                yield return null;
            if (!delivered.IsArtReady)
            {
                Debug.LogError("[SmokeTest] The delivered artwork image did not become ready");
                Application.Quit(1);
                yield break;
            }
            // Card positions are written before exiting, so the delivered work remains in the
            // save.
            CardManager.Instance.SaveCardPositions();
            Debug.LogWarning("[SmokeTest] LIVE DELIVERY PASS: real artwork image ready, 10 credits charged, one order used");
            Application.Quit(0);
            yield break;
        }

        ExhibitionLoop exhibition = UnityEngine.Object.FindFirstObjectByType<ExhibitionLoop>();
        // A missing ExhibitionLoop or failed navigation build stops the run. The menu must then
        // raise the exhibition gate with at least two buttons and release the gate on Hide.
        if (exhibition == null || !exhibition.BuildNavigation())
        {
            Debug.LogError("[SmokeTest] Exhibition navigation failed");
            Application.Quit(1);
            yield break;
        }
        exhibition.Show();
        yield return new WaitForSecondsRealtime(.2f);
        Capture("exhibition");
        yield return new WaitForSecondsRealtime(.5f);
        if (!DorsatorGate.ExhibitionActive || exhibition.GetComponentsInChildren<UnityEngine.UI.Button>().Length < 2)
        {
            Debug.LogError("[SmokeTest] Exhibition controls failed");
            Application.Quit(1);
            yield break;
        }
        exhibition.Hide();
        yield return null;
        if (DorsatorGate.ExhibitionActive)
        {
            Debug.LogError("[SmokeTest] Exhibition input not released");
            Application.Quit(1);
            yield break;
        }
        Debug.LogWarning("[SmokeTest] Exhibition navigation and menu lifecycle passed");

        // The board is emptied and one frame passes, so the staged exhibition contains only the
        // fixtures created below.
        CardManager.Instance.ClearAllCards();
        yield return null;
        CardSpawner spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
        GameObject fixture = UnityEngine.Object.Instantiate(spawner.cardPrefab);
        CardData art = fixture.GetComponent<CardData>();
        // Keeps bundled works that fit the first gallery and are at most 0.9 m on each side. Index
        // 0 becomes the sold work, 1 the visitor-preview neighbour and 2 the refused work, so at
        // least three are required.
        List<ArtworkRecord> bundledWorks = BundledArtworkLibrary.Records()
            .Where(work => ArtDeliverySizing.FitsFirstGallery(work)
                && work.art_width_m <= .9 && work.art_height_m <= .9)
            .ToList();
        if (bundledWorks.Count < 3)
        {
            Debug.LogError("[SmokeTest] Real bundled paintings are missing");
            Application.Quit(1);
            yield break;
        }
        string soldWorkId = bundledWorks[0].id;
        art.Initialize(bundledWorks[0]);
        // Puts the painting 0.245 m short of the gallery's far edge along +z at 1.6 m height,
        // rotated -90 degrees about x, and pinned.
        fixture.transform.position = new Vector3(
            0f, 1.6f, ArtWorldLayout.GalleryCenter.z + ArtWorldLayout.GalleryD * .5f - .245f);
        fixture.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        art.SetPinned(true);
        bool visitorPreview = Array.Exists(Environment.GetCommandLineArgs(), a => a == "-visitor-playtest");
        CardData declined = null;
        if (visitorPreview)
        {
            GameObject secondFixture = UnityEngine.Object.Instantiate(spawner.cardPrefab);
            declined = secondFixture.GetComponent<CardData>();
            declined.Initialize(bundledWorks[1]);
            secondFixture.transform.SetPositionAndRotation(
                fixture.transform.position + new Vector3(-1.15f, .55f, 0f), fixture.transform.rotation);
            declined.SetPinned(true);
        }
        // Funds and orders start at zero, so the totals checked after closing come only from this
        // staged exhibition.
        ExhibitionState.Current = new ExhibitionState { funds = 0, orders = 0 };
        yield return new WaitForSecondsRealtime(.5f);
        GalleryConsole galleryButton = UnityEngine.Object.FindFirstObjectByType<GalleryConsole>();
        if (galleryButton == null)
        {
            Debug.LogError("[SmokeTest] Physical gallery button is missing");
            Application.Quit(1);
            yield break;
        }
        FirstPersonController player = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
        CharacterController playerBody = player.GetComponent<CharacterController>();
        player.canMove = false;
        // Teleports the player 2 m back from the console along its forward axis, facing it, using
        // the same foot-height formula as the manual branch.
        playerBody.enabled = false;
        Vector3 standPoint = galleryButton.InteractionPoint - galleryButton.transform.forward * 2f;
        standPoint.y = playerBody.height * .5f - playerBody.center.y + .05f;
        player.transform.SetPositionAndRotation(standPoint, Quaternion.LookRotation(galleryButton.transform.forward));
        playerBody.enabled = true;
        Camera.main.transform.LookAt(galleryButton.InteractionPoint);
        // Physics must see the teleported transforms before the console is used through a ray cast
        // from the camera.
        Physics.SyncTransforms();
        Ray galleryView = new Ray(Camera.main.transform.position, Camera.main.transform.forward);
        bool blockedBefore = DorsatorGate.WorldInputBlocked;
        bool opened = galleryButton.TryUse(galleryView, true, false, false);
        if (!opened || !ExhibitionState.Current.opened)
        {
            // This raycast only gathers diagnostics: what the view ray hits within 3.5 m,
            // alongside gate, clock, pin and gallery state.
            Physics.Raycast(galleryView, out RaycastHit visibleHit, 3.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Debug.LogError(
                $"[SmokeTest] Physical gallery button did not open the exhibition: consumed={opened}; " +
                $"blockedBefore={blockedBefore}; clock={Time.timeScale}; hit={visibleHit.collider?.name}; " +
                $"pinned={art.IsPinned()}; inGallery={ArtWorldLayout.InGallery(art.transform.position)}; " +
                $"status={galleryButton.StatusText}");
            Application.Quit(1);
            yield break;
        }
        // Preview mode moves the camera to a fixed spectator spot and recounts each frame, for up
        // to 60 s, until at least two visible visitors show a bubble above 0.9 alpha.
        if (visitorPreview)
        {
            FirstPersonController visitorSpectator = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
            visitorSpectator.canMove = false;
            visitorSpectator.GetComponent<CharacterController>().enabled = false;
            Vector3 spectatorAnchor = fixture.transform.position + new Vector3(1.8f, 0f, -4.8f);
            visitorSpectator.transform.position = spectatorAnchor;
            Camera.main.transform.position = spectatorAnchor + new Vector3(0f, .35f, 0f);
            Camera.main.transform.LookAt(fixture.transform.position + new Vector3(0f, .05f, -1.4f));
            float wait = Time.realtimeSinceStartup + 60f;
            int visibleThoughts = 0;
            while (visibleThoughts < 2 && Time.realtimeSinceStartup < wait)
            {
                visibleThoughts = 0;
                foreach (ExhibitionVisitorPresence visitor in UnityEngine.Object.FindObjectsByType<ExhibitionVisitorPresence>(
                             FindObjectsSortMode.None))
                {
                    if (visitor.IsVisible && visitor.Bubble.Alpha > .9f) visibleThoughts++;
                }
                yield return null;
            }
            if (visibleThoughts < 2)
            {
                Debug.LogError("[SmokeTest] No visible visitor thoughts in the real exhibition");
                Application.Quit(1);
                yield break;
            }
            // Time is frozen and the cursor freed for review. The coroutine ends without quitting,
            // so the build stays open on this view.
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            yield return null;
            CaptureWorld("visitor-thoughts");
            Debug.LogWarning("[SmokeTest] Visitor thought preview ready: actual exhibition, paused for visual review.");
            yield break;
        }
        // Forty real seconds are allowed for visitors. The single work must then show attendance
        // 4, visits 4 and at least one offer.
        yield return new WaitForSecondsRealtime(40f);
        ExhibitionState state = ExhibitionState.Current;
        if (!state.opened || state.attendance != 4 || state.works.Count == 0
            || state.works[0].visits != 4 || state.offers.Count == 0)
        {
            Debug.LogError(
                $"[SmokeTest] Visitor cycle failed: attendance {state.attendance}, visits {(state.works.Count > 0 ? state.works[0].visits : 0)}, offers {state.offers.Count}, pinned {art != null && art.IsPinned()}");
            Application.Quit(1);
            yield break;
        }
        // The second console use with different flags must open offer review and raise the
        // exhibition gate.
        if (!galleryButton.TryUse(galleryView, false, true, false) || !DorsatorGate.ExhibitionActive)
        {
            Debug.LogError("[SmokeTest] Physical gallery button did not open offer review");
            Application.Quit(1);
            yield break;
        }
        yield return new WaitForSecondsRealtime(.2f);
        Capture("offers");
        exhibition.Hide();
        exhibition.Decide(state.offers[0], true);
        // A second offer reusing the accepted offer's id must be rejected, so one work cannot be
        // sold twice.
        ExhibitionOffer stale = new ExhibitionOffer { id = state.offers[0].id, title = "Duplicate regression", amount = 200 };
        state.offers.Add(stale);
        exhibition.Decide(stale, true);
        if (stale.accepted)
        {
            Debug.LogError("[SmokeTest] A work was sold to two visitors");
            Application.Quit(1);
            yield break;
        }
        stale.accepted = true;
        // Accepting must not pay out or remove the work before the exhibition closes.
        if (art == null || state.funds != 0)
        {
            Debug.LogError("[SmokeTest] Sale settled before closing");
            Application.Quit(1);
            yield break;
        }
        // After closing, the sold card must be destroyed (Unity null) and the state must read not
        // opened, 3 orders, 60 funds and show 2.
        exhibition.CloseExhibition();
        yield return null;
        if (art != null || state.opened || state.orders != 3 || state.funds != 60 || state.show != 2)
        {
            Debug.LogError("[SmokeTest] Settlement or recovery failed");
            Application.Quit(1);
            yield break;
        }
        // Reopening the report and closing again must leave show and funds unchanged.
        exhibition.Show();
        yield return new WaitForSecondsRealtime(.2f);
        Capture("report");
        exhibition.Hide();
        exhibition.CloseExhibition();
        if (state.show != 2 || state.funds != 60)
        {
            Debug.LogError("[SmokeTest] Duplicate settlement changed finances");
            Application.Quit(1);
            yield break;
        }
        Debug.LogWarning(
            "[SmokeTest] Four visitors attended the single-work fixture and offered; " +
            "sale deferred until close; ownership, recovery and duplicate-close protection passed");

        // A new card receives one 30-credit offer on a reset, reopened state. Declining before
        // accepting must leave the offer unaccepted, and closing must keep the card and leave 60
        // funds and 3 orders.
        GameObject refusedFixture = UnityEngine.Object.Instantiate(spawner.cardPrefab);
        CardData refused = refusedFixture.GetComponent<CardData>();
        refused.Initialize(bundledWorks[2]);
        state.funds = 0;
        state.orders = 0;
        state.opened = true;
        state.offers.Clear();
        ExhibitionOffer declinedOffer = new ExhibitionOffer { id = refused.GetCardId(), amount = 30 };
        state.offers.Add(declinedOffer);
        exhibition.Decide(declinedOffer, false);
        exhibition.Decide(declinedOffer, true);
        exhibition.CloseExhibition();
        if (refused == null || declinedOffer.accepted || state.funds != 60 || state.orders != 3)
        {
            Debug.LogError("[SmokeTest] Declining a sale or no-sale recovery failed");
            Application.Quit(1);
            yield break;
        }
        // Reads the save back from disk. The refused work must be listed, the sold work absent,
        // and the exhibition closed at 60 funds.
        var saved = CardManager.Instance.LoadCardPositions();
        if (!saved.Exists(c => c.cardId == bundledWorks[2].id)
            || saved.Exists(c => c.cardId == soldWorkId)
            || ExhibitionState.Current.opened || ExhibitionState.Current.funds != 60)
        {
            Debug.LogError("[SmokeTest] Settled ownership and finances did not survive reload");
            Application.Quit(1);
            yield break;
        }
        Debug.LogWarning(
            "[SmokeTest] Declined ownership, zero-sale recovery, duplicate-offer protection " +
            "and disk reload passed");
        // Errors that no check caught still fail an otherwise passing run.
        if (errors.Failed)
        {
            Debug.LogError("[SmokeTest] Unexpected runtime errors:\n" + errors.Report);
            Application.Quit(1);
            yield break;
        }
        Debug.LogWarning("SMOKETEST COMPLETE");
        Application.Quit(0);
    }

    /// <summary>
    /// Saves a 1600x900 menu capture named after the step into each folder given as
    /// "-release-captures=". Without that flag it does nothing.
    /// </summary>
    private static void Capture(string name)
    {
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (!arg.StartsWith("-release-captures=")) continue;
            string root = arg.Substring("-release-captures=".Length);
            Directory.CreateDirectory(root);
            ReleaseMenuCapture.Save(Path.Combine(root, name + ".png"), 1600, 900);
        }
    }

    /// <summary>
    /// Same folder rule as Capture, but records the whole screen with ScreenCapture, which writes
    /// the file at the end of the frame.
    /// </summary>
    private static void CaptureWorld(string name)
    {
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (!arg.StartsWith("-release-captures=")) continue;
            string root = arg.Substring("-release-captures=".Length);
            Directory.CreateDirectory(root);
            ScreenCapture.CaptureScreenshot(Path.Combine(root, name + ".png"));
        }
    }
}

/// <summary>
/// Sets up global runtime systems after the first scene loads, adding each only when the scene
/// lacks it.
/// </summary>
public static class DorsatorSystems
{
    /// <summary>
    /// Evaluated once as a substring test over the whole command line, so "-smoketest" matches
    /// anywhere, even inside a longer argument.
    /// </summary>
    public static bool IsSmokeTest { get; } = Environment.CommandLine.Contains("-smoketest");

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    internal static void Install()
    {
        GalleryProgressionView.Install();
        PlaytestView.Install();
        GamepadSupport.Install();
        // Release players drop plain log messages. The smoke test reports progress with
        // LogWarning, so its messages still get through.
        if (!Application.isEditor && !Debug.isDebugBuild)
        {
            Debug.unityLogger.filterLogType = LogType.Warning;
        }
        if (IsSmokeTest)
        {
            // The test object survives scene loads, so its coroutine keeps running while scenes
            // change.
            GameObject smoke = new GameObject("[SmokeTest]");
            UnityEngine.Object.DontDestroyOnLoad(smoke);
            smoke.AddComponent<DorsatorSmokeTest>();
        }
        // An EventSystem with a standalone input module is created only when the scene has none,
        // which avoids two competing event systems.
        if (UnityEngine.Object.FindFirstObjectByType<EventSystem>() == null)
        {
            GameObject es = new GameObject("[EventSystem]");
            UnityEngine.Object.DontDestroyOnLoad(es);
            es.AddComponent<EventSystem>();
            es.AddComponent<StandaloneInputModule>();
        }
        // The setup host is added only when neither DorsatorSetup nor AppManager is already
        // present.
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorSetup>() == null
            && UnityEngine.Object.FindFirstObjectByType<AppManager>() == null)
        {
            GameObject host = new GameObject("[DorsatorSystems]");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<DorsatorSetup>();
            host.AddComponent<AccessibilityManager>();
        }
    }
}
