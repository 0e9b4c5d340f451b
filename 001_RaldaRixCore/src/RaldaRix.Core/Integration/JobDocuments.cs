using System.Text.Json.Serialization;

namespace RaldaRix.Core.Integration;

/// <summary>
/// Documento declarado por el asistente dentro de una solicitud de firma (v1).
/// </summary>
public sealed record JobDocument
{
    public string DocumentId { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Read by RegistryKind only when Type is neither prescription nor sick leave; e.g. Type "pdf"
    /// with Kind null registers as "documento".
    /// </summary>
    public string? Kind { get; init; }
    public string? Title { get; init; }
    public JobPatient? Patient { get; init; }
    public DateTimeOffset? IssuedAt { get; init; }
    public string? Place { get; init; }
    public string? DiagnosisCie10 { get; init; }
    public string? DiagnosisText { get; init; }
    public List<JobPrescriptionItem>? Items { get; init; }
    public string? Instructions { get; init; }
    public int? ValidDays { get; init; }
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public string? Observations { get; init; }
    public JobPdf? Pdf { get; init; }
    public JobSignatureBox? Signature { get; init; }

    /// <summary>
    /// Exact case-sensitive match, so "PDF" does not count as a PDF document.
    /// </summary>
    [JsonIgnore] public bool IsPdf => Type == JobDocumentTypes.Pdf;

    /// <summary>Tipo documental canónico para registrar y automatizar.</summary>
    [JsonIgnore]
    public string RegistryKind => Type switch
    {
        JobDocumentTypes.Prescription => "receta",
        JobDocumentTypes.SickLeave => "descanso",
        _ => Kind ?? "documento"
    };
}

/// <summary>Resultado simplificado en el callback (sin firma declarada por el asistente).</summary>
public sealed record JobResultTarget
{
    public string Url { get; init; } = "";
}
