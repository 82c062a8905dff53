/*
 * Plays a short count-up flourish on a TMP label when a sale pays out. Play first finishes any
 * celebration already running under the target and writes the final amount. If the target and the
 * label are both active, it adds an overlay child that ignores raycasts and carries this
 * component, then resets the label to zero. Update then counts up with a cubic ease-out, and for
 * positive amounts it also pulses the label and fades six glints. Finish runs once, at Duration,
 * when the label goes inactive or on disable. It restores the label's scale, colour and final text
 * and destroys the overlay.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Keeps sale-specific reward motion away from gallery order payouts.</summary>
public sealed class ExhibitionSaleCelebration : MonoBehaviour
{
    /// <summary>
    /// Counting ends at 0.72 s, but the pulse and glints run on to 1.15 s.
    /// </summary>
    const float CountSeconds = 0.72f;
    const float Duration = 1.15f;
    /// <summary>
    /// These arrays are filled only when amount &gt; 0, and Update reads them only under the same
    /// condition.
    /// </summary>
    readonly RectTransform[] accents = new RectTransform[6];
    readonly CanvasGroup[] accentAlpha = new CanvasGroup[6];
    readonly Vector2[] accentPositions = new Vector2[6];
    TMP_Text amountLabel;
    Vector3 originalScale;
    Color originalColor;
    string suffix;
    int amount;
    float elapsed;
    bool finished;

    public static void Play(RectTransform target, TMP_Text amountLabel, int amount, string suffix = null)
    {
        // The default suffix is resolved before the null check, so both text writes below use it.
        suffix ??= GameCopy.Get("ExhibitionSaleCelebration.profit_earned");
        if (amountLabel == null)
        {
            return;
        }

        if (target != null)
        {
            // Inactive children are included, so an earlier run restores the label and removes
            // itself before this one starts writing to the same label.
            foreach (var existing in target.GetComponentsInChildren<ExhibitionSaleCelebration>(true))
            {
                existing.Finish();
            }
        }
        // The final value is written first, so it still appears when the animation is skipped.
        amountLabel.text = FormatAmount(amount, suffix);
        if (target == null || !target.gameObject.activeInHierarchy || !amountLabel.gameObject.activeInHierarchy)
        {
            return;
        }

        var overlayObject = new GameObject("Sale receipt flourish", typeof(RectTransform), typeof(CanvasGroup), typeof(LayoutElement));
        overlayObject.transform.SetParent(target, false);
        // As first sibling the overlay draws behind the target's other children. ignoreLayout
        // keeps layout groups from moving it.
        overlayObject.transform.SetAsFirstSibling();
        DorsatorUI.Stretch((RectTransform)overlayObject.transform);
        overlayObject.GetComponent<LayoutElement>().ignoreLayout = true;
        var overlayGroup = overlayObject.GetComponent<CanvasGroup>();
        overlayGroup.blocksRaycasts = false;
        overlayGroup.interactable = false;
        var celebration = overlayObject.AddComponent<ExhibitionSaleCelebration>();
        celebration.amountLabel = amountLabel;
        // Scale and colour are captured before any animation so that Finish can put them back.
        celebration.originalScale = amountLabel.rectTransform.localScale;
        celebration.originalColor = amountLabel.color;
        celebration.amount = amount;
        celebration.suffix = suffix;
        if (amount > 0)
        {
            celebration.BuildAccents(target);
        }
        amountLabel.text = FormatAmount(0, suffix);
    }

    void BuildAccents(RectTransform target)
    {
        // The glints sit on an ellipse capped at 230 by 54 units.
        var radiusX = Mathf.Min(target.rect.width * 0.44f, 230f);
        var radiusY = Mathf.Min(target.rect.height * 0.38f, 54f);
        for (var index = 0; index < accents.Length; index++)
        {
            // The angles are 30, 90, …, 330 degrees. Index 1 (90°) gives (0, radiusY), directly
            // above the centre.
            var angle = (30 + index * 60) * Mathf.Deg2Rad;
            accentPositions[index] = new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY);
            var accentObject = new GameObject("Receipt glint", typeof(RectTransform), typeof(CanvasGroup));
            accentObject.transform.SetParent(transform, false);
            var accent = (RectTransform)accentObject.transform;
            accents[index] = accent;
            accent.anchorMin = accent.anchorMax = new Vector2(0.5f, 0.5f);
            accent.sizeDelta = new Vector2(12, 12);
            accent.anchoredPosition = accentPositions[index];
            // Odd glints are tilted 20° and coloured green, even ones are gold, so neighbours
            // alternate.
            accent.localRotation = Quaternion.Euler(0, 0, index % 2 == 0 ? 0 : 20);
            accentAlpha[index] = accentObject.GetComponent<CanvasGroup>();
            accentAlpha[index].alpha = 0;
            accentAlpha[index].blocksRaycasts = false;
            accentAlpha[index].interactable = false;
            var color = index % 2 == 0 ? new Color(0.94f, 0.77f, 0.43f) : new Color(0.66f, 0.88f, 0.73f);
            // Two crossing bars make each glint a 12-unit plus sign.
            GlintBar(accent, new Vector2(12, 2), color);
            GlintBar(accent, new Vector2(2, 12), color);
        }
    }

    static void GlintBar(RectTransform parent, Vector2 size, Color color)
    {
        var barObject = new GameObject("Glint", typeof(RectTransform), typeof(Image));
        barObject.transform.SetParent(parent, false);
        var image = barObject.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        image.rectTransform.sizeDelta = size;
    }

    void Update()
    {
        if (finished)
        {
            return;
        }
        if (amountLabel == null || !amountLabel.gameObject.activeInHierarchy)
        {
            Finish();
            return;
        }

        // Unscaled time keeps the effect running when Time.timeScale is 0.
        elapsed += Time.unscaledDeltaTime;
        var countT = Mathf.Clamp01(elapsed / CountSeconds);
        // This is a cubic ease-out. At countT 0.5, eased is 0.875, so an amount of 1000 shows 875.
        var eased = 1 - Mathf.Pow(1 - countT, 3);
        // Once counting begins, the reveal is monotonic and never bounces between values.
        var shown = countT >= 1 ? amount : (int)System.Math.Round(amount * (double)eased);
        amountLabel.text = FormatAmount(shown, suffix);
        if (amount > 0)
        {
            // The pulse rises from 0 to 1 at half of Duration and back to 0 at the end. Scale
            // grows at most 2.5% and the tint blends at most 28%.
            var pulse = Mathf.Sin(Mathf.Clamp01(elapsed / Duration) * Mathf.PI);
            amountLabel.rectTransform.localScale = originalScale * (1 + pulse * 0.025f);
            amountLabel.color = Color.Lerp(originalColor, new Color(0.92f, 1, 0.89f, originalColor.a), pulse * 0.28f);
            for (var index = 0; index < accents.Length; index++)
            {
                // Each glint starts 0.035 s after the previous one and lasts 0.8 s. The last
                // starts at 0.175 s and ends at 0.975 s, before Duration.
                var t = Mathf.Clamp01((elapsed - index * 0.035f) / 0.8f);
                // Each glint drifts up to 12 units outward along the line from the centre through
                // its spot.
                accents[index].anchoredPosition = accentPositions[index] + accentPositions[index].normalized * (t * 12f);
                accents[index].localScale = Vector3.one * Mathf.Lerp(0.55f, 1f, Mathf.Sin(t * Mathf.PI));
                accentAlpha[index].alpha = Mathf.Sin(t * Mathf.PI) * 0.7f;
            }
        }

        if (elapsed >= Duration)
        {
            Finish();
        }
    }

    static string FormatAmount(int value, string suffix)
    {
        // Invariant N0 groups thousands with commas, and only positive values get "+". 1234
        // becomes "+1,234", 0 becomes "0" and -5 becomes "-5".
        return (value > 0 ? "+" : "") + value.ToString("N0", CultureInfo.InvariantCulture) + suffix;
    }

    void OnDisable()
    {
        Finish();
    }

    /// <summary>
    /// The finished flag makes repeat calls do nothing. This matters because Destroy can trigger
    /// OnDisable, which calls Finish again.
    /// </summary>
    void Finish()
    {
        if (finished)
        {
            return;
        }
        finished = true;
        if (amountLabel != null)
        {
            amountLabel.text = FormatAmount(amount, suffix);
            amountLabel.rectTransform.localScale = originalScale;
            amountLabel.color = originalColor;
        }
        Destroy(gameObject);
    }
}
