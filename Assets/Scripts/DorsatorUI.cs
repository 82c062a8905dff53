/*
 * Static factory for a themed Unity UI: it holds the shared palette, caches fonts loaded from
 * Resources on first use, and builds canvases, panels, labels, buttons, sliders and toggles
 * already styled and parented. The TextMeshPro labels use the cached Display and Body fonts, while
 * world-space TextMesh and the toggle's legacy Text use the legacy Font. Every world text shares
 * one material, whose texture is kept in step with the legacy font's atlas through a
 * textureRebuilt handler. Stretch, PlaceTopLeft and Place set RectTransform layout on the objects
 * these builders return.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Reduced UI theme: black panels, IBM Plex Sans type, white ink,
/// and a pink reserved for accents.
/// </summary>
public static class DorsatorUI
{
    // ---- palette --------------------------------------------------------------------
    public static readonly Color PanelBg    = new Color(0.04f, 0.04f, 0.04f, 0.97f);
    public static readonly Color Hairline   = new Color(1f, 1f, 1f, 0.18f);
    public static readonly Color ButtonBg   = new Color(1f, 1f, 1f, 0.12f);
    public static readonly Color Pink       = new Color(1f, 0.33f, 0.47f, 0.80f);
    public static readonly Color Ink        = Color.white;
    public static readonly Color MutedInk   = new Color(1f, 1f, 1f, 0.62f);

    // ---- fonts ----------------------------------------------------------------------
    static TMP_FontAsset display;
    static TMP_FontAsset body;
    static Font legacySans;
    static Material worldTextMaterial;

    public static TMP_FontAsset Display
    {
        get
        {
            // Loaded lazily and cached; if the asset is missing, Resources.Load gives null and the
            // load is retried on the next access.
            if (display == null)
                display = Resources.Load<TMP_FontAsset>("Fonts/IBM Plex Sans Semibold SDF");
            return display;
        }
    }

    public static TMP_FontAsset Body
    {
        get
        {
            if (body == null)
                body = Resources.Load<TMP_FontAsset>("Fonts/IBM Plex Sans SDF");
            return body;
        }
    }

    public static Font Font
    {
        get
        {
            if (legacySans == null)
                legacySans = Resources.Load<Font>("Fonts/IBMPlexSans-Regular");
            return legacySans;
        }
    }

    public static TextMesh WorldText(GameObject owner)
    {
        // The MeshRenderer fetched below is the one Unity adds alongside a TextMesh, so owner must
        // be able to take both components.
        TextMesh textMesh = owner.AddComponent<TextMesh>();
        textMesh.font = Font;

        if (worldTextMaterial == null)
        {
            Shader shader = Resources.Load<Shader>("Shaders/WorldText");
            // The shared material starts with the legacy font's current atlas texture; it is built
            // once and reused by every later caller.
            worldTextMaterial = new Material(shader)
            {
                name = "Depth-tested world text",
                hideFlags = HideFlags.HideAndDontSave,
                mainTexture = Font.material.mainTexture
            };
            // Unsubscribing first keeps exactly one handler attached when the material has to be
            // recreated, for example after it was destroyed.
            Font.textureRebuilt -= SyncWorldFontAtlas;
            Font.textureRebuilt += SyncWorldFontAtlas;
        }

        owner.GetComponent<MeshRenderer>().sharedMaterial = worldTextMaterial;
        return textMesh;
    }

    static void SyncWorldFontAtlas(Font rebuiltFont)
    {
        // Only rebuilds of the cached legacy font matter, because that font's atlas is the texture
        // the shared world material copies.
        if (rebuiltFont == legacySans && worldTextMaterial != null)
            worldTextMaterial.mainTexture = rebuiltFont.material.mainTexture;
    }

    // ---- canvases -------------------------------------------------------------------
    /// A full-screen overlay canvas that scales 1920x1080.
    public static Canvas OverlayCanvas(string name, int sortingOrder)
    {
        GameObject go = new GameObject(name);
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;

        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A value of 0.5 weights the width and height ratios equally against the 1920x1080
        // reference.
        scaler.matchWidthOrHeight = 0.5f;

        go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    /// A flat black rectangular panel.
    public static Image Panel(Transform parent, string name = "Panel")
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);

        Image image = go.AddComponent<Image>();
        image.color = PanelBg;

        // Despite the name, this Outline draws a 2-unit hairline-coloured offset copy of the
        // panel's edges.
        Outline shadow = go.AddComponent<Outline>();
        shadow.effectColor = Hairline;
        shadow.effectDistance = new Vector2(2f, 2f);
        
        return image;
    }

    public static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
                                        TextAlignmentOptions alignment = TextAlignmentOptions.Center,
                                        FontStyles style = FontStyles.Normal,
                                        TMP_FontAsset font = null, float tracking = 0f)
    {
        GameObject go = new GameObject("Label_" + text);
        go.transform.SetParent(parent, false);

        TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
        // Falls back to Body; if Body also failed to load, the component keeps its default TMP
        // font.
        if (font == null) font = Body;
        if (font != null) label.font = font;
        label.text = text;
        label.fontSize = size;
        label.fontStyle = style;
        label.color = color;
        label.alignment = alignment;
        label.characterSpacing = tracking;
        return label;
    }

    /// A wrapping label that takes no clicks, placed top-left inside a page.
    public static TextMeshProUGUI PageLabel(Transform parent, string text, float size, Color color,
                                            float x, float y, float width, float height, TMP_FontAsset font = null)
    {
        // Top-left alignment here matches the top-left anchoring applied by PlaceTopLeft below.
        TextMeshProUGUI label = Label(parent, text, size, color, TextAlignmentOptions.TopLeft, font: font);
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.Normal;
        PlaceTopLeft(label.rectTransform, x, y, width, height);
        return label;
    }

    public static TextMeshProUGUI SectionHeader(Transform parent, string text, float size = 13f)
    {
        return Label(parent, text, size, Pink, TextAlignmentOptions.BottomLeft, font: Display, tracking: 1f);
    }

    public static Image Rule(Transform parent, Color color)
    {
        GameObject go = new GameObject("Rule");
        go.transform.SetParent(parent, false);
        Image image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    // ---- buttons ----------------------------------------------------------------------
    /// A tinted button that brightens on hover and turns pink when pressed.
    /// The bold label is centered.
    public static Button Button(Transform parent, string caption, Color bg, UnityAction onClick, float fontSize = 14f)
    {
        GameObject go = new GameObject("Button_" + caption);
        go.transform.SetParent(parent, false);

        Image image = go.AddComponent<Image>();
        // The image stays white because ColorTint multiplies the target graphic's colour, so the
        // ColorBlock entries become the visible colours directly.
        image.color = Color.white;

        Button button = go.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.ColorTint;
        
        ColorBlock colors = button.colors;
        colors.normalColor = bg;
        // Each channel gains 0.05 and alpha gains 0.1, clamped at 1; for ButtonBg (1,1,1,0.12) the
        // hover colour is (1,1,1,0.22).
        colors.highlightedColor = new Color(Mathf.Min(1f, bg.r + 0.05f), Mathf.Min(1f, bg.g + 0.05f), Mathf.Min(1f, bg.b + 0.05f), Mathf.Min(1f, bg.a + 0.1f));
        // Pressed shows pink at an alpha of at least 0.45, so translucent backgrounds such as
        // ButtonBg still give a visible press.
        colors.pressedColor = new Color(Pink.r, Pink.g, Pink.b, Mathf.Max(bg.a, 0.45f));
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(bg.r, bg.g, bg.b, bg.a * 0.4f);
        colors.fadeDuration = 0.08f;
        button.colors = colors;
        // Applies the normal colour at once, so the button does not show plain white before its
        // first transition.
        image.CrossFadeColor(bg, 0f, true, true);

        if (onClick != null) button.onClick.AddListener(onClick);

        TextMeshProUGUI label = Label(go.transform, caption, fontSize, Ink,
                                      TextAlignmentOptions.Center, style: FontStyles.Bold, font: Display);
        label.raycastTarget = false;
        // The label fills the whole button, so the caption stays centred at any button size.
        Stretch(label.rectTransform);
        return button;
    }

    // ---- sliders & toggles ------------------------------------------------------------
    public static Slider Slider(Transform parent, float min, float max, float value, UnityAction<float> onChanged)
    {
        GameObject go = UnityEngine.UI.DefaultControls.CreateSlider(new UnityEngine.UI.DefaultControls.Resources());
        go.transform.SetParent(parent, false);

        Slider slider = go.GetComponent<Slider>();
        // Relies on the child named "Background" that DefaultControls creates; Find returns null
        // if that hierarchy changes.
        go.transform.Find("Background").GetComponent<Image>().color = ButtonBg;
        slider.fillRect.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.45f);
        ColorBlock colors = slider.colors;
        colors.pressedColor = new Color(Pink.r, Pink.g, Pink.b, 1f);
        slider.colors = colors;

        // The range is set before the value; otherwise a value such as 5 with a range of 0..10
        // would first be clamped by the default 0..1 range and land at 1.
        slider.minValue = min;
        slider.maxValue = max;
        // Setting the value silently and adding the listener afterwards means onChanged fires only
        // on later changes, not for the initial value.
        slider.SetValueWithoutNotify(value);
        if (onChanged != null) slider.onValueChanged.AddListener(onChanged);
        return slider;
    }

    public static Toggle Toggle(Transform parent, string caption, bool value, UnityAction<bool> onChanged, float fontSize = 13f)
    {
        GameObject go = UnityEngine.UI.DefaultControls.CreateToggle(new UnityEngine.UI.DefaultControls.Resources());
        go.transform.SetParent(parent, false);

        Toggle toggle = go.GetComponent<Toggle>();
        toggle.targetGraphic.color = ButtonBg;
        toggle.graphic.color = new Color(Pink.r, Pink.g, Pink.b, 1f);

        // DefaultControls gives the toggle a legacy Text child, which is why it gets the legacy
        // Font and an integer size (13.6 becomes 14).
        Text label = go.GetComponentInChildren<Text>();
        label.font = Font;
        label.fontSize = Mathf.RoundToInt(fontSize);
        label.text = caption;
        label.color = Ink;

        // With no caption the label is hidden and the box and checkmark are stretched over the
        // toggle's whole rect, with the checkmark inset 3 units on every side.
        if (string.IsNullOrEmpty(caption))
        {
            label.gameObject.SetActive(false);
            Stretch(toggle.targetGraphic.rectTransform);
            Stretch(toggle.graphic.rectTransform);
            toggle.graphic.rectTransform.offsetMin = new Vector2(3f, 3f);
            toggle.graphic.rectTransform.offsetMax = new Vector2(-3f, -3f);
        }

        // Mirrors the slider: the starting state is set without notifying, before onChanged is
        // attached.
        toggle.SetIsOnWithoutNotify(value);
        if (onChanged != null) toggle.onValueChanged.AddListener(onChanged);
        return toggle;
    }

    public static void Stretch(RectTransform rect)
    {
        // Anchors span the parent and the offsets are zero, so the rect exactly covers its parent.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// Top-left placement inside a page; y grows downward.
    public static void PlaceTopLeft(RectTransform rect, float x, float y, float width, float height)
    {
        // Anchor and pivot sit at the parent's top-left corner and y is negated, so x=20, y=40
        // gives anchoredPosition (20,-40), 40 units below the top edge.
        Place(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height));
    }

    public static void Place(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
    {
        // Both anchors coincide, so sizeDelta is the rect's absolute size rather than a difference
        // from the parent.
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
