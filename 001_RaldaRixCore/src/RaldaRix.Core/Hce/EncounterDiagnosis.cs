namespace RaldaRix.Core.Hce;

/// <summary>CIE-10 asociado a la atención.</summary>
public sealed record EncounterDiagnosis(
    string Code,
    string Text,
    DiagnosisType Type = DiagnosisType.Presuntivo);
