using UnityEngine;

/// <summary>
/// The hand that carries a card: it parents the card to the camera, poses it (in world or camera
/// space), keeps it out of walls, and answers whether a card has room at a placement.
/// </summary>
[DisallowMultipleComponent]
public class CardHandPoseDriver : MonoBehaviour
{
    [Tooltip("The closest the hand may hold a card when a wall is in the way (meters).")]
    [SerializeField, Min(0.05f)] private float minimumReach = 0.35f;
    [Tooltip("Gap kept between a carried card and a wall in front of it (meters).")]
    [SerializeField, Min(0f)] private float wallClearance = 0.06f;
    // Share of the card's extents tested for free space, so a card resting flush on its wall or
    // touching a neighbour's edge is not refused.
    private const float PlacementFootprint = 0.9f;

    private Transform card;
    private Transform eye;
    private Renderer cardRenderer;

    /// <summary>
    /// Takes the card into the hand: it becomes a child of the camera, keeping its world pose so
    /// the pickup glide starts where the card lay.
    /// </summary>
    public void Begin(Transform heldCard, Transform camera)
    {
        card = heldCard;
        eye = camera;
        cardRenderer = card != null ? card.GetComponent<Renderer>() : null;
        if (card != null && eye != null) card.SetParent(eye, true);
    }

    /// <summary>
    /// Lets go of the card. The caller decides where the card goes and unparents it.
    /// </summary>
    public void End(Transform heldCard)
    {
        if (heldCard != null && heldCard != card) return;
        card = null;
        cardRenderer = null;
    }

    /// <summary>
    /// Moves the held card to a world pose, drawn in short of any wall between the eye and that
    /// pose. When the hand cannot reach it at all, the card keeps its current pose.
    /// </summary>
    public void ApplyWorldPose(Vector3 worldPosition, Quaternion worldRotation)
    {
        if (card == null) return;
        if (!TryConstrain(worldPosition, worldRotation, out Vector3 reached)) return;
        card.SetPositionAndRotation(reached, worldRotation);
    }

    /// <summary>
    /// Poses the held card in the camera's space (inspection works there).
    /// </summary>
    public void ApplyLocalPose(Vector3 localPosition, Quaternion localRotation)
    {
        if (card == null) return;
        if (eye != null && card.parent != eye)
        {
            card.SetPositionAndRotation(eye.TransformPoint(localPosition), eye.rotation * localRotation);
            return;
        }
        card.localPosition = localPosition;
        card.localRotation = localRotation;
    }

    /// <summary>
    /// Where the hand can actually hold the card when asked for a pose: the same pose when the
    /// way from the eye is clear, otherwise pulled back in front of the wall. False when even the
    /// shortest reach would put the card into the wall.
    /// </summary>
    public bool TryConstrain(Vector3 desiredWorldPosition, Quaternion worldRotation, out Vector3 actualWorldPosition)
    {
        actualWorldPosition = desiredWorldPosition;
        if (eye == null) return true;
        Vector3 origin = eye.position;
        Vector3 toCard = desiredWorldPosition - origin;
        float distance = toCard.magnitude;
        if (distance < 0.0001f) return true;
        Vector3 direction = toCard / distance;
        if (!TryNearestObstacle(origin, direction, distance + wallClearance, out RaycastHit wall)) return true;
        float reach = wall.distance - wallClearance;
        if (reach >= distance) return true;
        if (reach < minimumReach) return false;
        actualWorldPosition = origin + direction * reach;
        return true;
    }

    /// <summary>
    /// True when the held card, at this pose, has free space: nothing solid just in front of its
    /// face or across its footprint (a corner, a door frame, the floor).
    /// </summary>
    public bool CanPlace(Vector3 worldPosition, Quaternion worldRotation)
    {
        if (card == null) return false;
        Vector3 extents = HalfExtents() * PlacementFootprint;
        Vector3 right = worldRotation * Vector3.right;
        Vector3 normal = worldRotation * Vector3.up;
        Vector3 forward = worldRotation * Vector3.forward;
        if (TryNearestObstacle(worldPosition, normal, extents.y + wallClearance, out _)) return false;
        Vector3[] spans = { right * extents.x, -right * extents.x, forward * extents.z, -forward * extents.z };
        foreach (Vector3 span in spans)
        {
            float length = span.magnitude;
            if (length > 0.0001f && TryNearestObstacle(worldPosition, span / length, length, out _)) return false;
        }
        return true;
    }

    /// <summary>
    /// The stand-off from a surface for the held card's centre: the given gap plus half the card's
    /// thickness, so its back just clears the wall.
    /// </summary>
    public float SurfaceOffset(float baseOffset)
    {
        return card == null ? baseOffset : baseOffset + HalfExtents().y;
    }

    /// <summary>
    /// Distance at which a card of this projected size (width, height in meters), held this far
    /// above or below the view's centre, fits the camera's view; never less than minimum.
    /// </summary>
    public static float FitDistance(Vector2 projectedSize, float fieldOfViewDegrees, float aspect,
        float verticalOffset, float minimum)
    {
        // A 10% margin keeps the frame off the screen edge.
        const float margin = 1.1f;
        float tanHalf = Mathf.Tan(Mathf.Clamp(fieldOfViewDegrees, 1f, 179f) * 0.5f * Mathf.Deg2Rad);
        float vertical = (Mathf.Abs(projectedSize.y) * 0.5f + Mathf.Abs(verticalOffset)) / tanHalf;
        float horizontal = Mathf.Abs(projectedSize.x) * 0.5f / (tanHalf * Mathf.Max(0.1f, aspect));
        return Mathf.Max(minimum, Mathf.Max(vertical, horizontal) * margin);
    }

    // The held card's world half size along its own axes (y is its thickness).
    private Vector3 HalfExtents()
    {
        Vector3 local = cardRenderer != null ? cardRenderer.localBounds.extents : new Vector3(0.5f, 0.5f, 0.5f);
        Vector3 scale = card.lossyScale;
        return new Vector3(Mathf.Abs(local.x * scale.x), Mathf.Abs(local.y * scale.y), Mathf.Abs(local.z * scale.z));
    }

    /// <summary>
    /// Nearest solid along the ray, ignoring the player, every card and triggers.
    /// </summary>
    private bool TryNearestObstacle(Vector3 origin, Vector3 direction, float length, out RaycastHit nearest)
    {
        nearest = default;
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, length,
                     Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform.root)) continue;
            if (hit.collider.GetComponentInParent<CardData>() != null) continue;
            if (hit.distance >= best) continue;
            nearest = hit;
            best = hit.distance;
        }
        return best < float.MaxValue;
    }
}
