// Stand-in of the engine's UI toolkit: inline style values, stored and read back (no style sheets, no layout).
namespace UnityEngine.UIElements
{
    /// <summary>An inline value left unset reads as Null; a value that was set reads as Undefined.</summary>
    public enum StyleKeyword { Null, Undefined, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    /// <summary>
    /// Only Normal exists in this stub; Unity's WhiteSpace also has NoWrap.
    /// </summary>
    public enum WhiteSpace { Normal }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        /// <summary>Pixels; a percentage of the (always zero) laid-out size is 0.</summary>
        internal float Pixels => unit == LengthUnit.Percent ? 0f : value;
    }

    /// <summary>
    /// Holds degrees only; Unity's Angle also carries a unit, such as radians or turns, and
    /// converts between units.
    /// </summary>
    public struct Angle
    {
        public float value;
        public Angle(float degrees) { value = degrees; }
        public static implicit operator Angle(float degrees) => new Angle(degrees);
    }

    public struct Translate
    {
        public Length x, y;
        public float z;
        public Translate(Length x, Length y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 scale) { value = scale; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
    }

    public struct Rotate
    {
        public Angle angle;
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct TransformOrigin
    {
        public Length x, y;
        public float z;
        public TransformOrigin(Length x, Length y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    }

    /// <summary>
    /// Keeps only a texture; Unity's Background can also hold a sprite, a render texture or a
    /// vector image.
    /// </summary>
    public struct Background
    {
        public Texture2D texture;
        public static Background FromTexture2D(Texture2D texture) => new Background { texture = texture };
    }

    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public float value; public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleInt
    {
        public int value; public StyleKeyword keyword;
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
    }

    public struct StyleColor
    {
        public Color value; public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleEnum<T> where T : struct, System.Enum
    {
        public T value; public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
    }

    public struct StyleTranslate
    {
        public Translate value; public StyleKeyword keyword;
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleScale
    {
        public Scale value; public StyleKeyword keyword;
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleRotate
    {
        public Rotate value; public StyleKeyword keyword;
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleTransformOrigin
    {
        public TransformOrigin value; public StyleKeyword keyword;
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
    }

    public struct StyleBackground
    {
        public Background value; public StyleKeyword keyword;
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    /// <summary>The element's inline style: every property keeps what was written to it.</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only these properties exist in this stub; Unity's IStyle has many more, such as the
        /// flex, align and font properties.
        /// </summary>
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleFloat opacity { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleRotate rotate { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor color { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleScale scale { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleColor color { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    /// <summary>Resolved values, answered from the inline style (defaults where unset; a percentage resolves to 0, as nothing is laid out).</summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float opacity { get; }
        Vector3 translate { get; }
        Scale scale { get; }
        Vector3 transformOrigin { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly IStyle _s;
        public ResolvedStyle(IStyle inline) { _s = inline; }
        private static bool Set(StyleKeyword k) => k == StyleKeyword.Undefined;

        public DisplayStyle display => Set(_s.display.keyword) ? _s.display.value : DisplayStyle.Flex;
        public float opacity => Set(_s.opacity.keyword) ? _s.opacity.value : 1f;
        public Vector3 translate => Set(_s.translate.keyword)
            ? new Vector3(_s.translate.value.x.Pixels, _s.translate.value.y.Pixels, _s.translate.value.z) : new Vector3(0f, 0f, 0f);
        public Scale scale => Set(_s.scale.keyword) ? _s.scale.value : new Scale(new Vector3(1f, 1f, 1f));
        public Vector3 transformOrigin => Set(_s.transformOrigin.keyword)
            ? new Vector3(_s.transformOrigin.value.x.Pixels, _s.transformOrigin.value.y.Pixels, _s.transformOrigin.value.z) : new Vector3(0f, 0f, 0f);
    }
}
