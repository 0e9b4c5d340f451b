// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Global settings. The licence is stored and has no effect here.</summary>
public static class Settings
{
    /// <summary>The licence the caller declares.</summary>
    public static LicenseType? License { get; set; }
}
