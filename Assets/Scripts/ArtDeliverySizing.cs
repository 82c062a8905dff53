/*
 * Checks an artwork's physical dimensions against the layout's width, height and area limits,
 * giving a reason string on failure. The other checks build on TryEvaluate: acquisition adds a
 * long-edge limit from progression state, and the jewel test adds a 0.55 m long-edge cap.
 * ReconcileForFirstGallery instead scales raw sizes down uniformly until they meet the same
 * limits.
 */
using UnityEngine;

public static class ArtDeliverySizing {
  public static bool FitsFirstGallery(ArtworkRecord work) =>
    TryEvaluate(work, out _);

  public static bool CanAcquire(ArtworkRecord work, ExhibitionState state) =>
    TryEvaluateAcquisition(work, state, out _);

  public static bool TryEvaluateAcquisition(
    ArtworkRecord work, ExhibitionState state, out string reason) {
    if (!TryEvaluate(work, out reason)) {
      return false;
    }

    float maxLongEdge = GalleryProgression.MaxArtworkLongEdge(state);
    // Both values are known present and finite here because TryEvaluate passed first.
    if (System.Math.Max(work.art_width_m.Value, work.art_height_m.Value) >
        maxLongEdge) {
      reason = GameCopy.Format(
        "ArtDeliverySizing.learn_larger_painting_skills_for_works_over_limit_0_m",
        maxLongEdge);
      return false;
    }
    return true;
  }

  public static bool IsJewel(ArtworkRecord work) =>
    TryEvaluate(work, out _) &&
    Mathf.Max((float)work.art_width_m.Value, (float)work.art_height_m.Value) <=
      0.55f;

  public static Vector2 ReconcileForFirstGallery(double rawWidth, double rawHeight) {
    // Clamping to 0.01 keeps later divisions away from zero or negative sizes.
    float width = Mathf.Max(0.01f, (float)rawWidth);
    float height = Mathf.Max(0.01f, (float)rawHeight);
    // The smallest factor meets all three limits at once while keeping the aspect ratio; area uses
    // a square root because it grows with the square of the factor. Capping at 1 means small works
    // are never enlarged.
    float scale = Mathf.Min(
      1, ArtWorldLayout.MaxArtworkWidthM / width,
      ArtWorldLayout.MaxArtworkHeightM / height,
      Mathf.Sqrt(ArtWorldLayout.MaxArtworkAreaM2 / (width * height)));
    return new Vector2(width * scale, height * scale);
  }

  public static bool TryEvaluate(ArtworkRecord work, out string reason) {
    if (work == null) {
      reason = "missing record";
      return false;
    }
    if (!work.art_width_m.HasValue || !work.art_height_m.HasValue) {
      reason = "physical dimensions missing";
      return false;
    }
    double rawWidth = work.art_width_m.Value, rawHeight = work.art_height_m.Value;
    // NaN must be rejected here because it compares false against every limit below and would
    // otherwise pass.
    if (double.IsNaN(rawWidth) || double.IsInfinity(rawWidth) ||
        double.IsNaN(rawHeight) || double.IsInfinity(rawHeight) ||
        rawWidth <= 0 || rawHeight <= 0) {
      reason = "physical dimensions invalid";
      return false;
    }

    float width = (float)rawWidth, height = (float)rawHeight, area = width * height;
    if (width > ArtWorldLayout.MaxArtworkWidthM) {
      reason = $"{width:0.##}m wide (limit {ArtWorldLayout.MaxArtworkWidthM:0.##}m)";
      return false;
    }
    if (height > ArtWorldLayout.MaxArtworkHeightM) {
      reason = $"{height:0.##}m tall (limit {ArtWorldLayout.MaxArtworkHeightM:0.##}m)";
      return false;
    }
    if (area > ArtWorldLayout.MaxArtworkAreaM2) {
      reason =
        $"{area:0.##}m² (limit {ArtWorldLayout.MaxArtworkAreaM2:0.##}m²)";
      return false;
    }
    reason = null;
    return true;
  }
}
