/*
 * Coroutine smoke test that drives parcel opening end to end in a running scene: bare-hand seal
 * breaking and lid removal, linen unwrapping and tearing, knife unlocking and gesture rules, save
 * round-tripping, and a modal menu sheathing the knife. It moves the main camera with Aim and
 * feeds synthetic pointer frames through ArtParcelTool.TickPointer, asserting after each step with
 * Require. Any failed check logs, requests exit code 1 and throws, ending the coroutine. Three
 * cards share one scene, so their placement and the order of hiding and re-showing objects matter
 * to which target each aim ray hits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class ArtParcelRuntimeHarness
{
    public static IEnumerator Run()
    {
        // Disposed in the finally block even when Require throws; its Failed flag gates success at
        // the end.
        SmokeLogGuard logs = new();
        try
        {
            Require(DorsatorSystems.IsSmokeTest, "Parcel checks require an isolated smoke save");
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            // Two frames let the windowed resolution change take effect before any aiming.
            yield return null;
            yield return null;
            // A single progression point gives a fresh player state in which the knife can be
            // unlocked later.
            ExhibitionState.Current = new() { progression = new() { points = 1 } };
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            var spawner = GameObject.FindFirstObjectByType<CardSpawner>();
            var camera = Camera.main;
            var controller = GameObject.FindFirstObjectByType<FirstPersonController>();
            // Frozen so only the harness moves the camera.
            controller.canMove = false;

            // Real bundled artwork, not a test drawing.
            var fresh = UnityEngine.Object.Instantiate(spawner.cardPrefab).GetComponent<CardData>();
            // Picks the first bundled work whose level-1 personality has at least one seal and
            // that the current state may acquire.
            var work = BundledArtworkLibrary.Records().First(work => ArtParcelPersonality.For(work.id, 1).Seals > 0 &&
                ArtDeliverySizing.CanAcquire(work, ExhibitionState.Current));
            fresh.Initialize(work);
            fresh.transform.SetPositionAndRotation(ArtWorldLayout.DumpPoint + Vector3.up * .95f, Quaternion.identity);
            fresh.GetComponent<Rigidbody>().isKinematic = true;
            var parcel = ArtParcel.Restore(fresh, 1, 0, null);
            yield return WaitForArt(fresh);
            var panels = fresh.GetComponentsInChildren<ArtParcelPanel>();
            Require(panels.Length == 6, "Missing carton faces");
            var tool = GameObject.FindFirstObjectByType<ArtParcelTool>();
            // The knife is still locked, so equipping must fail and leave it unequipped.
            Require(!tool.SetKnifeEquipped(true) && !ArtParcelTool.KnifeEquipped, "A new player already has a knife");
            Aim(camera, fresh, Vector3.zero);
            // A released tick before each press gives the tool a clean not-held frame.
            tool.TickPointer(false, false, false);
            Require(ArtParcelTool.OwnsInput, "Bare hands did not claim an aimed parcel before painting pickup");
            // One deliberate press has authored visible resistance; the whole
            // cardboard does not tear open by mouse movement or pickup.
            tool.TickPointer(true, true, false, 0);
            Require(parcel.BrokenSeals == 1 && parcel.Removed == 0,
                "A bare-hand press must visibly break the first seal");
            // Each held tick advances a full seal-hold interval; 17 ticks is the cap before the
            // lid check fails.
            for (int frame = 0; frame < 17 && parcel.Removed == 0; frame++)
                tool.TickPointer(true, false, false, ArtParcelConfig.Knife.sealHoldSeconds);
            Require(parcel.Removed == 1, "Holding bare hands never opened the taped lid");
            // Face index 0 is the lid.
            ArtParcelPanel lid = panels.First(panel => panel.Index == 0);
            var rigidbody = lid.GetComponent<Rigidbody>();
            Require(rigidbody != null, "Opened lid has no independent body");
            // Deliberately tick the same frame the bare pointer stops. A subtle
            // virtual drag path once disappeared before the parcel owner drew
            // its resistive frame, making the whole opening depend on pointer
            // move delivery instead of a continuously held hand.
            tool.TickPointer(false, false, false);
            // Cleared of velocity and moved two units sideways so it falls freely instead of
            // resting on the carton.
            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.transform.position += Vector3.right * 2;
            float restY = rigidbody.position.y;
            yield return new WaitForSeconds(.35f);
            // After 0.35 s it must be at least 0.05 units lower.
            Require(rigidbody.position.y < restY - .05f, "Detached cardboard did not fall under gravity");

            // A diagonal stroke across the top at local height 0.5, from (-0.22, -0.1) to (0.22,
            // 0.1) in x and z.
            Require(parcel.CutArt(fresh.transform.TransformPoint(new(-.22f, .5f, -.1f)),
                fresh.transform.TransformPoint(new(.22f, .5f, .1f))), "Canvas did not accept blade stroke");
            var save = CardSnapshotMapper.Capture(fresh);
            // Serializing and deserializing a one-item list proves the lid removal and the cut
            // survive persistence.
            var disk = CardLayoutPersistence.Deserialize(
                CardLayoutPersistence.Serialize(new() { save }), out _)[0];
            Require(disk.parcelRemoved == 1 && disk.artCuts.Count == 1, "Damage/opening not durable");

            var wrapped = UnityEngine.Object.Instantiate(spawner.cardPrefab).GetComponent<CardData>();
            wrapped.Initialize(RealWork("wm21857470"));
            wrapped.transform.SetPositionAndRotation(fresh.transform.position + Vector3.left * 1.7f, Quaternion.identity);
            wrapped.GetComponent<Rigidbody>().isKinematic = true;
            var wrappedParcel = ArtParcel.Restore(wrapped, 2, 0, null);
            yield return WaitForArt(wrapped);
            var cloth = wrapped.GetComponentInChildren<ArtWrappingCloth>();
            // Straight-down ray from two units above, giving the cloth cell and distance used for
            // grabbing.
            var ray = new Ray(wrapped.transform.position + Vector3.up * 2, Vector3.down);
            Require(cloth.RayHit(ray, out float distance, out int cell), "Cloth cannot be targeted");
            var clothMesh = cloth.GetComponent<MeshFilter>().sharedMesh;
            // Baseline for proving the later cut removes triangles.
            int originalTriangles = clothMesh.triangles.Length;
            // A bare press unwraps the linen without any key chord.
            Aim(camera, wrapped, Vector3.zero);
            tool.TickPointer(false, false, false);
            tool.TickPointer(true, true, false);
            Require(cloth.Loose && !wrappedParcel.Wrapped,
                "Bare-hand left mouse did not unwrap linen without a key chord");
            tool.TickPointer(false, false, false);
            // Release independently of the knife test below; this also verifies
            // that releasing a loose cloth does not reaffix it to the carton.
            cloth.Grab(cell, ray.GetPoint(distance) + Vector3.up * .6f);
            yield return new WaitForSeconds(.35f);
            Require(cloth.Loose && !wrappedParcel.Wrapped && cloth.transform.parent == null, "Cloth was not freed");
            cloth.Cut(cell);
            cloth.Release();
            Require(clothMesh.triangles.Length < originalTriangles, "Cutting did not tear cloth triangles");
            // The mesh centre must drop within 0.3 s after release.
            Vector3 restingCenter = clothMesh.bounds.center;
            yield return new WaitForSeconds(.3f);
            Require(clothMesh.bounds.center.y < restingCenter.y, "Released linen did not sag and fall");
            // Any non-finite vertex counts as a solver blow-up.
            foreach (var vertex in clothMesh.vertices)
                Require(float.IsFinite(vertex.x) && float.IsFinite(vertex.y) && float.IsFinite(vertex.z), "Cloth solver became unstable");

            var blade = UnityEngine.Object.Instantiate(spawner.cardPrefab).GetComponent<CardData>();
            blade.Initialize(RealWork("wm64819845"));
            // Placed where the wrapped card stands; that card is hidden below so the two never
            // overlap as targets.
            blade.transform.SetPositionAndRotation(fresh.transform.position + Vector3.left * 1.7f, Quaternion.identity);
            blade.GetComponent<Rigidbody>().isKinematic = true;
            ArtParcel.Restore(blade, 2, 0, null);
            yield return WaitForArt(blade);

            wrapped.gameObject.SetActive(false);
            camera.transform.position = fresh.transform.position + new Vector3(-.35f, 1.25f, 1.25f);
            camera.transform.LookAt(fresh.transform.position);
            // Spot light at the camera lights the screenshot taken below.
            var light = new GameObject("Parcel test work light").AddComponent<Light>();
            light.type = LightType.Spot;
            light.transform.position = camera.transform.position;
            light.intensity = 3;
            light.range = 7;
            // Spends the starting point; equipping afterwards must succeed.
            Require(GalleryProgression.TryUnlock(ExhibitionState.Current, "knife", out _), "Knife skill did not unlock");
            Require(tool.SetKnifeEquipped(true) && ArtParcelTool.KnifeEquipped, "Knife did not equip");
            Aim(camera, fresh, new(-.12f, 0, 0));
            tool.TickPointer(false, false, false);
            int before = parcel.Cuts.Count;
            // Shift + drag is the unambiguous editing gesture, but the same
            // physical left-drag is reserved for picking up finished artwork
            // whenever the blade is merely carried.
            tool.TickPointer(true, true, false);
            Aim(camera, fresh, new(.12f, 0, 0));
            tool.TickPointer(true, false, false, .016f);
            // Modifiers may be present throughout a genuine fix-if-needed drag;
            // they are not the gesture's identity.
            tool.TickPointer(true, false, true, .016f);
            Require(parcel.Cuts.Count == before, "Ordinary drag or a mid-hold modifier damaged artwork");

            tool.TickPointer(false, false, false);
            Aim(camera, fresh, new(-.12f, 0, 0));
            // Only a press that starts with the modifier held may cut artwork.
            tool.TickPointer(true, true, true);
            Aim(camera, fresh, new(.12f, 0, 0));
            tool.TickPointer(true, false, true, .016f);
            Require(parcel.Cuts.Count > before, "A fresh Shift + drag no longer allows an intentional artwork cut");
            tool.TickPointer(false, false, false);

            // Two frames let the knife view refresh its target and guides.
            yield return null;
            yield return null;
            var knifeView = tool.GetComponent<ArtKnifeView>();
            Require(knifeView.Target == ArtKnifeTarget.Artwork && knifeView.VisibleSegmentCount > 0,
                "Exposed art did not show a damage guide");
            Require(knifeView.TargetText == ArtParcelConfig.Knife.artwork &&
                    knifeView.ModeText == ArtParcelConfig.Knife.title,
                "Exposed artwork must name knife mode and permanent damage near the reticle");
            Require(ArtParcelTool.OwnsInput, "Equipped knife did not reserve ordinary pickup input");
            // Defaults to a Logs folder two levels above the data path; a -parcel-capture=
            // argument overrides the file path.
            string preview = Path.GetFullPath(Path.Combine(Application.dataPath, "../../Logs/parcel-preview.png"));
            foreach (string argument in Environment.GetCommandLineArgs())
                if (argument.StartsWith("-parcel-capture=")) preview = argument["-parcel-capture=".Length..];
            Directory.CreateDirectory(Path.GetDirectoryName(preview));
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(preview);
            // A one-second pause before moving the camera keeps the capture of this view.
            yield return new WaitForSeconds(1);
            // The third card still has its cloth, so the knife view should target cloth.
            Aim(camera, blade, Vector3.zero);
            yield return null;
            yield return null;
            Require(knifeView.Target == ArtKnifeTarget.Cloth &&
                    knifeView.VisibleSegmentCount > 0,
                "Cloth did not show its actual cut footprint");
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(preview), "knife-wrapping-preview.png"));
            yield return new WaitForSeconds(1);
            // Start a cut on the wrapping, hide it, then carry the held drag
            // onto the painting; it must not continue as a hidden painting cut.
            tool.TickPointer(false, false, false);
            tool.TickPointer(true, true, true);
            // Finds the cloth belonging to the third card, then hides it while the stroke is still
            // held.
            ArtWrappingCloth clothAtWork = ArtWrappingCloth.All.First(cloth => cloth.Parcel == blade.GetComponent<ArtParcel>());
            clothAtWork.gameObject.SetActive(false);
            // Pushes pending transform changes into physics before the next ray-based tick.
            Physics.SyncTransforms();
            tool.TickPointer(true, false, true, .016f);
            Aim(camera, blade, new(.12f, 0, 0));
            tool.TickPointer(true, false, true, .016f);
            // A stroke begun on cloth must not carry onto the painting under it.
            Require(blade.GetComponent<ArtParcel>().Cuts.Count == 0,
                "A held wrapping cut continued through to the painting");
            tool.TickPointer(false, false, false);
            clothAtWork.gameObject.SetActive(true);
            // Stands in for a modal menu; one frame later the tool must have sheathed the knife
            // and cleared guides.
            DorsatorGate.DeliveryOrderActive = true;
            yield return null;
            Require(!ArtParcelTool.KnifeEquipped && knifeView.VisibleSegmentCount == 0,
                "Menu did not sheath the blade and guides");
            // Equipping is refused while the menu flag is set, and allowed again once it clears.
            Require(!tool.SetKnifeEquipped(true), "Knife equipped behind a modal menu");
            DorsatorGate.DeliveryOrderActive = false;
            Require(tool.SetKnifeEquipped(true), "Knife could not equip again after menu");
            Require(tool.SetKnifeEquipped(false) && !ArtParcelTool.KnifeEquipped, "Knife did not sheath explicitly");
            // Looking eight units above the parcel leaves no parcel under the reticle.
            camera.transform.LookAt(fresh.transform.position + Vector3.up * 8);
            yield return null;
            Require(!ArtParcelTool.OwnsInput, "Sheathing did not return normal input on the next frame");
            Require(!logs.Failed, logs.Report);
            // Logged as a warning so the success line is distinct from errors the log guard
            // tracks.
            Debug.LogWarning("PARCEL TEST COMPLETE · bare-hand seals/unwrap, learned knife, safe ordinary drag, deliberate artwork cuts, no layer carry-through, gravity, cloth tear/fall, saved opening and mode/target labels");
            Application.Quit();
        }
        finally { logs.Dispose(); }
    }

    static ArtworkRecord RealWork(string id)
    {
        // Fails the run if the id is absent from the bundled library.
        ArtworkRecord work = BundledArtworkLibrary.FindById(id);
        Require(work != null, "Missing real bundled artwork: " + id);
        return work;
    }

    /// <summary>
    /// Aims at local (x, 0.5, z), the parcel's top, from 1.4 units along its up axis and 0.22 along
    /// its forward, then syncs physics so the next tick's raycasts use the new camera pose.
    /// </summary>
    static void Aim(Camera camera, CardData card, Vector3 local)
    {
        Vector3 target = card.transform.TransformPoint(new Vector3(local.x, .5f, local.z));
        camera.transform.position = target + card.transform.up * 1.4f + card.transform.forward * .22f;
        camera.transform.LookAt(target);
        Physics.SyncTransforms();
    }

    static IEnumerator WaitForArt(CardData card)
    {
        // Fifteen seconds of real time, independent of time scale; timing out or finishing without
        // ready art both fail.
        float deadline = Time.realtimeSinceStartup + 15;
        while (card.IsArtLoading && Time.realtimeSinceStartup < deadline) yield return null;
        Require(card.IsArtReady, "Real artwork did not load: " + card.id);
    }

    static void Require(bool condition, string message)
    {
        // Failure logs, requests exit code 1, then throws so the coroutine stops and the finally
        // in Run disposes the log guard.
        if (condition) return;
        Debug.LogError("[ArtParcelRuntimeHarness] " + message);
        Application.Quit(1);
        throw new InvalidOperationException(message);
    }
}
