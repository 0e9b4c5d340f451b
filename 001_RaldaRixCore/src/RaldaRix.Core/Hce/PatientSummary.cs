namespace RaldaRix.Core.Hce;

/// <summary>Vista ligera del paciente para exponer al repositorio de búsqueda.</summary>
public sealed record PatientSummary(
    string Id,
    string DocumentType,
    string DocumentNumber,
    string RecordNumber,
    string ListName,
    DateOnly? BirthDate,
    string? Sex,
    string? Phone,
    DateTime? LastEncounterAt);
