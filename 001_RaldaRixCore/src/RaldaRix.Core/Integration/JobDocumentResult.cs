using System;
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Integration;

/// Resultado de firma de un documento dentro del manifiesto de retorno.
public sealed record JobDocumentResult
{
    /// <summary>
    /// Defaults to empty rather than null, so a result built without these values still serializes
    /// them as strings.
    /// </summary>
    public string DocumentId { get; init; } = "";
    public string Status { get; init; } = "";
    public string? VerificationId { get; init; }
    public string? VerificationUrl { get; init; }
    public string? Sha256 { get; init; }
    public string? FileName { get; init; }
    public DateTimeOffset? SignedAt { get; init; }
    public string? Error { get; init; }
}
