using UnityEngine;

// Component yoked to its card: every half second it compares the card against
// where it was last seen and, if the card has been moved or removed, moves or
// removes the placard with it. It also plays the placard's short reveal.
public class ArtWallPlacardFollower : MonoBehaviour
{
    const float RevealDuration = 0.38f;
    const float RevealDrop = 0.035f;

    CardData card;
    Vector3 cardPos;
    Quaternion cardRot;
    Vector3 cardScale;
    float nextPoll;

    TextMesh engraving;
    Color engravingColor;
    Vector3 revealRestPosition;
    float revealT = 1f;

    public void Bind(CardData boundCard)
    {
        card = boundCard;
        Snapshot();
    }

    public void BeginReveal(TextMesh text)
    {
        engraving = text;
        engravingColor = engraving != null ? engraving.color : Color.white;
        revealRestPosition = transform.position;
        revealT = 0f;
        // The placard starts at 82% size and 0.035 below its seat, then rises and grows in Update.
        transform.localScale = Vector3.one * 0.82f;
        transform.position = revealRestPosition - Vector3.up * RevealDrop;
        if (engraving != null)
        {
            var from = engravingColor; from.a = 0f;
            engraving.color = from;
        }
    }

    void Snapshot()
    {
        if (card == null) return;
        cardPos = card.transform.position;
        cardRot = card.transform.rotation;
        cardScale = card.transform.localScale;
    }

    void Update()
    {
        if (revealT < 1f)
        {
            // Unscaled time keeps the 0.38 s reveal running while game time is paused or slowed.
            revealT = Mathf.Min(1f, revealT + Time.unscaledDeltaTime / RevealDuration);
            float eased = Mathf.SmoothStep(0f, 1f, revealT);
            // A sine bump peaks at +0.018 scale halfway through and returns to 0 at the end, so
            // the final scale is exactly 1.
            float impact = Mathf.Sin(revealT * Mathf.PI) * 0.018f;
            transform.localScale = Vector3.one * (0.82f + 0.18f * eased + impact);
            transform.position = Vector3.LerpUnclamped(
                revealRestPosition - Vector3.up * RevealDrop, revealRestPosition, eased);
            if (engraving != null)
            {
                var color = engravingColor;
                color.a = engravingColor.a * eased;
                engraving.color = color;
            }
        }

        // nextPoll starts at 0, so the first frame polls at once, and later polls come every 0.5
        // s.
        if (Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 0.5f;

        // A card that has left its wall (unpinned, deactivated or destroyed)
        // takes its placard with it; a card that has moved keeps one under it.
        if (card == null || !card.IsPinned() || !card.gameObject.activeInHierarchy)
        {
            Destroy(gameObject);
            return;
        }
        // The thresholds are a move over 5 cm (0.05² = 0.0025), a turn over 1°, or a scale change
        // over 0.1 (0.1² = 0.01).
        if ((card.transform.position - cardPos).sqrMagnitude > 0.0025f
            || Quaternion.Angle(card.transform.rotation, cardRot) > 1f
            || (card.transform.localScale - cardScale).sqrMagnitude > 0.01f)
        {
            // The snapshot is updated first, so small drift measured from the new pose does not
            // re-seat the placard every poll.
            Snapshot();
            ArtWallPlacard.Seat(transform, card);
        }
    }
}
