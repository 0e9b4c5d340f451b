// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>The fluent calls on a container: each puts an element into the slot and returns the element's own slot.</summary>
public static class ElementExtensions
{
    static T Put<T>(this IContainer x, T element) where T : Element => ((Container)x).Set(element);

    public static void Element(this IContainer x, Action<IContainer> handler) => handler(x);

    // Layout
    public static void Column(this IContainer x, Action<ColumnDescriptor> handler) => handler(new ColumnDescriptor(x.Put(new Column())));
    public static void Row(this IContainer x, Action<RowDescriptor> handler) => handler(new RowDescriptor(x.Put(new Row())));
    public static void Layers(this IContainer x, Action<LayersDescriptor> handler) => handler(new LayersDescriptor(x.Put(new Layers())));
    public static void Table(this IContainer x, Action<TableDescriptor> handler) => handler(new TableDescriptor(x.Put(new Table())));
    public static void Inlined(this IContainer x, Action<InlinedDescriptor> handler) => handler(new InlinedDescriptor(x.Put(new Inlined())));

    // Content
    public static TextBlockDescriptor Text(this IContainer x, string? text)
    {
        var block = x.Put(new TextBlock());
        var span = new Span { Text = text ?? "" };
        block.Spans.Add(span);
        return new TextBlockDescriptor(block, span);
    }

    public static void Text(this IContainer x, Action<TextDescriptor> handler) => handler(new TextDescriptor(x.Put(new TextBlock())));
    public static ImageDescriptor Image(this IContainer x, byte[] data) => new(x.Put(new Elements.Image(data)));
    public static SvgImageDescriptor Svg(this IContainer x, string svg) => new(x.Put(new Elements.Svg(svg, null)));
    public static SvgImageDescriptor Svg(this IContainer x, Func<Size, string> svg) => new(x.Put(new Elements.Svg(null, svg)));
    public static LineDescriptor LineHorizontal(this IContainer x, float thickness) => new(x.Put(new Line(thickness)));

    // Padding
    public static IContainer Padding(this IContainer x, float value) => x.Put(new Padding(value, value, value, value));
    public static IContainer PaddingHorizontal(this IContainer x, float value) => x.Put(new Padding(value, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer x, float value) => x.Put(new Padding(0, value, 0, value));
    public static IContainer PaddingTop(this IContainer x, float value) => x.Put(new Padding(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer x, float value) => x.Put(new Padding(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer x, float value) => x.Put(new Padding(value, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer x, float value) => x.Put(new Padding(0, 0, value, 0));

    // Size
    public static IContainer Width(this IContainer x, float value) => x.Put(new Constrained { MinW = value, MaxW = value });
    public static IContainer Height(this IContainer x, float value) => x.Put(new Constrained { MinH = value, MaxH = value });
    public static IContainer MinHeight(this IContainer x, float value) => x.Put(new Constrained { MinH = value });
    public static IContainer MaxHeight(this IContainer x, float value) => x.Put(new Constrained { MaxH = value });
    public static IContainer ExtendVertical(this IContainer x) => x.Put(new ExtendVertical());
    public static IContainer Unconstrained(this IContainer x) => x.Put(new Unconstrained());
    public static IContainer ScaleToFit(this IContainer x) => x.Put(new ScaleToFit());

    // Alignment
    public static IContainer AlignLeft(this IContainer x) => x.Put(new Align { X = 0 });
    public static IContainer AlignCenter(this IContainer x) => x.Put(new Align { X = 0.5f });
    public static IContainer AlignRight(this IContainer x) => x.Put(new Align { X = 1 });
    public static IContainer AlignTop(this IContainer x) => x.Put(new Align { Y = 0 });
    public static IContainer AlignMiddle(this IContainer x) => x.Put(new Align { Y = 0.5f });
    public static IContainer AlignBottom(this IContainer x) => x.Put(new Align { Y = 1 });

    // Transformations
    public static IContainer TranslateX(this IContainer x, float value) => x.Put(new Transform(value, 0, 0));
    public static IContainer TranslateY(this IContainer x, float value) => x.Put(new Transform(0, value, 0));
    /// <summary>Same as <see cref="TranslateX"/>.</summary>
    public static IContainer OffsetX(this IContainer x, float value) => x.TranslateX(value);
    /// <summary>Same as <see cref="TranslateY"/>.</summary>
    public static IContainer OffsetY(this IContainer x, float value) => x.TranslateY(value);
    public static IContainer Rotate(this IContainer x, float degrees) => x.Put(new Transform(0, 0, degrees));
    public static IContainer RotateLeft(this IContainer x) => x.Put(new Transform(0, 0, 0, left: true));

    // Paging
    public static IContainer ShowOnce(this IContainer x) => x.Put(new Paging { Kind = Paging.Rule.ShowOnce });
    public static IContainer SkipOnce(this IContainer x) => x.Put(new Paging { Kind = Paging.Rule.SkipOnce });
    public static IContainer ShowEntire(this IContainer x) => x.Put(new Paging { Kind = Paging.Rule.ShowEntire });
    public static IContainer EnsureSpace(this IContainer x, float minHeight) => x.Put(new Paging { Kind = Paging.Rule.EnsureSpace, MinSpace = minHeight });

    // Box: consecutive calls style the same box.
    static Box Box(this IContainer x) => x is Box { Child: null } box ? box : x.Put(new Box());
    public static IContainer Background(this IContainer x, Color color) { var b = x.Box(); b.Fill = color; return b; }
    public static IContainer BackgroundLinearGradient(this IContainer x, float angle, params Color[] colors) { var b = x.Box(); (b.GradientAngle, b.Gradient) = (angle, colors); return b; }
    public static IContainer Border(this IContainer x, float value) { var b = x.Box(); b.Left = b.Top = b.Right = b.Bottom = value; return b; }
    public static IContainer BorderTop(this IContainer x, float value) { var b = x.Box(); b.Top = value; return b; }
    public static IContainer BorderBottom(this IContainer x, float value) { var b = x.Box(); b.Bottom = value; return b; }
    public static IContainer BorderLeft(this IContainer x, float value) { var b = x.Box(); b.Left = value; return b; }
    public static IContainer BorderColor(this IContainer x, Color color) { var b = x.Box(); b.Stroke = color; return b; }
    public static IContainer CornerRadius(this IContainer x, float value) { var b = x.Box(); b.Radius = value; return b; }
}
