// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): inline style values; they are kept, and the
// lengths feed the stand-in's layout (VisualElement.layout/worldBound).
namespace UnityEngine.UIElements
{
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    /// <summary>
    /// These enums (with Align and Justify) have fewer members than Unity's, so their numeric
    /// values can differ; Row is 1 here but 2 in Unity.
    /// </summary>
    public enum FlexDirection { Column, Row }
    public enum Align { Auto, Center }
    public enum Justify { FlexStart, SpaceBetween }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new(value);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct StyleLength
    {
        public Length value; internal bool isSet;
        public StyleLength(Length v) { value = v; isSet = true; }
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(float v) => new(v);
    }
    /// <summary>
    /// These style types carry no keyword, so an unset value reads as its zero value, unlike Unity,
    /// where an unset inline style is marked as not set.
    /// </summary>
    public struct StyleFloat { public float value; public static implicit operator StyleFloat(float v) => new() { value = v }; }
    public struct StyleColor { public Color value; public static implicit operator StyleColor(Color v) => new() { value = v }; }
    public struct StyleEnum<T> where T : struct { public T value; public static implicit operator StyleEnum<T>(T v) => new() { value = v }; }
    public struct Background { public Texture2D texture; public RenderTexture renderTexture; public static Background FromRenderTexture(RenderTexture t) => new() { renderTexture = t }; }
    public struct StyleBackground { public Background value; public StyleBackground(Texture2D v) { value = new() { texture = v }; } public StyleBackground(Background v) { value = v; } }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleFloat flexShrink { get; set; }
    }

    /// <summary>
    /// Only left, top, width, height, minWidth and minHeight are ever read, by
    /// VisualElement.layout; display, position, padding, right and flex values are stored but
    /// change nothing, unlike Unity.
    /// </summary>
    class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleFloat flexShrink { get; set; }
    }
}
