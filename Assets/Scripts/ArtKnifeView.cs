/*
 * Drives the first-person utility knife model, a top-centre status plate, a centre reticle and up
 * to 32 cut-guide line segments, all built lazily on first need. Callers toggle the knife with
 * SetEquipped and push the current target, outline points and cutting flag through ShowTarget.
 * ShowTarget picks text, colour and control hints from whether the knife is equipped and what is
 * targeted. LateUpdate eases the knife toward its rest pose, nudged forward while slicing. Created
 * materials are tracked so OnDestroy can dispose of them with the knife.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ArtKnifeView : MonoBehaviour {
  /// <summary>
  /// Colours are read from config on every access, so recolouring uses the current config value
  /// rather than one cached at build time.
  /// </summary>
  static Color Packaging => ArtParcelConfig.Color(ArtParcelConfig.Knife.packagingColor);
  static Color Artwork => ArtParcelConfig.Color(ArtParcelConfig.Knife.artworkColor);
  static Color Idle => ArtParcelConfig.Color(ArtParcelConfig.Knife.idleColor);
  public ArtKnifeTarget Target { get; private set; }
  public string TargetText => targetLabel == null ? "" : targetLabel.text;
  public string ModeText => modeLabel == null ? "" : modeLabel.text;
  /// <summary>
  /// Equals the number of outline point pairs currently drawn.
  /// </summary>
  public int VisibleSegmentCount {
    get { int result = 0; foreach (LineRenderer line in guides) if (line.enabled) result++; return result; }
  }
  readonly List<Material> materials = new();
  readonly List<LineRenderer> guides = new();
  Transform knife; Canvas canvas; TextMeshProUGUI modeLabel, targetLabel, detailLabel, controlsLabel, reticle;
  /// <summary>
  /// equipped selects knife versus bare-hands text and visibility; slicing only drives the forward
  /// nudge in LateUpdate.
  /// </summary>
  Material guideMaterial; bool equipped, slicing;

  public void SetEquipped(bool value) {
    // Building only when turning on means unequipping before any use creates nothing.
    if (value && canvas == null) Build();
    equipped = value;
    if (knife != null) knife.gameObject.SetActive(value);
    // Guides are cleared on every toggle so segments from the previous mode do not linger.
    foreach (LineRenderer line in guides) line.enabled = false;
    // An empty target refreshes the plate to the idle text at once instead of waiting for the next
    // ShowTarget call.
    if (value) ShowTarget(ArtKnifeTarget.None, new List<Vector3>(), false);
  }
  public void Hide() {
    if (canvas != null) canvas.gameObject.SetActive(false);
    foreach (LineRenderer line in guides) line.enabled = false;
    // Clearing slicing stops LateUpdate from holding the knife in its forward pose.
    slicing = false;
  }
  Material Paint(Color color) {
    // Falls back to Unlit/Color when Sprites/Default is not found; DontSave keeps the material out
    // of saved scenes, and the list entry lets OnDestroy release it.
    Material result =
      new(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color")) {
        color = color, hideFlags = HideFlags.DontSave
      };
    materials.Add(result);
    return result;
  }
  void Build() {
    knife = new GameObject("Equipped utility knife").transform;
    // Parenting to the main camera makes the knife follow the view; Camera.main must exist when
    // Build runs.
    knife.SetParent(Camera.main.transform, false);
    // The same offset is the rest position in LateUpdate, so the two must change together.
    knife.localPosition = new Vector3(.22f, -.16f, .45f);
    knife.localRotation = Quaternion.Euler(-12, -20, -28);
    Material grip = Paint(ArtParcelConfig.Color(ArtParcelConfig.Knife.gripColor));
    Material dark = Paint(new Color(.10f, .12f, .14f));
    Material steel = Paint(new Color(.81f, .87f, .89f));
    Part("Orange grip", new Vector3(0, 0, 0), new Vector3(.042f, .150f, .027f), grip);
    Part("Back of grip", new Vector3(0, -.006f, .016f), new Vector3(.032f, .130f, .009f), dark);
    Part("Thumb slider", new Vector3(0, .025f, -.018f), new Vector3(.022f, .027f, .009f), dark);
    Part("Blade", new Vector3(0, .108f, 0), new Vector3(.027f, .074f, .004f), steel);
    for (int i = 0; i < 3; i++) {
      Part("Blade score", new Vector3(0, .090f + i * .018f, -.003f), new Vector3(.027f, .0014f, .001f), dark);
    }
    // All guides share this one material, so ShowTarget recolours every segment with a single
    // assignment.
    guideMaterial = Paint(Packaging);
    // Thirty-two segments caps a drawn outline at 64 points; later points are ignored.
    for (int i = 0; i < 32; i++) {
      GameObject segment = new("Cut guide segment");
      segment.transform.SetParent(transform, false);
      LineRenderer line = segment.AddComponent<LineRenderer>();
      line.sharedMaterial = guideMaterial;
      line.useWorldSpace = true; line.positionCount = 2;
      line.startWidth = line.endWidth = ArtParcelConfig.Knife.guideWidth;
      line.numCapVertices = 2; line.shadowCastingMode =
        UnityEngine.Rendering.ShadowCastingMode.Off;
      line.receiveShadows = false; line.enabled = false;
      guides.Add(line);
    }
    // Build can run from ShowTarget while unequipped, so the knife's visibility follows the
    // current flag rather than defaulting to shown.
    knife.gameObject.SetActive(equipped);
    canvas = DorsatorUI.OverlayCanvas("Hands and knife status", 180);
    canvas.transform.SetParent(transform, false);
    // With the raycaster off, the overlay never blocks pointer input meant for the scene.
    canvas.GetComponent<GraphicRaycaster>().enabled = false;
    Image card = DorsatorUI.Panel(canvas.transform, "Parcel target plate");
    card.raycastTarget = false; card.color = new Color(.025f, .035f, .045f, .96f);
    // Anchored to the top centre, 48 units down, 700 by 146.
    DorsatorUI.Place(card.rectTransform, Vector2.one * .5f, new Vector2(.5f, 1),
                       new Vector2(0, -48), new Vector2(700, 146));
    modeLabel = DorsatorUI.Label(card.transform, "", 16, Idle,
                                   TextAlignmentOptions.Center,
                                   font: DorsatorUI.Display);
    Place(modeLabel, new Vector2(16, -10), new Vector2(668, 23));
    targetLabel = DorsatorUI.Label(card.transform, "", 23, Packaging,
                                     TextAlignmentOptions.Center,
                                     font: DorsatorUI.Display);
    Place(targetLabel, new Vector2(16, -35), new Vector2(668, 30));
    detailLabel = DorsatorUI.Label(card.transform, "", 17, Idle, TextAlignmentOptions.Center);
    Place(detailLabel, new Vector2(16, -68), new Vector2(668, 28));
    controlsLabel = DorsatorUI.Label(card.transform, "", 16, Idle,
                                       TextAlignmentOptions.Center);
    Place(controlsLabel, new Vector2(16, -103), new Vector2(668, 32));
    foreach (TextMeshProUGUI label in new[] { targetLabel, detailLabel,
                                             controlsLabel }) {
      // Auto-sizing lets long text shrink from the label's set size down to 13 instead of
      // overflowing the plate.
      label.enableAutoSizing = true; label.fontSizeMin = 13;
      label.fontSizeMax = label.fontSize;
    }
    reticle = DorsatorUI.Label(canvas.transform, ArtParcelConfig.Knife.idleReticle,
                                 30, Idle, TextAlignmentOptions.Center);
    reticle.raycastTarget = false;
    DorsatorUI.Place(reticle.rectTransform, Vector2.one * .5f, Vector2.one * .5f,
                       Vector2.zero, new Vector2(36, 36));
  }
  /// <summary>
  /// Anchors are the card's top-left corner, so negative y positions stack labels downward.
  /// </summary>
  static void Place(TextMeshProUGUI label, Vector2 position, Vector2 size) {
    label.raycastTarget = false;
    DorsatorUI.Place(label.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                       position, size);
  }
  void Part(string name, Vector3 position, Vector3 scale, Material material) {
    GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
    part.name = name; part.transform.SetParent(knife, false);
    part.transform.localPosition = position; part.transform.localScale = scale;
    // With the collider off, knife parts cannot block physics queries or raycasts aimed past them.
    part.GetComponent<Collider>().enabled = false;
    Renderer renderer = part.GetComponent<Renderer>();
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    renderer.receiveShadows = false;
  }
  public void ShowTarget(ArtKnifeTarget target, List<Vector3> outline,
                         bool cutting, string packing = null) {
    if (canvas == null) Build();
    Target = target; slicing = cutting;
    // Bare hands with no target and no packing text leave nothing to show, so the overlay and
    // guides are hidden.
    if (!equipped && target == ArtKnifeTarget.None &&
        string.IsNullOrEmpty(packing)) {
      Hide(); return;
    }
    canvas.gameObject.SetActive(true);
    bool package = target == ArtKnifeTarget.Carton || target == ArtKnifeTarget.Cloth;
    // Artwork colour needs the knife; bare hands over artwork use the idle colour.
    Color color = target == ArtKnifeTarget.Artwork && equipped ? Artwork
                 : package ? Packaging : Idle;
    modeLabel.text = equipped ? ArtParcelConfig.Knife.title
                              : ArtParcelConfig.Knife.handsTitle;
    targetLabel.text = !equipped && package ? ArtParcelConfig.Knife.handsPackaging
      : !equipped && target == ArtKnifeTarget.Artwork ? ArtParcelConfig.Knife.handsArtwork
      : target == ArtKnifeTarget.Artwork ? ArtParcelConfig.Knife.artwork
      : target == ArtKnifeTarget.Cloth ? ArtParcelConfig.Knife.cloth
      : target == ArtKnifeTarget.Carton ? ArtParcelConfig.Knife.carton
      : ArtParcelConfig.Knife.noTarget;
    targetLabel.color = reticle.color = color;
    detailLabel.text = packing ?? "";
    // Hint priority: knife on artwork, then any knife, then bare hands on artwork with no packing
    // text, otherwise the plain hands hint.
    controlsLabel.text = equipped && target == ArtKnifeTarget.Artwork
      ? ArtParcelConfig.InputHint(
          ArtParcelConfig.Knife.damageControls,
          ArtParcelConfig.Knife.gamepadDamageControls)
      : equipped ? ArtParcelConfig.InputHint(
          ArtParcelConfig.Knife.controls, ArtParcelConfig.Knife.gamepadControls)
      : target == ArtKnifeTarget.Artwork && string.IsNullOrEmpty(packing)
      ? ArtParcelConfig.InputHint(
          ArtParcelConfig.Knife.pickupControls,
          ArtParcelConfig.Knife.gamepadPickupControls)
      : ArtParcelConfig.InputHint(
          ArtParcelConfig.Knife.handsControls,
          ArtParcelConfig.Knife.gamepadHandsControls);
    reticle.text = target == ArtKnifeTarget.Artwork && equipped
                   ? ArtParcelConfig.Knife.artworkReticle
                   : package ? ArtParcelConfig.Knife.packagingReticle
                             : ArtParcelConfig.Knife.idleReticle;
    guideMaterial.color = color;
    for (int i = 0; i < guides.Count; i++) {
      // Segment i draws outline points 2i and 2i+1; e.g. 5 points show segments 0 and 1 and drop
      // the unpaired last point. With bare hands, guides appear only over packaging.
      bool visible = (equipped || package) && i * 2 + 1 < outline.Count;
      guides[i].enabled = visible;
      if (visible) {
        guides[i].SetPosition(0, outline[i * 2]);
        guides[i].SetPosition(1, outline[i * 2 + 1]);
      }
    }
  }
  void LateUpdate() {
    if (!equipped || knife == null) return;
    Vector3 rest = new(.22f, -.16f, .45f);
    if (slicing && Target != ArtKnifeTarget.None) rest += new Vector3(-.025f, .015f, .025f);
    // 1 - exp(-18·dt) makes the easing frame-rate independent: at 60 fps about 26% of the
    // remaining gap closes each frame. Unscaled time keeps it moving while the time scale is zero.
    knife.localPosition = Vector3.Lerp(
      knife.localPosition, rest,
      1 - Mathf.Exp(-18 * Time.unscaledDeltaTime));
  }
  void OnDestroy() {
    // The knife hangs under the camera rather than this object, so it must be destroyed
    // explicitly.
    if (knife != null) ArtParcel.Dispose(knife.gameObject);
    foreach (Material material in materials) ArtParcel.Dispose(material);
  }
}
