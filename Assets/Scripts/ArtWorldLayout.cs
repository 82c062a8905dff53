/*
 * Holds the one room layout brief that the rest of the game reads through static properties,
 * loading it from a JSON text resource the first time any of them is read. Loading resolves the
 * startup brief: an unreadable resource yields a placeholder that TryLint rejects, a smoke-test
 * run with a layout seed argument or a brief flagged for generation is replaced by rooms derived
 * from a seeded random sequence, and otherwise the authored brief is used as is. Wall positions,
 * passage length and lane points are recomputed from the brief on each read, and the point tests
 * such as InPassage build on them. TryLint checks a brief in two phases and collects every message
 * into one report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The staging layout: a receiving alcove whose north wall opens onto a
/// passage at x = 0, leading to a separate gallery crossroom. Both rooms and
/// the passage share one floor plane at y = 0.
/// The brief is loaded from the FirstGalleryLayout resource; it may instead be
/// generated from its seed, or from a preview seed during a smoke test.
/// TryLint checks the brief before it is presented or persisted: room sizes,
/// the passage and doorway shoulders, anchor extents against the receiving
/// walls, the cart circle, the spawn/delivery-zone overlap, the gallery's
/// hanging wall, and the artwork sizing budget.
/// </summary>
public static class ArtWorldLayout
{
    /// <summary>
    /// Serializable so JsonUtility can fill it from the brief's JSON; coordinates left out of the
    /// JSON stay zero.
    /// </summary>
    [Serializable]
    public class Point
    {
        public float x, y, z;
        public Vector3 V => new Vector3(x, y, z);
    }
    [Serializable]
    public class Room
    {
        /// <summary>
        /// Floor-level middle of the room: width runs along x and depth along z, so the room spans
        /// center ± half of each.
        /// </summary>
        public Point center;
        public float width, depth, height;
    }
    /// <summary>
    /// Mirrors the JSON brief field for field; marker points are absolute positions in the same
    /// frame as the room centers, and TryLint accepts only version 1.
    /// </summary>
    [Serializable]
    public class Data
    {
        public int version;
        public int seed;
        /// <summary>
        /// When true, the authored rooms are dropped at startup and GenerateFromSeed builds new
        /// ones from seed, keeping only version.
        /// </summary>
        public bool generateFromSeed;
        public Room receiving;
        public Room gallery;
        public float doorHalfWidth;
        public float cartRadius, cartUseRange;
        public float maxArtworkWidthM, maxArtworkHeightM, maxArtworkAreaM2;
        public Point dumpPoint, spawnPoint, deliveryPoint, sortingCenter, cartPoint;
    }

    /// <summary>
    /// Lazy defers Load until the first property read and runs it once even if first reads race;
    /// every later read returns the same Data instance, so changes made through Current are seen by
    /// all callers.
    /// </summary>
    static readonly Lazy<Data> loadedData = new Lazy<Data>(Load);
    static Data data => loadedData.Value;
    public static Data Current => data;
    public static int Seed => data.seed;

    // --- receiving / alcove ---
    public static Vector3 WarehouseCenter => data.receiving.center.V;   // x=0: opening faces the passage
    public static float WarehouseW => data.receiving.width;
    public static float WarehouseD => data.receiving.depth;
    public static float WarehouseH => data.receiving.height;

    // --- gallery crossroom: dead ahead up the passage ---
    public static Vector3 GalleryCenter => data.gallery.center.V;
    public static float GalleryW => data.gallery.width;
    public static float GalleryD => data.gallery.depth;
    public static float GalleryH => data.gallery.height;

    /// Walk-through opening half-width.
    const float DefaultDoorHalfWidth = 1.15f;
    public static float DoorHalfWidth => data.doorHalfWidth;

    // --- delivery zone "press" point ---
    public static Vector3 DumpPoint => data.dumpPoint.V;

    // --- player start ---
    public static Vector3 SpawnPos => data.spawnPoint.V;

    // --- delivery console ---
    public static Vector3 DeliveryPos => data.deliveryPoint.V;

    // --- sorting area ---
    public static Vector3 SortingCenter => data.sortingCenter.V;

    // --- fixed cart spot + markers ---
    public static Vector3 CartPos => data.cartPoint.V;
    const float DefaultCartRadius = 1.2f;
    const float DefaultCartUseRange = 3f;
    public static float CartRadius => data.cartRadius;
    public static float CartUseRange => data.cartUseRange;
    public static float MaxArtworkWidthM => data.maxArtworkWidthM;
    public static float MaxArtworkHeightM => data.maxArtworkHeightM;
    public static float MaxArtworkAreaM2 => data.maxArtworkAreaM2;

    /// <summary>
    /// South wall of the gallery, where the passage ends; e.g. center z 5.3 with depth 7 gives 1.8.
    /// </summary>
    public static float GallerySouthZ => GalleryCenter.z - GalleryD * .5f;

    // --- the walk itself ---
    public static float WarehouseNorthZ => WarehouseCenter.z + WarehouseD * .5f;
    /// <summary>
    /// A generated layout puts the alcove's north wall at z = 0, so there this equals its rounded
    /// lane value, e.g. 1.7.
    /// </summary>
    public static float PassageLength => GallerySouthZ - WarehouseNorthZ;

    // --- the lane past the delivery zone ---
    public static Vector3 LaneStart => DumpPoint + new Vector3(-20, 0, -1.8f);
    /// <summary>
    /// All three lane points lie 1.8 m south of the dump point: 20 m west of it, level with it in
    /// x, and 20 m east of it.
    /// </summary>
    public static Vector3 LaneStop => DumpPoint + new Vector3(0, 0, -1.8f);
    public static Vector3 LaneExit => DumpPoint + new Vector3(20, 0, -1.8f);

    static Data Load()
    {
        TextAsset asset = Resources.Load<TextAsset>("FirstGalleryLayout");
        Data brief = asset == null ? null
            : JsonUtility.FromJson<Data>(asset.text);
        if (brief == null || brief.receiving == null || brief.gallery == null)
        {
            Debug.LogError("[ArtWorldLayout] FirstGalleryLayout.json is missing or unreadable.");
            // The placeholder has non-null rooms and points so the static properties can be read
            // without null references, but its version 0 and zero sizes make TryLint fail.
            return new Data
            {
                version = 0,
                receiving = new Room { center = new Point() },
                gallery = new Room { center = new Point() },
                dumpPoint = new Point(), spawnPoint = new Point(),
                deliveryPoint = new Point(), sortingCenter = new Point(),
                cartPoint = new Point()
            };
        }
        // ResolveStartupLayout takes the arguments as a parameter, so it can also be called with
        // any argument list.
        return ResolveStartupLayout(brief, Environment.GetCommandLineArgs());
    }

    /// Applies the preview seed override only during a smoke test run.
    /// The artifact remains the canonical startup brief.
    public static Data ResolveStartupLayout(Data brief, string[] arguments)
    {
        if (brief == null) throw new ArgumentNullException("brief");
        bool smoke = false;
        int? previewSeed = null;
        // A null array counts as empty; the flags may come in any order, the last parsable
        // -layout-seed wins, and a non-integer value such as -layout-seed=abc is ignored.
        foreach (string arg in arguments ?? Array.Empty<string>())
        {
            if (arg == "-smoketest") smoke = true;
            const string prefix = "-layout-seed=";
            if (arg != null && arg.StartsWith(prefix, StringComparison.Ordinal) &&
                int.TryParse(arg.Substring(prefix.Length), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int seed))
                previewSeed = seed;
        }
        // The preview seed applies only with -smoketest also present: -smoketest -layout-seed=42
        // generates from 42 whatever the brief says, while -layout-seed=42 alone falls through to
        // the brief's own generateFromSeed flag.
        if (smoke && previewSeed.HasValue)
            return GenerateFromSeed(brief, previewSeed.Value);
        return brief.generateFromSeed ? GenerateFromSeed(brief) : brief;
    }

    /// Generate one reproducible room set from the authored seed.
    public static Data GenerateFromSeed(Data brief)
    {
        if (brief == null) throw new ArgumentNullException("brief");
        return GenerateFromSeed(brief, brief.seed);
    }
    static Data GenerateFromSeed(Data brief, int seed)
    {
        // A fresh System.Random per call makes the result depend only on the seed and the order of
        // the Pick calls; inserting or reordering a Pick changes every later value for existing
        // seeds.
        System.Random rng = new System.Random(seed);
        float Pick(float min, float max) => Mathf.Lerp(min, max, (float)rng.NextDouble());
        // Room sizes round to the nearest 0.5 m, e.g. a pick of 10.3 doubles to 20.6, rounds to 21
        // and halves to 10.5; the gallery side and the lane round to 0.1 m.
        float receivingW = Mathf.Round(Pick(9.5f, 10.8f) * 2f) * .5f;
        float receivingD = Mathf.Round(Pick(10.5f, 12f) * 2f) * .5f;
        float side = Mathf.Round(Pick(7f, 7.4f) * 10f) * .1f;
        float lane = Mathf.Round(Pick(1.55f, 1.85f) * 10f) * .1f;
        // The gallery is square; a side of 7.0 to 7.4 m keeps its area at most about 589 sq ft
        // (7.4 × 7.4 × 10.7639), under TryLint's 600 cap.
        float galleryD = side;
        // Only version and seed come from the caller; door, cart and artwork budgets use the
        // defaults. Centering the alcove at z = -depth/2 puts its north wall at z = 0, and the
        // gallery center at lane + depth/2 puts its south wall at z = lane. Markers sit relative
        // to the alcove walls to pass the wall-inset checks; e.g. the cart at -W/2 + 1.4 with
        // radius 1.2 and inset 0.2 reaches exactly the west wall.
        return new Data
        {
            version = brief.version,
            seed = seed,
            receiving = new Room
            {
                center = new Point { z = -receivingD * .5f },
                width = receivingW, depth = receivingD, height = 4.35f,
            },
            gallery = new Room
            {
                center = new Point { z = lane + galleryD * .5f },
                width = side, depth = galleryD, height = 3.7f,
            },
            doorHalfWidth = DefaultDoorHalfWidth,
            maxArtworkWidthM = Mathf.Min(2.4f, side - 1.2f),
            maxArtworkHeightM = 2.2f,
            maxArtworkAreaM2 = 4.2f,
            dumpPoint = new Point { z = -receivingD + 1.8f },
            spawnPoint = new Point { y = 1.2f, z = -3f },
            deliveryPoint = new Point { x = -receivingW * .5f + .65f, y = 1.05f, z = -3f },
            sortingCenter = new Point { x = receivingW * .5f - 1.4f, z = -receivingD * .5f },
            cartPoint = new Point { x = -receivingW * .5f + 1.4f, z = -1.4f },
            cartRadius = DefaultCartRadius,
            cartUseRange = DefaultCartUseRange,
        };
    }
    /// <summary>
    /// Horizontal-only test: the corridor is narrowed by 0.5 m per side (half-width 1.15 gives |x|
    /// &lt; 0.65) and reaches 1 m past each room's wall; y is ignored.
    /// </summary>
    public static bool InPassage(Vector3 p) =>
        Mathf.Abs(p.x) < DoorHalfWidth - .5f &&
        p.z >= WarehouseNorthZ - 1f && p.z <= GallerySouthZ + 1f;
    /// <summary>
    /// Accepts points up to 0.35 m outside every gallery wall; height is not tested.
    /// </summary>
    public static bool InGallery(Vector3 p)
    {
        float north = GalleryCenter.z + GalleryD * .5f;
        return p.z >= GallerySouthZ - .35f && p.z <= north + .35f &&
            Mathf.Abs(p.x - GalleryCenter.x) <= GalleryW * .5f + .35f;
    }
    /// <summary>
    /// FlatDistance returns a squared horizontal distance, so both tests compare against squared
    /// radii; e.g. with range 3, a point 2 m east and 2 m north gives 8 &lt; 9 and counts as near.
    /// </summary>
    public static bool NearCart(Vector3 p) => FlatDistance(p, CartPos) < CartUseRange * CartUseRange;
    public static bool InCartCircle(Vector3 p) => FlatDistance(p, CartPos) < CartRadius * CartRadius;
    static float FlatDistance(Vector3 a, Vector3 b)
    {
        // a and b are copies because Vector3 is a struct, so zeroing y does not touch the caller's
        // vectors.
        a.y = b.y = 0;
        return (a - b).sqrMagnitude;
    }

    /// Validate the serialized brief before it is presented or persisted.
    public static bool TryLint(out string report) => TryLint(Current, out report);
    /// <summary>
    /// GeometryTolerance absorbs float rounding in wall and floor comparisons; WallInset is the
    /// clearance every anchor keeps from the alcove walls, on top of its own half-extents.
    /// </summary>
    const float GeometryTolerance = .0001f, WallInset = .2f;
    /// <summary>
    /// First phase checks presence and finiteness and returns early, so the geometric rules never
    /// see null parts or NaN; the second phase runs every rule into the same list and reports
    /// either the joined errors or a PASS summary.
    /// </summary>
    public static bool TryLint(Data layout, out string report)
    {
        var errors = new List<string>();
        if (layout == null) { report = "layout is missing"; return false; }
        if (layout.version != 1) errors.Add("unsupported layout version");
        // &= on bools does not short-circuit, so every room and point is validated and all their
        // messages are collected.
        bool regions = ValidateRoom(layout.receiving, "receiving", errors);
        regions &= ValidateRoom(layout.gallery, "gallery", errors);
        bool markers = ValidatePoint(layout.dumpPoint, "dump point", errors);
        markers &= ValidatePoint(layout.spawnPoint, "spawn point", errors);
        markers &= ValidatePoint(layout.deliveryPoint, "delivery point", errors);
        markers &= ValidatePoint(layout.sortingCenter, "sorting center", errors);
        markers &= ValidatePoint(layout.cartPoint, "cart point", errors);
        if (!Finite(layout.doorHalfWidth) || !Finite(layout.cartRadius) ||
            !Finite(layout.cartUseRange) || !Finite(layout.maxArtworkWidthM) ||
            !Finite(layout.maxArtworkHeightM) || !Finite(layout.maxArtworkAreaM2))
            errors.Add("door, cart, and artwork budgets must be finite");
        if (!regions || !markers || errors.Count > 0)
        {
            report = string.Join("; ", errors);
            return false;
        }
        Room w = layout.receiving, g = layout.gallery;
        if (w.width < 8.5f || w.depth < 9.5f)
            errors.Add("receiving alcove is too small for a delivery pile");
        // Square metres times 10.7639 sq ft per m², in double so huge sizes cannot overflow; e.g.
        // 7 × 7 m is about 527 sq ft.
        double galleryAreaSqFt = g.width * (double)g.depth * 10.7639;
        if (galleryAreaSqFt > 600) errors.Add($"gallery is {galleryAreaSqFt:0} sq ft; cap is 600");
        if (g.width < 6 || g.depth < 6)
            errors.Add("gallery is too narrow for viewing distance");
        if (Mathf.Abs(w.center.x) > GeometryTolerance || Mathf.Abs(g.center.x) > GeometryTolerance)
            errors.Add("room doorways must align with the passage at x=0");
        if (Mathf.Abs(w.center.y) > GeometryTolerance || Mathf.Abs(g.center.y) > GeometryTolerance)
            errors.Add("room floors must meet the passage floor at y=0");
        // Computed in double and checked against float.MaxValue so a gap too large for float is
        // rejected instead of becoming infinity.
        double passage = (g.center.z - g.depth * .5) - (w.center.z + w.depth * .5);
        if (passage < 1.5 || passage > float.MaxValue || layout.doorHalfWidth < 1f)
            errors.Add("threshold must connect receiving north to gallery south with safe carrying clearance");
        // Each side of the doorway must leave 0.4 m of wall in the narrower room; half-width 1.15
        // needs both rooms at least 3.1 m wide.
        if (layout.doorHalfWidth + .4f > Mathf.Min(w.width, g.width) * .5f)
            errors.Add("doorway leaves no valid wall shoulders");
        // Half-extents are per anchor: the delivery zone footprint is 4.15 × 3.05 m, the spawn a 1
        // m square, 2 m tall box, and the console's half-width equals WallInset. Example: depth 11
        // puts a generated dump point at z = -9.2, 3.7 m from the center, and 3.7 + 1.525 + 0.2 =
        // 5.425 fits within 5.5.
        ValidateAnchor(layout.dumpPoint, w, 2.075f, 1.525f, 0f, true,
            "delivery zone", errors);
        ValidateAnchor(layout.spawnPoint, w, .5f, .5f, 1f, false, "player spawn", errors);
        ValidateAnchor(layout.deliveryPoint, w, WallInset, .425f, .325f, false,
            "delivery console", errors);
        ValidateAnchor(layout.sortingCenter, w, .5f, .5f, 0f, true,
            "sorting area", errors);
        // NearCart squares the range, so a range whose square overflows float is rejected; the
        // cart circle is checked against the walls only once the radius is valid.
        if (layout.cartRadius <= 0 || layout.cartUseRange < layout.cartRadius ||
            (double)layout.cartUseRange * layout.cartUseRange > float.MaxValue)
            errors.Add("cart radius and interaction range must be positive and usable");
        else
            ValidateAnchor(layout.cartPoint, w, layout.cartRadius, layout.cartRadius, 0f, true,
                "cart circle", errors);
        // 2.575 and 2.025 are the delivery zone half-extents plus the spawn's 0.5 m half-size.
        // Generated layouts keep spawn at z = -3 and the dump 1.8 m from the south wall, so with
        // depth 10.5 the z gap is 5.7 m.
        if (Mathf.Abs(layout.spawnPoint.x - layout.dumpPoint.x) < 2.575f &&
            Mathf.Abs(layout.spawnPoint.z - layout.dumpPoint.z) < 2.025f)
            errors.Add("player spawn overlaps the delivery zone");
        // Hanging wall: the gallery's interior perimeter less the doorway.
        double playableWall = 2.0 * (g.width + g.depth) - 2.0 * layout.doorHalfWidth;
        // Example: a 7 × 7 gallery with half-width 1.15 has 28 − 2.3 = 25.7 m of wall.
        if (playableWall < 20) errors.Add("gallery has insufficient hanging wall");
        // The widest work must leave 1 m of gallery width, the tallest 0.7 m below the ceiling and
        // at most 3 m, and the area may not exceed the width × height rectangle; generated 2.4 ×
        // 2.2 = 5.28 m² covers the 4.2 m² budget.
        if (layout.maxArtworkWidthM <= 0 || layout.maxArtworkWidthM > g.width - 1f ||
            layout.maxArtworkHeightM <= 0 || layout.maxArtworkHeightM > g.height - .7f ||
            layout.maxArtworkHeightM > 3f ||
            layout.maxArtworkAreaM2 <= 0 ||
            layout.maxArtworkAreaM2 > (double)layout.maxArtworkWidthM * layout.maxArtworkHeightM)
            errors.Add("artwork sizing budget is invalid for this gallery");
        report = errors.Count == 0
            ? $"PASS seed:{layout.seed} · gallery:{galleryAreaSqFt:0.0}sqft · wall:{playableWall:0.0}m · threshold:{passage:0.0}m"
            : string.Join("; ", errors);
        return errors.Count == 0;
    }
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    static bool ValidatePoint(Point point, string name, List<string> errors)
    {
        if (point != null && Finite(point.x) && Finite(point.y) && Finite(point.z))
            return true;
        errors.Add(name + " is missing or nonfinite");
        return false;
    }
    static bool ValidateRoom(Room room, string name, List<string> errors)
    {
        if (room == null) { errors.Add(name + " room is missing"); return false; }
        bool valid = ValidatePoint(room.center, name + " center", errors);
        if (!Finite(room.width) || !Finite(room.depth) || !Finite(room.height) ||
            room.width <= 0 || room.depth <= 0 || room.height <= 3.2f)
        { errors.Add(name + " dimensions must be finite, positive, and taller than the 3.2m doorway"); valid = false; }
        // Summing in double catches a room whose far edge lies beyond float range though each
        // field alone is finite.
        if (valid && (Math.Abs((double)room.center.z) + room.depth * .5 > float.MaxValue ||
                Math.Abs((double)room.center.x) + room.width * .5 > float.MaxValue))
        { errors.Add(name + " bounds exceed usable coordinates"); valid = false; }
        // Large coordinates can swallow half a depth: near z = 1e9 floats are 64 apart, so a 10 m
        // room's north and south edges round to one value and are rejected.
        if (valid && (room.center.z + room.depth * .5f <= room.center.z - room.depth * .5f ||
                room.center.x + room.width * .5f <= room.center.x - room.width * .5f))
        { errors.Add(name + " bounds collapse at this coordinate precision"); valid = false; }
        return valid;
    }
    static void ValidateAnchor(Point point, Room room, float halfWidth, float halfDepth,
        float halfHeight, bool onFloor, string name, List<string> errors)
    {
        // Treats the anchor as a box of the given half-extents and compares it with the room's
        // walls in double, so the inset sum cannot overflow.
        if (Math.Abs((double)point.x - room.center.x) + halfWidth + WallInset > room.width * .5 + GeometryTolerance ||
            Math.Abs((double)point.z - room.center.z) + halfDepth + WallInset > room.depth * .5 + GeometryTolerance)
            errors.Add(name + " extents cross the receiving walls");
        // Floor anchors must sit at the room's floor height; others must fit between floor and
        // ceiling, e.g. spawn y 1.2 with half-height 1 spans 0.2 to 2.2.
        if (onFloor
            ? Mathf.Abs(point.y - room.center.y) > GeometryTolerance
            : point.y - halfHeight < room.center.y - GeometryTolerance ||
              point.y + halfHeight > room.center.y + room.height)
            errors.Add(name + " is outside its valid floor/ceiling height");
    }
}
