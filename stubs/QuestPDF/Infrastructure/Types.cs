// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
namespace QuestPDF.Infrastructure;

/// <summary>A width and height in points.</summary>
public readonly struct Size(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;
}

/// <summary>Units of length; only points are used.</summary>
public enum Unit { Point }

/// <summary>The licence kinds callers declare.</summary>
public enum LicenseType { Community, Professional }

/// <summary>Raster formats of <see cref="IDocument.GenerateImages"/>.</summary>
public enum ImageFormat { Png }

/// <summary>Settings of the page images.</summary>
public sealed class ImageGenerationSettings
{
    /// <summary>
    /// Only PNG exists in this stub, whereas QuestPDF also offers JPEG and WebP.
    /// </summary>
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    /// <summary>Pixels per inch (72 gives one pixel per point).</summary>
    public int RasterDpi { get; set; } = 288;
}

/// <summary>Metadata written into the PDF.</summary>
public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
}

/// <summary>A slot of the layout tree that receives one element.</summary>
public interface IContainer;

/// <summary>The document's pages, declared through <c>Page</c>.</summary>
public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>A document ready to draw.</summary>
public interface IDocument
{
    /// <summary>The document as PDF bytes.</summary>
    byte[] GeneratePdf();
    /// <summary>One encoded image per page.</summary>
    IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings);
}
