/*
 * Scores how one card sits among the other pinned cards in the gallery, and whether a qualifying
 * spotlight lands on it, returning counts and one player message. The one-argument overload
 * snapshots CardData.All and the active lights that FindObjectsByType finds, then defers to the
 * overload that takes explicit collections. Neighbours are filtered by pinning, gallery position
 * and shared physics scene, then measured by TryPairRead, which compares renderer bounds from
 * VisibleBounds along a shared wall plane. Lights are tested with SpotlightReaches until one hits.
 * ArtworkArea stands apart and is not used by the rating itself.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reads completed picture arrangements from geometry the world already
/// contains: pinned gallery neighbours, spotlights, and background art.
/// </summary>
public static class GalleryArrangementRating
{
    /// <summary>
    /// Result of one read. When the card is null or outside the gallery, the counts, hasLight and
    /// centreHeight keep their defaults and only message is set.
    /// </summary>
    public struct PlacementRead
    {
        public bool inGallery;
        /// <summary>
        /// Neighbours whose horizontal and vertical gaps are both negative, meaning their bounds
        /// intersect as seen on the wall.
        /// </summary>
        public int overlaps;
        /// <summary>
        /// Non-overlapping neighbours whose gaps on both axes are under 0.30 units.
        /// </summary>
        public int closeNeighbours;
        public bool hasLight;
        /// <summary>
        /// World y of the card's renderer bounds centre, or of its transform position when it has
        /// no renderer.
        /// </summary>
        public float centreHeight;
        public string message;
    }

    /// <summary>
    /// Searches the scene for lights on every call; the other overload lets a caller reuse one
    /// snapshot across many reads.
    /// </summary>
    public static PlacementRead ReadPlacement(CardData placed)
    {
        return ReadPlacement(
            placed,
            CardData.All,
            Object.FindObjectsByType<Light>(FindObjectsSortMode.None));
    }

    /// <summary>Reads the current hang against a supplied collection and light snapshot.</summary>
    public static PlacementRead ReadPlacement(CardData placed,
        IEnumerable<CardData> works,
        IEnumerable<Light> lights)
    {
        PlacementRead result = new PlacementRead
        {
            inGallery = placed != null && ArtWorldLayout.InGallery(placed.transform.position)
        };
        if (placed == null || !result.inGallery)
        {
            result.message = GameCopy.Get("GalleryArrangementRating.hung_take_it_into_the_gallery_to_arrange");
            return result;
        }
        // Set only after the gallery check passes, so it reads 0 for cards outside the gallery.
        result.centreHeight = VisibleBounds(placed).center.y;
        foreach (CardData other in works ?? System.Array.Empty<CardData>())
        {
            // A neighbour must be another pinned card in the gallery and in the same physics
            // scene, so cards in separate loaded scenes never affect each other.
            if (other == null
                || other == placed
                || !other.IsPinned()
                || !ArtWorldLayout.InGallery(other.transform.position)
                || other.gameObject.scene.GetPhysicsScene()
                    != placed.gameObject.scene.GetPhysicsScene())
            {
                continue;
            }
            if (!TryPairRead(placed, other, out float gap, out float vertical))
            {
                continue;
            }
            // Both gaps negative means the rectangles intersect. For example, gap -0.1 with
            // vertical -0.05 is an overlap, while gap -0.1 with vertical 0.2 is side by side at
            // different heights and falls to the next test.
            if (gap < 0f && vertical < 0f)
            {
                result.overlaps++;
            }
            else if (Mathf.Max(gap, vertical) < 0.30f)
            {
                result.closeNeighbours++;
            }
        }
        foreach (Light light in lights ?? System.Array.Empty<Light>())
        {
            // A light qualifies by its exact name or by a DorsatorLampMarker on itself or a
            // parent; the first that reaches the card ends the search.
            if (light == null
                || light.name != "GallerySpotlight"
                    && light.GetComponentInParent<DorsatorLampMarker>() == null)
            {
                continue;
            }
            if (SpotlightReaches(placed, light))
            {
                result.hasLight = true;
                break;
            }
        }
        // Messages follow a fixed priority: any overlap, then any close pair, then a missing
        // light, and only then the good-hang text.
        result.message = result.overlaps > 0
            ? GameCopy.Get("GalleryArrangementRating.too_tight_move_one_work_apart")
            : result.closeNeighbours > 0
                ? GameCopy.Get("GalleryArrangementRating.close_hang_give_the_pair_more_air")
                : !result.hasLight
                    ? GameCopy.Get("GalleryArrangementRating.clean_hang_try_a_pool_of_light")
                    : GameCopy.Get("GalleryArrangementRating.good_hang_keep_building_the_wall");
        return result;
    }

    /// <summary>
    /// Returns false and leaves both gaps at float.MaxValue when the cards are not on one wall
    /// plane; ReadPlacement skips such pairs.
    /// </summary>
    private static bool TryPairRead(CardData a, CardData b,
        out float horizontalGap, out float verticalGap)
    {
        const float samePlaneMinDot = 0.94f; // about a twenty degree wall plane
        horizontalGap = verticalGap = float.MaxValue;
        if (a == null || b == null)
        {
            return false;
        }
        // The card's up axis serves as its face normal here and in SpotlightReaches.
        Vector3 normal = a.transform.up.normalized;
        // Abs lets two cards whose up axes point opposite ways still count as one plane.
        if (Mathf.Abs(Vector3.Dot(normal, b.transform.up.normalized)) < samePlaneMinDot)
        {
            return false;
        }
        // Offset of b from a's plane along the normal. Parallel cards more than 0.18 units apart
        // lie on different surfaces.
        float planeDistance = Mathf.Abs(Vector3.Dot(
            b.transform.position - a.transform.position, normal));
        if (planeDistance > 0.18f)
        {
            return false; // another wall, not this salon plane
        }
        // Horizontal direction along the wall. For a normal of (0,0,1), Cross(up, normal) gives
        // (1,0,0).
        Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
        // A vertical normal, from a card lying flat, makes the cross product zero and normalized
        // keeps it zero, so there is no horizontal axis to measure along.
        if (across.sqrMagnitude < 0.01f)
        {
            return false;
        }
        Bounds boundsA = VisibleBounds(a), boundsB = VisibleBounds(b);
        float centreDistance = Mathf.Abs(Vector3.Dot(boundsA.center - boundsB.center, across));
        // Edge-to-edge distance along the wall. For centres 1.0 apart with half extents 0.3 and
        // 0.4, the gap is 0.3; a negative value means the spans overlap.
        float projectedGap = centreDistance
            - (ProjectedHalfExtent(boundsA, across) + ProjectedHalfExtent(boundsB, across));
        float height = Mathf.Abs(boundsA.center.y - boundsB.center.y);
        // The vertical test uses world y extents directly. With centres 0.3 apart and extents of
        // 0.2 each, the vertical gap is 0.3 - 0.4 = -0.1.
        float verticalSpace = boundsA.extents.y + boundsB.extents.y;
        horizontalGap = projectedGap;
        verticalGap = height - verticalSpace;
        return true;
    }

    private static Bounds VisibleBounds(CardData card)
    {
        Renderer r = card.GetComponent<Renderer>();
        // Without a renderer, a 0.5-unit cube around the transform stands in, giving extents of
        // 0.25 on each axis.
        return r != null ? r.bounds : new Bounds(card.transform.position, Vector3.one * 0.5f);
    }

    /// <summary>Square metres of the printed work itself, not its surrounding mount.</summary>
    public static double ArtworkArea(CardData card)
    {
        // Returns 0 for a null card, a card with no renderer, or a derived area that fails
        // HasKnownSize, so callers can treat 0 as no usable area.
        if (card == null)
        {
            return 0;
        }
        // Dimensions reported by the card win when both pass HasKnownSize.
        double width = card.GetArtWidthM(), height = card.GetArtHeightM();
        if (VisitorReaction.HasKnownSize(width) && VisitorReaction.HasKnownSize(height))
        {
            return width * height;
        }
        Renderer renderer = card.GetComponent<Renderer>();
        if (renderer == null)
        {
            return 0;
        }
        Vector3 size = renderer.localBounds.size;
        // Local x and z span the face, consistent with up being the normal. TransformVector
        // applies rotation and scale, so a 1×1 local quad scaled by 2 on x gives width 2.
        width = renderer.transform.TransformVector(Vector3.right * size.x).magnitude;
        height = renderer.transform.TransformVector(Vector3.forward * size.z).magnitude;
        double area = width * height;
        return VisitorReaction.HasKnownSize(area) ? area : 0;
    }

    /// <summary>
    /// Half-length of an axis-aligned box projected onto an axis. For axis (1,0,0) this is e.x; for
    /// (0.707,0,0.707) with extents (0.5,0.1,0.02) it is 0.707 × 0.52 ≈ 0.37.
    /// </summary>
    private static float ProjectedHalfExtent(Bounds bounds, Vector3 axis)
    {
        Vector3 e = bounds.extents;
        return Mathf.Abs(axis.x) * e.x + Mathf.Abs(axis.y) * e.y + Mathf.Abs(axis.z) * e.z;
    }

    public static bool SpotlightReaches(CardData card, Light light)
    {
        // Only an active spot light with usable intensity, range and colour, whose culling mask
        // includes the card's layer, can count. For a card on layer 8, bit 256 must be set in the
        // mask.
        if (card == null
            || light == null
            || !light.isActiveAndEnabled
            || light.type != LightType.Spot
            || light.intensity <= 0.05f
            || light.range <= 0
            || light.color.maxColorComponent <= 0.01f
            || (light.cullingMask & (1 << card.gameObject.layer)) == 0)
        {
            return false;
        }
        PhysicsScene physics = card.gameObject.scene.GetPhysicsScene();
        // The raycast below runs in the card's physics scene, so the light must live in the same
        // one.
        if (!physics.IsValid() || physics != light.gameObject.scene.GetPhysicsScene())
        {
            return false;
        }
        Vector3 toCard = VisibleBounds(card).center - light.transform.position;
        float distance = toCard.magnitude;
        // The card's centre must be within range, its up axis must point toward the light, and it
        // must be inside the cone. spotAngle is the full angle, so 60 degrees compares against cos
        // 30° ≈ 0.866.
        if (distance < 0.001f
            || distance > light.range
            || Vector3.Dot(-toCard, card.transform.up) <= 0f
            || Vector3.Dot(toCard / distance, light.transform.forward)
                < Mathf.Cos(light.spotAngle * 0.5f * Mathf.Deg2Rad))
        {
            return false;
        }
        // The light reaches the card when the ray hits nothing, trigger colliders ignored, or when
        // its first hit is a collider belonging to this card or one of its children.
        return !physics.Raycast(light.transform.position, toCard / distance,
            out RaycastHit hit, distance,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponentInParent<CardData>() == card;
    }
}
