namespace RaldaRix.Core.Hce;

/// <summary>
/// Metadata of one stored document — no bytes.
/// </summary>
public sealed record PatientDocument
{
    public required string Id { get; init; }
    public required string PatientId { get; init; }

    /// <summary>Encounter the document was attached to; null for patient-level files.</summary>
    public string? EncounterId { get; init; }

    /// <summary>
    /// Otro is the kind when none is set.
    /// </summary>
    public PatientDocumentKind Kind { get; init; } = PatientDocumentKind.Otro;

    /// <summary>Free title.</summary>
    public string Title { get; init; } = "";

    public string FileName { get; init; } = "";
    /// <summary>
    /// Without a given type, the document is treated as PDF.
    /// </summary>
    public string Mime { get; init; } = "application/pdf";
    /// <summary>
    /// This is a size only; the record never carries the file content.
    /// </summary>
    public long Bytes { get; init; }

    /// <summary>Hex SHA-256 of the original bytes — the integrity anchor.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>True when the bytes are a signed PDF.</summary>
    public bool Signed { get; init; }

    /// <summary>Public verification id when <see cref="Signed"/>, else null.</summary>
    public string? VerificationId { get; init; }

    /// <summary>True once the bytes are present; false = remote, on demand.</summary>
    public bool Uploaded { get; init; }

    /// <summary>Chart section or empty for a loose file.</summary>
    public string Section { get; init; } = "";

    public DateTime CreatedAt { get; init; }
    public string CreatedBy { get; init; } = "";
}
