using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Flies an accepted artwork from the review preview into the reserved-sales receipt. It runs on
/// unscaled time, so it moves while the desk has the game paused, and it never touches the clock.
/// </summary>
public sealed class OfferAcceptanceFlight : MonoBehaviour
{
    private const float FlightSeconds = 0.9f, HoldSeconds = 0.35f;

    private RectTransform flying;
    private Vector3 from;
    private RectTransform destination;
    private Vector3 startScale;
    private float elapsed;

    /// <summary>
    /// One call makes one flight. Without a caption the flight shows the profit when it is known,
    /// otherwise the offer amount.
    /// </summary>
    public static OfferAcceptanceFlight Play(Canvas canvas, RawImage source, RectTransform destination,
        int amount, string caption = null, int? profit = null)
    {
        if (canvas == null || source == null) return null;
        var host = new GameObject("Offer acceptance flight", typeof(RectTransform));
        host.transform.SetParent(canvas.transform, false);
        host.transform.SetAsLastSibling();
        DorsatorUI.Stretch((RectTransform)host.transform);
        var flight = host.AddComponent<OfferAcceptanceFlight>();

        var image = new GameObject("Flying artwork", typeof(RectTransform)).AddComponent<RawImage>();
        image.transform.SetParent(host.transform, false);
        image.texture = source.texture;
        image.uvRect = source.uvRect;
        image.raycastTarget = false;
        var rect = image.rectTransform;
        rect.sizeDelta = source.rectTransform.rect.size;
        rect.position = source.rectTransform.position;

        var label = DorsatorUI.Label(rect, caption ?? (profit.HasValue
                ? GameCopy.Format("OfferAcceptanceFlight.profit", ExhibitionProfit.SignedCredits(profit.Value))
                : GameCopy.Format("OfferAcceptanceFlight.amount", amount)),
            24, DorsatorUI.Ink, TMPro.TextAlignmentOptions.Center, TMPro.FontStyles.Bold, DorsatorUI.Display);
        label.raycastTarget = false;
        DorsatorUI.Place(label.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 1f), Vector2.zero, new Vector2(320f, 40f));

        flight.flying = rect;
        flight.from = rect.position;
        flight.startScale = rect.localScale;
        flight.destination = destination;
        return flight;
    }

    private void Update()
    {
        elapsed += Time.unscaledDeltaTime;
        if (flying == null) { Destroy(gameObject); return; }
        float t = DorsatorEase.QuadInOut(Mathf.Clamp01(elapsed / FlightSeconds));
        Vector3 to = destination != null ? destination.position : from;
        flying.position = Vector3.Lerp(from, to, t);
        flying.localScale = startScale * Mathf.Lerp(1f, 0.25f, t);
        if (elapsed >= FlightSeconds + HoldSeconds) Destroy(gameObject);
    }
}
