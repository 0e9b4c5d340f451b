// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>A span of text; the style calls are the generic extensions of <see cref="TextSpanDescriptorExtensions"/>.</summary>
public class TextSpanDescriptor
{
    internal readonly Span Span;
    internal TextSpanDescriptor(Span span) => Span = span;
}

/// <summary>The page number or page count, styled like a span.</summary>
public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal TextPageNumberDescriptor(Span span) : base(span) { }
}

/// <summary>A text block of one span (<c>Text(string)</c>): span style plus block alignment.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    readonly TextBlock block;
    internal TextBlockDescriptor(TextBlock block, Span span) : base(span) => this.block = block;

    public TextBlockDescriptor AlignLeft() { block.AlignX = 0; return this; }
    public TextBlockDescriptor AlignCenter() { block.AlignX = 0.5f; return this; }
    public TextBlockDescriptor AlignRight() { block.AlignX = 1; return this; }
    public TextBlockDescriptor Justify() { block.Justify = true; return this; }
    /// <summary>At most this many lines; the last one cut ends with "…".</summary>
    public TextBlockDescriptor ClampLines(int lines) { block.Clamp = lines; return this; }
}

/// <summary>A text block of several spans (<c>Text(t => …)</c>).</summary>
public sealed class TextDescriptor
{
    readonly TextBlock block;
    internal TextDescriptor(TextBlock block) => this.block = block;

    public TextSpanDescriptor Span(string? text) => new(Add(new Span { Text = text ?? "" }));
    public TextPageNumberDescriptor CurrentPageNumber() => new(Add(new Span { Number = PageNumber.Current }));
    public TextPageNumberDescriptor TotalPages() => new(Add(new Span { Number = PageNumber.Total }));
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => block.BlockStyle = handler(TextStyle.Empty);
    public void AlignLeft() => block.AlignX = 0;
    public void AlignCenter() => block.AlignX = 0.5f;
    public void AlignRight() => block.AlignX = 1;
    public void Justify() => block.Justify = true;
    public void ClampLines(int lines) => block.Clamp = lines;

    Span Add(Span span)
    {
        block.Spans.Add(span);
        return span;
    }
}

/// <summary>Style calls on spans; generic so a chain keeps its descriptor type (<c>Text(x).FontSize(7).AlignRight()</c>).</summary>
public static class TextSpanDescriptorExtensions
{
    static T Set<T>(this T d, Action<TextStyle> change) where T : TextSpanDescriptor
    {
        change(d.Span.Style);
        return d;
    }

    public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => d.Set(s => s.Size = value);
    public static T FontColor<T>(this T d, Color value) where T : TextSpanDescriptor => d.Set(s => s.Color = value);
    public static T LineHeight<T>(this T d, float? value) where T : TextSpanDescriptor => d.Set(s => s.Height = value);
    /// <summary>Extra space between letters, in em.</summary>
    public static T LetterSpacing<T>(this T d, float value) where T : TextSpanDescriptor => d.Set(s => s.Spacing = value);
    public static T Italic<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Italic = true);
    public static T ExtraLight<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 200);
    public static T Light<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 300);
    public static T NormalWeight<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 400);
    public static T Medium<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 500);
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 600);
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 700);
    public static T ExtraBold<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 800);
    public static T Black<T>(this T d) where T : TextSpanDescriptor => d.Set(s => s.Weight = 900);
}
