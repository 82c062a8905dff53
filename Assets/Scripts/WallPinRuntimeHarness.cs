/*
 * Drives the live player's CardInteraction through scripted pickups and releases of a freshly
 * spawned card. It checks that pin and tap placement hang the card only when a collider carrying
 * WallPinSurface actually backs it, and that every other release lets the card fall under physics.
 * Run freezes player movement and forces normal time scale, then plays each scenario coroutine in
 * turn and restores camera, movement and time scale in a finally block. Each scenario wraps a
 * Fixture that spawns the card, builds box colliders and counts that card's Placed and Dropped
 * events. Require throws on the first unmet expectation and ends the whole run.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

public static class WallPinRuntimeHarness
{
    /// <summary>
    /// Every fixture is laid out from this point: Pickup puts the camera here looking along +Z and
    /// the card 2 m ahead of it.
    /// </summary>
    static readonly Vector3 Origin = new Vector3(0, 200, 0);

    public static IEnumerator Run()
    {
        // Refuses to start unless DorsatorSystems reports a smoke test.
        if (!DorsatorSystems.IsSmokeTest)
        {
            throw new InvalidOperationException("Wall pin harness requires smoke isolation.");
        }
        // These are the scene's real components, not mocks, and the hand must be empty before any
        // scenario starts.
        var interaction = UnityEngine.Object.FindFirstObjectByType<CardInteraction>();
        var player = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
        var camera = Camera.main;
        var spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
        Require(interaction != null && player != null && camera != null && spawner != null
            && interaction.HeldCard == null, "The wall pin harness requires the actual idle player and card prefab.");
        // The camera pose, movement flag and time scale are captured so the finally block can put
        // them back even when a Require throws mid-scenario.
        var cameraPosition = camera.transform.localPosition;
        var cameraRotation = camera.transform.localRotation;
        var moving = player.canMove;
        var savedTimeScale = Time.timeScale;
        try
        {
            player.canMove = false;
            // Time scale is forced to 1 so the WaitForSeconds pauses and physics falls in the
            // scenarios run at normal speed.
            Time.timeScale = 1f;
            // Each invalid surface is tried once as a pin release and once as a tap release;
            // "empty space" adds no collider at all.
            foreach (var surface in new[] { "empty space", "floor", "ceiling", "furniture" })
            {
                yield return InvalidRelease(interaction, camera, spawner, surface, false);
                yield return InvalidRelease(interaction, camera, spawner, surface, true);
            }
            // Arguments are tap, magnetic, stale, giving in order: aimed pin, magnetic pin, aimed
            // tap, stale aimed pin, stale aimed tap.
            yield return SupportedRelease(interaction, camera, spawner, false, false, false);
            yield return SupportedRelease(interaction, camera, spawner, false, true, false);
            yield return SupportedRelease(interaction, camera, spawner, true, false, false);
            yield return SupportedRelease(interaction, camera, spawner, false, false, true);
            yield return SupportedRelease(interaction, camera, spawner, true, false, true);
            yield return ChangedAim(interaction, camera, spawner);
            yield return SavedPinAndSupportLoss(camera, spawner);
        }
        finally
        {
            camera.transform.localPosition = cameraPosition;
            camera.transform.localRotation = cameraRotation;
            player.canMove = moving;
            Time.timeScale = savedTimeScale;
        }
        // One frame passes after the last fixture is disposed so its deferred Destroy calls have
        // run before the final leak check.
        yield return null;
        Require(interaction.HeldCard == null && !DorsatorGate.PlacementActive,
            "Wall placement scenarios leaked hand ownership or the placement gate.");
        Debug.LogWarning("[WallPinRuntimeHarness] PASS — air/floor/ceiling/furniture drops, current and stale pin/tap targets, real wall and magnetic hangs, guarded saved pins, and falling after support disappears.");
    }

    static IEnumerator InvalidRelease(CardInteraction interaction, Camera camera, CardSpawner spawner,
        string surface, bool tap)
    {
        // The prefix keeps each scenario's artwork id distinct, so the fixture's event counter
        // only sees its own card.
        using (var fixture = new Fixture(spawner, interaction, (tap ? "tap-" : "pin-") + surface))
        {
            yield return Pickup(fixture, interaction, camera);
            // Floor and ceiling boxes sit 3.5 m below or above, with the camera pitched straight
            // down (x 90) or up (x -90) at them.
            if (surface == "floor")
            {
                fixture.Box("Floor", Origin + Vector3.down * 3.5f, new Vector3(8f, 0.2f, 8f));
                camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
            else if (surface == "ceiling")
            {
                fixture.Box("Ceiling", Origin + Vector3.up * 3.5f, new Vector3(8f, 0.2f, 8f));
                camera.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            }
            else if (surface == "furniture")
            {
                // Vertical like a wall and 3.1 m straight ahead under the crosshair, but created
                // without WallPinSurface, so it must not accept a pin.
                fixture.Box("Vertical furniture side", Origin + Vector3.forward * 3.1f, new Vector3(6f, 6f, 0.2f));
            }
            // Newly created colliders and moved transforms must be synced before the preview
            // queries run in this same frame.
            Physics.SyncTransforms();
            if (tap)
            {
                // The tap path refreshes its preview through a private method, then reads the
                // private tapPlacement candidate; PrimaryDown is the tap release.
                Invoke(interaction, "UpdateTapPlacementPreview");
                Require(!Candidate(interaction).valid, surface + " produced a magnetic wall preview.");
                Require(interaction.SubmitIntent(Intent(CardActionIntentType.PrimaryDown)),
                    "Tap release was not consumed.");
            }
            else
            {
                // The pin path starts a preview, checks the private wall flag is off, then
                // commits.
                Require(interaction.SubmitIntent(Intent(CardActionIntentType.PinStart)),
                    "Pin preview did not start.");
                Require(!(bool)Field("currentPinIsWall").GetValue(interaction),
                    surface + " produced an explicit wall-pin preview.");
                Require(interaction.SubmitIntent(Intent(CardActionIntentType.PinCommit)),
                    "Pin release was not consumed.");
            }
            // Every invalid release must end in exactly one Dropped event and a real fall.
            yield return Falling(fixture, interaction, surface + (tap ? " tap" : " pin"));
        }
        // Waits a frame so the disposed fixture's objects are gone before the next scenario builds
        // its own.
        yield return null;
    }

    static IEnumerator SupportedRelease(CardInteraction interaction, Camera camera,
        CardSpawner spawner, bool tap, bool magnetic, bool stale)
    {
        // For example tap false, magnetic true, stale false gives "pin magnetic supported".
        var name = (tap ? "tap" : "pin") + (magnetic ? " magnetic" : " aimed")
            + (stale ? " stale" : " supported");
        using (var fixture = new Fixture(spawner, interaction, name))
        {
            yield return Pickup(fixture, interaction, camera);
            // The magnetic wall is a thin slab 0.65 m to the card's world right, beside the aim
            // line; the aimed wall is 3.1 m straight ahead. Both carry WallPinSurface.
            BoxCollider wall = magnetic
                ? fixture.Box("Structural side wall", fixture.Card.transform.position + Vector3.right * 0.65f,
                    new Vector3(0.1f, 6f, 6f), true)
                : fixture.Box("Structural aimed wall", Origin + Vector3.forward * 3.1f,
                    new Vector3(6f, 6f, 0.2f), true);
            Physics.SyncTransforms();
            if (magnetic)
            {
                // The magnetic wall must stay off the aim ray, so any valid preview it produces
                // comes from proximity alone.
                Require(!wall.bounds.IntersectRay(new Ray(camera.transform.position, camera.transform.forward)),
                    "The magnetic fixture accidentally sits under the crosshair.");
            }
            if (tap)
            {
                Invoke(interaction, "UpdateTapPlacementPreview");
                Require(Candidate(interaction).valid, "A real nearby wall did not produce a tap preview.");
            }
            else
            {
                Require(interaction.SubmitIntent(Intent(CardActionIntentType.PinStart)),
                    "Valid pin preview did not start.");
                Require((bool)Field("currentPinIsWall").GetValue(interaction),
                    "A real wall did not produce a pin preview.");
            }
            // A stale case disables the wall after the preview was accepted but before release, so
            // the release itself must re-check support and drop the card.
            if (stale)
            {
                wall.enabled = false;
                Physics.SyncTransforms();
            }
            Require(interaction.SubmitIntent(Intent(tap ? CardActionIntentType.PrimaryDown
                : CardActionIntentType.PinCommit)), "Valid/stale placement release was not consumed.");
            if (stale)
            {
                yield return Falling(fixture, interaction, name);
            }
            else
            {
                // A real hang must leave the card pinned, kinematic and backed according to
                // WallPinSupport, with the gate closed and exactly one Placed and no Dropped
                // event.
                yield return WaitUntil(() => interaction.HeldCard == null, 1.5f, "wall release ownership");
                Require(fixture.Card.IsPinned() && fixture.Body.isKinematic && WallPinSupport.HasSupport(fixture.Card)
                    && !DorsatorGate.PlacementActive && fixture.Placed == 1 && fixture.Dropped == 0,
                    name + " did not finish exactly one physically supported hang.");
                // After 0.35 s the card must have moved less than 5 mm, which catches a hang that
                // slowly slides or falls.
                var placed = fixture.Card.transform.position;
                yield return new WaitForSeconds(0.35f);
                Require(fixture.Card.IsPinned() && fixture.Body.isKinematic
                    && Vector3.Distance(placed, fixture.Card.transform.position) < 0.005f,
                    "A valid hang falls or drifts after release.");
            }
        }
        yield return null;
    }

    static IEnumerator SavedPinAndSupportLoss(Camera camera, CardSpawner spawner)
    {
        // No interaction is passed, so Dispose never submits intents; this scenario never puts the
        // card in the hand.
        using (var fixture = new Fixture(spawner, null, "saved-pin-support"))
        {
            camera.transform.SetPositionAndRotation(Origin, Quaternion.identity);
            // At its spawn pose 2 m ahead with no wall behind it, the card is made to float like a
            // loaded painting; SetPinned(true) is expected to refuse and give it back to gravity.
            fixture.Body.isKinematic = true;
            fixture.Body.useGravity = false;
            fixture.Card.SetPinned(true);
            Require(!fixture.Card.IsPinned() && !fixture.Body.isKinematic && fixture.Body.useGravity,
                "The public pin setter restores an unsupported floating saved painting.");
            // Velocity is cleared and the pose reset because the card may have begun falling after
            // the refused pin.
            fixture.Body.linearVelocity = Vector3.zero;
            fixture.Card.transform.SetPositionAndRotation(Origin + Vector3.forward * 2f,
                Quaternion.Euler(-90f, 0f, 0f));
            // The card's Euler(-90,0,0) pose points its face normal along -Z, so this box lies
            // behind it: centre 0.07 m back, half-thickness 0.05, near face 0.02 m behind the
            // card.
            var support = fixture.Box("Saved painting support", fixture.Card.transform.position + Vector3.forward * 0.07f,
                new Vector3(2f, 2f, 0.1f), true);
            Physics.SyncTransforms();
            fixture.Card.SetPinned(true);
            Require(fixture.Card.IsPinned() && fixture.Body.isKinematic && WallPinSupport.HasSupport(fixture.Card),
                "A saved painting backed by a real wall cannot retain its pin.");
            // Once the support is disabled the card is expected to unpin itself within 1.5 s with
            // no further call, then drop at least 3 cm in 0.3 s.
            var height = fixture.Card.transform.position.y;
            support.enabled = false;
            Physics.SyncTransforms();
            yield return WaitUntil(() => !fixture.Card.IsPinned() && !fixture.Body.isKinematic,
                1.5f, "wall removal invalidates pin");
            yield return new WaitForSeconds(0.3f);
            Require(fixture.Body.useGravity && fixture.Card.transform.position.y < height - 0.03f,
                "Removing structural support leaves the artwork floating.");
        }
        yield return null;
    }

    static IEnumerator ChangedAim(CardInteraction interaction, Camera camera, CardSpawner spawner)
    {
        using (var fixture = new Fixture(spawner, interaction, "changed-aim"))
        {
            yield return Pickup(fixture, interaction, camera);
            // The hand is moved to 1.8 m ahead while the wall sits 3.8 m ahead, so the card is
            // about 1.9 m from the wall face.
            interaction.GetComponent<CardHandPoseDriver>().ApplyWorldPose(Origin + Vector3.forward * 1.8f,
                fixture.Card.transform.rotation);
            var wall = fixture.Box("Original aimed wall", Origin + Vector3.forward * 3.8f,
                new Vector3(6f, 6f, 0.2f), true);
            Physics.SyncTransforms();
            Require(interaction.SubmitIntent(Intent(CardActionIntentType.PinStart))
                && (bool)Field("currentPinIsWall").GetValue(interaction), "The stale-aim fixture never had a valid wall preview.");
            // This gap is asserted to exceed the private magnet range, so the earlier valid
            // preview came only from aim, not magnetism.
            Require(Vector3.Distance(wall.ClosestPoint(fixture.Card.transform.position), fixture.Card.transform.position)
                > (float)Field("pinWallMagnetRange").GetValue(interaction),
                "The stale-aim fixture is close enough for legitimate wall magnetism.");
            // Turning the camera to face backwards without refreshing the preview means committing
            // the old wall target must fail and drop the card.
            camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Require(interaction.SubmitIntent(Intent(CardActionIntentType.PinCommit)),
                "Changed-aim release was not consumed.");
            yield return Falling(fixture, interaction, "aim changed before preview refreshed");
        }
        yield return null;
    }

    /// <summary>
    /// Camera and card are reset to the shared pose; the card is made kinematic so it stays put
    /// until grabbed.
    /// </summary>
    static IEnumerator Pickup(Fixture fixture, CardInteraction interaction, Camera camera)
    {
        camera.transform.SetPositionAndRotation(Origin, Quaternion.identity);
        fixture.Card.transform.SetPositionAndRotation(Origin + Vector3.forward * 2f,
            Quaternion.Euler(-90f, 0f, 0f));
        fixture.Body.isKinematic = true;
        Physics.SyncTransforms();
        // The private focus targeter is ticked directly so FocusedCard is updated from the real
        // aim ray in this frame.
        var focus = (CardFocusTargeter)Field("cardFocusTargeter").GetValue(interaction);
        focus.SetActive(true);
        focus.Tick(false, true);
        Require(interaction.FocusedCard == fixture.Card.gameObject,
            "The actual aim ray did not focus the local pin fixture.");
        Require(interaction.SubmitIntent(Intent(CardActionIntentType.PrimaryDown)),
            "The pin fixture could not be picked up.");
        // Pickup may take several frames, so it waits up to 3 s of real time for the Held state.
        yield return WaitUntil(() => interaction.SessionState == CardInteractionState.Held, 3f, "pin fixture pickup");
        Require(interaction.HeldCard == fixture.Card.gameObject, "Pickup acquired a different card.");
    }

    static IEnumerator Falling(Fixture fixture, CardInteraction interaction, string operation)
    {
        // Height is taken while the card is still in hand, and the later drop of at least 0.03 m
        // is measured from it.
        var height = fixture.Card.transform.position.y;
        yield return WaitUntil(() => interaction.HeldCard == null, 1.5f, operation + " releases the hand");
        Require(!fixture.Card.IsPinned() && !fixture.Body.isKinematic && fixture.Body.useGravity
            && !DorsatorGate.PlacementActive && fixture.Placed == 0 && fixture.Dropped == 1,
            operation + " left a pin, frozen body, placement gate, or incorrect release event.");
        yield return new WaitForSeconds(0.3f);
        Require(fixture.Card.transform.position.y < height - 0.03f,
            operation + " did not actually fall under physics.");
    }

    /// <summary>
    /// Every scripted intent is tagged as Replay.
    /// </summary>
    static CardActionIntent Intent(CardActionIntentType type)
        => new CardActionIntent(type, CardActionIntentSource.Replay);

    static CardPlacementCandidate Candidate(CardInteraction interaction)
        => (CardPlacementCandidate)Field("tapPlacement").GetValue(interaction);

    /// <summary>
    /// GetField returns null for an unknown name, so renaming one of these private CardInteraction
    /// members makes the later GetValue throw.
    /// </summary>
    static FieldInfo Field(string name) => typeof(CardInteraction).GetField(name,
        BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Same reflection lookup for a private method with no arguments; a missing name throws here
    /// rather than at compile time.
    /// </summary>
    static void Invoke(CardInteraction interaction, string name)
        => typeof(CardInteraction).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(interaction, null);

    /// <summary>
    /// The deadline uses real time, so it is unaffected by Time.timeScale, and the condition is
    /// checked once per frame. If it is already true, no frame is yielded.
    /// </summary>
    static IEnumerator WaitUntil(Func<bool> condition, float timeout, string operation)
    {
        var deadline = Time.realtimeSinceStartup + timeout;
        while (!condition())
        {
            Require(Time.realtimeSinceStartup < deadline, "Timed out: " + operation);
            yield return null;
        }
    }

    /// <summary>
    /// All failures surface as InvalidOperationException with the harness prefix, which stops the
    /// whole Run coroutine.
    /// </summary>
    static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("[WallPinRuntimeHarness] " + message);
    }

    /// <summary>
    /// Owns one spawned card and a root object holding all fixture colliders, and counts that
    /// card's Placed and Dropped events. Each scenario must dispose it so the static event
    /// subscription is removed.
    /// </summary>
    sealed class Fixture : IDisposable
    {
        readonly GameObject root;
        readonly CardInteraction interaction;
        readonly Action<CardInteractionEventData> listener;
        public readonly CardData Card;
        public readonly Rigidbody Body;
        public int Placed;
        public int Dropped;

        public Fixture(CardSpawner spawner, CardInteraction owner, string name)
        {
            interaction = owner;
            root = new GameObject("[WallPin] " + name);
            // The card is a real prefab instance, initialized as a 0.6 by 0.8 m painting whose id
            // includes the scenario name.
            var card = UnityEngine.Object.Instantiate(spawner.cardPrefab);
            Card = card.GetComponent<CardData>();
            Card.Initialize(new ArtworkRecord { id = "wall-pin-" + name, title = "Wall support fixture",
                type = "painting", art_width_m = 0.6, art_height_m = 0.8 });
            Body = card.GetComponent<Rigidbody>();
            // Spawns at the same pose Pickup uses, which SavedPinAndSupportLoss relies on since it
            // never calls Pickup.
            card.transform.SetPositionAndRotation(Origin + Vector3.forward * 2f,
                Quaternion.Euler(-90f, 0f, 0f));
            listener = data =>
            {
                // Events for any other card id are ignored, so Placed and Dropped count only this
                // fixture's card.
                if (data.cardId != Card.id) return;
                if (data.type == CardInteractionEventType.Placed) Placed++;
                if (data.type == CardInteractionEventType.Dropped) Dropped++;
            };
            CardInteractionEvents.Raised += listener;
        }

        public BoxCollider Box(string name, Vector3 position, Vector3 size, bool wall = false)
        {
            var child = new GameObject(name);
            // Parenting under root means destroying root in Dispose removes every collider the
            // scenario built.
            child.transform.SetParent(root.transform, false);
            child.transform.position = position;
            var collider = child.AddComponent<BoxCollider>();
            collider.size = size;
            // Only colliders built with wall set get WallPinSurface, which IsWall requires on the
            // collider's own GameObject.
            if (wall) child.AddComponent<WallPinSurface>();
            return collider;
        }

        public void Dispose()
        {
            // Unsubscribing first keeps the cleanup intents below from changing the counters.
            CardInteractionEvents.Raised -= listener;
            // If a scenario stopped with the card still in hand, the pin is cancelled and the card
            // released before it is destroyed.
            if (interaction != null && interaction.HeldCard == Card.gameObject)
            {
                interaction.SubmitIntent(Intent(CardActionIntentType.PinCancel));
                interaction.SubmitIntent(Intent(CardActionIntentType.PrimaryDown));
            }
            // Destroy takes effect at the end of the frame, which is why each scenario yields once
            // after its using block.
            UnityEngine.Object.Destroy(Card.gameObject);
            UnityEngine.Object.Destroy(root);
        }
    }
}
