// Stand-in for the Unity engine: UI Toolkit inline style (IStyle, StyleLength/StyleEnum/StyleFont), resolved style and the style enums.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only Undefined exists here; Unity's StyleKeyword also has Auto, None, Initial and Null.
    /// </summary>
    public enum StyleKeyword { Undefined }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    /// <summary>
    /// Only Normal exists here; Unity's WhiteSpace also has NoWrap.
    /// </summary>
    public enum WhiteSpace { Normal }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        internal float Resolve(float basis) => unit == LengthUnit.Percent ? basis * value / 100f : value;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    // One shape for every StyleX: a value, or a keyword; default (never set) means "not set".
    public struct StyleLength
    {
        bool set;
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; set = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        internal bool IsValue => set && keyword == StyleKeyword.Undefined;
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        bool set;
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; set = true; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        internal bool IsValue => set && keyword == StyleKeyword.Undefined;
    }

    public struct StyleFont
    {
        bool set;
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; set = true; }
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        internal bool IsValue => set && keyword == StyleKeyword.Undefined;
    }

    public struct FontDefinition
    {
        public TextCore.Text.FontAsset fontAsset { get; set; }
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleFont unityFont { get; set; }
    }

    // The inline style of an element: holds what code sets; every write marks the layout dirty.
    sealed class InlineStyle : IStyle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        T Get<T>(string key) => values.TryGetValue(key, out var v) ? (T)v : default;
        void Set<T>(string key, T v) { values[key] = v; VisualElement.layoutVersion++; }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>("display"); set => Set("display", value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>("visibility"); set => Set("visibility", value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>("position"); set => Set("position", value); }
        public StyleLength left { get => Get<StyleLength>("left"); set => Set("left", value); }
        public StyleLength top { get => Get<StyleLength>("top"); set => Set("top", value); }
        public StyleLength right { get => Get<StyleLength>("right"); set => Set("right", value); }
        public StyleLength bottom { get => Get<StyleLength>("bottom"); set => Set("bottom", value); }
        public StyleLength width { get => Get<StyleLength>("width"); set => Set("width", value); }
        public StyleLength height { get => Get<StyleLength>("height"); set => Set("height", value); }
        public StyleLength minWidth { get => Get<StyleLength>("minWidth"); set => Set("minWidth", value); }
        public StyleLength minHeight { get => Get<StyleLength>("minHeight"); set => Set("minHeight", value); }
        public StyleLength maxWidth { get => Get<StyleLength>("maxWidth"); set => Set("maxWidth", value); }
        public StyleLength maxHeight { get => Get<StyleLength>("maxHeight"); set => Set("maxHeight", value); }
        public StyleLength marginLeft { get => Get<StyleLength>("marginLeft"); set => Set("marginLeft", value); }
        public StyleLength marginTop { get => Get<StyleLength>("marginTop"); set => Set("marginTop", value); }
        public StyleLength marginRight { get => Get<StyleLength>("marginRight"); set => Set("marginRight", value); }
        public StyleLength marginBottom { get => Get<StyleLength>("marginBottom"); set => Set("marginBottom", value); }
        public StyleLength paddingLeft { get => Get<StyleLength>("paddingLeft"); set => Set("paddingLeft", value); }
        public StyleLength paddingTop { get => Get<StyleLength>("paddingTop"); set => Set("paddingTop", value); }
        public StyleLength paddingRight { get => Get<StyleLength>("paddingRight"); set => Set("paddingRight", value); }
        public StyleLength paddingBottom { get => Get<StyleLength>("paddingBottom"); set => Set("paddingBottom", value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>("flexDirection"); set => Set("flexDirection", value); }
        public StyleLength fontSize { get => Get<StyleLength>("fontSize"); set => Set("fontSize", value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>("whiteSpace"); set => Set("whiteSpace", value); }
        public StyleFont unityFont { get => Get<StyleFont>("unityFont"); set => Set("unityFont", value); }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        Position position { get; }
        FlexDirection flexDirection { get; }
        float fontSize { get; }
        WhiteSpace whiteSpace { get; }
        Font unityFont { get; }
        FontDefinition unityFontDefinition { get; }
    }

    // Resolved style: the inline value or the default (opacity and the font definition are
    // never set here); text properties (font, size, visibility, white-space) inherit from
    // ancestors as in USS.
    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        T Inherit<T>(Func<IStyle, (bool, T)> pick, T fallback)
        {
            for (var c = e; c != null; c = c.hierarchy.parent)
            {
                var (ok, v) = pick(c.style);
                if (ok) return v;
            }
            return fallback;
        }
        public DisplayStyle display => e.style.display.IsValue ? e.style.display.value : DisplayStyle.Flex;
        public Visibility visibility => Inherit(s => (s.visibility.IsValue, s.visibility.value), Visibility.Visible);
        public float opacity => 1f;
        public Position position => e.style.position.IsValue ? e.style.position.value : Position.Relative;
        public FlexDirection flexDirection => e.style.flexDirection.IsValue ? e.style.flexDirection.value : FlexDirection.Column;
        public float fontSize => Inherit(s => (s.fontSize.IsValue, s.fontSize.value.value), 14f);
        public WhiteSpace whiteSpace => Inherit(s => (s.whiteSpace.IsValue, s.whiteSpace.value), WhiteSpace.Normal);
        public Font unityFont => Inherit(s => (s.unityFont.IsValue, s.unityFont.value), null);
        public FontDefinition unityFontDefinition => default;
    }
}

namespace UnityEngine.TextCore.Text
{
    // Stand-in: an SDF font asset, only its source font is held.
    public class FontAsset : ScriptableObject
    {
        public Font sourceFontFile;
    }
}
