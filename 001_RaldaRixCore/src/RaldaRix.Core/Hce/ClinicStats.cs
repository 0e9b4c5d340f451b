/*
 * Immutable records holding a clinic statistics summary: integer totals plus count lists keyed by
 * diagnosis, name and day.
 */
namespace RaldaRix.Core.Hce;

public sealed record DiagnosisCount(string Code, string Text, int Count);
public sealed record NameCount(string Name, int Count);
public sealed record DayCount(DateOnly Day, int Count);

/// <summary>
/// Record equality compares the three lists by reference, not by their contents.
/// </summary>
public sealed record ClinicStats(
    int Patients,
    int NewPatients,
    int Encounters,
    int Closed,
    int Annulled,
    IReadOnlyList<DiagnosisCount> TopDiagnoses,
    IReadOnlyList<NameCount> ByProfessional,
    IReadOnlyList<DayCount> ByDay);
