namespace RaldaRix.Core.Hce;

/// <summary>Orden médica puntual (medicamento, procedimiento, etc.).</summary>
public sealed record ClinicalOrder(OrderKind Kind, string Text, string? Notes = null);
