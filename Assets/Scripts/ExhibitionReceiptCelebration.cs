/*
 * Plays a one-shot UI celebration on a receipt: the receipt drops and settles, a stamp slams in,
 * the number counts up from zero, a points label fades in and paper flecks fall. Play attaches or
 * reuses the component on the receipt, snapshots the resting position, scale, color and text of
 * every target, builds the stamp and flecks, then calls Replay. Update accumulates unscaled time
 * and Tick derives every visual from elapsed seconds alone. Skip restores the snapshot, and it
 * runs on completion, on reduced motion, on disable and on destroy.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One-shot, reduced-motion-aware exhibition outcome effect: the receipt settles,
/// the receipt number counts to the final value and the paid rubber stamp lands.
/// </summary>
public sealed class ExhibitionReceiptCelebration : MonoBehaviour
{
    /// <summary>
    /// Seconds of unscaled time. Phase windows: count-up runs 0.20 to 1.08, stamp 0.30 to 0.62,
    /// points 1.05 to 1.39.
    /// </summary>
    private const float Duration = 1.7f;
    private const float StampAt = 0.30f;
    private const float CountAt = 0.20f;
    private const float PointsAt = 1.05f;
    private const int ConfettiCount = 12;

    /// <summary>
    /// Parallel per-fleck arrays, filled once by BuildPaperBits and read on every Tick.
    /// </summary>
    private readonly RectTransform[] pieces = new RectTransform[ConfettiCount];
    private readonly Image[] pieceImages = new Image[ConfettiCount];
    private readonly Vector2[] starts = new Vector2[ConfettiCount];
    private readonly Vector2[] velocities = new Vector2[ConfettiCount];
    private readonly Color[] pieceColors = new Color[ConfettiCount];

    private RectTransform receipt;
    private RectTransform outcome;
    private RectTransform stamp;
    private RectTransform paperBits;
    private TMP_Text number;
    private TMP_Text pointsLabel;
    private CanvasGroup stampAlpha;
    private Vector2 receiptPosition;
    private Vector3 receiptScale;
    private Vector3 numberScale;
    private Vector3 pointsScale;
    private Vector3 stampScale;
    private Quaternion stampRotation;
    private Color numberColor;
    private Color pointsColor;
    private string finalNumber;
    private string finalPoints;
    private int amount;
    private int earnedPoints;
    private float elapsed;
    private float finalStampAlpha;
    private bool initialized;
    private bool playing;
    private bool showPlus;
    private bool groupDigits;
    private bool stampSoundPlayed;

    /// <summary>
    /// Both report the same flag, which is true only between Replay and the next Skip.
    /// </summary>
    public bool IsPlaying => playing;
    public bool IsAnimating => playing;

    /// <summary>
    /// Read by Replay and again every Update, so enabling it mid-play snaps straight to the final
    /// state.
    /// </summary>
    private static bool ReducedMotion => AccessibilityManager.Instance != null
        && AccessibilityManager.Instance.Settings.reduceMotion;

    public static void Play(RectTransform receipt, RectTransform outcome,
        TMP_Text number, int amount, TMP_Text pointsLabel, int earnedPoints,
        RectTransform paidStamp = null)
    {
        if (receipt == null || outcome == null || number == null) return;
        var celebration = receipt.GetComponent<ExhibitionReceiptCelebration>();
        if (celebration == null) celebration = receipt.gameObject.AddComponent<ExhibitionReceiptCelebration>();
        // Skip restores any running playback first, so the snapshot below captures resting values
        // rather than a mid-animation frame. Forcing a canvas update makes positions and rects
        // current before they are read.
        celebration.Skip();
        Canvas.ForceUpdateCanvases();

        celebration.receipt = receipt;
        celebration.outcome = outcome;
        celebration.number = number;
        celebration.pointsLabel = pointsLabel;
        celebration.amount = amount;
        celebration.earnedPoints = earnedPoints;
        celebration.receiptPosition = receipt.anchoredPosition;
        celebration.receiptScale = receipt.localScale;
        celebration.numberScale = number.rectTransform.localScale;
        celebration.numberColor = number.color;
        // The count-up shows formatted integers and switches back to this exact string once it
        // completes.
        celebration.finalNumber = number.text;
        // Match the source string so rewind never adds a false +.
        celebration.showPlus = celebration.finalNumber.TrimStart().StartsWith("+", System.StringComparison.Ordinal);
        var sep = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
        // Digit grouping is used only if the final text already contains the culture's separator.
        // In en-US, a final "12,500" gives intermediate text such as "6,250", while "12500" gives
        // "6250".
        celebration.groupDigits = !string.IsNullOrEmpty(sep) && celebration.finalNumber.Contains(sep);
        if (pointsLabel != null)
        {
            celebration.pointsScale = pointsLabel.rectTransform.localScale;
            celebration.pointsColor = pointsLabel.color;
            celebration.finalPoints = pointsLabel.text;
        }

        celebration.stamp = paidStamp != null ? paidStamp : celebration.CreateStamp();
        celebration.stampScale = celebration.stamp.localScale;
        celebration.stampRotation = celebration.stamp.localRotation;
        celebration.stampAlpha = celebration.stamp.GetComponent<CanvasGroup>();
        if (celebration.stampAlpha == null)
            celebration.stampAlpha = celebration.stamp.gameObject.AddComponent<CanvasGroup>();
        // The stamp fades up to its captured alpha, not to 1.
        celebration.finalStampAlpha = celebration.stampAlpha.alpha;
        celebration.stampAlpha.blocksRaycasts = false;
        celebration.stampAlpha.interactable = false;
        celebration.initialized = true;
        celebration.BuildPaperBits();
        celebration.Replay();
    }

    private RectTransform CreateStamp()
    {
        // Reuses a stamp already under this outcome, so repeated Play calls don't add more stamps.
        if (stamp != null && stamp.IsChildOf(outcome)) return stamp;

        var green = new Color(0.19f, 0.52f, 0.35f, 0.94f);
        var panel = DorsatorUI.Panel(outcome, "Paid receipt stamp");
        panel.raycastTarget = false;
        panel.color = new Color(0.89f, 0.94f, 0.81f, 0.97f);
        var outline = panel.GetComponent<Outline>();
        outline.effectColor = green;
        outline.effectDistance = new Vector2(2f, -2f);
        var rt = panel.rectTransform;
        DorsatorUI.Place(rt, Vector2.one, Vector2.one, new Vector2(-18f, -18f), new Vector2(124f, 56f));
        rt.localRotation = Quaternion.Euler(0f, 0f, -11f);
        var label = DorsatorUI.Label(rt, GameCopy.Get("ExhibitionReceiptCelebration.paid"),
            31f, green, TextAlignmentOptions.Center, FontStyles.Normal,
            DorsatorUI.Display, 2f);
        label.raycastTarget = false;
        DorsatorUI.Stretch(label.rectTransform);
        return rt;
    }

    private void BuildPaperBits()
    {
        // Drops the previous flecks so repeated Play calls don't stack them.
        if (paperBits != null) Destroy(paperBits.gameObject);
        var root = new GameObject("Receipt paper confetti", typeof(RectTransform), typeof(CanvasGroup), typeof(LayoutElement));
        root.transform.SetParent(outcome, false);
        paperBits = (RectTransform)root.transform;
        DorsatorUI.Stretch(paperBits);
        paperBits.pivot = outcome.pivot;
        // Keeps any layout group on the outcome from repositioning the fleck layer.
        root.GetComponent<LayoutElement>().ignoreLayout = true;
        var group = root.GetComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        // Center of the number converted into the outcome's local space. The fleck layer shares
        // the outcome's pivot, and pieces anchor at that pivot, so this works directly as an
        // anchored offset.
        Vector2 origin = outcome.InverseTransformPoint(number.rectTransform.TransformPoint(number.rectTransform.rect.center));
        for (int i = 0; i < ConfettiCount; i++)
        {
            var piece = new GameObject("Paper fleck", typeof(RectTransform), typeof(Image));
            piece.transform.SetParent(paperBits, false);
            pieces[i] = (RectTransform)piece.transform;
            pieces[i].anchorMin = pieces[i].anchorMax = outcome.pivot;
            pieces[i].sizeDelta = i % 3 == 0 ? new Vector2(7f, 7f) : new Vector2(4f, 11f);
            // Even indices go left and odd go right, in rising lanes. For i=5: side +1, lane 2.5,
            // start y = -10 + 12.5 = 2.5, velocity (57, 70 + 185 % 65 = 125).
            float side = i % 2 == 0 ? -1f : 1f;
            float lane = i / 2f;
            starts[i] = origin + new Vector2(side * Mathf.Min(outcome.rect.width * 0.30f, 145f), -10f + lane * 5f);
            velocities[i] = new Vector2(side * (32f + lane * 10f), 70f + (i * 37 % 65));
            pieceColors[i] = i % 3 == 0 ? new Color(0.91f, 0.68f, 0.29f) : i % 3 == 1
                ? new Color(0.41f, 0.71f, 0.55f) : new Color(0.94f, 0.45f, 0.53f);
            var image = piece.GetComponent<Image>();
            pieceImages[i] = image;
            image.color = pieceColors[i];
            image.raycastTarget = false;
        }
        // Stays hidden until Tick opens the fleck window.
        paperBits.gameObject.SetActive(false);
    }

    public void Replay()
    {
        if (!initialized) return;
        Skip();
        // Skip has already applied the final state, so an inactive object or reduced motion simply
        // shows it with no animation.
        if (!gameObject.activeInHierarchy || ReducedMotion) return;
        elapsed = 0f;
        stampSoundPlayed = false;
        playing = true;
        enabled = true;
        // Sets the zero-time look before the first rendered frame. Tick(0) then places everything
        // at the start of every phase.
        stampAlpha.alpha = 0f;
        number.text = FormatNumber(0);
        if (pointsLabel != null) pointsLabel.color = WithAlpha(pointsColor, 0f);
        Tick(0f);
    }

    public void Skip()
    {
        if (!initialized) return;
        playing = false;
        if (receipt != null)
        {
            receipt.anchoredPosition = receiptPosition;
            receipt.localScale = receiptScale;
        }
        if (number != null)
        {
            number.text = finalNumber;
            number.rectTransform.localScale = numberScale;
            number.color = numberColor;
        }
        if (pointsLabel != null)
        {
            pointsLabel.text = finalPoints;
            pointsLabel.rectTransform.localScale = pointsScale;
            pointsLabel.color = pointsColor;
        }
        if (stamp != null)
        {
            stamp.localScale = stampScale;
            stamp.localRotation = stampRotation;
        }
        if (stampAlpha != null) stampAlpha.alpha = finalStampAlpha;
        if (paperBits != null) paperBits.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!playing) return;
        if (ReducedMotion || receipt == null || number == null || stamp == null)
        {
            Skip();
            return;
        }
        // Unscaled time lets the effect run while the time scale is zero.
        elapsed += Time.unscaledDeltaTime;
        Tick(elapsed);
        // The final Skip snaps exact resting values, including the original number text.
        if (elapsed >= Duration) Skip();
    }

    private void Tick(float time)
    {
        // Eases in over 0.40 s. The receipt sits 38·(1−s)³ below rest, so at 0.2 s (s=0.5) it is
        // 4.75 units low. Its scale overshoots past 1 through OutBack.
        float settle = Mathf.Clamp01(time / 0.40f);
        receipt.anchoredPosition = receiptPosition + Vector2.down * (38f * Mathf.Pow(1f - settle, 3f));
        receipt.localScale = receiptScale * Mathf.LerpUnclamped(0.965f, 1f, OutBack(settle));

        float stampT = Mathf.Clamp01((time - StampAt) / 0.32f);
        // Alpha reaches full at stampT 1/6, about 0.35 s. Meanwhile the scale falls from 1.65 and
        // an extra 9° of tilt unwinds.
        stampAlpha.alpha = finalStampAlpha * Mathf.Clamp01(stampT * 6f);
        stamp.localScale = stampScale * Mathf.LerpUnclamped(1.65f, 1f, OutBack(stampT));
        stamp.localRotation = stampRotation * Quaternion.Euler(0f, 0f, 9f * (1f - stampT));
        // The flag keeps the sound to one play per Replay, at 0.40 s.
        if (!stampSoundPlayed && time >= 0.40f)
        {
            stampSoundPlayed = true;
            DorsatorAudio.PlayUi(DorsatorSfxCue.Plop, 0.18f, 1.15f);
        }

        // Cubic ease-out over 0.88 s. At 0.64 s, countT is 0.5 and eased is 0.875, so an amount of
        // 1000 shows 875.
        float countT = Mathf.Clamp01((time - CountAt) / 0.88f);
        float eased = 1f - Mathf.Pow(1f - countT, 3f);
        number.text = countT >= 1f ? finalNumber : FormatNumber((int)Math.Round((double)amount * eased));
        // A half sine from 0.91 to 1.28 s peaks at +7.5% scale near 1.095 s. The clamp holds it at
        // zero outside that window.
        float pulse = Mathf.Sin(Mathf.Clamp01((time - 0.91f) / 0.37f) * Mathf.PI);
        number.rectTransform.localScale = numberScale * (1f + pulse * 0.075f);

        if (pointsLabel != null)
        {
            // Fades in over the first quarter of the 0.34 s window. It pops in size only when
            // points were earned.
            float pointsT = Mathf.Clamp01((time - PointsAt) / 0.34f);
            pointsLabel.color = WithAlpha(pointsColor, Mathf.Clamp01(pointsT * 4f));
            pointsLabel.rectTransform.localScale = pointsScale *
                (earnedPoints > 0 ? Mathf.LerpUnclamped(0.82f, 1f, OutBack(pointsT)) : 1f);
        }

        // Flecks show from 0.48 to 1.63 s, and only if the amount or points are positive. Each
        // piece starts 12 ms after the previous one and follows start + v·p − 115·p² vertically.
        // Each fades out between p 0.65 and 1.12.
        float confettiT = time - 0.48f;
        bool confetti = confettiT > 0f && confettiT < 1.15f && (amount > 0 || earnedPoints > 0);
        paperBits.gameObject.SetActive(confetti);
        if (!confetti) return;
        for (int i = 0; i < ConfettiCount; i++)
        {
            float p = Mathf.Max(0f, confettiT - i * 0.012f);
            pieces[i].anchoredPosition = starts[i] + velocities[i] * p + Vector2.down * (115f * p * p);
            pieces[i].localRotation = Quaternion.Euler(0f, 0f, i * 29 + p * (i % 2 == 0 ? 170f : -140f));
            float flip = 0.45f + 0.55f * Mathf.Abs(Mathf.Cos(p * 8f + i));
            pieces[i].localScale = new Vector3(flip, 1f, 1f);
            pieceImages[i].color = WithAlpha(pieceColors[i], 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.65f, 1.12f, p)));
        }
    }

    /// <summary>
    /// Returns 0 at 0 and 1 at 1, overshooting in between. For example, 0.8 gives 1 − 0.0176 +
    /// 0.048 ≈ 1.03.
    /// </summary>
    private static float OutBack(float value)
    {
        const float overshoot = 1.2f;
        float x = value - 1f;
        return 1f + (overshoot + 1f) * x * x * x + overshoot * x * x;
    }

    /// <summary>
    /// Scales the existing alpha rather than replacing it, so colors that were already translucent
    /// stay proportionally so.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
    {
        color.a *= alpha;
        return color;
    }

    /// <summary>
    /// The plus sign appears only for positive values and only when the final text had one, so zero
    /// never shows "+0". The "0" format means no grouping.
    /// </summary>
    private string FormatNumber(int value) =>
        (showPlus && value > 0 ? "+" : "") + value.ToString(groupDigits ? "N0" : "0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Restores the final state if the object goes inactive mid-play, so no half-scaled or partly
    /// counted UI remains.
    /// </summary>
    private void OnDisable() => Skip();

    private void OnDestroy() => Skip();
}
