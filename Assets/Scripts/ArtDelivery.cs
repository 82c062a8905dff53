/*
 * Stages artwork arrivals at the dump point in three styles: a van that drives in, tips its bed
 * and drops records in batches of six, a float parade that glides single cards onto a grid, and a
 * quick drop that spawns one record at a time with a spark burst. Install creates or finds the
 * shared Instance, and callers pass spawn callbacks that actually create the cards. One busy flag,
 * set at the start of each routine and cleared at its end, makes each public entry point refuse a
 * new delivery while another is running. onDone fires after busy is cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ArtDelivery : MonoBehaviour
{
    public static ArtDelivery Instance { get; private set; }
    /// <summary>
    /// The eased van motion advances t by deltaTime divided by these, so each leg of the drive
    /// takes about five seconds.
    /// </summary>
    const float DriveInSeconds = 5f;
    const float DriveOutSeconds = 5f;
    static Vector3 LaneStart => ArtWorldLayout.LaneStart;
    static Vector3 LaneStop => ArtWorldLayout.LaneStop;
    static Vector3 LaneExit => ArtWorldLayout.LaneExit;
    static Vector3 DumpPoint => ArtWorldLayout.DumpPoint;
    Transform van;
    bool busy;
    public bool IsBusy => busy;

    /// <summary>
    /// Safe to call repeatedly: it keeps an existing Instance, then adopts one found in the scene,
    /// and only otherwise builds a new one that survives scene loads.
    /// </summary>
    public static void Install()
    {
        if (Instance != null) return;
        Instance = FindFirstObjectByType<ArtDelivery>();
        if (Instance != null) return;
        var go = new GameObject("ArtDelivery");
        Instance = go.AddComponent<ArtDelivery>();
        DontDestroyOnLoad(go);
    }

    /// <summary>
    /// Returns false without starting anything if van arrival is locked (the reason is flashed), a
    /// delivery is running, or there are no records. spawnBatch receives up to six records and a
    /// drop point per call.
    /// </summary>
    public bool Deliver(List<ArtworkRecord> records, System.Action<List<ArtworkRecord>, Vector3> spawnBatch, System.Action onDone)
    {
        if (!ArtOrderOptions.CanUseArrival(ExhibitionState.Current, ArtworkArrival.Van)) { DorsatorHints.Flash(ArtOrderOptions.ArrivalLockedReason(ExhibitionState.Current, ArtworkArrival.Van), 2.5f); return false; }
        if (busy || records == null || records.Count == 0) return false;
        DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryInbound, LaneStart, 0.75f, 1f);
        StartCoroutine(DeliverRoutine(records, spawnBatch, onDone));
        return true;
    }

    /// <summary>
    /// spawnOne must return a card for every record, or the parade throws partway through.
    /// </summary>
    public bool DeliverFloating(List<ArtworkRecord> records, System.Func<ArtworkRecord, Vector3, CardData> spawnOne, System.Action onDone)
    {
        if (!ArtOrderOptions.CanUseArrival(ExhibitionState.Current, ArtworkArrival.Float)) { DorsatorHints.Flash(ArtOrderOptions.ArrivalLockedReason(ExhibitionState.Current, ArtworkArrival.Float), 2.5f); return false; }
        if (busy || records == null || records.Count == 0 || spawnOne == null) return false;
        StartCoroutine(FloatParadeRoutine(records, spawnOne, onDone));
        return true;
    }

    IEnumerator FloatParadeRoutine(List<ArtworkRecord> records, System.Func<ArtworkRecord, Vector3, CardData> spawnOne, System.Action onDone)
    {
        busy = true;
        // Looked up once so each flight can stop as soon as the player grabs the card.
        var interaction = FindFirstObjectByType<CardInteraction>();
        DorsatorHints.Flash(GameCopy.Format("ArtDelivery.float_parade_records_count_works_drifting_in", records.Count), 3f);
        DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryInbound, DumpPoint, 0.35f, 1.25f);
        // The outer finally clears busy even when the exception below ends the coroutine, but
        // onDone is then skipped.
        try
        {
            yield return new WaitForSeconds(0.35f);
            for (int i = 0; i < records.Count; i++)
            {
                // Three columns per row: i%3-1 gives -1, 0, 1. Rows step back 0.24 and every card
                // sits 0.045 higher, so for i=4 the landing offset is (0, 0.32, 0.24).
                float offsetX = (i % 3 - 1) * 0.48f;
                Vector3 landing = DumpPoint + new Vector3(offsetX, 0.14f + i * 0.045f, i / 3 * 0.24f);
                Vector3 start = landing + new Vector3(-0.55f, 1.9f, 0.4f);
                var card = spawnOne(records[i], start);
                if (card == null) throw new InvalidOperationException("Float arrival could not create its painting.");
                var body = card.GetComponent<Rigidbody>();
                var slab = card.GetComponent<Renderer>();
                // Velocity is cleared while the body is still dynamic, then it goes kinematic so
                // the scripted path alone moves it.
                if (body != null) { if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } body.isKinematic = true; }
                bool taken = false;
                try
                {
                    // time grows by deltaTime/1.8, so a full flight lasts about 1.8 seconds. It
                    // ends early if the card is destroyed, held or pinned.
                    for (float time = 0; time < 1f; time += Time.deltaTime / 1.8f)
                    {
                        if (card == null) break;
                        taken = interaction != null && interaction.HeldCard == card.gameObject;
                        if (taken || card.IsPinned()) break;
                        float eased = Mathf.SmoothStep(0, 1, time);
                        // The sine term bulges the path sideways, peaking at 0.38 halfway through.
                        var position = Vector3.Lerp(start, landing, eased) + Vector3.right * (Mathf.Sin(time * Mathf.PI) * 0.38f);
                        card.transform.SetPositionAndRotation(position, Quaternion.Slerp(Quaternion.Euler(-90f, 0f, 0f), Quaternion.identity, eased));
                        // Nudges the card so its renderer bounds stay inside the receiving area.
                        if (slab != null) card.transform.position += ArtDeliveryPlacement.ContainmentOffset(slab.bounds, ArtWorldLayout.Current.receiving);
                        yield return null;
                    }
                }
                finally
                {
                    // taken is recomputed because the loop may exit before updating it. Physics
                    // comes back only for cards nobody holds or pinned, so they drop from where
                    // the flight stopped.
                    taken = card != null && interaction != null && interaction.HeldCard == card.gameObject;
                    if (body != null && !taken && card != null && !card.IsPinned()) { body.isKinematic = false; body.useGravity = true; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                }
                // Pitch rises by 0.035 per card through the parade.
                DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryDump, landing, 0.25f, 0.95f + i * 0.035f);
                yield return new WaitForSeconds(0.12f);
            }
        }
        finally { busy = false; }
        onDone?.Invoke();
    }

    /// <summary>
    /// Unlike the other entry points, this skips the arrival lock check. It flashes the busy
    /// message for an empty or null list too.
    /// </summary>
    public bool DeliverJoyfully(List<ArtworkRecord> records, System.Action<List<ArtworkRecord>, Vector3> spawnBatch, System.Action onDone)
    {
        if (busy || records == null || records.Count == 0) { DorsatorHints.Flash(GameCopy.Get("ArtDelivery.delivery_bay_busy_please_wait"), 2.5f); return false; }
        StartCoroutine(JoyDropRoutine(records, spawnBatch, onDone));
        return true;
    }

    IEnumerator JoyDropRoutine(List<ArtworkRecord> records, System.Action<List<ArtworkRecord>, Vector3> spawnBatch, System.Action onDone)
    {
        busy = true;
        // Lifted 0.04 above the dump point.
        var mark = DumpPoint + new Vector3(0, 0.04f, 0);
        DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryInbound, mark, 0.48f, 1.18f);
        DorsatorHints.Flash(GameCopy.Format("ArtDelivery.delivery_incoming_records_count_works_clear_the_mark", records.Count), 2f);
        yield return new WaitForSeconds(0.45f);
        for (int i = 0; i < records.Count; i++)
        {
            Burst(mark + Vector3.up * 0.25f, i);
            // Each record is spawned alone, jittered by up to ±0.35 on x and ±0.25 on z.
            spawnBatch?.Invoke(new List<ArtworkRecord>{records[i]}, mark + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), 0, UnityEngine.Random.Range(-0.25f, 0.25f)));
            DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryDump, mark, 0.46f, 1.06f + i * 0.07f);
            yield return new WaitForSeconds(0.34f);
        }
        busy = false;
        DorsatorHints.Flash(GameCopy.Format("ArtDelivery.records_count_works_down_dig_in", records.Count), 2.5f);
        onDone?.Invoke();
    }

    /// <summary>
    /// A one-shot cone of 28 orange sparks. It gets faster with index so later drops look livelier,
    /// and its object is destroyed after one second.
    /// </summary>
    static void Burst(Vector3 position, int index)
    {
        var go = new GameObject("DeliverySpark"); go.transform.position = position;
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main; main.duration = .32f; main.startLifetime = .35f; main.startSpeed = 2.5f + index * .25f;
        main.startSize = .055f; main.startColor = new Color(1, .55f, .22f, .9f); main.maxParticles = 48;
        ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0, (short)28) });
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 32;
        UnityEngine.Object.Destroy(go, 1f);
    }

    IEnumerator DeliverRoutine(List<ArtworkRecord> records, System.Action<List<ArtworkRecord>, Vector3> spawnBatch, System.Action onDone)
    {
        busy = true;
        DorsatorHints.Flash(GameCopy.Format("ArtDelivery.delivery_inbound_records_count_works_warehouse", records.Count), 2.5f);
        BuildVan();
        float t = 0;
        // t is advanced after the yield, so the first frame shows the van at LaneStart. The snap
        // below removes any overshoot from the last step.
        while (t < 1f) { van.position = Vector3.Lerp(LaneStart, LaneStop, DorsatorEase.QuadInOut(t)); yield return null; t += Time.deltaTime / DriveInSeconds; }
        van.position = LaneStop;
        DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryAirbrake, LaneStop, 0.75f, 0.9f);
        var bed = van.Find("Bed");
        // Records go out in slices of six: 14 records give starts 0, 6 and 12 with sizes 6, 6 and
        // 2.
        for (int start = 0; start < records.Count; start += 6)
        {
            // The tilt reaches the full -18 degrees halfway through the records. With 14 records,
            // start 6 gives 6/14*2≈0.86, about -15.4 degrees, and start 12 clamps to 1.
            if (bed != null) bed.localRotation = Quaternion.Euler(Mathf.Lerp(0, -18f, Mathf.Clamp01(start / (float)records.Count * 2f)), 0, 0);
            // Each batch falls from 2.6 above the dump point, with random horizontal scatter.
            Vector3 pile = DumpPoint + new Vector3(UnityEngine.Random.Range(-.65f, .65f), 2.6f, UnityEngine.Random.Range(-.3f, .3f));
            spawnBatch?.Invoke(records.GetRange(start, Mathf.Min(6, records.Count - start)), pile);
            // The dump sound plays only on batches 0, 3, 6 and so on.
            if (start / 6 % 3 == 0) DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryDump, DumpPoint, 0.45f, 0.95f);
            yield return new WaitForSeconds(0.12f);
        }
        if (bed != null) bed.localRotation = Quaternion.identity;
        yield return new WaitForSeconds(0.6f);
        t = 0;
        while (t < 1f) { van.position = Vector3.Lerp(LaneStop, LaneExit, DorsatorEase.QuadInOut(t)); yield return null; t += Time.deltaTime / DriveOutSeconds; }
        // The van is rebuilt for every delivery, so the reference is dropped with the object.
        Destroy(van.gameObject); van = null;
        busy = false;
        DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryComplete, DumpPoint, 0.6f, 1f);
        DorsatorHints.Flash(GameCopy.Get("ArtDelivery.delivery_complete_dig_in"), 2.5f);
        onDone?.Invoke();
    }

    /// <summary>
    /// Builds the van from coloured cubes facing +x. Deck, rail and crate sit under the "Bed" child
    /// that DeliverRoutine finds by name and tilts, so the cargo tips with it while cab, glass and
    /// wheels stay level.
    /// </summary>
    void BuildVan()
    {
        van = new GameObject("ArtDeliveryVan").transform;
        van.position = LaneStart; van.rotation = Quaternion.LookRotation(Vector3.right);
        var bed = new GameObject("Bed").transform; bed.SetParent(van, false);
        Part(bed, "Deck", new Vector3(0, .62f, -.9f), new Vector3(2.1f, .14f, 3.6f), Slate());
        Part(bed, "Rail", new Vector3(0, .95f, -2.62f), new Vector3(2.1f, .55f, .12f), Slate());
        Part(bed, "Crate", new Vector3(0, 1.05f, -.9f), new Vector3(1.7f, .7f, 2.6f), new Color(.42f, .33f, .22f));
        Part(van, "Cab", new Vector3(0, 1.05f, 1.35f), new Vector3(2.1f, 1.5f, 1.5f), Slate());
        Part(van, "Glass", new Vector3(0, 1.35f, 2.02f), new Vector3(1.8f, .5f, .1f), new Color(.12f, .14f, .17f));
        // Four wheels: side ±1 sets x, and front 0 or 1 puts them at z 1.35 or -1.75. Each is
        // renamed Wheel_side_front.
        for (int side = -1; side <= 1; side += 2) for (int front = 0; front < 2; front++) Part(van, "Wheel", new Vector3(side * 1.05f, .32f, front == 0 ? 1.35f : -1.75f), new Vector3(.22f, .64f, .64f), new Color(.06f, .06f, .06f)).name = $"Wheel_{side}_{front}";
        for (int side = -1; side <= 1; side += 2)
        {
            // One sign per flank, turned ±90 degrees to face outward.
            var sign = new GameObject("Sign").transform; sign.SetParent(van, false); sign.localPosition = new Vector3(1.12f * side, 1.15f, 1.35f); sign.localRotation = Quaternion.Euler(0, side > 0 ? 90 : -90, 0);
            var text = DorsatorUI.WorldText(sign.gameObject); text.text = GameCopy.Get("ArtDelivery.artworld_fine_delivery"); text.fontSize = 48; text.characterSize = .045f; text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.color = new Color(1f, .33f, .47f, .95f);
        }
    }

    static Color Slate() => new Color(.16f, .15f, .16f);
    /// <summary>
    /// Removes each cube's collider, so van parts never collide with the dropped cards.
    /// Renderer.material gives each part its own material instance to tint.
    /// </summary>
    static Transform Part(Transform parent, string name, Vector3 pos, Vector3 scale, Color color)
    {
        var t = GameObject.CreatePrimitive(PrimitiveType.Cube).transform; t.name = name; Destroy(t.GetComponent<Collider>()); t.SetParent(parent, false); t.localPosition = pos; t.localScale = scale; t.GetComponent<Renderer>().material.color = color; return t;
    }
}
