namespace RaldaRix.Core.Hce;

/// <summary>Read-only queue entry — encounter joined with its patient, for the UI.</summary>
public sealed record QueueItem(
    string EncounterId,
    string Number,
    EncounterStatus Status,
    EncounterKind Kind,
    string Service,
    string? AssignedTo,
    string AssignedName,
    DateTime OpenedAt,
    DateTime? StartedAt,
    DateTime? ClosedAt,
    bool HasTriage,
    string PatientId,
    string PatientName,
    string PatientDocument,
    DateOnly? BirthDate,
    string Sex,
    string Reason,
    bool HasAllergies);
