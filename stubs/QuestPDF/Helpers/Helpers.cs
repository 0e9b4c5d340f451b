// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;
}

/// <summary>Standard page sizes (ISO 216, in points).</summary>
public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
    public static PageSize A5 => new(419.53f, 595.28f);
}

/// <summary>Named colours.</summary>
public static class Colors
{
    public static Color White => "#FFFFFF";
}
