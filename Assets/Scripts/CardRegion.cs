using UnityEngine;

/// <summary>
/// Axis-aligned footprint in a card's object-local space, given as a center
/// and size on the local X and Z axes within the unit square (-0.5..0.5).
/// </summary>
[System.Serializable]
public sealed class CardRegion
{
    /// <summary>Object-local X and Z center of the reachable area.</summary>
    public Vector2 center;

    /// <summary>Object-local X and Z extents; both dimensions must fit in 0..1.</summary>
    public Vector2 size;

    public CardRegion(float x, float z, float width, float height)
    {
        center = new Vector2(x, z);
        size = new Vector2(width, height);
    }

    public float Left { get { return center.x - size.x * 0.5f; } }
    public float Right { get { return center.x + size.x * 0.5f; } }
    public float Top { get { return center.y - size.y * 0.5f; } }
    /// <summary>
    /// Top is the lower Z edge and Bottom the higher one.
    /// </summary>
    public float Bottom { get { return center.y + size.y * 0.5f; } }

    public void Sanitize()
    {
        // Size is clamped first because the center's allowed range depends on it. The 0.01 minimum
        // keeps that range from collapsing or inverting.
        size.x = Mathf.Clamp(size.x, 0.01f, 1f);
        size.y = Mathf.Clamp(size.y, 0.01f, 1f);
        // With a width of 0.4, the center X is held within -0.3..0.3, so the region stays inside
        // the unit square.
        center.x = Mathf.Clamp(center.x, -0.5f + size.x * 0.5f,
                               0.5f - size.x * 0.5f);
        center.y = Mathf.Clamp(center.y, -0.5f + size.y * 0.5f,
                               0.5f - size.y * 0.5f);
    }
}
