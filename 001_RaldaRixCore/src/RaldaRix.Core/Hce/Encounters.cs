using RaldaRix.Core.Documents;

namespace RaldaRix.Core.Hce;

/// <summary>
/// Una enmienda a una nota <b>ya firmada</b>: nunca se edita la nota original, se le
/// agregan enmiendas una por una, en orden.
/// </summary>
public sealed record EncounterAddendum(string Id, DateTime At, string By, string Text);

/// <summary>
/// Control de asistencia: el <b>contacto clínico entre un paciente y el consultorio</b>.
/// Un <see cref="Encounter"/> nace cuando el paciente llega, pasa a atención cuando entra
/// a consulta, recibe la nota SOAP durante la atención y se cierra o se anula.
/// </summary>
public sealed record Encounter
{
    /// <summary>
    /// Id and PatientId are required, so every initializer must set them.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Número visible del encuentro. Vacío hasta que se asigne.</summary>
    public string Number { get; init; } = "";

    public required string PatientId { get; init; }
    /// <summary>
    /// Unless set, a new encounter starts waiting and in person.
    /// </summary>
    public EncounterStatus Status { get; init; } = EncounterStatus.EnEspera;
    public EncounterKind Kind { get; init; } = EncounterKind.Presencial;

    /// <summary>Campo libre de servicio ("Medicina general", "Licencia médica", etc.).</summary>
    public string? Service { get; init; }

    /// <summary>Médico asignado.</summary>
    public string? AssignedTo { get; init; }
    public string? AssignedName { get; init; }

    /// <summary>
    /// If not set, this stays DateTime.MinValue, since it is not nullable.
    /// </summary>
    public DateTime OpenedAt { get; init; }
    public string? OpenedBy { get; init; }

    /// <summary>Cuando el médico llamó al paciente e inició la atención propiamente dicha.</summary>
    public DateTime? StartedAt { get; init; }

    /// <summary>Cuando se firmó la nota y el encuentro quedó cerrado.</summary>
    public DateTime? ClosedAt { get; init; }
    public string? ClosedBy { get; init; }
    public string? ClosedBySignature { get; init; }

    /// <summary>
    /// The annulment fields stay null unless the encounter was annulled.
    /// </summary>
    public DateTime? AnnulledAt { get; init; }
    public string? AnnulledBy { get; init; }
    public string? AnnulReason { get; init; }

    /// <summary>Signos vitales de la atención.</summary>
    public Vitals? Vitals { get; init; }

    // ─── nota SOAP ───
    public string? Reason { get; init; }
    /// <summary>Tiempo de enfermedad.</summary>
    public string? IllnessTime { get; init; }
    public string? History { get; init; }
    public string? BiologicalFunctions { get; init; }
    public string? Exam { get; init; }
    /// <summary>
    /// Collections default to empty arrays, so a record built without them reads as empty rather
    /// than null.
    /// </summary>
    public IReadOnlyList<EncounterDiagnosis> Diagnoses { get; init; } = Array.Empty<EncounterDiagnosis>();
    public string? Plan { get; init; }
    public string? Treatment { get; init; }
    /// <summary>Ítems de receta — la lista de <see cref="PrescriptionItem"/> ya existente.</summary>
    public IReadOnlyList<PrescriptionItem> Prescription { get; init; } = Array.Empty<PrescriptionItem>();
    public string? PrescriptionNotes { get; init; }

    /// <summary>Exámenes / derivaciones del encuentro.</summary>
    public IReadOnlyList<ClinicalOrder> Orders { get; init; } = Array.Empty<ClinicalOrder>();
    public LeaveIndication? Leave { get; init; }
    public DateOnly? NextVisit { get; init; }
    public string? Referral { get; init; }

    public bool Sensitive { get; init; }

    // ─── metadata ───
    public string? Notes { get; init; }
    /// <summary>
    /// Addenda are kept in the order they were added.
    /// </summary>
    public IReadOnlyList<EncounterAddendum> Addenda { get; init; } = Array.Empty<EncounterAddendum>();
    public DateTime UpdatedAt { get; init; }

    /// <summary>Versión del registro.</summary>
    public int Rev { get; init; }

    /// <summary>
    /// True only while waiting or in care. Both closed and annulled encounters count as not open.
    /// </summary>
    public bool IsOpen => Status is EncounterStatus.EnEspera or EncounterStatus.EnAtencion;

    /// <summary>
    /// Any status other than the three named, including values outside the enum, is labeled
    /// "Anulada".
    /// </summary>
    public static string StatusLabel(EncounterStatus s) => s switch
    {
        EncounterStatus.EnEspera => "En espera",
        EncounterStatus.EnAtencion => "En atención",
        EncounterStatus.Cerrada => "Cerrada",
        _ => "Anulada",
    };
}
