/*
 * Wraps a card's object in a parcel whose look and physics come from JSON settings read on first
 * use, and keeps its opened state as small integers that can be saved and restored. Restore
 * attaches the component, then builds either the carton panels not yet removed, with tape seals,
 * or a cloth child, and redraws stored cuts. Peel and RemoveCloth update the Removed bitmask and
 * request a save. Peel also hands torn panels to physics as debris with their own material copies.
 * ArtParcelConfig validates all four settings files together before swapping them in, and
 * ArtParcelPersonality picks one of six recipes from a hash of the card id and the style.
 */
#nullable disable warnings

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Artwork parcel around a card: either a collision-backed cardboard carton
/// whose panels can be tapped, pulled or cut away, or a linen wrapping cloth.
/// The carton top may be held by several tape seals that break one tap at a
/// time. Cuts on the exposed artwork are stored and drawn as incisions.
/// </summary>
[DisallowMultipleComponent]
public sealed class ArtParcel : MonoBehaviour
{
    /// <summary>
    /// Cut segments in the card's local space. Restore keeps at most 1024 loaded cuts and CutArt
    /// stops at the configured maxCuts; both accept only points within 2 units of the origin on
    /// every axis.
    /// </summary>
    public readonly List<ArtCut> Cuts = new();
    /// <summary>
    /// Panels still attached to the carton; Peel takes a panel out of this list when it becomes
    /// debris.
    /// </summary>
    private readonly List<GameObject> panels = new();
    /// <summary>
    /// Tape strips on the top panel in creation order, starting from the negative-X end; Peel
    /// disposes the first one on each tap.
    /// </summary>
    private readonly List<GameObject> seals = new();
    /// <summary>
    /// Per-parcel material copies owned by this component and disposed in OnDestroy; scar colors
    /// both the tape and the incisions.
    /// </summary>
    private Material cardboard, scar;
    private ArtWrappingCloth cloth;

    /// <summary>
    /// 0 builds no packaging, 1 a carton, 2 a cloth; Restore clamps other values into this range.
    /// </summary>
    public int Style { get; private set; }
    /// <summary>
    /// Bit i is set once face i is gone, matching panel indices 0–5; 63 means all six bits, which
    /// is also how a removed cloth is recorded.
    /// </summary>
    public int Removed { get; private set; }
    public int BrokenSeals { get; private set; }
    public ArtParcelPersonality Personality =>
        ArtParcelPersonality.For(GetComponent<CardData>().id, Style);
    /// <summary>
    /// Never negative, even if BrokenSeals exceeds the recipe's count.
    /// </summary>
    public int SealsLeft => Mathf.Max(0, Personality.Seals - BrokenSeals);
    /// <summary>
    /// The seal text shows only for a carton whose top (bit 0) is still on with seals left.
    /// Example: Style 1, Removed 6, a recipe with 3 seals and 1 broken gives the name plus
    /// openingSealed with {count} as 2.
    /// </summary>
    public string OpeningHint =>
        Personality.Name + (Style == 1 && (Removed & 1) == 0 && SealsLeft > 0
            ? " · " + ArtParcelConfig.Count(ArtParcelConfig.Knife.openingSealed, SealsLeft)
            : " · " + Personality.Invitation);

    /// <summary>
    /// A carton stays wrapped until all six faces are gone; a cloth only until the first removal
    /// makes Removed nonzero; style 0 is never wrapped.
    /// </summary>
    public bool Wrapped => Style == 1 ? Removed != 63 : Style == 2 && Removed == 0;

    /// <summary>
    /// Returns an existing parcel unchanged, ignoring the passed state. Otherwise the saved values
    /// are clamped: removed keeps its low six bits, brokenSeals is limited to the recipe's seal
    /// count, and cuts past 1024 or outside ±2 local units are dropped.
    /// </summary>
    public static ArtParcel Restore(CardData card, int style, int removed,
        List<ArtCut> cuts, int brokenSeals = 0)
    {
        var existing = card.GetComponent<ArtParcel>();
        if (existing != null) return existing;
        var parcel = card.gameObject.AddComponent<ArtParcel>();
        parcel.Style = Mathf.Clamp(style, 0, 2);
        parcel.Removed = removed & 63;
        // Must come after Style is set, because Personality and its seal count depend on Style.
        parcel.BrokenSeals = Mathf.Clamp(brokenSeals, 0, parcel.Personality.Seals);
        if (cuts != null)
            foreach (var it in cuts)
                if (parcel.Cuts.Count < 1024 && Valid(it.from) && Valid(it.to))
                    parcel.Cuts.Add(it);
        // Build runs last so it sees the final style, removed bits, seal count and cuts.
        parcel.Build(); ArtParcelTool.Install(); return parcel;
    }

    /// <summary>
    /// Rejects NaN or infinite coordinates and anything 2 units or more from the origin on any
    /// axis.
    /// </summary>
    private static bool Valid(Vector3 p) =>
        float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z) &&
        Mathf.Abs(p.x) < 2 && Mathf.Abs(p.y) < 2 && Mathf.Abs(p.z) < 2;

    private void Build()
    {
        // The card's shared material is copied so recoloring leaves other users of it alone;
        // clearing the texture leaves only the recipe color.
        cardboard = new Material(GetComponent<Renderer>().sharedMaterial);
        cardboard.mainTexture = null; cardboard.color = Personality.Color;
        scar = new Material(cardboard) { color = ArtParcelConfig.Color(ArtParcelConfig.Physics.incisionColor) };
        if (Style == 1)
        {
            Vector3 scale = transform.lossyScale;
            // Thickness and margins are divided by the absolute lossy scale to get fixed world
            // sizes. Example: scale.x 0.1 gives halfX = .5 + .28 = .78 local, which is .028 world
            // units beyond half a local unit.
            float t = .018f;
            float halfX = .5f + .028f / Mathf.Abs(scale.x);
            float halfZ = .5f + .028f / Mathf.Abs(scale.z);
            float halfY = .7f + .040f / Mathf.Abs(scale.y);
            // Index 0 is the top (+Y), 1 the bottom, 2 and 3 the −X and +X sides, 4 and 5 the −Z
            // and +Z sides; these indices are the Removed bits.
            AddPanel(0, new Vector3(0, halfY, 0), new Vector3(halfX * 2, t / Mathf.Abs(scale.y), halfZ * 2));
            AddPanel(1, new Vector3(0, -halfY, 0), new Vector3(halfX * 2, t / Mathf.Abs(scale.y), halfZ * 2));
            AddPanel(2, new Vector3(-halfX, 0, 0), new Vector3(t / Mathf.Abs(scale.x), halfY * 2, halfZ * 2));
            AddPanel(3, new Vector3(halfX, 0, 0), new Vector3(t / Mathf.Abs(scale.x), halfY * 2, halfZ * 2));
            AddPanel(4, new Vector3(0, 0, -halfZ), new Vector3(halfX * 2, halfY * 2, t / Mathf.Abs(scale.z)));
            AddPanel(5, new Vector3(0, 0, halfZ), new Vector3(halfX * 2, halfY * 2, t / Mathf.Abs(scale.z)));
        }
        else if (Style == 2 && Removed == 0)
        {
            // A cloth is built only while Removed is zero, so a restored unwrapped cloth parcel
            // gets no wrapping object.
            var holder = new GameObject("Linen wrapping");
            holder.transform.SetParent(transform, false);
            cloth = holder.AddComponent<ArtWrappingCloth>();
            cloth.Initialize(this, cardboard);
        }
        // Stored cuts are redrawn for every style, unwrapped ones included.
        foreach (var it in Cuts)
            DrawCut(it);
    }

    private void AddPanel(int index, Vector3 position, Vector3 scale)
    {
        // A face whose bit is already set is skipped, so a restored carton rebuilds only the faces
        // that remain.
        if ((Removed & (1 << index)) != 0) return;
        var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
        panel.name = "Cardboard · pull or cut";
        panel.transform.SetParent(transform, false);
        panel.transform.localPosition = position; panel.transform.localScale = scale;
        panel.GetComponent<Renderer>().sharedMaterial = cardboard;
        var tag = panel.AddComponent<ArtParcelPanel>(); tag.Owner = this; tag.Index = index;
        panels.Add(panel);
        if (index < 2)
        {
            // The top gets one strip per recipe seal and at least one; the bottom gets one. With 3
            // seals the strips sit at x −.35, 0 and .35; with 0 seals a single untracked strip is
            // still drawn.
            int count = index == 0 ? Mathf.Max(1, Personality.Seals) : 1;
            for (int i = 0; i < count; i++)
            {
                // Broken seals are skipped from the low indices, matching Peel, which disposes
                // seals[0] first.
                if (index == 0 && Personality.Seals > 0 && i < BrokenSeals) continue;
                var seal = GameObject.CreatePrimitive(PrimitiveType.Cube);
                seal.name = "Packing tape"; seal.transform.SetParent(panel.transform, false);
                seal.transform.localPosition = new Vector3(count == 1 ? 0 :
                    Mathf.Lerp(-.35f, .35f, i / (float)(count - 1)), index == 0 ? .55f : -.55f, 0);
                seal.transform.localScale = new Vector3(.085f, .1f, .99f);
                // With the tape's collider off, only the panel's collider receives hits.
                seal.GetComponent<Collider>().enabled = false;
                seal.GetComponent<Renderer>().sharedMaterial = scar;
                if (index == 0 && Personality.Seals > 0) seals.Add(seal);
            }
        }
    }

    public Rigidbody Peel(ArtParcelPanel panel, bool sliced = false)
    {
        if (panel == null || panel.Owner != this || (Removed & (1 << panel.Index)) != 0) return null;
        // Only the top is held by seals; the other faces come off on their first call.
        if (panel.Index == 0 && SealsLeft > 0)
        {
            // A sealed top takes one tap per tape seal; each broken seal is
            // removed and raises the pitch of the next tap's cue.
            BrokenSeals++;
            if (seals.Count > 0)
            {
                var left = seals[0]; seals.RemoveAt(0); Dispose(left);
            }
            // Hint and sound are play-mode only; outside play mode the seal count still advances.
            if (Application.isPlaying)
            {
                DorsatorHints.Flash(SealsLeft > 0
                    ? ArtParcelConfig.Count(ArtParcelConfig.Reveals.sealRemaining, SealsLeft)
                    : ArtParcelConfig.Reveals.sealsFinished,
                    ArtParcelConfig.Reveals.sealHintSeconds);
                // Pitch rises with each broken seal and is clamped to .1–3. Example: base 1 and
                // step .1 play the third break at 1.3.
                DorsatorAudio.PlayCue(DorsatorSfxCue.Rotate, transform.position,
                    ArtParcelConfig.Reveals.sealVolume,
                    Mathf.Clamp(ArtParcelConfig.Reveals.sealPitchBase +
                        BrokenSeals * ArtParcelConfig.Reveals.sealPitchStep, .1f, 3));
            }
            // A seal break changes no face bit, yet still requests a save.
            Save();
            return null;
        }
        // Taking off the top completes the opening, whatever other faces remain.
        bool complete = panel.Index == 0;
        Removed |= 1 << panel.Index;
        panels.Remove(panel.gameObject);
        panel.Owner = null;
        // Detaching with world position kept leaves the panel in place but stops it following the
        // card.
        panel.transform.SetParent(null, true);
        // With its own material copies, the debris keeps its look even if the parcel disposes
        // cardboard and scar first.
        panel.gameObject.AddComponent<ArtParcelDebris>().OwnMaterials();
        var body = panel.gameObject.AddComponent<Rigidbody>();
        body.mass = Personality.PanelMass; body.linearDamping = ArtParcelConfig.Physics.panelLinearDamping;
        body.angularDamping = ArtParcelConfig.Physics.panelAngularDamping;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        // The panel ignores every collider on the card and its remaining children, so it cannot
        // snag on the carton it came from.
        foreach (var other in GetComponentsInChildren<Collider>())
            Physics.IgnoreCollision(panel.GetComponent<Collider>(), other);
        // Outside play mode the debris is not scheduled for destruction.
        if (Application.isPlaying) Destroy(panel.gameObject, ArtParcelConfig.Physics.debrisSeconds);
        if (complete && Application.isPlaying)
        {
            // VelocityChange ignores mass, so Spring is applied directly as speed along the card's
            // up axis and as spin about its right axis.
            body.AddForce(transform.up * Personality.Spring, ForceMode.VelocityChange);
            body.AddTorque(transform.right * Personality.Spring, ForceMode.VelocityChange);
            ArtParcelReveal.Celebrate(this, sliced);
        }
        Save(); return body;
    }

    public void RemoveCloth(bool sliced = false)
    {
        // Sets all six bits, so a second call returns early and the reveal fires once; the cloth
        // object is not touched here.
        if (Removed == 63) return; Removed = 63;
        ArtParcelReveal.Celebrate(this, sliced);
        Save();
    }

    /// <summary>
    /// Converts world points to card space and keeps the cut only if both ends pass Valid, the cap
    /// isn't reached, the stroke is at least minimumCutLength long, and both ends lie within .48 on
    /// X and Z at y .3 or higher. Example: a stroke from (0,.4,0) to (.5,.4,0) fails on x.
    /// </summary>
    public bool CutArt(Vector3 from, Vector3 to)
    {
        from = transform.InverseTransformPoint(from);
        to = transform.InverseTransformPoint(to);
        if (!Valid(from) || !Valid(to) || Cuts.Count >= ArtParcelConfig.Physics.maxCuts ||
            (to - from).magnitude < ArtParcelConfig.Physics.minimumCutLength) return false;
        if (Mathf.Abs(from.x) > .48f || Mathf.Abs(from.z) > .48f || Mathf.Abs(to.x) > .48f ||
            Mathf.Abs(to.z) > .48f || from.y < .3f || to.y < .3f) return false;
        var cut = new ArtCut(from, to); Cuts.Add(cut); DrawCut(cut);
        return true;
    }

    private void DrawCut(ArtCut cut)
    {
        var strokeObject = new GameObject("Canvas incision");
        strokeObject.transform.SetParent(transform, false);
        var stroke = strokeObject.AddComponent<LineRenderer>();
        // Local-space positions make the incision move with the card.
        stroke.sharedMaterial = scar; stroke.useWorldSpace = false; stroke.positionCount = 2;
        stroke.startWidth = stroke.endWidth = ArtParcelConfig.Physics.incisionWidth;
        // Both ends are drawn at y .59 whatever their stored heights.
        cut.from.y = cut.to.y = .59f; stroke.SetPosition(0, cut.from); stroke.SetPosition(1, cut.to);
        stroke.numCapVertices = 2;
    }

    public static void Save()
    {
        // Does nothing in edit mode or when no card manager instance exists.
        if (Application.isPlaying && CardManager.Instance != null) CardManager.Instance.SaveCardPositions();
    }

    /// <summary>
    /// Unity's null check also catches already destroyed objects. Destroy is deferred and meant for
    /// play mode, so edit mode uses DestroyImmediate.
    /// </summary>
    public static void Dispose(UnityEngine.Object value)
    {
        if (value == null) return;
        if (Application.isPlaying)
            UnityEngine.Object.Destroy(value);
        else
            UnityEngine.Object.DestroyImmediate(value);
    }

    private void OnDestroy() { Dispose(cardboard); Dispose(scar); }
}

/// <summary>Links a carton panel to its parcel and face index.</summary>
public sealed class ArtParcelPanel : MonoBehaviour
{
    /// <summary>
    /// Index is the face bit in Owner.Removed. Peel clears Owner when the panel becomes debris, so
    /// a second Peel on it returns null.
    /// </summary>
    public ArtParcel Owner; public int Index;
}

/// <summary>
/// Gives a torn-off panel its own copies of its materials and disposes them
/// together with the panel, so the shared materials stay untouched.
/// </summary>
public sealed class ArtParcelDebris : MonoBehaviour
{
    private readonly List<Material> materials = new();
    /// <summary>
    /// Child tape strips are included, since they are still parented to the panel.
    /// </summary>
    public void OwnMaterials()
    {
        foreach (var renderer in GetComponentsInChildren<Renderer>())
        {
            var owned = new Material(renderer.sharedMaterial);
            renderer.sharedMaterial = owned; materials.Add(owned);
        }
    }
    private void OnDestroy() { foreach (var it in materials) ArtParcel.Dispose(it); }
}

/// <summary>
/// Loads four JSON files from StreamingAssets/Parcels on first access and exposes them as typed
/// settings. Every getter reloads while the catalog is null.
/// </summary>
public static class ArtParcelConfig
{
    private static ParcelCatalog catalog;
    private static ParcelPhysics physics;
    private static ParcelKnife knife;
    private static ParcelReveals reveals;
    public static string DirectoryPath => System.IO.Path.Combine(Application.streamingAssetsPath, "Parcels");
    public static ParcelCatalog Catalog { get { Ensure(); return catalog; } }
    public static ParcelPhysics Physics { get { Ensure(); return physics; } }
    public static ParcelKnife Knife { get { Ensure(); return knife; } }
    public static ParcelReveals Reveals { get { Ensure(); return reveals; } }
    /// <summary>
    /// Key names are parsed on each access, so a bad name throws every time.
    /// </summary>
    public static KeyCode EquipKey => Key(Knife.equipKey);
    public static KeyCode UnwrapKey => Key(Knife.unwrapKey);
    public static KeyCode SheathKey => Key(Knife.sheathKey);
    public static KeyCode ArtworkModifierKey => Key(Knife.artworkModifierKey);

    /// <summary>
    /// The {rightClick} placeholder becomes empty when rightClickSheath is off.
    /// </summary>
    public static string Controls(string value) =>
        value.Replace("{equip}", Knife.equipKey).Replace("{unwrap}", Knife.unwrapKey)
            .Replace("{sheath}", Knife.sheathKey).Replace("{damage}", Knife.artworkModifierLabel)
            .Replace("{rightClick}", Knife.rightClickSheath ? Knife.rightClickHint : "");

    public static string InputHint(string keyboardMouse, string gamepad) =>
        Controls(GamepadInput.Active ? gamepad : keyboardMouse);

    /// <summary>
    /// {total} is the recipe count, six once validated; "{count} of {total}" with 2 gives "2 of 6".
    /// </summary>
    public static string Count(string value, int count) =>
        value.Replace("{count}", count.ToString()).Replace("{total}", Catalog.recipes.Length.ToString());

    public static Color Color(string value)
    {
        // A bad color throws instead of falling back to a default.
        if (!ColorUtility.TryParseHtmlString(value, out var color))
            throw new System.IO.InvalidDataException("Parcel color must be #RRGGBB or #RRGGBBAA: " + value);
        return color;
    }

    private static KeyCode Key(string value)
    {
        // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers with no named
        // key; None is refused too.
        if (!Enum.TryParse(value, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) || key == KeyCode.None)
            throw new System.IO.InvalidDataException("Unknown parcel key: " + value);
        return key;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { catalog = null; physics = null; knife = null; reveals = null; }
    /// <summary>
    /// Checking catalog alone is enough, because Reload assigns all four together.
    /// </summary>
    private static void Ensure() { if (catalog == null) Reload(); }
    private static T Read<T>(string file)
    {
        var path = System.IO.Path.Combine(DirectoryPath, file + ".json");
        // Any read or parse failure is rethrown as InvalidDataException naming the path.
        try { return JsonUtility.FromJson<T>(System.IO.File.ReadAllText(path)); }
        catch (Exception e) { throw new System.IO.InvalidDataException("Cannot read parcel settings: " + path, e); }
    }

    /// <summary>
    /// All four files are read and validated before any is assigned, so a failure keeps the
    /// previous settings.
    /// </summary>
    public static void Reload()
    {
        var next = Read<ParcelCatalog>("personalities");
        var physicsNext = Read<ParcelPhysics>("physics");
        var knifeNext = Read<ParcelKnife>("knife");
        var revealsNext = Read<ParcelReveals>("reveals");
        Validate(next, physicsNext, knifeNext, revealsNext);
        catalog = next; physics = physicsNext; knife = knifeNext; reveals = revealsNext;
    }

    public static void Validate(ParcelCatalog c, ParcelPhysics p, ParcelKnife k, ParcelReveals r)
    {
        if (c == null || p == null || k == null || r == null || c.version != 1 || p.version != 1 || k.version != 1 || r.version != 1)
            throw new System.IO.InvalidDataException("Parcel files must all have version 1.");
        // Six recipes with unique stamps in 0–5 means each stamp appears exactly once.
        if (c.recipes == null || c.recipes.Length != 6)
            throw new System.IO.InvalidDataException("Keep the six stable parcel stamp slots (0–5).");
        var stamps = new HashSet<int>(); var ids = new HashSet<string>();
        foreach (var it in c.recipes)
        {
            // Stamps 0–2 must be cartons (style 1) and 3–5 cloths (style 2), matching the ranges
            // that For picks from.
            if (it == null || it.stamp < 0 || it.stamp > 5 || !stamps.Add(it.stamp) ||
                string.IsNullOrWhiteSpace(it.id) || !ids.Add(it.id) ||
                it.style != (it.stamp < 3 ? 1 : 2))
                throw new System.IO.InvalidDataException("Parcel recipes need unique IDs and stamps 0–2 for boxes, 3–5 for cloth.");
            Text(it.name, "recipe.name"); Text(it.invitation, "recipe.invitation"); Color(it.color);
            Range(it.seals, 0, 16, "seals"); Range(it.retention, 0, 1, "retention"); Range(it.gravity, 0, 4, "gravity");
            Range(it.iterations, 1, 20, "iterations"); Range(it.panelMass, .01f, 10, "panelMass");
            Range(it.spring, 0, 5, "spring"); Range(it.pitch, .1f, 3, "pitch");
            if (it.style == 2 && it.seals != 0) throw new System.IO.InvalidDataException("Tape seals apply only to boxes.");
        }
        if (Key(k.equipKey) == Key(k.unwrapKey) || Key(k.equipKey) == Key(k.sheathKey) || Key(k.unwrapKey) == Key(k.sheathKey))
            throw new System.IO.InvalidDataException("Knife keys must be distinct.");
        var modifier = Key(k.artworkModifierKey);
        if (modifier != KeyCode.LeftShift && modifier != KeyCode.RightShift &&
            modifier != KeyCode.LeftControl && modifier != KeyCode.RightControl &&
            modifier != KeyCode.LeftAlt && modifier != KeyCode.RightAlt)
            throw new System.IO.InvalidDataException("Artwork cuts need a deliberate Shift, Control or Alt modifier.");
        if (modifier == Key(k.equipKey) || modifier == Key(k.unwrapKey) || modifier == Key(k.sheathKey))
            throw new System.IO.InvalidDataException("Artwork modifier must differ from parcel action keys.");
        // Every public string field must be non-blank, including keys and colors, so any new
        // string field needs a value in the file.
        foreach (var it in typeof(ParcelKnife).GetFields())
            if (it.FieldType == typeof(string)) Text((string)it.GetValue(k), "knife." + it.Name);
        foreach (var it in typeof(ParcelReveals).GetFields())
            if (it.FieldType == typeof(string)) Text((string)it.GetValue(r), "reveals." + it.Name);
        Color(k.packagingColor); Color(k.artworkColor); Color(k.idleColor); Color(k.gripColor);
        Color(p.incisionColor);
        Range(k.guideWidth, .001f, .05f, "guideWidth"); Range(k.previewHalfLength, .005f, .2f, "previewHalfLength");
        Range(k.sealHoldSeconds, .1f, 2f, "sealHoldSeconds");
        Range(k.noticeSeconds, .5f, 20f, "knife.noticeSeconds");
        Range(p.debrisSeconds, 1, 300, "debrisSeconds"); Range(p.panelLinearDamping, 0, 20, "panelLinearDamping");
        Range(p.panelAngularDamping, 0, 20, "panelAngularDamping"); Range(p.pullStrength, 1, 100, "pullStrength");
        Range(p.pullDamping, 0, 20, "pullDamping"); Range(p.pullMaxForce, 1, 100, "pullMaxForce");
        Range(p.reachMeters, .5f, 10, "reachMeters"); Range(p.maxCuts, 1, 1024, "maxCuts");
        Range(p.minimumCutLength, .001f, .1f, "minimumCutLength"); Range(p.maximumStrokeGap, .01f, 1, "maximumStrokeGap");
        Range(p.incisionWidth, .001f, .05f, "incisionWidth");
        Range(r.noticeSeconds, .5f, 20, "noticeSeconds"); Range(r.hintSeconds, .5f, 20, "hintSeconds");
        Range(r.sealHintSeconds, .5f, 20, "sealHintSeconds");
        Range(r.volume, 0, 1, "volume"); Range(r.sealVolume, 0, 1, "sealVolume");
        Range(r.sealPitchBase, .1f, 2, "sealPitchBase");
        Range(r.sealPitchStep, 0, .5f, "sealPitchStep");
        Range(r.confettiCount, 0, 200, "confettiCount"); Range(r.particleLifetime, .1f, 10, "particleLifetime");
        Range(r.particleSpeed, 0, 5, "particleSpeed"); Range(r.particleSize, .001f, .2f, "particleSize");
        Range(r.particleGravity, 0, 4, "particleGravity"); Range(r.burstRadius, .01f, 1, "burstRadius");
    }

    private static void Text(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new System.IO.InvalidDataException("Missing parcel text: " + name);
    }

    private static void Range(float value, float min, float max, string name)
    {
        // NaN and infinities fail IsFinite; integer settings are checked after conversion to
        // float.
        if (!float.IsFinite(value) || value < min || value > max)
            throw new System.IO.InvalidDataException(string.Format("Parcel {0} must be {1}–{2}; got {3}.", name, min, max, value));
    }
}

/// <summary>
/// JsonUtility fills public fields by name, so field names must match the JSON keys.
/// </summary>
[Serializable] public sealed class ParcelCatalog
{
    public int version; public ParcelRecipe[] recipes;
}

[Serializable] public sealed class ParcelRecipe
{
    public int stamp; public int style; public string id; public string name;
    public string invitation; public string color; public int seals;
    public float retention; public float gravity; public int iterations;
    public float panelMass; public float spring; public float pitch;
}

[Serializable] public sealed class ParcelPhysics
{
    public int version; public float debrisSeconds; public float panelLinearDamping;
    public float panelAngularDamping; public float pullStrength; public float pullDamping;
    public float pullMaxForce; public float reachMeters; public int maxCuts;
    public float minimumCutLength; public float maximumStrokeGap; public float incisionWidth; public string incisionColor;
}

[Serializable] public sealed class ParcelKnife
{
    public int version;
    public string equipKey; public string unwrapKey; public string sheathKey;
    public string artworkModifierKey; public string artworkModifierLabel;
    public float sealHoldSeconds; public float noticeSeconds; public string rightClickHint;
    public string packagingReticle; public string artworkReticle; public string idleReticle; public bool rightClickSheath;
    public string packagingColor; public string artworkColor; public string idleColor;
    public string gripColor; public float guideWidth; public float previewHalfLength;
    public string title; public string controls; public string handsFull; public string carton;
    public string cloth; public string artwork; public string noTarget; public string sealedPrompt;
    public string freePanel; public string tear; public string pull; public string unwrap;
    public string openingSealed; public string handsTitle; public string handsControls;
    public string handsPackaging; public string handsArtwork; public string knifeLocked;
    public string releaseToContinue; public string damageControls; public string sealProgress;
    public string pickupControls;
    public string gamepadControls; public string gamepadHandsControls; public string gamepadHandsFull;
    public string gamepadKnifeLocked; public string gamepadFreePanel; public string gamepadTear;
    public string gamepadPull; public string gamepadReleaseToContinue; public string gamepadDamageControls;
    public string gamepadPickupControls;
}

[Serializable] public sealed class ParcelReveals
{
    public int version; public bool collectStamps; public bool confettiEnabled;
    public string gentle; public string sliced; public string damaged; public string newStamp;
    public string duplicateStamp; public string sealRemaining; public string sealsFinished;
    public float noticeSeconds; public float hintSeconds; public float sealHintSeconds; public float volume;
    public float sealVolume; public float sealPitchBase; public float sealPitchStep;
    public int confettiCount; public float particleLifetime;
    public float particleSpeed; public float particleSize; public float particleGravity; public float burstRadius;
}

/// <summary>
/// Recipe values copied out of the catalog for one parcel.
/// </summary>
public readonly struct ArtParcelPersonality
{
    public readonly int Stamp, Seals, Iterations;
    public readonly string Name, Invitation;
    public readonly Color Color;
    public readonly float Retention, Gravity, PanelMass, Spring, Pitch;
    private ArtParcelPersonality(int stamp,string name,string invitation,Color color,int seals,
        float retention,float gravity,int iterations,float mass,float spring,float pitch)
    { Stamp=stamp; Name=name; Invitation=invitation; Color=color; Seals=seals; Retention=retention;
      Gravity=gravity; Iterations=iterations; PanelMass=mass; Spring=spring; Pitch=pitch; }

    public static ArtParcelPersonality For(string artworkId, int style)
    {
        uint h = (uint)TradingCardTheme.StableHash(artworkId ?? "");
        // Style 2 picks from stamps 3–5, any other style from 0–2. Example: hash 10 gives (10 >>
        // 1) % 3 = 2, so stamp 2 for a carton or 5 for a cloth. A null id hashes as the empty
        // string.
        int stamp = (style == 2 ? 3 : 0) + (int)((h >> 1) % 3);
        foreach (var it in ArtParcelConfig.Catalog.recipes)
            if (it.stamp == stamp)
                return new ArtParcelPersonality(it.stamp,it.name,it.invitation,ArtParcelConfig.Color(it.color),
                    it.seals,it.retention,it.gravity,it.iterations,it.panelMass,it.spring,it.pitch);
        // Cannot be reached after validation, because every stamp 0–5 exists.
        throw new System.InvalidOperationException("Missing parcel stamp " + stamp);
    }

    /// <summary>
    /// Clamps the stamp to 0–5 and keeps six bits; collection 5 with stamp 3 gives 13.
    /// </summary>
    public static int AddStamp(int collection, int stamp) => (collection | (1 << Mathf.Clamp(stamp, 0, 5))) & 63;
    /// <summary>
    /// Counts the set bits among the low six; 13 gives 3.
    /// </summary>
    public static int StampCount(int collection)
    { int count = 0; for (int stamp = 0; stamp < 6; stamp++) if ((collection & (1 << stamp)) != 0) count++; return count; }
}
