// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>
/// A document of pages. Drawing runs twice: a first run on a canvas that draws nothing counts the
/// pages (for <c>TotalPages</c>); the second, on a fresh layout tree, draws the PDF or the images.
/// </summary>
public sealed class Document : IDocument
{
    readonly Action<IDocumentContainer> build;
    DocumentMetadata metadata = new();

    Document(Action<IDocumentContainer> build) => this.build = build;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    public Document WithMetadata(DocumentMetadata value)
    {
        metadata = value;
        return this;
    }

    public byte[] GeneratePdf()
    {
        var total = CountPages();
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
        {
            Title = metadata.Title, Author = metadata.Author, Creator = metadata.Creator, Producer = metadata.Producer,
        }))
        {
            Render(total, (w, h) => pdf.BeginPage(w, h), _ => pdf.EndPage());
            pdf.Close();
        }
        return stream.ToArray();
    }

    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
    {
        var total = CountPages();
        var scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        SKSurface? surface = null;
        Render(total, (w, h) =>
        {
            surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            return surface.Canvas;
        }, _ =>
        {
            using var image = surface!.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(png.ToArray());
            surface.Dispose();
        });
        return images;
    }

    int CountPages()
    {
        var pages = 0;
        Render(0, (w, h) => new SKNoDrawCanvas((int)w, (int)h), canvas => { canvas.Dispose(); pages++; });
        return pages;
    }

    /// <summary>Lays out and draws every page on the canvases <paramref name="begin"/> gives.</summary>
    void Render(int total, Func<float, float, SKCanvas> begin, Action<SKCanvas> end)
    {
        var pages = new Pages();
        build(pages);
        var c = new Ctx { TotalPages = total };
        foreach (var page in pages.List) page.Render(c, begin, end);
    }

    sealed class Pages : IDocumentContainer
    {
        internal readonly List<PageDescriptor> List = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            List.Add(page);
        }
    }
}

/// <summary>One page layout: size, margins, colour, default text style and its slots (background, header, content, footer, foreground).</summary>
public sealed class PageDescriptor
{
    const int MaxPages = 500;
    float width = Helpers.PageSizes.A4.Width, height = Helpers.PageSizes.A4.Height, left, top, right, bottom;
    bool continuous;
    Color? color;
    TextStyle style = TextStyle.Empty;
    readonly Container background = new(), foreground = new(), header = new(), content = new(), footer = new();

    public void Size(float width, float height, Unit unit = Unit.Point) => (this.width, this.height) = (width, height);
    public void Size(Helpers.PageSize size) => Size(size.Width, size.Height);
    /// <summary>A page of this width as tall as its content (one page).</summary>
    public void ContinuousSize(float width) => (this.width, continuous) = (width, true);
    public void Margin(float value) => left = top = right = bottom = value;
    public void MarginHorizontal(float value) => left = right = value;
    public void MarginTop(float value) => top = value;
    public void MarginBottom(float value) => bottom = value;
    public void PageColor(Color value) => color = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => style = handler(TextStyle.Empty);
    public IContainer Background() => background;
    public IContainer Foreground() => foreground;
    public IContainer Header() => header;
    public IContainer Content() => content;
    public IContainer Footer() => footer;

    static float HeightOf(Plan p) => p.Wraps ? 0 : p.H;

    internal void Render(Ctx c, Func<float, float, SKCanvas> begin, Action<SKCanvas> end)
    {
        c.Style = TextStyle.Default.Under(style);
        var w = width - left - right;
        var h = height;
        if (continuous)
        {
            var free = new Infrastructure.Size(w, Element.Huge);
            h = top + bottom + HeightOf(header.Measure(free, c)) + HeightOf(content.Measure(free, c)) + HeightOf(footer.Measure(free, c));
        }
        for (var done = false; !done;)
        {
            c.Page++;
            var canvas = c.Canvas = begin(width, h);
            if (color is { } k) canvas.DrawColor(k.Sk);
            var page = new Infrastructure.Size(width, h);
            background.Draw(page, c);
            var inner = new Infrastructure.Size(w, h - top - bottom);
            var hh = HeightOf(header.Measure(inner, c));
            var fh = HeightOf(footer.Measure(inner, c));
            var body = new Infrastructure.Size(w, Math.Max(0, inner.Height - hh - fh));
            var plan = content.Measure(body, c);
            Element.DrawAt(header, left, top, new Infrastructure.Size(w, hh), c);
            // Where content cannot fit even on an empty page, QuestPDF throws a
            // DocumentLayoutException; this stub instead draws that content clipped to the body
            // area and keeps going.
            if (plan.Wraps)
            {
                // Nothing fits on an empty page: draw the rest whole (it overflows) rather than loop.
                canvas.Save();
                canvas.ClipRect(SKRect.Create(left, top + hh, w, body.Height));
                var whole = content.Measure(new Infrastructure.Size(w, Element.Huge), c).H;
                Element.DrawAt(content, left, top + hh, new Infrastructure.Size(w, Math.Max(whole, body.Height)), c);
                canvas.Restore();
            }
            else Element.DrawAt(content, left, top + hh, body, c);
            Element.DrawAt(footer, left, h - bottom - fh, new Infrastructure.Size(w, fh), c);
            foreground.Draw(page, c);
            end(canvas);
            done = plan.Kind != Fit.Partial || c.Page >= MaxPages;
        }
    }
}
