using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One plain line under the card you're looking at: the artwork's title, who made it, and
/// when and its size — taken from the card's own metadata (CardData).
///
/// Hides itself while world input is blocked or inspect is active, fades in after a short
/// gaze rather than snapping, and says nothing between works.
/// </summary>
public class DorsatorCaption : MonoBehaviour
{
    const float PollInterval = 0.1f;
    
    // A dim caption, not a status readout.
    const float MaxAlpha = 0.88f;
    const float FadeSeconds = 0.15f;
    const float GazeDelay = 0.18f;

    TextMeshProUGUI label;
    CardInteraction interaction;
    CardData current;
    float nextPoll;
    float alpha;
    float revealAt;
    string actionHint;
    
    internal static void Install()
    {
        if (Object.FindFirstObjectByType<DorsatorCaption>() != null) return;
        var go = new GameObject("[DorsatorCaption]");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<DorsatorCaption>();
    }

    void Awake()
    {
        var canvas = DorsatorUI.OverlayCanvas("CaptionCanvas", 350);
        canvas.transform.SetParent(transform, false);

        // Bottom of the screen, centred.
        label = DorsatorUI.Label(canvas.transform, "", 22f,
            new Color(1f, 1f, 1f, 0f), TextAlignmentOptions.Center,
            FontStyles.Normal, null, 0f);
        // Rich text off keeps angle brackets in titles from being parsed as tags.
        label.richText = false;        // titles and bylines carry any character
        label.enableAutoSizing = true;
        label.fontSizeMin = 18f;
        label.fontSizeMax = 22f;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;   // text is not a click target
        DorsatorUI.Place(label.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, 48f), new Vector2(1200f, 66f));
        // Starts hidden; Update activates it only once alpha rises above the threshold.
        label.gameObject.SetActive(false);
    }

    void Update()
    {
        // A capture is clean: no overlay words may land in a screenshot.
        if (CardPresentationContext.IsCleanCapture)
        {
            // Clearing current forces a fresh fade-in with gaze delay once capture ends.
            current = null;
            if (actionHint != null)
            {
                actionHint = null;
                DorsatorHints.Hide("target");
            }
            alpha = 0f;
            if (label.gameObject.activeSelf) label.gameObject.SetActive(false);
            return;
        }
        bool blocked = Camera.main == null
            || DorsatorGate.WorldInputBlocked || DorsatorGate.InspectActive;

        if (interaction == null)
            interaction = Object.FindFirstObjectByType<CardInteraction>();

        bool holding = interaction != null && interaction.HeldCard != null;

        // Blocked drops the card but still runs the fade below, so the caption fades out rather
        // than vanishing.
        if (blocked)
        {
            // The caption names a card in the world; a menu has nothing to do with any of them.
            current = null;
        }
        else if (Time.unscaledTime >= nextPoll)
        {
            // Polling every 0.1 s caps the text recompose and the component lookups to ten per
            // second.
            nextPoll = Time.unscaledTime + PollInterval;
            var observed = ObservedCard();
            if (observed != current)
            {
                current = observed;
                if (observed != null)
                {
                    // Reset to zero so each new card fades in from nothing rather than continuing
                    // the previous card's alpha.
                    alpha = 0f;
                    // Holding a card is its own commitment to read it; the delay exists
                    // only so that a card scrubbed past in passing stays unread.
                    revealAt = Time.unscaledTime + (holding ? 0f : GazeDelay);
                }
            }
            // Recomposed every poll, not only on change, so metadata that loads later shows up.
            if (current != null) label.text = Compose(current);
        }

        // The controls line follows the observed card and the holding state.
        string hint = TargetActions(current != null, holding);
        if (hint != actionHint)
        {
            actionHint = hint;
            if (actionHint == null) DorsatorHints.Hide("target");
            else DorsatorHints.Show("target", actionHint, priority: 5);
        }

        float target = current != null && Time.unscaledTime >= revealAt ? MaxAlpha : 0f;
        // The rate MaxAlpha / FadeSeconds takes a full fade 0.15 s in either direction; unscaled
        // time keeps it running while the game is paused.
        alpha = Mathf.MoveTowards(alpha, target, Time.unscaledDeltaTime * (MaxAlpha / FadeSeconds));

        var c = label.color;
        c.a = alpha;
        label.color = c;

        // Deactivating below 0.005 avoids drawing an invisible label.
        bool show = alpha > 0.005f;
        if (label.gameObject.activeSelf != show) label.gameObject.SetActive(show);
    }

    void OnDestroy()
    {
        // The hint retracts when its subject does: leaving the level with one
        // showing must not strand it over the main menu.
        DorsatorHints.Hide("target");
    }

    CardData ObservedCard()
    {
        if (interaction == null) return null;
        // The card being held is the one being read, focus or not; focus covers everything else.
        var pickup = interaction.HeldCard != null ? interaction.HeldCard : interaction.FocusedCard;
        return pickup != null ? pickup.GetComponent<CardData>() : null;
    }

    /// <summary>
    /// The target's controls line, or null when there is nothing to show. Grab is
    /// the only verb before a card is held. Public for the tests, which hold the
    /// line rather than pixels.
    /// </summary>
    public static string TargetActions(bool hasCard, bool holdingCard)
    {
        // Null while holding: the held card already has its own controls, so no grab hint is
        // shown.
        return !hasCard || holdingCard ? null : GameCopy.Get("DorsatorCaption.e_lmb_grab");
    }

    /// <summary>
    /// Title, then author · year · size. A missing field costs its own line or its own
    /// clause and no other. Public for the tests, which hold the line rather than pixels.
    /// </summary>
    public static string Compose(CardData card)
    {
        if (card == null) return string.Empty;

        // The title is capped at 80 text elements; empty or whitespace titles fall back to the
        // localized untitled text.
        var title = Shorten(card.GetTitle(), 80);
        if (string.IsNullOrWhiteSpace(title)) title = GameCopy.Get("DorsatorCaption.untitled_artwork");

        string author = card.GetAuthor();
        if (string.IsNullOrWhiteSpace(author))
        {
            // Without an author, the source is used, expanded to the artist's full
            // name when it is one of the Wikimedia roster.
            author = card.GetSource();
            foreach (var a in WikimediaArtSource.Roster)
                if (string.Equals(a.Source, author, System.StringComparison.OrdinalIgnoreCase))
                {
                    author = a.FullName;
                    break;
                }
        }

        var second = new List<string>();
        if (!string.IsNullOrWhiteSpace(author)) second.Add(Shorten(author, 55));

        var when = card.GetCreatedAt();
        // Only a leading four-digit year is used, e.g. "1889-06-01" gives 1889; "0000" or shorter
        // strings add nothing.
        if (!string.IsNullOrEmpty(when) && when.Length >= 4
            && int.TryParse(when.Substring(0, 4), out int year) && year > 0)
            second.Add(year.ToString(CultureInfo.InvariantCulture));

        if (card.HasArtDimensions)
        {
            // Metres become centimetres, e.g. 0.735 m × 0.921 m becomes 73.5 × 92.1 before the
            // localized format is applied.
            double w = card.GetArtWidthM() * 100.0;
            double h = card.GetArtHeightM() * 100.0;
            // Either both dimensions render or neither does.
            if (!double.IsInfinity(w) && !double.IsInfinity(h))
                second.Add(string.Format(CultureInfo.InvariantCulture, GameCopy.Get("DorsatorCaption.0_0_1_0_cm"), w, h));
        }

        if (second.Count == 0) return title;
        return title + "\n" + string.Join(" · ", second);
    }

    static string Shorten(string value, int limit)
    {
        // Counted in text elements, so a surrogate pair or combined character is never cut in half.
        string clean = SanitizeUnicode(value ?? "").Trim();
        var info = new StringInfo(clean);
        if (info.LengthInTextElements <= limit) return clean;
        // limit - 1 elements leave room for the ellipsis, so the result is exactly limit elements
        // long.
        return info.SubstringByTextElements(0, limit - 1).TrimEnd() + "…";
    }

    static string SanitizeUnicode(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // A valid pair is kept whole; a surrogate with no pair and control
            // characters are dropped.
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                sb.Append(value[i]);
                sb.Append(value[i + 1]);
                i++;
            }
            else if (!char.IsSurrogate(value[i]) && !char.IsControl(value[i]))
            {
                sb.Append(value[i]);
            }
        }
        return sb.ToString();
    }
}
