using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The hint line near the bottom of the screen. Systems keep keyed hints up with Show and take
/// them down with Hide; of those, the highest rank shows. Flash puts up a short message of its
/// own for a few seconds. Every call is static and safe before any instance exists: the host is
/// created on first use.
/// </summary>
public class DorsatorHints : MonoBehaviour
{
    const float FadeSeconds = 0.2f;

    class Hint
    {
        public string text;
        public int priority;
        public int contentVersion;
        // Raised when the hint first appears or its content changes; breaks rank ties.
        public int announced;
        // Guidance kept up without a priority ranks by its content version: the delivery button's
        // prompt (80) with the gallery button's, the core-loop guidance (4) over the exhibition
        // status while a show is prepared (3) and under it during a visit (5).
        public int Rank => Mathf.Max(priority, contentVersion);
    }

    static readonly Dictionary<string, Hint> hints = new Dictionary<string, Hint>();
    static int announcements;
    static string flashText;
    static float flashUntil;
    static DorsatorHints instance;

    TextMeshProUGUI hintLabel;
    TextMeshProUGUI flashLabel;
    string shownHint;
    float hintShownAt;

    /// <summary>
    /// Shows a message for the given seconds (real time, so it also runs while paused).
    /// </summary>
    public static void Flash(string text, float seconds = 2.5f)
    {
        if (string.IsNullOrEmpty(text)) return;
        EnsureHost();
        flashText = text;
        flashUntil = Time.unscaledTime + Mathf.Max(0f, seconds);
    }

    /// <summary>
    /// Keeps a hint up under a key until Hide. Calling again with the same text and version is
    /// free; new text or a new content version announces it again.
    /// </summary>
    public static void Show(string key, string text, int priority = 0, int contentVersion = 0)
    {
        if (key == null) return;
        if (string.IsNullOrEmpty(text))
        {
            Hide(key);
            return;
        }
        EnsureHost();
        if (!hints.TryGetValue(key, out Hint hint))
        {
            hint = new Hint();
            hints[key] = hint;
        }
        if (hint.text != text || hint.contentVersion != contentVersion || hint.announced == 0)
            hint.announced = ++announcements;
        hint.text = text;
        hint.priority = priority;
        hint.contentVersion = contentVersion;
    }

    public static void Hide(string key)
    {
        if (key != null) hints.Remove(key);
    }

    static void EnsureHost()
    {
        if (instance != null) return;
        instance = FindFirstObjectByType<DorsatorHints>();
        if (instance != null) return;
        var go = new GameObject("[DorsatorHints]");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<DorsatorHints>();
    }

    /// <summary>
    /// The hint with the highest rank; among equals, the one announced last.
    /// </summary>
    static string CurrentHint()
    {
        Hint best = null;
        foreach (Hint hint in hints.Values)
        {
            if (best == null || hint.Rank > best.Rank
                || (hint.Rank == best.Rank && hint.announced > best.announced))
                best = hint;
        }
        return best?.text;
    }

    void Awake()
    {
        if (instance == null) instance = this;
        var canvas = DorsatorUI.OverlayCanvas("HintCanvas", 360);
        canvas.transform.SetParent(transform, false);
        hintLabel = MakeLabel(canvas.transform, 20f, 112f);
        flashLabel = MakeLabel(canvas.transform, 20f, 158f);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    static TextMeshProUGUI MakeLabel(Transform parent, float size, float height)
    {
        var label = DorsatorUI.Label(parent, "", size, DorsatorUI.Ink, TextAlignmentOptions.Center);
        // Hints carry game text as is and never take a click.
        label.richText = false;
        label.raycastTarget = false;
        label.enableAutoSizing = true;
        label.fontSizeMin = 14f;
        label.fontSizeMax = size;
        label.overflowMode = TextOverflowModes.Ellipsis;
        DorsatorUI.Place(label.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, height), new Vector2(1400f, 40f));
        label.gameObject.SetActive(false);
        return label;
    }

    void Update()
    {
        if (this != instance) return;
        // A clean capture carries no overlay words.
        bool clean = CardPresentationContext.IsCleanCapture;
        string hint = clean ? null : CurrentHint();
        if (hint != shownHint)
        {
            shownHint = hint;
            hintShownAt = Time.unscaledTime;
            hintLabel.text = hint ?? "";
        }
        hintLabel.gameObject.SetActive(hint != null);
        if (hint != null)
            hintLabel.color = Ink(Mathf.Clamp01((Time.unscaledTime - hintShownAt) / FadeSeconds) * 0.92f);

        bool flashing = !clean && flashText != null && Time.unscaledTime < flashUntil;
        flashLabel.gameObject.SetActive(flashing);
        if (!flashing) return;
        flashLabel.text = flashText;
        // The last quarter second fades out.
        flashLabel.color = Ink(Mathf.Clamp01((flashUntil - Time.unscaledTime) / 0.25f));
    }

    static Color Ink(float alpha)
    {
        Color ink = DorsatorUI.Ink;
        ink.a = alpha;
        return ink;
    }
}
