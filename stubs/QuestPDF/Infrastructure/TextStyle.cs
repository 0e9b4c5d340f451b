// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
namespace QuestPDF.Infrastructure;

/// <summary>
/// A text style: every field is optional and a style laid over another keeps the other's
/// values where it has none (built-in default, page default, block default, span).
/// </summary>
public sealed class TextStyle
{
    internal float? Size;
    internal Color? Color;
    internal string[]? Families;
    internal int? Weight;
    internal bool? Italic;
    internal float? Height;
    internal float? Spacing;

    internal static readonly TextStyle Empty = new();
    internal static readonly TextStyle Default = new()
    {
        Size = 12, Color = "#000000", Families = ["Lato"], Weight = 400, Italic = false, Spacing = 0,
    };

    public TextStyle FontSize(float value) => With(s => s.Size = value);
    public TextStyle FontColor(Color value) => With(s => s.Color = value);
    public TextStyle FontFamily(params string[] values) => With(s => s.Families = values);
    public TextStyle LineHeight(float? value) => With(s => s.Height = value);

    TextStyle With(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }

    /// <summary>This style with <paramref name="top"/> laid over it.</summary>
    internal TextStyle Under(TextStyle? top) => top is null ? this : new()
    {
        Size = top.Size ?? Size, Color = top.Color ?? Color, Families = top.Families ?? Families,
        Weight = top.Weight ?? Weight, Italic = top.Italic ?? Italic, Height = top.Height ?? Height,
        Spacing = top.Spacing ?? Spacing,
    };
}
