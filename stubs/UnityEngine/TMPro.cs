// Stand-in for TextMeshPro (namespace TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset and the enums.
// Text is not shaped: measures use the simple rule (a character is fontSize*0.5 wide, a line fontSize*1.2 high).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Left = 513, Center = 514, BottomLeft = 1025, MidlineLeft = 4097 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2 }

    public class TMP_FontAsset : ScriptableObject { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        float _fontSize = 36f;
        bool _overflowing;

        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get => _fontSize; set { _fontSize = value; SetVerticesDirty(); } }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool extraPadding { get; set; }
        public bool isTextObjectScaleStatic { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleLines { get; set; } = 99999;

        /// The displayed text: rich-text tags stripped when richText is on, upper/lower case applied.
        string Visible()
        {
            string s = m_text ?? "";
            // Every <...> span is removed, whether or not TextMeshPro knows it as a tag, while
            // TextMeshPro shows tags it does not recognise as text.
            if (richText && s.IndexOf('<') >= 0) s = System.Text.RegularExpressions.Regex.Replace(s, "<[^<>]*>", "");
            // Small caps become full-size capitals here, whereas TextMeshPro draws lowercase
            // letters as smaller capitals.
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

        public bool isTextOverflowing { get { ForceMeshUpdate(); return _overflowing; } }

        /// <summary>
        /// No mesh is built and both arguments are ignored, so the only effect is recomputing the
        /// overflow flag.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            string s = Visible();
            Vector2 area = RectSize();
            _overflowing = !Fits(s, ResolvedSize(s, area), area);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// The 3D text component (world space), drawn by a MeshRenderer.
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}
