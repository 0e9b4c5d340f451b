namespace RaldaRix.Core.Hce;

/// <summary>Indicación de licencia o reposo médico.</summary>
public sealed record LeaveIndication(DateOnly From, DateOnly To, string? Observations = null);
