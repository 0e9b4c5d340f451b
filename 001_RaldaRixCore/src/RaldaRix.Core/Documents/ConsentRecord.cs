namespace RaldaRix.Core.Documents;

/// <summary>
/// What a consent receipt states. A record without the patient's name is one whose acceptance
/// stayed in the professional's browser (<see cref="InBrowser"/>).
/// </summary>
public sealed record ConsentRecord
{
    public required string Id { get; init; }
    public required Prescriber Prescriber { get; init; }
    public required Establishment Establishment { get; init; }
    /// <summary>
    /// Only a null PatientName makes the record InBrowser. DocumentType and DocumentNumber are not
    /// checked.
    /// </summary>
    public string? PatientName { get; init; }
    public string? DocumentType { get; init; }
    public string? DocumentNumber { get; init; }
    public required DateTime AcceptedAtLima { get; init; }
    /// <summary>
    /// This default applies only when the initializer leaves Channel out. Setting it to null keeps
    /// it null.
    /// </summary>
    public string? Channel { get; init; } = "Página de videollamada de RaldaRix";
    public required IReadOnlyList<ConsentBox> Boxes { get; init; }
    public required string TextVersion { get; init; }
    public string? TextSha256 { get; init; }
    public string? Text { get; init; }
    public string? PatientClock { get; init; }
    public string? Place { get; init; }
    public required DateTime GeneratedAtLima { get; init; }

    /// <summary>The patient's name and document did not come with the record.</summary>
    public bool InBrowser => PatientName == null;
}
