/*
 * Decides whether a card at a given pose is physically backed by a collider marked with
 * WallPinSurface. HasSupport takes the card's face normal from its up axis and rejects any solid
 * non-card collider touching a tiny sphere just in front of the card. It then casts back through
 * the card and accepts only when the nearest non-card hit passes IsWall, sits at a small allowed
 * gap and faces the same way. The hit buffers are static and shared by every call.
 */
using UnityEngine;

public static class WallPinSupport
{
    /// <summary>
    /// MaximumGap is the furthest behind the card's plane a wall may lie and still count as
    /// support.
    /// </summary>
    public const float MaximumGap = 0.09f;
    const float ProbeOutset = 0.03f;
    /// <summary>
    /// A call that fills either buffer completely is treated as unsupported, since results may have
    /// been cut off.
    /// </summary>
    static readonly RaycastHit[] hits = new RaycastHit[64];
    static readonly Collider[] overlaps = new Collider[64];

    public static bool IsWall(RaycastHit hit)
    {
        var collider = hit.collider;
        // Disabled, trigger, inactive, card-owned and non-kinematic-body colliders never count as
        // walls.
        if (collider == null || !collider.enabled || collider.isTrigger
            || !collider.gameObject.activeInHierarchy
            || collider.GetComponentInParent<CardData>() != null
            || (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic))
        {
            return false;
        }
        var surface = collider.GetComponent<WallPinSurface>();
        return surface != null && surface.isActiveAndEnabled
            && CardPlacementGeometry.IsPinWall(hit.normal);
    }

    public static bool HasSupport(CardData card)
        => card != null && HasSupport(card.gameObject, card.transform.position,
            card.transform.rotation);

    public static bool HasSupport(GameObject card, Vector3 position, Quaternion rotation)
    {
        if (card == null || !card.scene.IsValid()) return false;
        var normal = rotation * Vector3.up;
        if (!CardPlacementGeometry.IsPinWall(normal)) return false;
        var physics = card.scene.GetPhysicsScene();
        // The probe also serves as a conservative clearance check: any
        // non-card solid immediately in front of the card disqualifies the hang.
        int count = physics.OverlapSphere(position + normal * ProbeOutset, 0.002f,
            overlaps, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (count == overlaps.Length) return false;
        for (int i = 0; i < count; i++)
        {
            if (overlaps[i] != null && overlaps[i].GetComponentInParent<CardData>() == null)
            {
                return false;
            }
        }
        int hitCount = physics.Raycast(position + normal * ProbeOutset, -normal,
            hits, MaximumGap + ProbeOutset, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        if (hitCount == hits.Length) return false;
        var nearest = default(RaycastHit);
        float nearestDistance = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            var collider = hits[i].collider;
            if (collider == null || collider.GetComponentInParent<CardData>() != null)
            {
                continue;
            }
            if (hits[i].distance >= nearestDistance) continue;
            nearest = hits[i];
            nearestDistance = nearest.distance;
        }
        // For the saved-painting fixture, the probe starts 0.03 m in front of the card and hits
        // the wall face 0.02 m behind it at distance 0.05, which passes the 0.025 minimum; the dot
        // test allows about 11.5 degrees of tilt. With no hit, nearest keeps a null collider and
        // IsWall fails.
        return IsWall(nearest) && nearestDistance >= ProbeOutset - 0.005f
            && Vector3.Dot(nearest.normal, normal) >= 0.98f;
    }
}
