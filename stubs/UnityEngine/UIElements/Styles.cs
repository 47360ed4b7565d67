// Stand-in for Unity's UI Toolkit: style values, keywords and enums (kept as set; nothing is rendered).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum SelectionType { None, Single, Multiple }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }
    public enum TwoPaneSplitViewOrientation { Horizontal, Vertical }
    public enum SliderDirection { Horizontal, Vertical }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.value == b.value && a.unit == b.unit;
        public static bool operator !=(Length a, Length b) => !(a == b);
        public bool Equals(Length o) => this == o;
        public override bool Equals(object o) => o is Length l && this == l;
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Angle
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { value = scale; }
    }

    public struct Rotate
    {
        public Angle angle { get; set; }
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct TransformOrigin
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public TransformOrigin(Length x, Length y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    }

    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = default; y = default; }
        public BackgroundSize(Length x, Length y) { sizeType = BackgroundSizeType.Length; this.x = x; this.y = y; }
    }

    /// <summary>
    /// Holds only a texture. Unity's Background can also carry a sprite, a render texture or a
    /// vector image, so none of those can be passed through this stub.
    /// </summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct FontDefinition
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    /// <summary>
    /// Empty in this stub. Unity's Cursor carries a texture and a hotspot, so no cursor image or
    /// hotspot can be stored or read back here.
    /// </summary>
    public struct Cursor { }

    internal interface IStyleValueKeyword { StyleKeyword keyword { get; set; } }

    // Every style value: a value, or a keyword (Null = not set inline). Equality compares both, as in Unity.
    public struct StyleLength : IStyleValueKeyword, IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static bool operator ==(StyleLength a, StyleLength b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleLength a, StyleLength b) => !(a == b);
        public bool Equals(StyleLength o) => this == o;
        public override bool Equals(object o) => o is StyleLength s && this == s;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IStyleValueKeyword, IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleFloat a, StyleFloat b) => !(a == b);
        public bool Equals(StyleFloat o) => this == o;
        public override bool Equals(object o) => o is StyleFloat s && this == s;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor : IStyleValueKeyword, IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static bool operator ==(StyleColor a, StyleColor b) => a.keyword == b.keyword && a.value == b.value;
        public static bool operator !=(StyleColor a, StyleColor b) => !(a == b);
        public bool Equals(StyleColor o) => this == o;
        public override bool Equals(object o) => o is StyleColor s && this == s;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleEnum<T> : IStyleValueKeyword, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public bool Equals(StyleEnum<T> o) => this == o;
        public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleBackground : IStyleValueKeyword
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D t) : this(Background.FromTexture2D(t)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D t) => new StyleBackground(t);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleBackgroundSize : IStyleValueKeyword
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
    }

    public struct StyleFontDefinition : IStyleValueKeyword
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(FontAsset f) : this(FontDefinition.FromSDFFont(f)) { }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
    }

    public struct StyleTranslate : IStyleValueKeyword
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleScale : IStyleValueKeyword
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleRotate : IStyleValueKeyword
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleTransformOrigin : IStyleValueKeyword
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
    }

    /// <summary>
    /// Can hold only a keyword. Unlike Unity, there is no constructor or implicit conversion taking
    /// a Cursor, so a concrete cursor value cannot be assigned inline.
    /// </summary>
    public struct StyleCursor : IStyleValueKeyword
    {
        public Cursor value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleCursor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleCursor(StyleKeyword k) => new StyleCursor(k);
    }

    /// <summary>The inline style: what the code (or the UXML style attribute) set, nothing computed.</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only a subset of Unity's inline style properties exists here. For example, there is no
        /// minWidth, flexBasis or border radius, so code touching those members has nothing to bind
        /// to in this stub.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleRotate rotate { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleCursor cursor { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        private T Get<T>([CallerMemberName] string prop = null) where T : struct, IStyleValueKeyword
        {
            if (_values.TryGetValue(prop, out var v)) return (T)v;
            var unset = default(T);
            unset.keyword = StyleKeyword.Null;
            return unset;
        }

        // Setting the Null keyword removes the inline value, as in Unity.
        private void Set<T>(T value, [CallerMemberName] string prop = null) where T : struct, IStyleValueKeyword
        {
            if (value.keyword == StyleKeyword.Null) _values.Remove(prop);
            else _values[prop] = value;
        }

        internal bool IsSet(string prop) => _values.ContainsKey(prop);

        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Set(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(); set => Set(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(); set => Set(value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Set(value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }
        public StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Set(value); }
        public StyleCursor cursor { get => Get<StyleCursor>(); set => Set(value); }
    }

    /// <summary>What the element shows: the inline value if set, else the default (layout sizes for width/height).</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Offers six resolved properties, far fewer than Unity's resolved style, which exposes
        /// every computed property.
        /// </summary>
        float width { get; }
        float height { get; }
        float opacity { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        FontDefinition unityFontDefinition { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }
        public float width => _e.layout.width;
        public float height => _e.layout.height;
        /// <summary>
        /// Opacity and display look only at the element's inline value and otherwise fall back to 1
        /// and Flex. Unlike Unity, values from USS stylesheets are ignored, so an opacity set only
        /// in a stylesheet still resolves to 1 here.
        /// </summary>
        public float opacity => _e.style.opacity.keyword == StyleKeyword.Undefined ? _e.style.opacity.value : 1f;
        public DisplayStyle display => _e.style.display.keyword == StyleKeyword.Undefined ? _e.style.display.value : DisplayStyle.Flex;
        // Visibility and fonts are inherited.
        public Visibility visibility
        {
            get
            {
                // Any keyword on an element, Initial included, makes the walk move on to the
                // parent. In Unity, Initial on an inherited property stops inheritance at that
                // element. So with a Hidden grandparent and an inline Initial on the parent, this
                // stub returns Hidden where Unity gives Visible.
                for (var e = _e; e != null; e = e.hierarchy.parent)
                    if (e.style.visibility.keyword == StyleKeyword.Undefined) return e.style.visibility.value;
                return Visibility.Visible;
            }
        }
        public FontDefinition unityFontDefinition
        {
            get
            {
                for (var e = _e; e != null; e = e.hierarchy.parent)
                    if (e.style.unityFontDefinition.keyword == StyleKeyword.Undefined) return e.style.unityFontDefinition.value;
                return default;
            }
        }
    }
}
