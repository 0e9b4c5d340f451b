namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Sin reconocimiento de texto: las páginas escaneadas se leen vacías.
/// </summary>
public sealed class NoPdfPageOcr : IPdfPageOcr
{
    /// <summary>
    /// Callers reading pages despite this get empty text, never an error.
    /// </summary>
    public bool Available => false;

    public string? Problem => null;

    public Task<string> ReadPageAsync(byte[] pdf, int pageNumber, CancellationToken ct) =>
        Task.FromResult("");
}
