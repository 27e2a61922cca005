// Stand-in for UI Toolkit styles: the inline `style` an element keeps, the values it takes, and `resolvedStyle`
// read back from the inline style and the layout (.uss is not read, so custom style properties never resolve).
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public struct Length : IEquatable<Length>
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength
    {
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = Color.clear; keyword = k; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, T b) => a.keyword == StyleKeyword.Undefined && a.value.Equals(b);
        public static bool operator !=(StyleEnum<T> a, T b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && s.keyword == keyword && s.value.Equals(value);
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct Background
    {
        public VectorImage vectorImage { get; set; }
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }
        public static Background FromVectorImage(VectorImage vi) => new Background { vectorImage = vi };
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
    }

    public struct StyleBackground
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct Scale
    {
        public Scale(Vector3 scale) { m_Scale = scale; }
        Vector3 m_Scale;
        public Vector3 value { get => m_Scale; set => m_Scale = value; }
        public static Scale None() => new Scale(Vector3.one);
    }

    public struct StyleScale
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = Scale.None(); keyword = k; }
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct Translate
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; z = 0f; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
    }

    public struct StyleTranslate
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxHeight { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleColor color { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleLength paddingLeft { get; set; }
    }

    // Unset properties keep the keyword Null, as Unity reports an inline style nobody set.
    internal sealed class InlineStyle : IStyle
    {
        readonly VisualElement m_Owner;
        StyleEnum<DisplayStyle> m_Display = StyleKeyword.Null;
        StyleEnum<Visibility> m_Visibility = StyleKeyword.Null;
        StyleFloat m_Opacity = StyleKeyword.Null;

        internal InlineStyle(VisualElement owner) { m_Owner = owner; }

        public StyleEnum<DisplayStyle> display { get => m_Display; set { m_Display = value; m_Owner.MarkDirtyRepaint(); } }
        public StyleEnum<Visibility> visibility { get => m_Visibility; set { m_Visibility = value; m_Owner.MarkDirtyRepaint(); } }
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get => m_Opacity; set { m_Opacity = value; m_Owner.MarkDirtyRepaint(); } }
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomRightRadius { get; }
        float borderBottomLeftRadius { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement m_Owner;
        internal ResolvedStyle(VisualElement owner) { m_Owner = owner; }

        public DisplayStyle display => m_Owner.style.display.keyword == StyleKeyword.Undefined ? m_Owner.style.display.value : SheetDisplay();

        // The last rule of the nearest sheet that matches one of the element's classes; else flex.
        DisplayStyle SheetDisplay()
        {
            for (VisualElement e = m_Owner; e != null; e = e.hierarchy.parent)
            {
                int rule = e.m_SheetDisplay?.FindLastIndex(r => m_Owner.ClassListContains(r.Key)) ?? -1;
                if (rule >= 0) return e.m_SheetDisplay[rule].Value;
            }
            return DisplayStyle.Flex;
        }

        // Visibility is inherited, as in USS.
        public Visibility visibility
        {
            get
            {
                for (VisualElement e = m_Owner; e != null; e = e.hierarchy.parent)
                    if (e.style.visibility.keyword == StyleKeyword.Undefined) return e.style.visibility.value;
                return Visibility.Visible;
            }
        }

        public float opacity => m_Owner.style.opacity.keyword == StyleKeyword.Undefined ? m_Owner.style.opacity.value : 1f;
        public float width => m_Owner.layout.width;
        public float height => m_Owner.layout.height;
        public float left => m_Owner.layout.x;
        public float top => m_Owner.layout.y;
        public float borderTopLeftRadius => 0f;
        public float borderTopRightRadius => 0f;
        public float borderBottomRightRadius => 0f;
        public float borderBottomLeftRadius => 0f;
    }

    public struct CustomStyleProperty<T>
    {
        public CustomStyleProperty(string propertyName) { name = propertyName; }
        public string name { get; }
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
    }

    internal sealed class NoCustomStyle : ICustomStyle
    {
        internal static readonly NoCustomStyle Instance = new NoCustomStyle();
        public bool TryGetValue(CustomStyleProperty<float> property, out float value) { value = 0f; return false; }
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) { value = Color.clear; return false; }
    }
}
