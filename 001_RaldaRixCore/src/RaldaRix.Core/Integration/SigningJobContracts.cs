/*
 * Records for the engine's signing result and for the PDF, signature box and signer details it and
 * job documents carry.
 */
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Integration;

/// <summary>Resultado de firma enviado por el Motor al cerrar un asistente (v1).</summary>
public sealed record SigningJobResult
{
    /// <summary>
    /// Defaults to 1, the contract version.
    /// </summary>
    public int Version { get; init; } = 1;
    public string JobId { get; init; } = "";
    public JobSigner? Signer { get; init; }
    public string? Engine { get; init; } = "RaldaRix Engine 0.1";
    public DateTimeOffset CompletedAt { get; init; }
    public List<JobDocumentResult> Documents { get; init; } = [];
}

public sealed record JobPdf
{
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
}

public sealed record JobSignatureBox
{
    public int Page { get; init; }
    /// <summary>
    /// Initialized with null!, so a box built without Rect holds null despite the non-nullable
    /// type.
    /// </summary>
    public float[] Rect { get; init; } = null!;
}

public sealed record JobSigner
{
    public string Name { get; init; } = "";
    public string? Issuer { get; init; }
    public string? SerialNumber { get; init; }
    public DateTimeOffset? NotAfter { get; init; }
}
