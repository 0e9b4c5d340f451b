namespace RaldaRix.Core.Integration;

/// <summary>Un fallo del puente de integración, como una dirección no válida.</summary>
public sealed class IntegrationException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Documento de un trabajo ya reconocido, con su PDF sin firmar y las opciones para firmarlo.
/// </summary>
public sealed record PreparedDocument(
    JobDocument Source,
    string VerificationId,
    string VerificationUrl,
    byte[] UnsignedPdf,
    Signing.SignOptions Options)
{
    /// <summary>
    /// An explicit Title always wins; otherwise the label comes from Type, and any other or null
    /// Type falls back to the generic "Documento" label.
    /// </summary>
    public string Title => Source.Title ?? Source.Type switch
    {
        "receta" => $"Receta {Source.DocumentId}",
        "descanso" => $"Descanso médico {Source.DocumentId}",
        _ => $"Documento {Source.DocumentId}",
    };

    /// <summary>
    /// The name is DocumentId plus ".pdf", so "R-12" becomes "R-12.pdf".
    /// </summary>
    public string FileName => Source.DocumentId + ".pdf";
}

/// <summary>Constancia de confirmación humana de un trabajo de firma.</summary>
public sealed record HumanConfirmation(string JobId, int DocumentCount, DateTimeOffset ConfirmedAt);

/// <summary>Trabajo firmado en su totalidad y listo para devolverse al origen.</summary>
public sealed record SignedJob(SigningJobResult Result, IReadOnlyDictionary<string, byte[]> Files);
