/*
 * Computes how far an artwork's bounds must shift to lie wholly inside a room. A 0.2 m wall inset
 * plus Margin is kept on the sides, and Margin above the floor and below the ceiling. The shift is
 * zero when the bounds already fit. It throws when the bounds are larger than the inner space.
 */
using System;
using UnityEngine;

public static class ArtDeliveryPlacement {
  public const float Margin = 0.05f;

  public static Vector3 ContainmentOffset(Bounds artwork, ArtWorldLayout.Room room) {
    Vector3 roomMin =
      room.center.V + new Vector3(
        -room.width / 2f + 0.2f + Margin,
        Margin, -room.depth / 2f + 0.2f + Margin);
    Vector3 roomMax =
      room.center.V + new Vector3(
        room.width / 2f - 0.2f - Margin,
        room.height - Margin, room.depth / 2f - 0.2f - Margin);
    // Shrinking the inner box by the extents turns containment into clamping the centre; e.g. a 4
    // m wide room gives inner x from -1.75 to 1.75 around its centre before subtracting extents.
    Vector3 min = roomMin + artwork.extents, max = roomMax - artwork.extents;
    if (min.x > max.x || min.y > max.y || min.z > max.z) {
      throw new InvalidOperationException(
        "The delivered card does not fit inside the receiving room.");
    }
    Vector3 point = artwork.center;
    return new Vector3(
             Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y),
             Mathf.Clamp(point.z, min.z, max.z)) -
           point;
  }
}
