using UnityEngine;

/// <summary>
/// Easing curves on 0..1.
/// </summary>
public static class DorsatorEase
{
    /// <summary>
    /// Quadratic ease-in-out: slow start, slow end, 0.5 at the midpoint. Input is clamped to 0..1.
    /// </summary>
    public static float QuadInOut(float t)
    {
        t = Mathf.Clamp01(t);
        return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
    }
}
