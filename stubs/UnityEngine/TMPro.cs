// Stand-in for TextMeshPro (namespace TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and the enums.
// Text is not shaped: measures use the simple rule (a character is fontSize*0.5 wide, a line fontSize*1.2 high).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_Asset : ScriptableObject
    {
        public int instanceID => GetInstanceID();
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile { get; set; }
        public Material material { get; set; }
        public TMP_FontAsset() { }
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.sourceFontFile = font;
            asset.name = font != null ? font.name + " SDF" : "SDF";
            return asset;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        float _fontSize = 36f;
        bool _overflowing;

        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material fontMaterial { get; set; }
        public float fontSize { get => _fontSize; set { _fontSize = value; SetVerticesDirty(); } }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value);
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)alignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value);
        }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool extraPadding { get; set; }
        public bool isTextObjectScaleStatic { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleLines { get; set; } = 99999;
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public bool enableKerning { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public bool havePropertiesChanged { get; set; }
        public bool overrideColorTags { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public override Texture mainTexture => null;

        /// The displayed text: rich-text tags stripped when richText is on, upper/lower case applied.
        string Visible()
        {
            string s = m_text ?? "";
            if (richText && s.IndexOf('<') >= 0) s = System.Text.RegularExpressions.Regex.Replace(s, "<[^<>]*>", "");
            if ((fontStyle & FontStyles.UpperCase) != 0 || (fontStyle & FontStyles.SmallCaps) != 0) s = s.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
            if (parseCtrlCharacters) s = s.Replace("\\n", "\n");
            return s.Replace("\r", "");
        }

        bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
        float SpacingPx(float size) => characterSpacing * size * 0.01f;
        float LineFactor => 1f + lineSpacing * 0.01f;

        Vector2 RectSize()
        {
            var rt = rectTransform;
            if (rt == null) return Vector2.zero;
            Rect r = rt.rect;
            return new Vector2(Mathf.Max(0f, r.width - margin.x - margin.z), Mathf.Max(0f, r.height - margin.y - margin.w));
        }

        float HeightAt(string s, float size, float width)
        {
            int lines = TextRule.Lines(s, size, Wraps ? width : 0f, SpacingPx(size));
            lines = Mathf.Min(lines, Mathf.Max(0, maxVisibleLines));
            return lines * size * 1.2f * LineFactor;
        }

        bool Fits(string s, float size, Vector2 area)
        {
            if (string.IsNullOrEmpty(s)) return true;
            int lines = TextRule.Lines(s, size, Wraps ? area.x : 0f, SpacingPx(size));
            if (lines > maxVisibleLines) return false;
            if (!Wraps && TextRule.Width(s, size, SpacingPx(size)) > area.x + 0.01f) return false;
            return lines * size * 1.2f * LineFactor <= area.y + 0.01f;
        }

        /// Font size after auto-sizing: the largest size in [fontSizeMin, fontSizeMax] that fits the rect.
        float ResolvedSize(string s, Vector2 area)
        {
            if (!enableAutoSizing) return _fontSize;
            float max = fontSizeMax > 0f ? fontSizeMax : _fontSize, min = Mathf.Min(fontSizeMin, max);
            if (Fits(s, max, area)) return max;
            float lo = min, hi = max;
            for (int i = 0; i < 12; i++) { float mid = (lo + hi) * 0.5f; if (Fits(s, mid, area)) lo = mid; else hi = mid; }
            return lo;
        }

        public float preferredWidth => TextRule.Width(Visible(), _fontSize, SpacingPx(_fontSize)) + margin.x + margin.z;
        public float preferredHeight => HeightAt(Visible(), _fontSize, RectSize().x) + margin.y + margin.w;
        public float renderedWidth => Mathf.Min(preferredWidth, RectSize().x);
        public float renderedHeight => Mathf.Min(preferredHeight, RectSize().y);
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public float minWidth => 0f;
        public float minHeight => 0f;

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string old = m_text; m_text = text ?? "";
            string s = Visible(); m_text = old;
            float w = TextRule.Width(s, _fontSize, SpacingPx(_fontSize));
            float h = TextRule.Lines(s, _fontSize, Wraps && width > 0f && width < float.PositiveInfinity ? width : 0f, SpacingPx(_fontSize)) * _fontSize * 1.2f * LineFactor;
            return new Vector2(w + margin.x + margin.z, h + margin.y + margin.w);
        }

        /// Font size actually used (after auto-size) at the last mesh update.
        public float fontSizeResolved { get; private set; }
        public bool isTextOverflowing { get { ForceMeshUpdate(); return _overflowing; } }
        public bool isTextTruncated => isTextOverflowing && overflowMode != TextOverflowModes.Overflow;

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            string s = Visible();
            Vector2 area = RectSize();
            float size = ResolvedSize(s, area);
            fontSizeResolved = size;
            _overflowing = !Fits(s, size, area);
        }

        public Bounds textBounds
        {
            get
            {
                ForceMeshUpdate();
                Vector2 area = RectSize();
                string s = Visible();
                float w = Mathf.Min(TextRule.Width(s, fontSizeResolved, SpacingPx(fontSizeResolved)), Wraps && area.x > 0f ? area.x : float.MaxValue);
                float h = HeightAt(s, fontSizeResolved, area.x);
                Vector2 c = rectTransform != null ? rectTransform.rect.center : Vector2.zero;
                return new Bounds(new Vector3(c.x, c.y, 0f), new Vector3(w, h, 0f));
            }
        }

        public Bounds bounds => textBounds;
        public void UpdateMeshPadding() { }
        public void UpdateFontAsset() { }
        public virtual void ClearMesh() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// The 3D text component (world space), drawn by a MeshRenderer.
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get => renderer != null ? renderer.sortingOrder : 0; set { if (renderer != null) renderer.sortingOrder = value; } }
        public int sortingLayerID { get => renderer != null ? renderer.sortingLayerID : 0; set { if (renderer != null) renderer.sortingLayerID = value; } }
        public new Renderer renderer => GetComponent<Renderer>();
    }
}
