/*
 * Drives visitor thought bubbles through real frames in a temporary scene placed above the
 * gallery, checking what they show, when they hide, how nearby bubbles compact, and that they
 * never take player input. Run saves the camera pose, player movement, time scale and
 * clean-capture flag, changes them for the test, and puts them back in a finally block. The waits
 * Visible, Cleared and CompactPair poll each frame against a 1.5 second real-time deadline.
 * Require throws on the first failed check, which stops the whole coroutine. NearbyThoughts adds a
 * second visitor to test crowd focus and compaction.
 */
using System;
using System.Collections;
using System.Reflection;
using DesignSystem;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Proves that visible thoughts and the world input ownership contract share
/// one gameplay truth under real frames.
/// </summary>
public static class VisitorReactionHarness
{
    /// <summary>
    /// Nothing runs until a caller steps through the returned enumerator frame by frame. A failed
    /// Require throws out of the try, and the finally block still restores the saved global state.
    /// </summary>
    public static IEnumerator Run()
    {
        // The harness moves the main camera, freezes the player and changes Time.timeScale, so it
        // refuses to run unless smoke isolation is active.
        if (!DorsatorSystems.IsSmokeTest)
            throw new InvalidOperationException("Visitor harness requires smoke isolation.");

        var camera = Camera.main;
        Require(camera != null, "The visitor thought test needs the real player camera.");
        // The player may be absent. Every later use checks for null, so movement is simply left
        // alone in that case.
        var player = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
        var cameraPosition = camera.transform.position;
        var cameraRotation = camera.transform.rotation;
        var moving = player != null && player.canMove;
        var clock = Time.timeScale;
        var clean = CardPresentationContext.IsCleanCapture;
        // The input-blocked flag and the current UI selection are saved as baselines for the
        // input-ownership check after the first thought appears.
        var blocked = DorsatorGate.WorldInputBlocked;
        var events = EventSystem.current;
        var selected = events != null ? events.currentSelectedGameObject : null;

        // All fixtures are parented under root, so one Destroy removes them together. The null
        // check in finally also treats an already destroyed root as null, through Unity's
        // equality.
        var root = new GameObject("[VisitorReactionHarness]");
        ExhibitionVisitorPresence presence = null;
        try
        {
            if (player != null) player.canMove = false;
            // The time scale is forced to 1 so that game-time reading timers advance. The pause
            // test later sets it to 0 on purpose.
            Time.timeScale = 1f;
            CardPresentationContext.SetCleanCapture(false);
            Vector3 location = ArtWorldLayout.GalleryCenter + Vector3.up * 100f;
            root.transform.position = location;

            var visitorObject = new GameObject("Local visitor");
            visitorObject.transform.SetParent(root.transform, false);
            var bodyObject = new GameObject("Local visitor body");
            bodyObject.transform.SetParent(visitorObject.transform, false);
            presence = visitorObject.AddComponent<ExhibitionVisitorPresence>();
            presence.Initialize(1, bodyObject.transform, null, true, false, 1f);

            // The two cards sit one unit to the right and one unit to the left of the visitor.
            var first = Card(root.transform, "visitor-fixture-a",
                "The Blue Window", location + Vector3.right);
            var second = Card(root.transform, "visitor-fixture-b",
                "Small Red Study", location + Vector3.left);
            // The camera is placed 4 units behind the head along -Z with identity rotation, so it
            // looks straight at the head. For example, head = location + (0, 1.4, 0) gives
            // viewPosition = location + (0, 1.4, -4).
            Vector3 head = location + Vector3.up * 1.4f;
            Vector3 viewPosition = head + Vector3.back * 4f;
            camera.transform.SetPositionAndRotation(viewPosition, Quaternion.identity);

            // CheckThought compares reactions by reference, so these exact instances must be the
            // ones passed to Observe and ShowOffer.
            var positive = VisitorReaction.Evaluate(
                2.4, true, false, 0, 0, 1.5f, true, 0);
            var negative = VisitorReaction.Evaluate(
                0.48, true, false, 2, 0, 1.5f, true, 0);

            Require(
                presence.CurrentArtwork == null && !presence.IsVisible,
                "A newly arriving visitor shows a stale thought.");
            // The last argument works as the reading time; the 0.35 expiry test below depends on
            // this.
            presence.Observe(first, positive, 20f);
            yield return Visible(presence, true, "first artwork observation");
            CheckThought(presence, first, positive);
            CheckNoInputBlockers(presence);
            Require(DorsatorGate.WorldInputBlocked == blocked
                    && Time.timeScale == 1f
                    && (events == null || events.currentSelectedGameObject == selected),
                "A visitor thought changed input ownership, selection, or the game clock.");

            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Thought occlusion fixture";
            wall.transform.SetParent(root.transform, false);
            // The unit cube sits halfway along the sight line, 2 units from both the camera and
            // the head. SyncTransforms makes physics queries see the new position at once, without
            // waiting for the next physics step.
            wall.transform.position = Vector3.Lerp(viewPosition, head, 0.5f);
            wall.transform.localScale = Vector3.one;
            Physics.SyncTransforms();
            yield return Visible(presence, false, "wall occlusion");
            // Occlusion should only hide the bubble; the observed artwork must survive it.
            Require(presence.CurrentArtwork == first,
                "Temporary wall occlusion discarded the current thought.");
            // Turning the cube's collider into a trigger must make the bubble visible again, so
            // trigger colliders do not count as blockers.
            wall.GetComponent<Collider>().isTrigger = true;
            Physics.SyncTransforms();
            yield return Visible(presence, true, "trigger does not occlude");
            // Destroy takes effect at the end of the frame, and the yield lets that happen before
            // the camera moves.
            UnityEngine.Object.Destroy(wall);
            yield return null;

            // A 180° yaw turns the camera away, leaving the visitor behind it.
            camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            yield return Visible(presence, false, "behind-camera suppression");
            // 20 units back puts the visitor outside the distance at which thoughts are shown.
            camera.transform.SetPositionAndRotation(
                head + Vector3.back * 20f, Quaternion.identity);
            yield return Visible(presence, false, "distant visitor suppression");
            camera.transform.SetPositionAndRotation(viewPosition, Quaternion.identity);
            yield return Visible(presence, true, "returning to the visitor");
            // Yielding an IEnumerator makes Unity run the nested coroutine to completion before
            // continuing. Any exception inside it ends Run as well.
            yield return NearbyThoughts(root.transform, presence, first, second,
                positive, negative, camera);

            presence.Observe(second, negative, 20f);
            yield return Visible(presence, true, "switching artworks");
            CheckThought(presence, second, negative);
            // The check passes only if the new title fully replaces the old one, with no leftover
            // text.
            Require(!presence.Bubble.TitleText.Contains(first.GetTitle()),
                "Switching artworks left the previous title in the visitor bubble.");

            // StopObserving must clear the bubble at once, in the same frame. The extra frame then
            // checks that no update brings it back.
            presence.StopObserving();
            Require(!presence.IsVisible && presence.CurrentArtwork == null
                    && presence.CurrentReaction == null,
                "A departing visitor retains the prior work, reaction, or visible bubble.");
            yield return null;
            Require(!presence.IsVisible, "A late frame revived the departed visitor's thought.");

            presence.Observe(first, positive, 20f);
            yield return Visible(presence, true, "reopening observation");
            // Unpinning goes through reflection, as in SetPinned. Cleared expects the presence to
            // drop both the work and the reaction.
            SetPinned(first, false);
            yield return Cleared(presence, "work removed from the wall");
            SetPinned(first, true);
            // The artwork was cleared, so the presence must be told to observe again after
            // re-pinning.
            presence.Observe(first, positive, 20f);
            yield return Visible(presence, true, "hanging the work again");
            // The same 100-unit lift is applied over the warehouse center, which keeps the card
            // out of the gallery.
            first.transform.position = ArtWorldLayout.WarehouseCenter + Vector3.up * 100f;
            yield return Cleared(presence, "work moved out of the gallery");
            first.transform.position = location + Vector3.right;

            // A 0.35 s reading time is paused for 0.45 real seconds. If the pause used up reading
            // time, the thought would already be gone.
            presence.Observe(first, positive, 0.35f);
            yield return Visible(presence, true, "brief thought appears");
            Time.timeScale = 0f;
            yield return new WaitForSecondsRealtime(0.45f);
            Require(presence.IsVisible && presence.CurrentArtwork == first,
                "Pausing consumed the visitor's reading time.");
            Time.timeScale = 1f;
            // Once unpaused, the remaining reading time must run out within Cleared's 1.5 s
            // deadline.
            yield return Cleared(presence, "actual reading-time expiry");

            // The amount 73 may appear in any of the three text fields, so they are joined before
            // searching.
            presence.ShowOffer(second, 73, 20f);
            yield return Visible(presence, true, "offer acknowledgement");
            Require(presence.CurrentArtwork == second
                    && (presence.Bubble.TitleText + presence.Bubble.ArtText
                        + presence.Bubble.ArrangementText).Contains("73"),
                "A real offer bubble names the wrong work or loses the exact offer amount.");
            CheckNoInputBlockers(presence);

            // Disabling must clear the bubble at once. Re-enabling and observing again checks that
            // the same component can be reused.
            presence.enabled = false;
            Require(!presence.IsVisible && presence.CurrentArtwork == null,
                "Disabling a visitor leaves an orphaned thought.");
            presence.enabled = true;
            presence.Observe(second, negative, 20f);
            yield return Visible(presence, true, "visitor reuse");

            // A destroyed CardData compares equal to null under Unity's equality, so Cleared can
            // see the artwork disappear.
            UnityEngine.Object.Destroy(second.gameObject);
            yield return Cleared(presence, "destroyed current artwork");
            // The canvas reference is taken before root is destroyed. After one frame, Unity's
            // null comparison proves the canvas was destroyed too.
            var ownedCanvas = presence.Bubble.Canvas;
            UnityEngine.Object.Destroy(root);
            yield return null;
            Require(ownedCanvas == null, "Destroying a visitor leaked its thought canvas.");
        }
        finally
        {
            // The finally block runs on success and on failure. Root may already be destroyed
            // here, and then the null check skips it.
            if (presence != null) presence.StopObserving();
            if (root != null) UnityEngine.Object.Destroy(root);
            camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
            if (player != null) player.canMove = moving;
            Time.timeScale = clock;
            CardPresentationContext.SetCleanCapture(clean);
        }

        // One frame lets the deferred destroys finish before the pass message is logged.
        yield return null;
        Debug.LogWarning(
            "[VisitorReactionHarness] PASS — real-frame artwork identity, switching/departure, occlusion, range, crowd focus/compaction, pause/expiry, unpin/move/delete, offers, input transparency, disable/reuse, and canvas cleanup.");
    }

    /// <summary>
    /// Adds a second visitor 0.44 units to the right of the first and checks which bubble gets full
    /// text based on camera aim, separation, occlusion and departure. It restores the camera pose
    /// it found when it finishes.
    /// </summary>
    private static IEnumerator NearbyThoughts(
        Transform root, ExhibitionVisitorPresence firstVisitor, CardData firstWork,
        CardData secondWork, VisitorReaction positive, VisitorReaction negative,
        Camera camera)
    {
        Vector3 viewPosition = camera.transform.position;
        Quaternion viewRotation = camera.transform.rotation;
        var peer = new GameObject("Nearby visitor fixture");
        peer.transform.SetParent(root, false);
        // At 0.44 units apart the two visitors count as crowded. The test expects only the aimed
        // one to show full text while the other compacts.
        peer.transform.position = firstVisitor.transform.position + Vector3.right * .44f;
        var peerBody = new GameObject("Nearby visitor body");
        peerBody.transform.SetParent(peer.transform, false);
        var secondVisitor = peer.AddComponent<ExhibitionVisitorPresence>();
        secondVisitor.Initialize(2, peerBody.transform, null, false, false, 1f);
        GameObject wall = null;
        try
        {
            firstVisitor.Observe(firstWork, positive, 20f);
            secondVisitor.Observe(secondWork, negative, 20f);
            // AimAt points the camera at the bubble itself rather than the body, so "aimed" means
            // looking at the thought.
            AimAt(camera, firstVisitor);
            yield return Visible(firstVisitor, true, "first crowded visitor");
            yield return Visible(secondVisitor, true, "second crowded visitor");
            yield return CompactPair(firstVisitor, false, secondVisitor, true,
                "aimed first visitor expands");
            CheckThought(firstVisitor, firstWork, positive);
            CheckThought(secondVisitor, secondWork, negative);
            CheckNoInputBlockers(firstVisitor);
            CheckNoInputBlockers(secondVisitor);

            AimAt(camera, secondVisitor);
            yield return CompactPair(firstVisitor, true, secondVisitor, false,
                "aiming at the neighbour swaps full text");
            CheckThought(firstVisitor, firstWork, positive);
            CheckThought(secondVisitor, secondWork, negative);

            peer.transform.position = firstVisitor.transform.position + Vector3.right * 3f;
            // The camera aims at the midpoint of the two bubbles, 3 units apart, so neither is
            // favored. Both are then expected to expand.
            camera.transform.rotation = Quaternion.LookRotation(
                (firstVisitor.Bubble.transform.position
                 + secondVisitor.Bubble.transform.position) * .5f
                - camera.transform.position);
            yield return CompactPair(firstVisitor, false, secondVisitor, false,
                "separated visitors both expand");
            peer.transform.position = firstVisitor.transform.position + Vector3.right * .44f;
            AimAt(camera, secondVisitor);
            yield return CompactPair(firstVisitor, true, secondVisitor, false,
                "nearby focus returns before occlusion");

            Vector3 peerHead = peer.transform.position + Vector3.up * 1.4f;
            wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Only the aimed visitor is occluded";
            wall.transform.SetParent(root, false);
            // The wall sits at 90% of the way from the camera to the peer's head and is only 0.16
            // × 0.5 × 0.16. It hides the aimed peer while the first visitor, 0.44 units to the
            // side, stays visible.
            wall.transform.position = Vector3.Lerp(
                camera.transform.position, peerHead, .9f);
                wall.transform.localScale = new Vector3(.16f, .5f, .16f);
                Physics.SyncTransforms();
                yield return Visible(secondVisitor, false, "aimed visitor behind a wall");
                yield return Visible(firstVisitor, true, "nearby unoccluded visitor");
                // The hidden aimed visitor must give up focus. The loop waits up to 1.5 real
                // seconds for the visible neighbour to expand.
                float deadline = Time.realtimeSinceStartup + 1.5f;
                while (firstVisitor.Bubble.IsCompact)
                {
                    Require(Time.realtimeSinceStartup < deadline,
                        "An invisible aimed visitor steals the visible visitor's full text.");
                                  yield return null;
                }
                           // As in the single-visitor case, occlusion must keep the peer's
                           // artwork.
                           Require(secondVisitor.CurrentArtwork == secondWork,
                    "Occluding a crowded visitor lost its still-current artwork.");
                UnityEngine.Object.Destroy(wall);
                wall = null;
                yield return Visible(secondVisitor, true, "crowded visitor reappears");
                yield return CompactPair(firstVisitor, true, secondVisitor, false,
                    "visible aimed visitor regains focus");

                secondVisitor.StopObserving();
                yield return Visible(secondVisitor, false, "focused visitor departs");
                // After the focused visitor departs, its neighbour must expand again within the
                // same 1.5 s window.
                deadline = Time.realtimeSinceStartup + 1.5f;
                while (firstVisitor.Bubble.IsCompact)
                {
                    Require(Time.realtimeSinceStartup < deadline,
                        "A departed visitor keeps its neighbour compact.");
                    yield return null;
                }
                CheckNoInputBlockers(firstVisitor);
                CheckNoInputBlockers(secondVisitor);
            }
            finally
            {
                // The finally block stops the peer first, then destroys any remaining wall and the
                // peer, whose child body goes with it.
                if (secondVisitor != null) secondVisitor.StopObserving();
                if (wall != null) UnityEngine.Object.Destroy(wall);
                UnityEngine.Object.Destroy(peer);
                camera.transform.SetPositionAndRotation(viewPosition, viewRotation);
            }

            // One frame lets the deferred destroys of the peer and wall finish before Run
            // continues with the first visitor alone.
            yield return null;
        }

        private static void AimAt(
            Camera camera, ExhibitionVisitorPresence visitor)
        {
            // Camera rotation is set to look along the vector from the camera to the visitor's
            // bubble, with world up.
            camera.transform.rotation = Quaternion.LookRotation(
                visitor.Bubble.transform.position - camera.transform.position);
        }

        /// <summary>
        /// Skips two frames so layout reacts to the latest camera move, then waits up to 1.5 s for
        /// both visibility and the expected compact flags. It then requires four more stable frames
        /// and checks the child graphics.
        /// </summary>
        private static IEnumerator CompactPair(
            ExhibitionVisitorPresence first, bool firstCompact,
            ExhibitionVisitorPresence second, bool secondCompact,
            string operation)
        {
            yield return null;
            yield return null;
            float deadline = Time.realtimeSinceStartup + 1.5f;
            while (!first.IsVisible || !second.IsVisible
                   || first.Bubble.IsCompact != firstCompact
                   || second.Bubble.IsCompact != secondCompact)
            {
                Require(Time.realtimeSinceStartup < deadline,
                    "Incorrect nearby thought layout: " + operation);
                yield return null;
            }

            // The winner remains stable instead of oscillating as the camera,
            // both speakers and their compact chrome move asynchronously.
            for (int frame = 0; frame < 4; frame++)
            {
                yield return null;
                Require(first.IsVisible && second.IsVisible
                        && first.Bubble.IsCompact == firstCompact
                        && second.Bubble.IsCompact == secondCompact,
                    "Nearby thought focus flickers between frames: " + operation);
            }
            CheckCompactGraphics(first, firstCompact);
            CheckCompactGraphics(second, secondCompact);
        }

        private static void CheckCompactGraphics(
            ExhibitionVisitorPresence visitor, bool compact)
        {
            // Text children must be active exactly when the bubble is not compact. Transform.Find
            // returns null for a missing name, which would throw a NullReferenceException rather
            // than a Require message.
            foreach (string textName in new[] {
                "Looking at", "Art thought", "Hanging thought",
                "Art category", "Hanging category"
            })
            {
                Require(visitor.Bubble.transform.Find(textName)
                            .gameObject.activeInHierarchy == !compact,
                    "The visible thought text disagrees with its compact state: " + textName);
            }
            // Icons and sign glyphs must stay active in both modes, so a compact bubble still
            // shows its signed pictograms.
            foreach (string iconName in new[] {
                "Art icon", "Hanging icon",
                "Art positive or negative", "Hanging positive or negative"
            })
            {
                Require(visitor.Bubble.transform.Find(iconName)
                            .gameObject.activeInHierarchy,
                    "Compacting the visitor lost a visible signed pictogram: " + iconName);
            }
        }

        private static void CheckThought(
            ExhibitionVisitorPresence presence, CardData card,
            VisitorReaction reaction)
        {
            // The reaction must be the same instance, not just an equal one. Each text field only
            // has to contain its expected part, so extra wording around it is allowed.
            Require(presence.CurrentArtwork == card
                    && ReferenceEquals(presence.CurrentReaction, reaction)
                    && presence.Bubble.TitleText.Contains(card.GetTitle())
                    && presence.Bubble.ArtText.Contains(reaction.Art.Text)
                    && presence.Bubble.ArrangementText.Contains(reaction.Arrangement.Text),
                "Visible thought title or structured facts disagree with the currently observed artwork.");
            TMP_Text artGlyph = presence.Bubble.transform
                .Find("Art positive or negative").GetComponent<TMP_Text>();
            TMP_Text arrangementGlyph = presence.Bubble.transform
                .Find("Hanging positive or negative").GetComponent<TMP_Text>();
            // A negative reaction is drawn with the minus sign "−", not an ASCII hyphen. A hyphen
            // would fail this comparison.
            Require(artGlyph.text == (reaction.Art.Positive ? "+" : "−")
                    && arrangementGlyph.text == (reaction.Arrangement.Positive ? "+" : "−"),
                "Visible positive/negative signs disagree with the structured reaction.");
        }

        private static void CheckNoInputBlockers(ExhibitionVisitorPresence presence)
        {
            var canvas = presence.Bubble.Canvas;
            // The canvas must exist and be world-space, which keeps the bubble placed at the
            // speaker rather than as screen overlay UI.
            Require(canvas != null && canvas.renderMode == RenderMode.WorldSpace,
                "Visitor thoughts are detached from their physical speaker.");
            // Inactive children are included (true), so hidden parts of the bubble also cannot
            // carry raycasters or colliders.
            Require(canvas.GetComponentsInChildren<BaseRaycaster>(true).Length == 0
                    && presence.Bubble.GetComponentsInChildren<Collider>(true).Length == 0,
                "The thought bubble intercepts UI or physical interaction rays.");
            foreach (var graphic in canvas.GetComponentsInChildren<Graphic>(true))
                Require(!graphic.raycastTarget,
                    "A thought graphic consumes world clicks: " + graphic.name);
            foreach (var group in canvas.GetComponentsInChildren<CanvasGroup>(true))
                Require(!group.blocksRaycasts && !group.interactable,
                    "A thought group captures player input.");
        }

        /// <summary>
        /// Two frames are skipped first so that a state left over from before the change is not
        /// accepted. Unscaled real time is used so the deadline still runs while timeScale is 0.
        /// </summary>
        private static IEnumerator Visible(
            ExhibitionVisitorPresence presence, bool expected, string operation)
        {
            yield return null;
            yield return null;
            float deadline = Time.realtimeSinceStartup + 1.5f;
            while (presence.IsVisible != expected)
            {
                Require(Time.realtimeSinceStartup < deadline,
                    "Timed out waiting for " + operation);
                yield return null;
            }
        }

        private static IEnumerator Cleared(
            ExhibitionVisitorPresence presence, string operation)
        {
            // Unlike Visible, nothing is skipped here. If the presence is already clear, it passes
            // without yielding.
            float deadline = Time.realtimeSinceStartup + 1.5f;
            while (presence.CurrentArtwork != null || presence.CurrentReaction != null
                   || presence.IsVisible)
            {
                Require(Time.realtimeSinceStartup < deadline,
                    "Stale thought after " + operation);
                yield return null;
            }
        }

        private static CardData Card(
            Transform parent, string id, string title, Vector3 position)
        {
            // The GameObject is made inactive before CardData is added and is never activated, so
            // Unity does not run that component's Awake or OnEnable callbacks.
            var gameObject = new GameObject(title);
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.position = position;
            gameObject.SetActive(false);
            var card = gameObject.AddComponent<CardData>();
            card.id = id;
            card.title = title;
            SetPinned(card, true);
            return card;
        }

        private static void SetPinned(CardData card, bool pinned)
        {
            // The private isPinned field is set through reflection. If the field is missing,
            // GetField returns null and SetValue throws a NullReferenceException.
            typeof(CardData).GetField("isPinned",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(card, pinned);
        }

        private static void Require(bool condition, string message)
        {
            // The message is prefixed with the harness tag, so failures from every helper look the
            // same in the log.
            if (!condition)
                throw new InvalidOperationException("[VisitorReactionHarness] " + message);
        }
}
