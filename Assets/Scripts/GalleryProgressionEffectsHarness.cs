/*
 * Runs as a Unity coroutine that unlocks gallery-learning rewards one by one on a throwaway
 * ExhibitionState and checks each reward's effect on live components: jump speed and flight, lamp
 * capacity, new-art size limits, order and arrival locks, and a floating delivery of a real
 * bundled painting. Every check goes through Require, which throws, so the first failure ends the
 * coroutine and the finally block runs. Fixture objects are created under one root GameObject. The
 * global state, lamp singleton and time scale are swapped in and put back afterwards. It waits on
 * frames only for image caching and the float parade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

// Runs only inside the deterministic active-library smoke. It creates disposable
// fixture controllers/artworks in the normal 1000-funds starter graph and proves
// the effect of every gallery-learning reward without touching a retained save.
public static class GalleryProgressionEffectsHarness
{
    /// <summary>
    /// Yields null while polling async work and a WaitForSeconds for the motion sample, so the
    /// caller must run it as a coroutine.
    /// </summary>
    public static IEnumerator Run()
    {
        // This check sits before the try, so a refusal leaves no global state changed.
        Require(DorsatorSystems.IsSmokeTest, "Effect checks require smoke saves.");
        ExhibitionState previous = ExhibitionState.Current;
        // The lamp singleton is read through reflection because adding a DorsatorLamps component
        // below may replace it; the prior value is put back in finally.
        FieldInfo lampSingleton = typeof(DorsatorLamps)
            .GetField("instance", BindingFlags.Static | BindingFlags.NonPublic);
        // Captured before any DorsatorLamps is added, so finally restores the value that existed
        // before the harness ran.
        object priorLamps = lampSingleton.GetValue(null);
        GameObject root = new GameObject("[ProgressionEffectsFixture]");
        // A fresh progression with 1000 funds means every reward below starts locked.
        ExhibitionState state = new ExhibitionState
        {
            funds = 1000,
            progression = new GalleryProgressionState()
        };
        // Renderer materials from spawned lamps are collected here so finally can destroy them
        // along with root.
        List<Material> materials = new List<Material>();
        float previousTime = Time.timeScale;
        try
        {
            ExhibitionState.Current = state;
            Time.timeScale = 1f;
            // The CharacterController and FirstPersonController are disabled, so Unity never sends
            // them update messages and only the direct calls below drive them.
            root.AddComponent<CharacterController>().enabled = false;
            FirstPersonController character = root.AddComponent<FirstPersonController>();
            character.enabled = false;
            float startingJump = character.jumpSpeed;
            Require(!character.TryToggleFlight() && !character.IsFlying
                    && character.EffectiveJumpSpeed == startingJump,
                    "A starter can fly or has an unearned jump boost.");

            state.progression.unlocked.Add("jump_1");
            float jumpOne = character.EffectiveJumpSpeed;
            // Ballistic height is v²/2g, so the ratio of squared jump speeds is the ratio of
            // heights. A 1.25 ratio means the speed is scaled by about 1.118.
            Require(Mathf.Approximately(
                        jumpOne * jumpOne / (startingJump * startingJump), 1.25f),
                    "First jump learning did not add exactly 25% ballistic height.");
            state.progression.unlocked.Add("jump_2");
            float jumpTwo = character.EffectiveJumpSpeed;
            // The two rewards together must give 1.55 times the starter height, a speed factor of
            // about 1.245.
            Require(Mathf.Approximately(
                        jumpTwo * jumpTwo / (startingJump * startingJump), 1.55f),
                    "Second jump learning did not add exactly 55% ballistic height.");
            state.progression.unlocked.Add("flight");
            // Flight must toggle on and then off again, proving the unlock reaches the
            // controller's real state.
            Require(character.TryToggleFlight() && character.IsFlying
                    && character.TryToggleFlight() && !character.IsFlying,
                    "Learned flight does not enter and leave actual controller flight state.");

            // A disabled camera on a child object stands in for the hand that lamps spawn into.
            GameObject hand = new GameObject("Fixture lamp hand");
            hand.transform.SetParent(root.transform);
            Camera handCamera = hand.AddComponent<Camera>();
            handCamera.enabled = false;
            DorsatorLamps lamps = root.AddComponent<DorsatorLamps>();
            lamps.enabled = false;
            FieldInfo carried = typeof(DorsatorLamps)
                .GetField("carried", BindingFlags.Instance | BindingFlags.NonPublic);

            // Capacity steps are 2 at start, 4 after lamps_4 and 8 after lamps_8. Each level is
            // filled up to its limit and then must refuse one more spawn.
            foreach (int expected in new[] { 2, 4, 8 })
            {
                if (expected == 4) state.progression.unlocked.Add("lamps_4");
                if (expected == 8) state.progression.unlocked.Add("lamps_8");
                while (lamps.LampCount < expected)
                {
                    Require(lamps.TrySpawnIntoHand(handCamera),
                            "A learned lamp slot did not create a real lamp.");
                    // The new lamp is read from the private carried field, reparented under root
                    // so it is destroyed with the fixture, and the field is cleared so the hand is
                    // empty before the next spawn.
                    Transform spawned = (Transform)carried.GetValue(lamps);
                    foreach (Renderer renderer in spawned.GetComponentsInChildren<Renderer>())
                        materials.Add(renderer.sharedMaterial);
                    spawned.SetParent(root.transform, true);
                    carried.SetValue(lamps, null);
                }
                Require(lamps.LampCount == expected && !lamps.TrySpawnIntoHand(handCamera),
                        "Lamp spawning bypassed its learned limit.");
            }

            // With both capacity rewards removed, the limit falls back to the starter value while
            // 8 lamps already exist.
            state.progression.unlocked.Remove("lamps_8");
            state.progression.unlocked.Remove("lamps_4");
            Transform existing = root.GetComponentsInChildren<DorsatorLampMarker>()
                .First().transform;
            // The private Carry method is called on an existing lamp to check that the lowered
            // limit neither deletes lamps nor blocks picking one up.
            typeof(DorsatorLamps).GetMethod("Carry",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(lamps, new object[] { existing, handCamera });
            Require(lamps.LampCount == 8 && DorsatorLamps.IsCarryingLamp,
                    "Lower starting capacity removed existing lamps or prevented moving one.");
            // The carried lamp is put back under root and the slot is cleared, as in the spawn
            // loop.
            existing.SetParent(root.transform, true);
            carried.SetValue(lamps, null);

            // Size-only records: a 1.3 m wide work that fits the first gallery but is refused at
            // start, and a 2.1 m wide work that needs the grand reward.
            ArtworkRecord starterRule = new ArtworkRecord
            {
                id = "size-rule-only", art_width_m = 1.3d, art_height_m = 0.5d
            };
            ArtworkRecord largeRule = new ArtworkRecord
            {
                id = "large-size-rule-only", art_width_m = 2.1d, art_height_m = 0.5d
            };
            // The reconciled size of a 3.5 × 2.5 work is stored to show later that size learning
            // does not change how owned art is reconciled.
            Vector2 starterReconciled = ArtDeliverySizing.ReconcileForFirstGallery(3.5, 2.5);
            Require(ArtDeliverySizing.FitsFirstGallery(starterRule)
                    && !ArtDeliverySizing.CanAcquire(starterRule, state),
                    "Starter size gate changed the room contract or permits larger new art.");
            state.progression.unlocked.Add("paintings_large");
            // After paintings_large the 1.3 m work is allowed but the 2.1 m work is still refused.
            Require(ArtDeliverySizing.CanAcquire(starterRule, state)
                    && !ArtDeliverySizing.CanAcquire(largeRule, state),
                    "Larger-painting learning did not produce the 2m band.");
            state.progression.unlocked.Add("paintings_grand");
            Require(ArtDeliverySizing.CanAcquire(largeRule, state)
                    && ArtDeliverySizing.ReconcileForFirstGallery(3.5, 2.5)
                        == starterReconciled,
                    "Grand learning is ineffective or changed owned-art reconciliation.");

            // The starter scene must contain a CardSpawner. The three requests use a locked
            // quantity of 6 and the Van and Float arrivals, all before those rewards are unlocked.
            CardSpawner spawner = UnityEngine.Object.FindFirstObjectByType<CardSpawner>();
            int cardsBefore = CardData.All.Count;
            spawner.RequestArtworkDelivery(6, null, false);
            spawner.RequestArtworkDelivery(1, null, ArtworkArrival.Van);
            spawner.RequestArtworkDelivery(1, null, ArtworkArrival.Float);
            // After the refused requests, nothing may be in flight, funds must still be 1000 and
            // no cards may be created. The check also expects state.orders to read 3.
            Require(!spawner.DeliveryRequestInFlight && state.funds == 1000
                    && state.orders == 3 && CardData.All.Count == cardsBefore,
                    "A direct request bypassed quantity/arrival locks or charged an unavailable order.");
            Require(!ExhibitionEconomy.CanOrder(state, 6, false),
                    "Starter economy permits six-work orders.");
            state.progression.unlocked.Add("orders_6");
            Require(ExhibitionEconomy.CanOrder(state, 6, false)
                    && !ExhibitionEconomy.CanOrder(state, 9, false),
                    "Six-work learning did not change the authoritative order gate.");
            state.progression.unlocked.Add("orders_9");
            // With orders_9, a 9-work order passes and 10 is still refused.
            Require(ExhibitionEconomy.CanOrder(state, 9, true)
                    && !ExhibitionEconomy.CanOrder(state, 10, false),
                    "Nine-work learning is ineffective or permits oversized orders.");

            // First throws if no bundled record both fits the first gallery and has a long edge of
            // at least 1600, so the bundled library must include one.
            ArtworkRecord work = BundledArtworkLibrary.Records(null).First(record =>
                ArtDeliverySizing.FitsFirstGallery(record)
                && BundledArtworkLibrary.MinimumLongEdgeFor(record.screenshot_url) >= 1600);
            CardScreenshotService.BundledPathResolver = BundledArtworkLibrary.ResolvePath;
            // The image is cached at 1600 before delivery, and the task is polled once per frame
            // rather than blocking the main thread.
            Task<bool> ready = CardScreenshotService.EnsureCached(work.screenshot_url, 1600);
            while (!ready.IsCompleted) yield return null;
            Require(ready.GetAwaiter().GetResult(),
                    "Float fixture needs its actual bundled image.");
            ArtDelivery delivery = ArtDelivery.Instance;
            int completed = 0;
            CardData floating = null;
            // The spawn callback builds a card under root, facing upward through the -90° X
            // rotation. It also stores the card in floating, which the later waits use to detect
            // the spawn.
            Func<ArtworkRecord, Vector3, CardData> spawn =
            (record, position) =>
            {
                GameObject cardObject = UnityEngine.Object.Instantiate(spawner.cardPrefab, position,
                                                                       Quaternion.Euler(-90f, 0f, 0f),
                                                                       root.transform);
                floating = cardObject.GetComponent<CardData>();
                floating.Initialize(record);
                ArtParcel.Restore(floating, 1, 0, null, 0);
                return floating;
            };
            // Before any arrival reward, DeliverFloating must refuse the batch.
            Require(!delivery.DeliverFloating(new List<ArtworkRecord> { work }, spawn,
                                              () => completed++),
                    "Direct float API bypassed learning.");
            state.progression.unlocked.Add("arrival_van");
            state.progression.unlocked.Add("arrival_float");
            Require(delivery.DeliverFloating(new List<ArtworkRecord> { work }, spawn,
                                             () => completed++),
                    "Learned float arrival refused its real painting.");
            // One 8-second real-time deadline covers both the spawn wait and the busy wait below.
            float deadline = Time.realtimeSinceStartup + 8f;
            while (floating == null && Time.realtimeSinceStartup < deadline)
                yield return null;
            // During the parade the card must have its art loaded and a kinematic rigidbody, so
            // the motion comes from the delivery and not from physics.
            Require(floating != null && floating.IsArtReady
                    && floating.GetComponent<Rigidbody>().isKinematic,
                    "Float parade did not guide actual loaded artwork.");
            Vector3 firstPose = floating.transform.position;
            yield return new WaitForSeconds(0.35f);
            // Time.timeScale was set to 1, so 0.35 s of scaled time passes. The painting must move
            // more than about 0.032 m, the square root of 0.001.
            Require((floating.transform.position - firstPose).sqrMagnitude > 0.001f,
                    "Float parade did not visibly move the painting.");
            while (delivery.IsBusy && Time.realtimeSinceStartup < deadline)
                yield return null;
            // After the parade the completion callback must have run exactly once, and the
            // rigidbody must be back under gravity and no longer kinematic.
            Require(!delivery.IsBusy && completed == 1
                    && !floating.GetComponent<Rigidbody>().isKinematic
                    && floating.GetComponent<Rigidbody>().useGravity,
                    "Float arrival failed to complete once and restore physical ownership.");

            Debug.LogWarning("[ProgressionEffects] PASS: jump/flight, real lamp capacity, "
                             + "new-art size bands, order/arrival locks and floating artwork motion.");
        }
        finally
        {
            // Destroying root removes the character, lamps, hand camera and spawned card together.
            // The lamp materials are destroyed separately.
            UnityEngine.Object.DestroyImmediate(root);
            foreach (Material material in materials)
                if (material != null) UnityEngine.Object.DestroyImmediate(material);
            lampSingleton.SetValue(null, priorLamps);
            DorsatorHints.Hide("lamp");
            // Global state and time scale are restored last, whether the run passed or threw.
            ExhibitionState.Current = previous;
            Time.timeScale = previousTime;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with a common prefix. Inside the coroutine this stops
    /// iteration at the first failed check.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException("[ProgressionEffects] " + message);
    }
}
