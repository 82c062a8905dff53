/*
 * Runs a camera-centred knife and hand tool for wrapped parcels. Each frame a ray from the main
 * camera picks the nearest target among loose wrapping cloth, carton panels and the artwork face
 * of a card. A stroke records the surface a press started on and ends once the aim leaves it.
 * Holding on a carton panel peels it, after which a bare hand pulls the peeled rigidbody with a
 * spring force. A bare hand drags cloth, while the knife cuts cloth vertices or scores the
 * artwork. ArtWrappingCloth stays fixed to its parcel until grabbed or cut, then simulates as
 * loose verlet cloth in world space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Remembers which surface kind and instance id a press began on, so a drag cannot carry over onto
/// another surface.
/// </summary>
public sealed class ArtParcelStroke
{
    ArtKnifeTarget origin;
    int targetId;
    public bool Active { get { return origin != ArtKnifeTarget.None; } }
    /// <summary>
    /// Always clears the previous stroke first. Artwork can only be started with the knife equipped
    /// and the modifier held, so a press on artwork with a bare hand returns false.
    /// </summary>
    public bool Begin(ArtKnifeTarget target, int id, bool knife, bool artworkModifier)
    {
        End();
        if (target == ArtKnifeTarget.None || (target == ArtKnifeTarget.Artwork && (!knife || !artworkModifier))) return false;
        origin = target; targetId = id; return true;
    }
    /// <summary>
    /// The artwork modifier is checked again on every call, so letting go of it mid-drag ends the
    /// cut.
    /// </summary>
    public bool Allows(ArtKnifeTarget target, int id, bool artworkModifier)
    { return Active && origin == target && targetId == id && (origin != ArtKnifeTarget.Artwork || artworkModifier); }
    public void End() { origin = ArtKnifeTarget.None; targetId = 0; }
}

/// <summary>
/// A negative execution order runs this Update before components at the default order 0, so the
/// frame's input state is settled first.
/// </summary>
[DefaultExecutionOrder(-80)]
public sealed class ArtParcelTool : MonoBehaviour
{
    /// <summary>
    /// The single tool, created by Install and cleared in OnDestroy.
    /// </summary>
    static ArtParcelTool instance;
    /// <summary>
    /// Frame number of the last equip toggle or stroke start. OwnsInput stays true for the rest of
    /// that frame, even though the stroke or equip state may already have changed; the initial -1
    /// never matches a frame.
    /// </summary>
    static int consumedFrame = -1;
    public static bool KnifeEquipped { get { return instance != null && instance.equipped; } }
    /// <summary>
    /// True while the tool is busy: equipped, aiming at packaging, mid-stroke, pulling something,
    /// or in a frame it consumed. It is always false while world input is blocked.
    /// </summary>
    public static bool OwnsInput
    {
        get
        {
            return instance != null
                && !DorsatorGate.WorldInputBlocked
                && (instance.equipped || instance.aimedPackaging
                    || instance.stroke.Active || instance.pulled != null || instance.pulledCloth != null
                    || consumedFrame == Time.frameCount);
        }
    }

    /// <summary>
    /// Rigidbody of a peeled panel, pulled toward pullTarget in FixedUpdate.
    /// </summary>
    Rigidbody pulled;
    ArtWrappingCloth pulledCloth;
    ArtParcelPanel openingPanel;
    /// <summary>
    /// distance is the ray length fixed when the press starts, so drags happen at a constant depth.
    /// sealElapsed is the time the button has been held on a sealed panel.
    /// </summary>
    float distance, sealElapsed;
    /// <summary>
    /// localGrab is the grab point in the pulled body's local space; lastPoint is the previous
    /// artwork cut point.
    /// </summary>
    Vector3 localGrab, pullTarget, lastPoint;
    ArtParcel lastArt;
    /// <summary>
    /// dirty marks artwork cuts not yet saved. needsRelease makes the button go up before a new
    /// stroke can start.
    /// </summary>
    bool dirty, equipped, needsRelease, aimedPackaging;
    readonly ArtParcelStroke stroke = new ArtParcelStroke();
    /// <summary>
    /// Line-segment pairs for the view, rebuilt on every tick.
    /// </summary>
    readonly List<Vector3> outline = new List<Vector3>();
    ArtKnifeView view;

    /// <summary>
    /// Does nothing outside play mode or when a tool already exists.
    /// </summary>
    public static void Install()
    {
        if (!Application.isPlaying || instance != null) return;
        var go = new GameObject("Parcel tools");
        instance = go.AddComponent<ArtParcelTool>();
    }

    /// <summary>
    /// Equipping is refused, with a flashed hint, when progression lacks "knife" or the hands hold
    /// a lamp or card. Unequipping always succeeds. needsRelease keeps the press that toggled the
    /// knife from also starting a stroke.
    /// </summary>
    public bool SetKnifeEquipped(bool value)
    {
        if (value)
        {
            if (!GalleryProgression.Has(ExhibitionState.Current, "knife"))
            {
                DorsatorHints.Flash(ArtParcelConfig.InputHint(
                        ArtParcelConfig.Knife.knifeLocked, ArtParcelConfig.Knife.gamepadKnifeLocked),
                    ArtParcelConfig.Knife.noticeSeconds);
                return false;
            }
            var cards = FindFirstObjectByType<CardInteraction>();
            if (DorsatorGate.WorldInputBlocked || DorsatorLamps.IsCarryingLamp
                || (cards != null && cards.HeldCard != null))
            {
                DorsatorHints.Flash(ArtParcelConfig.InputHint(
                        ArtParcelConfig.Knife.handsFull, ArtParcelConfig.Knife.gamepadHandsFull),
                    ArtParcelConfig.Knife.noticeSeconds);
                return false;
            }
        }
        Release();
        equipped = value;
        needsRelease = true;
        consumedFrame = Time.frameCount;
        // The view is created the first time the knife is equipped.
        if (view == null & value) view = gameObject.AddComponent<ArtKnifeView>();
        if (view != null) view.SetEquipped(value);
        DorsatorHints.Hide("parcel");
        return true;
    }

    /// <summary>
    /// Each toggle branch returns early, so the key press that toggled is never also handed to
    /// TickPointer.
    /// </summary>
    void Update()
    {
        if (Blocked(Camera.main))
        {
            Suspend();
            return;
        }
        if (Input.GetKeyDown(ArtParcelConfig.EquipKey) || GamepadInput.KnifePressed)
        {
            SetKnifeEquipped(!equipped);
            return;
        }
        if (equipped && (Input.GetKeyDown(ArtParcelConfig.SheathKey)
            || (GamepadInput.CancelPressed && !GamepadInput.MenuPressed)
            || (ArtParcelConfig.Knife.rightClickSheath && Input.GetMouseButtonDown(1))))
        {
            // Only an Escape or gamepad-cancel press is claimed. Sheathing with another key or a
            // right click claims nothing.
            if (Input.GetKeyDown(KeyCode.Escape) || (GamepadInput.CancelPressed && !GamepadInput.MenuPressed)) DorsatorGate.ClaimEsc();
            SetKnifeEquipped(false);
            return;
        }
        // The unwrap key also sheathes the knife while it is equipped.
        if (equipped && Input.GetKeyDown(ArtParcelConfig.UnwrapKey))
        {
            SetKnifeEquipped(false);
            return;
        }
        // Unscaled delta keeps the seal hold time independent of Time.timeScale.
        TickPointer(Input.GetMouseButton(0) || GamepadInput.ToolHeld,
            Input.GetMouseButtonDown(0) || GamepadInput.ToolPressed,
            ArtworkModifierHeld() || GamepadInput.DamageModifierHeld, Time.unscaledDeltaTime);
    }

    /// <summary>
    /// When the configured key is one side of shift, ctrl or alt, either side counts. For example,
    /// configured LeftShift with only RightShift held returns true.
    /// </summary>
    static bool ArtworkModifierHeld()
    {
        KeyCode key = ArtParcelConfig.ArtworkModifierKey;
        if (Input.GetKey(key)) return true;
        return (key == KeyCode.LeftShift || key == KeyCode.RightShift)
            && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            || (key == KeyCode.LeftControl || key == KeyCode.RightControl)
            && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            || (key == KeyCode.LeftAlt || key == KeyCode.RightAlt)
            && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
    }

    /// <summary>
    /// Blocked with no camera, while world input is blocked, when the cursor is not locked, or when
    /// a mouse user points at UI.
    /// </summary>
    static bool Blocked(Camera camera) {
        return camera == null
            || DorsatorGate.WorldInputBlocked
            || Cursor.lockState != CursorLockMode.Locked
            || !GamepadInput.Active
                && EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
    }
    /// <summary>
    /// Drops the knife and any stroke, and requires a fresh press once input resumes.
    /// </summary>
    void Suspend()
    {
        if (equipped) SetKnifeEquipped(false);
        Release();
        aimedPackaging = false;
        needsRelease = true;
        if (view != null) view.Hide();
        DorsatorHints.Hide("parcel");
    }

    /// <summary>
    /// Parameters carry the input, so callers can drive this with any held, pressed and modifier
    /// values. It aims, builds the preview and label, then starts or advances a stroke.
    /// </summary>
    internal void TickPointer(bool held, bool pressed, bool damageModifier, float delta = 0f)
    {
        var cam = Camera.main;
        if (Blocked(cam))
        {
            Suspend();
            return;
        }
        // Button up is the only place that clears needsRelease.
        if (!held)
        {
            Release();
            needsRelease = false;
        }
        var cards = FindFirstObjectByType<CardInteraction>();
        // Carrying a lamp or card hides the tool without setting needsRelease.
        if (DorsatorLamps.IsCarryingLamp || (cards != null && cards.HeldCard != null))
        {
            Release();
            aimedPackaging = false;
            if (view != null) view.Hide();
            return;
        }
        var ray = new Ray(cam.transform.position, cam.transform.forward);
        // Trigger colliders are ignored; a miss leaves paperDistance at the full reach.
        bool world = Physics.Raycast(ray, out var hit, ArtParcelConfig.Physics.reachMeters, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float paperDistance = world ? hit.distance : ArtParcelConfig.Physics.reachMeters;
        ArtWrappingCloth loose = null;
        int looseVertex = -1;
        // A cloth counts only when it is hit closer than the world and any earlier cloth, so the
        // nearest one wins.
        foreach (var candidate in ArtWrappingCloth.All)
        {
            if (!candidate.RayHit(ray, out float d, out int vertex) || d >= paperDistance) continue;
            loose = candidate;
            looseVertex = vertex;
            paperDistance = d;
        }
        var panel = world ? hit.collider.GetComponent<ArtParcelPanel>() : null;
        var card = world ? hit.collider.GetComponentInParent<CardData>() : null;
        ArtKnifeTarget targetKind = TargetKind(
            loose != null,
            panel != null && panel.Owner != null,
            card,
            world ? hit.point : Vector3.zero,
            world ? hit.normal : Vector3.zero);
        // Instance ids let a stroke tell apart two surfaces of the same kind; None uses 0.
        int targetId = targetKind == ArtKnifeTarget.Cloth ? loose.GetInstanceID()
            : targetKind == ArtKnifeTarget.Artwork ? card.GetInstanceID()
            : targetKind == ArtKnifeTarget.Carton ? panel.GetInstanceID() : 0;
        aimedPackaging = targetKind == ArtKnifeTarget.Cloth || targetKind == ArtKnifeTarget.Carton;
        if (view == null) view = gameObject.AddComponent<ArtKnifeView>();
        outline.Clear();
        // The point lies on the nearest cloth, on the world hit, or at full reach.
        var point = ray.GetPoint(paperDistance);
        if (targetKind == ArtKnifeTarget.Carton) PanelOutline(panel.transform, hit, outline);
        else if (targetKind == ArtKnifeTarget.Cloth) loose.CutOutline(looseVertex, outline);
        else if (equipped && targetKind == ArtKnifeTarget.Artwork)
        {
            // The art knife draws the incision it will make.
            var across = cam.transform.right * ArtParcelConfig.Knife.previewHalfLength;
            // The preview is raised 9 mm along the surface normal so its lines sit above the
            // artwork.
            var lift = hit.normal * 0.009f;
            outline.Add(point + lift - across);
            outline.Add(point + lift + across);
            // Also previews the segment from the last cut point, under the same card and gap test
            // that CutArt is called with.
            if (lastArt != null && lastArt.gameObject == card.gameObject
                && Vector3.Distance(lastPoint, point) < ArtParcelConfig.Physics.maximumStrokeGap)
            { outline.Add(lastPoint + lift); outline.Add(point + lift); }
        }
        // Names the parcel on packaging. The first panel of a parcel with seals left shows the
        // seal count, and other panels show the free-panel hint.
        string label = targetKind == ArtKnifeTarget.Carton
            ? panel.Owner.Personality.Name + " · " + (panel.Index == 0 && panel.Owner.SealsLeft > 0
                ? ArtParcelConfig.Count(ArtParcelConfig.Knife.sealedPrompt, panel.Owner.SealsLeft)
                : ArtParcelConfig.InputHint(ArtParcelConfig.Knife.freePanel,
                    ArtParcelConfig.Knife.gamepadFreePanel))
            : targetKind == ArtKnifeTarget.Cloth && loose.Parcel != null
            ? loose.Parcel.Personality.Name + " · " + ArtParcelConfig.InputHint(
                ArtParcelConfig.Knife.tear, ArtParcelConfig.Knife.gamepadTear)
            : null;
        // Shows hold progress as a percentage. For example, 0.5 s held of a 2 s hold reads 25.
        if (openingPanel != null && openingPanel.Owner != null && held && !needsRelease)
            label = ArtParcelConfig.Knife.sealProgress.Replace("{progress}",
                    Mathf.RoundToInt(Mathf.Clamp01(sealElapsed / ArtParcelConfig.Knife.sealHoldSeconds) * 100f).ToString())
                + " · " + ArtParcelConfig.Count(ArtParcelConfig.Knife.sealedPrompt,
                    openingPanel.Owner.SealsLeft);
        // Later assignments take precedence: pulling overrides the seal progress, and the release
        // prompt overrides everything.
        if (pulled != null || pulledCloth != null) label = ArtParcelConfig.InputHint(
            ArtParcelConfig.Knife.pull, ArtParcelConfig.Knife.gamepadPull);
        if (needsRelease && held) label = ArtParcelConfig.InputHint(
            ArtParcelConfig.Knife.releaseToContinue,
            ArtParcelConfig.Knife.gamepadReleaseToContinue);
        view.ShowTarget(targetKind, outline, held && !needsRelease && stroke.Active, label);
        DorsatorHints.Hide("parcel");
        // Nothing starts or advances until the button has been released since the last refusal.
        if (!held || needsRelease) return;
        if (pressed && !stroke.Active)
        {
            if (!stroke.Begin(targetKind, targetId, equipped, damageModifier))
            {
                // A refused press, such as one on empty space or on artwork without the modifier,
                // must be released before trying again.
                needsRelease = true;
                return;
            }
            consumedFrame = Time.frameCount;
            distance = paperDistance;
            // A bare-hand grab detaches the cloth from its parcel.
            if (!equipped && targetKind == ArtKnifeTarget.Cloth)
            {
                pulledCloth = loose;
                loose.Grab(looseVertex, point);
            }
            // The press tries to peel at once; a panel that is not ready is retried after
            // sealHoldSeconds of holding.
            if (targetKind == ArtKnifeTarget.Carton)
            {
                openingPanel = panel;
                OpenPanel(hit.point);
            }
        }
        // Pulls use the depth fixed at press, so the target moves with the view rather than the
        // surface under it.
        if (pulledCloth != null) pulledCloth.Drag(ray.GetPoint(distance));
        else if (pulled != null) pullTarget = ray.GetPoint(distance);
        else if (stroke.Active)
        {
            // A drag stays with the surface where it began: sliding off it is a
            // release, and a cut into the artwork needs the modifier held throughout.
            if (!stroke.Allows(targetKind, targetId, damageModifier))
            {
                Release();
                needsRelease = true;
            }
            else if (targetKind == ArtKnifeTarget.Carton)
            {
                // The press frame adds no time, so the first peel attempt and the timer do not
                // overlap.
                if (!pressed)
                {
                    sealElapsed += Mathf.Max(0f, delta);
                    // OpenPanel resets sealElapsed, so a failed peel restarts the hold.
                    if (sealElapsed >= ArtParcelConfig.Knife.sealHoldSeconds) OpenPanel(hit.point);
                }
            }
            else if (equipped && targetKind == ArtKnifeTarget.Cloth) loose.Cut(looseVertex);
            else if (equipped && targetKind == ArtKnifeTarget.Artwork)
            {
                var parcel = card.GetComponent<ArtParcel>();
                // Cards without an ArtParcel get one restored, so they can take cuts.
                if (parcel == null) parcel = ArtParcel.Restore(card, 0, 0, null);
                // Only cuts between consecutive points on the same parcel; the first contact just
                // records a point. A jump larger than maximumStrokeGap starts a new segment
                // without cutting.
                if (lastArt == parcel && Vector3.Distance(lastPoint, hit.point) < ArtParcelConfig.Physics.maximumStrokeGap
                    && parcel.CutArt(lastPoint, hit.point)) dirty = true;
                lastPoint = hit.point;
                lastArt = parcel;
            }
        }
    }

    /// <summary>
    /// Peel receives whether the knife is used; a null result leaves the panel attached and the
    /// hold timer restarted.
    /// </summary>
    void OpenPanel(Vector3 hitPoint)
    {
        sealElapsed = 0f;
        if (openingPanel == null || openingPanel.Owner == null) return;
        var peeled = openingPanel.Owner.Peel(openingPanel, equipped);
        if (peeled == null) return;
        openingPanel = null;
        // A bare hand keeps the stroke and starts pulling the peeled body from the hit point.
        if (equipped)
        {
            // With the knife, severing a panel ends the stroke so it never
            // drags the neighbouring panel away.
            stroke.End();
            needsRelease = true;
            return;
        }
        pulled = peeled;
        // Storing the grab point in local space lets FixedUpdate follow it as the body rotates.
        localGrab = pulled.transform.InverseTransformPoint(hitPoint);
        pullTarget = hitPoint;
    }

    /// <summary>
    /// Priority is cloth, then carton, then artwork. Artwork needs a normal with a dot of at least
    /// 0.7 against the card's up, and a local point within ±0.48 on x and z with y at least 0.30;
    /// anything else is None.
    /// </summary>
    public static ArtKnifeTarget TargetKind(bool cloth, bool panel, CardData card,
        Vector3 point, Vector3 normal)
    {
        if (cloth) return ArtKnifeTarget.Cloth;
        if (panel) return ArtKnifeTarget.Carton;
        if (card == null || Vector3.Dot(normal, card.transform.up) < 0.7f) return ArtKnifeTarget.None;
        Vector3 p = card.transform.InverseTransformPoint(point);
        if (Mathf.Abs(p.x) > 0.48f || Mathf.Abs(p.z) > 0.48f || p.y < 0.30f)
            return ArtKnifeTarget.None;
        return ArtKnifeTarget.Artwork;
    }

    /// <summary>
    /// Picks the dominant axis of the local hit normal and outlines that face of a unit cube at
    /// 0.51, with corners at ±0.49, raised 3 mm. For example, a local normal of (0,0,-1) gives n =
    /// 2 with corners at z = -0.51.
    /// </summary>
    static void PanelOutline(Transform panel, RaycastHit hit, List<Vector3> points)
    {
        var normal = panel.InverseTransformDirection(hit.normal);
        int n = Mathf.Abs(normal.x) > Mathf.Abs(normal.y) ? 0 : 1;
        if (Mathf.Abs(normal.z) > Mathf.Abs(normal[n])) n = 2;
        int s = (n + 1) % 3, t = (n + 2) % 3;
        var corners = new Vector3[4];
        for (int i = 0; i < 4; i++)
        {
            var corner = Vector3.zero;
            corner[n] = Mathf.Sign(normal[n]) * 0.51f;
            corner[s] = (i == 0 || i == 3 ? -1 : 1) * 0.49f;
            corner[t] = (i < 2 ? -1 : 1) * 0.49f;
            corners[i] = panel.TransformPoint(corner) + hit.normal * 0.003f;
        }
        // Adds the four edges as start and end pairs.
        for (int i = 0; i < 4; i++) { points.Add(corners[i]); points.Add(corners[(i + 1) % 4]); }
    }

    /// <summary>
    /// A spring toward pullTarget with damping on the grab point's velocity, clamped to
    /// pullMaxForce so a far target cannot fling the body.
    /// </summary>
    void FixedUpdate()
    {
        if (pulled == null) return;
        var world = pulled.transform.TransformPoint(localGrab);
        var force = Vector3.ClampMagnitude(
                (pullTarget - world) * ArtParcelConfig.Physics.pullStrength
                    - pulled.GetPointVelocity(world) * ArtParcelConfig.Physics.pullDamping,
                ArtParcelConfig.Physics.pullMaxForce);
        pulled.AddForceAtPosition(force, world);
    }

    /// <summary>
    /// Artwork cuts are saved once per stroke, when the stroke ends, rather than on every segment.
    /// </summary>
    void Release()
    {
        if (pulledCloth != null) pulledCloth.Release();
        pulledCloth = null; pulled = null; lastArt = null; openingPanel = null; sealElapsed = 0f;
        stroke.End();
        if (dirty) { dirty = false; ArtParcel.Save(); }
    }
    /// <summary>
    /// Leaves no stroke, equip state or hint behind while disabled.
    /// </summary>
    void OnDisable()
    {
        Release();
        equipped = false;
        aimedPackaging = false;
        if (view != null)
        {
            view.SetEquipped(false);
            view.Hide();
        }
        DorsatorHints.Hide("parcel");
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>
/// Wrapping cloth made of an 11 by 11 grid of points joined by distance links. It is drawn
/// two-sided and can be grabbed, cut and torn free of its parcel.
/// </summary>
public sealed class ArtWrappingCloth : MonoBehaviour
{
    /// <summary>
    /// Every enabled cloth registers here, and the tool raycasts against each one.
    /// </summary>
    public static readonly List<ArtWrappingCloth> All = new List<ArtWrappingCloth>();
    const int Side = 11;
    /// <summary>
    /// A distance constraint; its length is the world-space rest length when it was created.
    /// </summary>
    struct Link { public int a, b; public float length; }
    readonly List<Link> links = new List<Link>();
    readonly List<int> triangles = new List<int>();
    /// <summary>
    /// rendered holds two copies of the points, the second drawn with reversed winding so each side
    /// gets its own normals.
    /// </summary>
    readonly Vector3[] points = new Vector3[121], previous = new Vector3[121], rendered = new Vector3[242];
    readonly List<int> renderedTriangles = new List<int>();
    int grabbed = -1;
    Mesh mesh;
    Material fabric;
    ArtParcel owner;
    /// <summary>
    /// Once loose, points are stored in world space and the transform is reset to identity.
    /// </summary>
    bool loose;
    ArtParcelPersonality personality;
    Vector3 target;
    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    public ArtParcel Parcel { get { return owner; } }
    public bool Loose { get { return loose; } }
    /// <summary>
    /// Lays the grid from -0.55 to 0.55. Border points tuck down to -0.65 and interior points sit
    /// at 0.65 plus a lift. The lift is divided by the parcel's lossy y scale so it stays 5.5 cm in
    /// world units; for example, a scale of 0.5 gives a local lift of 0.11.
    /// </summary>
    public void Initialize(ArtParcel parcel, Material basis)
    {
        owner = parcel;
        personality = parcel.Personality;
        mesh = new Mesh { name = "Severable linen" };
        mesh.MarkDynamic();
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        fabric = new Material(basis) { color = personality.Color };
        gameObject.AddComponent<MeshRenderer>().sharedMaterial = fabric;
        var uv = new Vector2[rendered.Length];
        float lift = 0.055f / Mathf.Abs(parcel.transform.lossyScale.y);
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
            {
                int i = y * Side + x;
                float u = Mathf.Lerp(-0.55f, 0.55f, x / 10f), v = Mathf.Lerp(-0.55f, 0.55f, y / 10f);
                bool edge = x == 0 || y == 0 || x == 10 || y == 10;
                points[i] = new Vector3(u, edge ? -0.65f : 0.65f + lift, v);
                uv[i] = new Vector2(x / 10f, y / 10f); uv[i + points.Length] = uv[i];
            }
        UploadVertices();
        mesh.uv = uv;
        // Each of the 10 by 10 cells adds two triangles and links to its right, down and both
        // diagonals.
        for (int y = 0; y < 10; y++) for (int x = 0; x < 10; x++)
        {
            int i = y * Side + x;
            Triangle(i, i + Side, i + 1); Triangle(i + 1, i + Side, i + Side + 1);
            AddLink(i, i + 1); AddLink(i, i + Side); AddLink(i, i + Side + 1); AddLink(i + 1, i + Side);
        }
        // The loop above covers cells only, so the bottom row and right column get their edge
        // links here.
        for (int x = 0; x < 10; x++)
        {
            AddLink(110 + x, 110 + x + 1);
            AddLink(x * Side + Side - 1, (x + 1) * Side + Side - 1);
        }
        UploadTriangles(); mesh.RecalculateNormals(); mesh.RecalculateBounds();
    }
    void UploadVertices()
    {
        for (int i = 0; i < points.Length; i++) rendered[i] = rendered[i + points.Length] = points[i];
        mesh.vertices = rendered;
    }
    void UploadTriangles()
    {
        renderedTriangles.Clear();
        // Triangle appends six indices, three front-facing and three reversed; the reversed three
        // are shifted to the second vertex copy.
        for (int i = 0; i < triangles.Count; i++)
            renderedTriangles.Add(triangles[i] + (i % 6 >= 3 ? points.Length : 0));
        mesh.SetTriangles(renderedTriangles, 0);
    }
    void Triangle(int a, int b, int c) { triangles.Add(a); triangles.Add(b); triangles.Add(c); triangles.Add(c); triangles.Add(b); triangles.Add(a); }
    void AddLink(int a, int b) { links.Add(new Link { a = a, b = b, length = Vector3.Distance(transform.TransformPoint(points[a]), transform.TransformPoint(points[b])) }); }
    /// <summary>
    /// First tests the ray against the mesh bounds in local space, then runs a ray-triangle test on
    /// the front triangle of each pair. It keeps the nearest hit within reach and returns that
    /// triangle's vertex closest to the hit point.
    /// </summary>
    public bool RayHit(Ray ray, out float distance, out int vertex)
    {
        distance = ArtParcelConfig.Physics.reachMeters; vertex = -1;
        if (mesh == null || !mesh.bounds.IntersectRay(new Ray(transform.InverseTransformPoint(ray.origin), transform.InverseTransformVector(ray.direction)))) return false;
        for (int i = 0; i < triangles.Count; i += 6)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            Vector3 p = World(a), q = World(b), r = World(c);
            var e1 = q - p; var e2 = r - p; var pvec = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, pvec);
            if (Mathf.Abs(det) < 0.000001f) continue;
            var origin = ray.origin - p;
            float u = Vector3.Dot(origin, pvec) / det;
            var q2 = Vector3.Cross(origin, e1); float v = Vector3.Dot(ray.direction, q2) / det; float t = Vector3.Dot(e2, q2) / det;
            if (u < 0f || v < 0f || u + v > 1f || t < 0f || t >= distance) continue;
            distance = t; var hit = ray.GetPoint(t);
            vertex = (hit - p).sqrMagnitude < (hit - q).sqrMagnitude ? a : b;
            if ((hit - r).sqrMagnitude < (hit - World(vertex)).sqrMagnitude) vertex = c;
        }
        return vertex >= 0;
    }
    /// <summary>
    /// Before detaching, points are local and converted to world space; afterwards they already
    /// are.
    /// </summary>
    Vector3 World(int i) { return loose ? points[i] : transform.TransformPoint(points[i]); }
    /// <summary>
    /// Outlines every remaining triangle that touches the vertex, raised 4 mm along the face
    /// normal.
    /// </summary>
    public void CutOutline(int vertex, List<Vector3> outline)
    {
        for (int i = 0; i < triangles.Count; i += 6)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            if (a != vertex && b != vertex && c != vertex) continue;
            Vector3 p = World(a), q = World(b), r = World(c);
            Vector3 lift = Vector3.Cross(q - p, r - p).normalized * 0.004f;
            outline.Add(p + lift); outline.Add(q + lift); outline.Add(q + lift); outline.Add(r + lift); outline.Add(r + lift); outline.Add(p + lift);
        }
    }
    /// <summary>
    /// Bakes the points into world space with previous equal to current, so the cloth starts at
    /// rest. It unparents with an identity transform so the world-space vertices render in place,
    /// then self-destructs after debrisSeconds.
    /// </summary>
    void Detach(bool sliced = false)
    {
        if (loose) return;
        for (int i = 0; i < points.Length; i++) points[i] = previous[i] = transform.TransformPoint(points[i]);
        loose = true; owner.RemoveCloth(sliced); transform.SetParent(null, true); transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity); transform.localScale = Vector3.one;
        if (Application.isPlaying) Destroy(gameObject, ArtParcelConfig.Physics.debrisSeconds);
    }
    /// <summary>
    /// Grabbing tears the cloth free, pins the vertex, and drags it toward the target.
    /// </summary>
    public void Grab(int vertex, Vector3 position) { Detach(false); grabbed = vertex; target = position; }
    public void Drag(Vector3 position) { target = position; }
    public void Release() { grabbed = -1; }
    public void Cut(int vertex) { Detach(true); links.RemoveAll(link => link.a == vertex || link.b == vertex);
        // Walks backwards in six-index groups so RemoveRange never shifts groups not yet visited.
        for (int i = triangles.Count - 6; i >= 0; i -= 6) if (triangles[i] == vertex || triangles[i + 1] == vertex || triangles[i + 2] == vertex) triangles.RemoveRange(i, 6);
        UploadTriangles(); }
    /// <summary>
    /// Verlet step: velocity scaled by Retention plus scaled gravity, then Iterations passes that
    /// split each link's error between both ends. A grabbed point is re-pinned every pass. Points
    /// moving into a collider snap 9 mm above it and lose their velocity.
    /// </summary>
    void FixedUpdate()
    {
        if (!loose) return;
        float dt = Time.fixedDeltaTime;
        for (int i = 0; i < points.Length; i++)
        {
            var current = points[i];
            points[i] += (points[i] - previous[i]) * personality.Retention + Physics.gravity * (dt * dt * personality.Gravity);
            previous[i] = current;
        }
        for (int pass = 0; pass < personality.Iterations; pass++)
        {
            foreach (var link in links)
            {
                var delta = points[link.b] - points[link.a]; float d = delta.magnitude; if (d < 0.00001f) continue;
                var correction = delta * ((d - link.length) / d * 0.5f); points[link.a] += correction; points[link.b] -= correction;
            }
            if (grabbed >= 0) points[grabbed] = target;
        }
        for (int i = 0; i < points.Length; i++)
        {
            var motion = points[i] - previous[i];
            if (motion.sqrMagnitude > 0.000001f && Physics.Raycast(previous[i], motion.normalized, out var hit, motion.magnitude + 0.008f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            { points[i] = hit.point + hit.normal * 0.009f; previous[i] = points[i]; }
        }
        UploadVertices(); mesh.RecalculateNormals(); mesh.RecalculateBounds();
    }
    /// <summary>
    /// Releases the mesh and material this cloth created.
    /// </summary>
    void OnDestroy() { ArtParcel.Dispose(mesh); ArtParcel.Dispose(fabric); }
}
