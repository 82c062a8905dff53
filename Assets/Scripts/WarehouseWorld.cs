/*
 * Builds a two-room warehouse and gallery world from an ArtWorldLayout.Data and dresses it.
 * GalleryShell makes the structural shell out of scaled cubes: each room's floor, ceiling and
 * walls with a door gap, plus the passage that joins the rooms. RoomDressingPlan.Create turns a
 * seed and a layout into a repeatable plan of props, spotlights and work lights, and keeps
 * reserved floor rectangles clear. ProceduralRoomDressing.Build then builds that plan under one
 * generated root: trim, lighting, and then the props that do not overlap cards or players. It
 * records every material and texture it creates in owned so that Clear can destroy them together
 * with the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GalleryShell
{
    /// <summary>
    /// Also used as the overhang of floors and ceilings: they are WallThickness wider and deeper
    /// than the room, so they reach the outer faces of the walls centred on the room edges.
    /// </summary>
    public const float WallThickness = 0.4f;
    public const float DoorHeight = 3.2f;
    public const float FloorThickness = 0.2f;
    const float CeilingThickness = 0.2f;

    /// <summary>
    /// Validation comes before any GameObject is created, so a layout that fails the lint or a
    /// missing Roof layer leaves nothing half built.
    /// </summary>
    public static void Build(
        Transform parent,
        ArtWorldLayout.Data layout,
        Material receivingMaterial,
        Material galleryMaterial)
    {
        if (parent == null)
            throw new ArgumentNullException(nameof(parent));
        string error;
        if (!ArtWorldLayout.TryLint(layout, out error))
            throw new ArgumentException($"Cannot build gallery shell: {error}", nameof(layout));

        // NameToLayer returns -1 when no layer has that name, which is why a negative result is an
        // error.
        int roofLayer = LayerMask.NameToLayer("Roof");
        if (roofLayer < 0)
            throw new InvalidOperationException("Gallery shell requires the Roof layer.");

        BuildRoom(parent, "Warehouse", layout.receiving, layout.doorHalfWidth,
            receivingMaterial, true, roofLayer);
        BuildRoom(parent, "Gallery", layout.gallery, layout.doorHalfWidth,
            galleryMaterial, false, roofLayer);
        BuildPassage(parent, layout, galleryMaterial, roofLayer);
    }

    /// <summary>
    /// Places the room at its centre and sizes every part from width, depth and height alone. Local
    /// y = 0 is the floor's top surface. doorInNorth puts the door gap on +z and the solid wall on
    /// -z, or the reverse when it is false.
    /// </summary>
    static void BuildRoom(
        Transform parent,
        string name,
        ArtWorldLayout.Room dimensions,
        float doorHalfWidth,
        Material material,
        bool doorInNorth,
        int roofLayer)
    {
        Transform room = new GameObject(name).transform;
        room.SetParent(parent, false);
        // Every vertex of each rectangular prism is a function of these three
        // local dimensions. No separately placed wall retains its own geometry.
        room.localPosition = dimensions.center.V;

        float width = dimensions.width;
        float depth = dimensions.depth;
        float height = dimensions.height;
        float half = width * 0.5f;
        float sideHalf = depth * 0.5f;
        float wallY = height * 0.5f;

        // Each Cube is exactly one meter before its transform scale.
        Box(room, "Floor", Vector3.down * 0.1f,
            new Vector3(width + WallThickness, FloorThickness, depth + WallThickness), material);
        // Centred at height + 0.1, so the ceiling's underside is at the room height. It goes on
        // the Roof layer.
        Box(room, "Ceiling", new Vector3(0f, height + 0.1f, 0f),
            new Vector3(width + WallThickness, CeilingThickness, depth + WallThickness), material).layer = roofLayer;
        Wall(room, "WallE", new Vector3(half, wallY, 0f),
            new Vector3(WallThickness, height, depth), material);
        Wall(room, "WallW", new Vector3(-half, wallY, 0f),
            new Vector3(WallThickness, height, depth), material);

        // Receiving (true) gives solidSign -1, so the solid wall is at -depth/2 and the door at
        // +depth/2. The gallery gets the mirror image, which makes the two doors face each other.
        float solidSign = doorInNorth ? -1f : 1f;
        float doorZ = -solidSign * sideHalf;
        Wall(room, "WallSolid", new Vector3(0f, wallY, solidSign * sideHalf),
            new Vector3(width, height, WallThickness), material);

        // A jamb remains a separate solid object; the opening is the gap.
        float jambWidth = half - doorHalfWidth;
        Wall(room, "WallDoorL", new Vector3(-(doorHalfWidth + jambWidth * 0.5f), wallY, doorZ),
            new Vector3(jambWidth, height, WallThickness), material);
        Wall(room, "WallDoorR", new Vector3(doorHalfWidth + jambWidth * 0.5f, wallY, doorZ),
            new Vector3(jambWidth, height, WallThickness), material);

        // The header spans from DoorHeight up to the ceiling. Its centre is the midpoint (height +
        // DoorHeight) / 2.
        float lintelHeight = height - DoorHeight;
        Wall(room, "DoorHeader", new Vector3(0f, (height + DoorHeight) * 0.5f, doorZ),
            new Vector3(doorHalfWidth * 2f, lintelHeight, WallThickness), material);
    }

    static void BuildPassage(
        Transform parent,
        ArtWorldLayout.Data layout,
        Material material,
        int roofLayer)
    {
        // The passage fills the gap between the receiving room's north edge and the gallery's
        // south edge. Example: receiving centre z 0 with depth 12, and gallery centre z 16 with
        // depth 8, give edges 6 and 12, so passageZ is 9 and passageDepth is 6. Its pieces are
        // parented directly to parent at x = 0.
        float northEdge = layout.receiving.center.z + layout.receiving.depth * 0.5f;
        float southEdge = layout.gallery.center.z - layout.gallery.depth * 0.5f;
        float passageZ = (northEdge + southEdge) * 0.5f;
        float passageDepth = southEdge - northEdge;

        // side takes only -1 and +1, one wall on each edge of the door opening.
        for (int side = -1; side <= 1; side += 2)
        {
            // Local transforms place each jamb independently along the bridge.
            Wall(parent, "PassageWall",
                new Vector3(side * layout.doorHalfWidth, DoorHeight * 0.5f, passageZ),
                new Vector3(WallThickness, DoorHeight, passageDepth), material);
        }
        // The underside sits at DoorHeight, level with the room door headers. Like the room
        // ceilings, it goes on the Roof layer.
        Box(parent, "PassageCeiling", new Vector3(0f, DoorHeight + CeilingThickness * 0.5f, passageZ),
            new Vector3(layout.doorHalfWidth * 2f, CeilingThickness, passageDepth),
            material).layer = roofLayer;
        Box(parent, "PassageFloor", new Vector3(0f, -FloorThickness * 0.5f, passageZ),
            new Vector3(layout.doorHalfWidth * 2f, FloorThickness, passageDepth), material);
    }

    /// <summary>
    /// Only pieces built through Wall get a WallPinSurface. Floors and ceilings are built with
    /// plain Box.
    /// </summary>
    static void Wall(Transform parent, string name, Vector3 position, Vector3 size, Material material)
    {
        GameObject wall = Box(parent, name, position, size, material);
        wall.AddComponent<WallPinSurface>();
    }

    static GameObject Box(
        Transform parent,
        string name,
        Vector3 position,
        Vector3 size,
        Material material)
    {
        // The primitive keeps its default BoxCollider, so shell pieces are solid. The dressing's
        // Box below removes that collider.
        GameObject value = GameObject.CreatePrimitive(PrimitiveType.Cube);
        value.name = name;
        value.transform.SetParent(parent, false);
        value.transform.localPosition = position;
        value.transform.localScale = size;
        value.GetComponent<Renderer>().sharedMaterial = material;
        return value;
    }
}

/// <summary>
/// ExecuteAlways lets this run in edit mode as well, which is why Release picks DestroyImmediate
/// outside play mode.
/// </summary>
[ExecuteAlways]
public class ProceduralRoomDressing : MonoBehaviour
{
    /// <summary>
    /// Serialized so that a root built earlier can still be found and cleared after the component
    /// is reloaded.
    /// </summary>
    [SerializeField, HideInInspector] Transform generatedRoot;
    /// <summary>
    /// Every runtime Material and Texture2D made here is added to this list so that Clear can
    /// destroy it. Scene objects are destroyed through generatedRoot.
    /// </summary>
    [SerializeField, HideInInspector] List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    Material metal, wood, paint, wall, floor;
    public RoomDressingPlan Plan { get; private set; }
    public Transform GeneratedRoot => generatedRoot;

    /// <summary>
    /// Each call makes a new Standard-shader material and registers it in owned before returning
    /// it.
    /// </summary>
    Material Surface(Color color, float smooth = 0.12f)
    {
        Material material = new Material(Shader.Find("Standard"));
        owned.Add(material);
        material.color = color;
        material.SetFloat("_Glossiness", smooth);
        return material;
    }

    /// <summary>
    /// Dressing boxes are visual only. The collider is disabled first because Destroy is deferred
    /// in play mode and the collider would otherwise stay active until the end of the frame.
    /// Colliders are added explicitly only to floor panels and prop roots.
    /// </summary>
    Transform Box(Transform parent, string name, Vector3 pos, Vector3 size, Material material)
    {
        GameObject value = GameObject.CreatePrimitive(PrimitiveType.Cube);
        value.name = name;
        value.transform.SetParent(parent, false);
        value.transform.localPosition = pos;
        value.transform.localScale = size;
        var collider = value.GetComponent<Collider>();
        collider.enabled = false;
        Release(collider);
        value.GetComponent<Renderer>().sharedMaterial = material;
        return value.transform;
    }

    /// <summary>
    /// Uses ArtWorldLayout.Current as the layout.
    /// </summary>
    public void Build(RoomDressingPlan plan)
        => Build(plan, ArtWorldLayout.Current);

    public void Build(RoomDressingPlan plan, ArtWorldLayout.Data layout)
    {
        if (plan == null)
            throw new ArgumentNullException(nameof(plan));
        if (layout == null)
            throw new ArgumentNullException(nameof(layout));
        if (layout.receiving == null || layout.gallery == null ||
            layout.receiving.center == null || layout.gallery.center == null)
        {
            throw new ArgumentException(
                "Both rooms require a center and dimensions.", nameof(layout));
        }
        // palette indexes the three-entry colour arrays in BuildContents, so only 0, 1 and 2 are
        // valid.
        if (plan.palette < 0 || plan.palette > 2)
            throw new ArgumentOutOfRangeException(nameof(plan),
                "The room palette must be between zero and two.");

        // Clears any earlier dressing before setting Plan, because Clear resets Plan to null.
        // BuildLighting reads Plan, so it has to be set before BuildContents runs.
        Clear();
        Plan = plan;
        generatedRoot = new GameObject("Generated room dressing").transform;
        generatedRoot.SetParent(transform, false);

        // On any failure the partial root, its materials and Plan are all removed before the
        // exception is rethrown.
        try { BuildContents(plan, layout); }
        catch { Clear(); throw; }
    }

    void BuildContents(RoomDressingPlan plan, ArtWorldLayout.Data layout)
    {
        // Each palette index picks the matching timber colour here and paint colour below.
        Color[] timbers =
        {
            new Color(.52f,.36f,.22f), new Color(.38f,.31f,.25f), new Color(.59f,.46f,.29f)
        };
        metal = Surface(new Color(.085f,.090f,.085f), .3f);
        wood = Surface(timbers[plan.palette], .22f);
        paint = Surface(new[]
        {
            new Color(.72f,.48f,.17f), new Color(.36f,.46f,.38f), new Color(.5f,.24f,.2f)
        }[plan.palette], .12f);
        wall = Surface(new Color(.83f,.81f,.76f));
        floor = Surface(new Color(.42f,.40f,.36f), .16f);

        // 64x64 with mipmaps and repeat wrapping. It is tiled 12 times each way across each floor
        // panel.
        var aggregate = new Texture2D(64, 64, TextureFormat.RGB24, true)
        {
            name = "Procedural aggregate",
            wrapMode = TextureWrapMode.Repeat
        };
        owned.Add(aggregate);
        // A fresh Random on plan.seed, so the same seed always gives the same grey noise, with
        // each pixel between 0.88 and 1.0.
        var random = new System.Random(plan.seed);
        var pixels = new Color[64 * 64];
        for (int i = 0; i < pixels.Length; i++)
        {
            float value = .88f + (float)random.NextDouble() * .12f;
            pixels[i] = new Color(value, value, value);
        }
        aggregate.SetPixels(pixels);
        aggregate.Apply();
        floor.mainTexture = aggregate;
        floor.mainTextureScale = new Vector2(12f, 12f);
        // Trim and lights are built before props. Props are then checked only against cards and
        // players, not against this trim.
        BuildRoomEdges(layout.receiving, true, layout.doorHalfWidth);
        BuildRoomEdges(layout.gallery, false, layout.doorHalfWidth);
        BuildLighting();

        var occupied = OccupiedSpaces();
        foreach (var item in plan.props)
        {
            // The position is the prop's base, so the box centre is raised by half its height. It
            // is padded by 0.2 m on each horizontal side and 0.1 m vertically. A prop that touches
            // any occupied box is skipped, although it stays in plan.props.
            var bounds = WorldBounds(item.position + Vector3.up * item.size.y / 2f,
                item.size + new Vector3(.4f, .2f, .4f));
            bool blocked = false;
            foreach (var other in occupied)
                if (bounds.Intersects(other)) blocked = true;
            if (!blocked) BuildProp(item);
        }
    }

    /// <summary>
    /// Collects world-space bounds of cards and first-person players so that props are not placed
    /// on top of them.
    /// </summary>
    List<Bounds> OccupiedSpaces()
    {
        var result = new List<Bounds>();
        // Item holders may be warehouse parents. Save/load keeps CardData disabled
        // until restore completes, so this is discovery, not lifecycle ownership.
        var cards = new HashSet<CardData>(CardData.All);
        var hands = new HashSet<FirstPersonController>(
            FindObjectsByType<FirstPersonController>(FindObjectsSortMode.None));
        // Searching each root as well picks up inactive cards. The HashSets remove duplicates
        // found by both searches.
        foreach (var root in gameObject.scene.GetRootGameObjects())
        {
            cards.UnionWith(root.GetComponentsInChildren<CardData>(true));
            hands.UnionWith(root.GetComponentsInChildren<FirstPersonController>());
        }
        // Skips objects that belong to a different physics scene than this component.
        var scene = gameObject.scene.GetPhysicsScene();
        foreach (var card in cards)
        {
            if (card == null || card.gameObject.scene.GetPhysicsScene() != scene) continue;
            // A wholesale or initially inactive card object must still reserve
            // the existing floor slot. It cannot launch until re-enabled.
            var renderer = card.GetComponent<Renderer>();
            if (renderer != null) result.Add(renderer.bounds);
        }

        foreach (var hand in hands)
        {
            if (hand == null || hand.gameObject.scene.GetPhysicsScene() != scene) continue;
            var body = hand.GetComponent<CharacterController>();
            if (body != null) result.Add(body.bounds);
        }
        return result;
    }

    /// <summary>
    /// Turns a local box under generatedRoot into a world axis-aligned box that encloses it.
    /// Example: with a 90° y rotation, size (2,1,4) has half-axes (0,0,-1), (0,0.5,0) and (2,0,0),
    /// so the extents are (2,0.5,1).
    /// </summary>
    Bounds WorldBounds(Vector3 center, Vector3 size)
    {
        var right = generatedRoot.TransformVector(Vector3.right * size.x / 2f);
        var up = generatedRoot.TransformVector(Vector3.up * size.y / 2f);
        var forward = generatedRoot.TransformVector(Vector3.forward * size.z / 2f);
        var extents = new Vector3(
            Mathf.Abs(right.x)+Mathf.Abs(up.x)+Mathf.Abs(forward.x),
            Mathf.Abs(right.y)+Mathf.Abs(up.y)+Mathf.Abs(forward.y),
            Mathf.Abs(right.z)+Mathf.Abs(up.z)+Mathf.Abs(forward.z));
        return new Bounds(generatedRoot.TransformPoint(center), extents * 2f);
    }

    /// <summary>
    /// All positions are in generatedRoot space and offset from the room centre. receiving selects
    /// metal skirting and no lighting tracks.
    /// </summary>
    void BuildRoomEdges(ArtWorldLayout.Room room, bool receiving, float doorHalfWidth)
    {
        Vector3 center = room.center.V;
        // Inset 0.2 m from each wall. The panel spans y -0.015 to 0.025 above the shell floor and
        // gets its own collider.
        var floorPanel = Box(generatedRoot, receiving ? "Receiving floor" : "Gallery floor",
            center + Vector3.up*.005f, new Vector3(room.width-.4f, .04f, room.depth-.4f), floor);
        floorPanel.gameObject.AddComponent<BoxCollider>();

        // Side skirting sits 0.23 m in from each wall line, just past the 0.2 m floor panel inset.
        for (int side = -1; side <= 1; side += 2)
        {
            Box(generatedRoot, "Skirting",
                center + new Vector3(side*(room.width/2f-.23f), .07f, 0f),
                new Vector3(.035f,.14f,room.depth-.4f), receiving ? metal : wall);
            if (!receiving)
            {
                // Tracks sit 1.05 m in from the side walls, the same x that
                // RoomDressingPlan.Create uses for the gallery spotlights.
                Box(generatedRoot, "Lighting track",
                    center + new Vector3(side*(room.width/2f-1.05f),room.height-.17f,0f),
                    new Vector3(.045f,.05f,room.depth-1.2f), metal);
            }
        }

        // For receiving this is -1, the solid end that GalleryShell builds. Skirting goes on that
        // end, and the door reveals go on the opposite end at -doorsideZ.
        float doorsideZ = receiving ? -1f : 1f;
        Box(generatedRoot, "Skirting", center + new Vector3(0f,.07f,doorsideZ*(room.depth/2f-.23f)),
            new Vector3(room.width-.4f,.14f,.035f), receiving ? metal : wall);
        for (int side = -1; side <= 1; side += 2)
        {
            // 3.2 m tall and centred at 1.6, so the reveals match GalleryShell.DoorHeight. They
            // sit 0.04 m outside each door edge.
            Box(generatedRoot, "Door reveal",
                center + new Vector3(side*(doorHalfWidth+.04f), 1.6f,
                    -doorsideZ*(room.depth/2f-.23f)),
                new Vector3(.075f,3.2f,.04f), metal);
        }
        if (!receiving)
        {
            // This end track spans width - 2.1, so it reaches the two side tracks that are 1.05 m
            // in from each wall.
            Box(generatedRoot, "Lighting track", center + new Vector3(0f,room.height-.17f,room.depth/2f-1.05f),
                new Vector3(room.width-2.1f,.05f,.045f), metal);
        }

        // Example: width 10 gives round(7.69) = 8, so 7 joints at fractions 1/8 to 7/8 of the 9.5
        // m span, about 1.19 m apart. A width below 0.65 gives no joints.
        int joints = Mathf.RoundToInt(room.width/1.3f);
        for (int joint = 1; joint < joints; joint++)
            Box(generatedRoot, "Floor joint",
                center + new Vector3(Mathf.Lerp(-room.width/2f+.25f,room.width/2f-.25f,(float)joint/joints),.027f,0f),
                new Vector3(.012f,.003f,room.depth-.5f), metal);
    }

    /// <summary>
    /// One emissive material is shared by every lens and diffuser.
    /// </summary>
    void BuildLighting()
    {
        var aperture = Surface(new Color(.92f,.90f,.82f), .12f);
        aperture.EnableKeyword("_EMISSION");
        aperture.SetColor("_EmissionColor", new Color(1f,.93f,.77f)*.65f);
        for (int index = 0; index < Plan.spots.Count; index++)
        {
            var spot = Plan.spots[index];
            var fixture = new GameObject("GallerySpotlight").transform;
            fixture.SetParent(generatedRoot, false);
            fixture.localPosition = spot.position;
            // The target is stored in root-local space and converted to world space, with the
            // root's up as the up vector. The spot light then shines along the fixture's forward
            // axis, where the lens sits.
            fixture.LookAt(generatedRoot.TransformPoint(spot.target), generatedRoot.up);
            Box(fixture, "Aimable lamp housing", Vector3.zero, new Vector3(.14f,.16f,.24f), metal);
            Box(fixture, "Lens", new Vector3(0,0,.125f), new Vector3(.115f,.13f,.015f), aperture);
            var light = fixture.gameObject.AddComponent<Light>();
            light.type = LightType.Spot; light.range = 6f;
            light.spotAngle = 62f; light.innerSpotAngle = 38f; light.intensity = 1.45f;
            light.color = new Color(1f,.965f,.9f);
            // Only spots 0, 3, 6 and so on cast soft shadows.
            light.shadows = index%3 == 0 ? LightShadows.Soft : LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
        }
        // Each work light is a visual fixture hung on two rods, plus a point light 0.15 m below
        // its position.
        foreach (var position in Plan.workLights)
        {
            Box(generatedRoot, "Suspended work fixture", position,
                new Vector3(2.1f,.09f,.34f), metal);
            Box(generatedRoot, "Diffuser", position + Vector3.down*.055f,
                new Vector3(2.0f,.02f,.28f), aperture);
            for (int side = -1; side <= 1; side += 2)
                Box(generatedRoot, "Suspension", position + new Vector3(side*.75f,.115f,0),
                    new Vector3(.012f,.23f,.012f), metal);
            var source = new GameObject("WarehouseWorkLight");
            source.transform.SetParent(generatedRoot, false);
            source.transform.localPosition = position + Vector3.down*.15f;
            var bulb = source.AddComponent<Light>();
            bulb.type = LightType.Point; bulb.range = 11f; bulb.intensity = 1.7f;
            bulb.color = new Color(1f,.97f,.89f); bulb.shadows = LightShadows.Soft;
        }
    }

    /// <summary>
    /// The root sits at the prop's base and has a single BoxCollider that covers the whole prop.
    /// Its child boxes have no colliders.
    /// </summary>
    void BuildProp(RoomDressingPlan.Prop prop)
    {
        var root = new GameObject("Procedural " + prop.kind).transform;
        root.SetParent(generatedRoot, false);
        root.localPosition = prop.position;
        var size = prop.size;
        var collider = root.gameObject.AddComponent<BoxCollider>();
        collider.center = Vector3.up * size.y / 2f; collider.size = size;

        // Bench planks split the narrow x size into thirds with 12 mm gaps and run the full z
        // length. The seat top lies at size.y.
        if (prop.kind == "Bench")
        {
            // Three timber planks span the complete seat.
            for (int plank = 0; plank < 3; plank++)
                Box(root, "Timber seat", new Vector3((plank-1)*size.x/3f,size.y-.045f,0),
                    new Vector3(size.x/3f-.012f,.09f,size.z), wood);

            // The supports stand fully on the floor and terminate at the seat's
            // underside, with no top crossbar clipping through the timber board.
            for (int side = -1; side <= 1; side += 2)
                Box(root, "Steel pedestal", new Vector3(0,.19f,side*(size.z/2f-.18f)),
                    new Vector3(size.x-.12f,.38f,.08f), metal);
        }
        else
        {
            // The case is shrunk by 0.035 m, so the bands and stripe stand slightly proud of its
            // faces.
            Box(root, "Shipping case", Vector3.up*(size.y/2f), size-Vector3.one*.035f, wood);
            for (int side = -1; side <= 1; side += 2)
            {
                // Bands sit at ±28% of depth and runners at ±30%.
                Box(root, "Packing band", new Vector3(0,size.y/2f,side*size.z*.28f),
                    new Vector3(size.x,size.y,.035f), metal);
                Box(root, "Case runner", new Vector3(0,.045f,side*size.z*.30f),
                    new Vector3(size.x,.09f,.10f), wood);
            }
            Box(root, "Handling stripe", new Vector3(size.x/2f+.001f,size.y*.68f,0),
                new Vector3(.008f,.11f,size.z*.45f), paint);
        }
    }

    public void Clear() => Clear(true);

    /// <summary>
    /// The fields are reset before anything is destroyed, so the component never points at a root
    /// that is being destroyed. detach is false from OnDestroy.
    /// </summary>
    void Clear(bool detach)
    {
        var root = generatedRoot;
        generatedRoot = null;
        Plan = null;

        if (root != null)
        {
            // Deactivating the root hides it and stops its colliders at once, even when Destroy
            // only takes effect later in the frame.
            root.gameObject.SetActive(false);
            // A finalized player or UI dependency detaches the root rather than
            // leaving it beneath a warehouse/closed gallery that may be released.
            if (detach) root.SetParent(null, true);
            Release(root.gameObject);
        }
        // Entries may already be destroyed, which is why null values are skipped.
        foreach (var value in owned) if (value != null) Release(value);
        owned.Clear();
        metal = wood = paint = wall = floor = null;
    }

    /// <summary>
    /// Destroy is deferred and works only in play mode. In edit mode the object must be destroyed
    /// immediately.
    /// </summary>
    static void Release(UnityEngine.Object value)
    {
        if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
    }

    /// <summary>
    /// Destroys the dressing together with this component without reparenting the root.
    /// </summary>
    void OnDestroy() => Clear(false);
}

/// <summary>
/// Plain data made by Create. Positions are in the same space as the layout and are used under
/// generatedRoot.
/// </summary>
public sealed class RoomDressingPlan
{
    [Serializable] public struct Prop { public string kind; public Vector3 position, size;
        /// <summary>
        /// X/Z footprint around the base centre. The Rect's y holds world z.
        /// </summary>
        public Rect Footprint => new Rect(position.x-size.x/2f, position.z-size.z/2f, size.x,size.z); }
    [Serializable] public struct Spot { public Vector3 position, target; }
    public int seed, palette;
    public readonly List<Prop> props = new List<Prop>();
    public readonly List<Spot> spots = new List<Spot>();
    /// <summary>
    /// X/Z areas where Place refuses props.
    /// </summary>
    public readonly List<Rect> reserved = new List<Rect>();
    public readonly List<Vector3> workLights = new List<Vector3>();
    public Vector3 arrow, pileSign;
    public const float AisleHalfWidth = 1.3f;
    const float GalleryAisleHalfWidth = 0.87f;

    /// <summary>
    /// All choices come from one Random seeded with seed, so the order of draws below decides the
    /// layout. Reordering, adding or removing a draw changes the layout for every seed.
    /// </summary>
    public static RoomDressingPlan Create(int seed, ArtWorldLayout.Data layout)
    {
        var plan = new RoomDressingPlan { seed = seed };
        var random = new System.Random(seed);
        // Maps NextDouble onto min..max. Each call uses one draw.
        float Pick(float min, float max) => Mathf.Lerp(min,max,(float)random.NextDouble());
        // Accepts a prop only if it lies fully inside the room's usable area, overlaps no reserved
        // rect, and stays 0.45 m away from every prop already placed. An accepted prop is added to
        // plan.props.
        bool Place(Prop prop, ArtWorldLayout.Room room)
        {
            var area=prop.Footprint;
            // The room rectangle inset 0.3 m from each wall.
            var usable=new Rect(room.center.x-room.width/2f+.3f, room.center.z-room.depth/2f+.3f,
                room.width-.6f,room.depth-.6f);
            if(area.xMin<usable.xMin || area.xMax>usable.xMax || area.yMin<usable.yMin || area.yMax>usable.yMax)
                return false;
            foreach(var blocked in plan.reserved) if(area.Overlaps(blocked)) return false;
            // The closed bottom of walk-through poster cars must not hang over
            // another walkway. Keeping this in the existing X/Z footprint rule
            // covers whole sorting stations without changing any gallery prop.
            var pathClearance=Rect.MinMaxRect(area.xMin-.45f, area.yMin-.45f,
                area.xMax+.45f, area.yMax+.45f);
            foreach (var existing in plan.props)
                if (pathClearance.Overlaps(existing.Footprint)) return false;
            plan.props.Add(prop); return true;
        }
        var receiving=layout.receiving; var gallery=layout.gallery;
        var intake=receiving.center.V; var hang=gallery.center.V;
        var dump=layout.dumpPoint.V;
        // The palette is the first draw, taking values 0 to 2.
        plan.palette=random.Next(3);
        float intakeSouth=intake.z-receiving.depth/2f, hangNorth=hang.z+gallery.depth/2f;
        float hangSouth=hang.z-gallery.depth/2f;
        // The central aisle, 2.6 m wide around x = 0, runs from the receiving south edge to the
        // gallery south edge.
        plan.reserved.Add(new Rect(-AisleHalfWidth,intakeSouth,AisleHalfWidth*2f,hangSouth-intakeSouth));
        plan.reserved.Add(new Rect(hang.x-GalleryAisleHalfWidth,hangSouth,
            GalleryAisleHalfWidth*2f,hangNorth-hangSouth));
        // Asymmetric around the dump point: 2.5 m each way in x, and from 1.7 m before to 2.3 m
        // past it in z.
        plan.reserved.Add(new Rect(dump.x-2.5f,dump.z-1.7f,5f,4f));
        var delivery = layout.deliveryPoint.V;
        plan.reserved.Add(new Rect(delivery.x-1.2f,delivery.z-AisleHalfWidth,2.4f,2.6f));
        var playerSpawn = layout.spawnPoint.V;
        plan.reserved.Add(new Rect(playerSpawn.x-1f,playerSpawn.z-1f,2f,2f));
        var sorting = layout.sortingCenter.V;
        var cartPoint = layout.cartPoint.V;
        plan.reserved.Add(new Rect(sorting.x-1.1f,sorting.z-1.1f,2.2f,2.2f));
        plan.reserved.Add(new Rect(cartPoint.x-layout.cartRadius,cartPoint.z-layout.cartRadius,
            layout.cartRadius*2f,layout.cartRadius*2f));
        // These four 1.2 m strips along the gallery walls keep props away from the walls.
        plan.reserved.Add(new Rect(hang.x-gallery.width/2f,hang.z-gallery.depth/2f,1.2f,gallery.depth));
        plan.reserved.Add(new Rect(hang.x+gallery.width/2f-1.2f,hang.z-gallery.depth/2f,1.2f,gallery.depth));
        plan.reserved.Add(new Rect(hang.x-gallery.width/2f,hang.z-gallery.depth/2f,gallery.width,1.2f));
        plan.reserved.Add(new Rect(hang.x-gallery.width/2f,hang.z+gallery.depth/2f-1.2f,gallery.width,1.2f));
        // Up to 8 tries alternate sides from a random start, and the loop stops at the first
        // success, so at most one bench is placed. At 1.19 m off centre, the 0.52 m bench spans
        // 0.93 to 1.45 m, just clear of the 0.87 m gallery aisle.
        for (int attempt=0,side=random.Next(2)==0?-1:1;attempt<8;attempt++,side*=-1)
            if(Place(new Prop{kind="Bench",size=new Vector3(.52f,.48f,Pick(1.15f,1.65f)),
                position=hang+new Vector3(side*1.1899999f,0,Pick(-.6f,.6f))},gallery)) break;

        // Next(2,5) asks for 2 to 4 crates, with at most 40 attempts. Fewer may be placed.
        int crates=random.Next(2,5);
        for (int attempt=0,placed=0;attempt<40 && placed<crates;attempt++) {
            int side=random.Next(2)==0?-1:1;
            if(Place(new Prop{kind="Crate",size=new Vector3(Pick(.55f,.85f),Pick(.65f,1.25f),Pick(.65f,1.05f)),
                position=intake+new Vector3(side*(receiving.width/2f-.9f),0,
                    Pick(-receiving.depth*.12f,receiving.depth*.32f))},receiving))placed++;
        }
        // Spotlights per side: 3 in galleries at least 7.2 m deep, otherwise 2. With the two end
        // spots, this gives 6 or 8 spots.
        int spotsPerSide=gallery.depth>=7.2f?3:2;
        for(int side=-1;side<=1;side+=2)for(int row=0;row<spotsPerSide;row++) {
            // Rows sit at the centres of equal slices. Example: depth 8 with 3 rows spans -2.9 to
            // 2.9 at fractions 1/6, 1/2 and 5/6, giving z offsets of about -1.93, 0 and 1.93.
            float z=hang.z+Mathf.Lerp(-gallery.depth/2f+1.1f,gallery.depth/2f-1.1f,(row+.5f)/spotsPerSide);
            plan.spots.Add(new Spot{position=new Vector3(hang.x+side*(gallery.width/2f-1.05f),gallery.height-.32f,z),
                target=new Vector3(hang.x+side*(gallery.width/2f-.24f),1.55f,z+Pick(-.15f,.15f))});
        }
        // Two fixtures across the downstream wall form a lit closing vista past
        // the rearmost poster rail without lighting all the way into the rear
        // corners, where the last artwork ends.
        for (int side=0;side<2;side++)
        {
            // At ±22% of the gallery width, under the end track that is 1.05 m from the north
            // wall.
            float x = hang.x+(side==0?-1f:1f)*gallery.width*.22f;
            plan.spots.Add(new Spot{position=new Vector3(x,gallery.height-.32f,hang.z+gallery.depth/2f-1.05f),
                target=new Vector3(x,1.55f,hang.z+gallery.depth/2f-.24f)});
        }

        var dumpPoint=layout.dumpPoint.V;
        // One light is over the dump point. The other sits 68% of the way from the dump point's z
        // to the receiving north edge.
        plan.workLights.Add(new Vector3(dumpPoint.x,receiving.height-.28f,dumpPoint.z));
        plan.workLights.Add(new Vector3(intake.x,receiving.height-.28f,Mathf.Lerp(dumpPoint.z,intake.z+receiving.depth/2f,.68f)));
        // The arrow lies just above the floor, 1.05 m in from the receiving north edge. The pile
        // sign stands 1.9 m high, 0.23 m inside the south edge.
        plan.arrow=new Vector3(0,.055f,intake.z+receiving.depth/2f-1.05f);
        plan.pileSign=new Vector3(dumpPoint.x,1.9f,intakeSouth+.23f);
        return plan;
    }
}
