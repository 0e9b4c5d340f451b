namespace RaldaRix.Core.Knowledge;

/// <summary>Reads one rendered PDF page when its words cannot be taken as drawn.</summary>
public interface IPdfPageOcr
{
    bool Available { get; }
    string? Problem { get; }
    /// <summary>
    /// The result is nullable, so a page may yield no text.
    /// </summary>
    Task<string?> ReadPageAsync(byte[] pdf, int pageNumber, CancellationToken ct);
}
