using RaldaRix.Core.Agenda;

namespace RaldaRix.Shared.Services;

/// <summary>Un medicamento de la receta mientras se escribe.</summary>
public sealed class RxItem
{
    public string Brand { get; set; } = "";
    public string Dci { get; set; } = "";
    public string Concentration { get; set; } = "";
    public string Form { get; set; } = "";
    public string Category { get; set; } = "";
    public string Dose { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string Duration { get; set; } = "";
    public string? Route { get; set; }
    public string Quantity { get; set; } = "";
    /// <summary>La cantidad la calculó el programa (de la dosis, la frecuencia y la duración), no el médico.</summary>
    public bool QuantityAuto { get; set; }
}

/// <summary>Un medicamento del catálogo agrupado por DCI, concentración y forma, con sus marcas.</summary>
public sealed record DrugChoice(string Dci, string Concentration, string Form, int Products, bool HasGeneric,
    IReadOnlyList<string> Brands, string Category = "");

/// <summary>La receta a medio escribir.</summary>
public sealed class RxForm
{
    public string Patient { get; set; } = "";
    public string Doc { get; set; } = "";
    public int? Age { get; set; }
    public string Sex { get; set; } = "";
    public string Dx { get; set; } = "";
    public string Cie { get; set; } = "";
    public List<RxItem> Items { get; set; } = [];
    public string Instructions { get; set; } = "";
    public int ValidDays { get; set; } = 30;
    /// <summary>La pregunta en la que va el asistente; -1 es la primera pantalla (dictar, foto, escribir o llenar paso a paso).</summary>
    public int Question { get; set; } = -1;
    /// <summary>Cómo se llenó: «manual» o «dictado».</summary>
    public string Method { get; set; } = "manual";
    public bool Dictated { get; set; }
    public DateTime? StartedAt { get; set; }
    public string? AppointmentId { get; set; }
    public bool Teleconsult { get; set; }
    /// <summary>Se escribe durante una videollamada: al emitirla se le puede mandar al paciente.</summary>
    public bool InCall { get; set; }
    /// <summary>Se fue a abrir la firma y, al volver, se firma.</summary>
    public bool PendingSign { get; set; }
}

/// <summary>El descanso médico a medio escribir.</summary>
public sealed class LeaveForm
{
    public const int MaxDays = 365;

    public string Patient { get; set; } = "";
    public string Doc { get; set; } = "";
    public int? Age { get; set; }
    public string Sex { get; set; } = "";
    public string Dx { get; set; } = "";
    public string Cie { get; set; } = "";
    public string Obs { get; set; } = "";
    /// <summary>El primer día del descanso.</summary>
    public DateOnly From { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>Se eligió «Otra fecha» en vez de hoy o ayer.</summary>
    public bool CustomFrom { get; set; }
    public int? Days { get; set; }
    /// <summary>El último día, contando el primero.</summary>
    public DateOnly To => From.AddDays(Math.Max(1, Days ?? 1) - 1);
    public int Question { get; set; }
    public bool Started { get; set; }
    public DateTime? StartedAt { get; set; }
    public string? AppointmentId { get; set; }
    public bool Teleconsult { get; set; }
    public bool InCall { get; set; }
    public bool PendingSign { get; set; }

    /// <summary>Lo que está mal de la fecha de inicio: no empieza antes de un mes atrás ni después de un mes adelante.</summary>
    public string? FromProblem(DateOnly today)
        => From < today.AddMonths(-1) ? "El descanso no puede empezar hace más de un mes."
            : From > today.AddMonths(1) ? "El descanso no puede empezar dentro de más de un mes."
            : null;

    public string? DaysProblem()
        => Days is null ? null
            : Days < 1 ? "El descanso es de al menos 1 día."
            : Days > MaxDays ? $"El descanso es de hasta {MaxDays} días."
            : null;

    /// <summary>Lo que está mal de las fechas, para no emitir: sin días, o con la fecha o los días fuera de lugar.</summary>
    public string? DatesProblem(DateOnly today)
        => Days is null ? "Indique cuántos días de descanso." : FromProblem(today) ?? DaysProblem();
}

/// <summary>
/// La receta y el descanso que se están escribiendo en esta sesión: sobreviven a la navegación entre
/// pantallas y pueden empezar desde una cita o desde una videollamada con el paciente ya puesto.
/// </summary>
public sealed class DraftStore
{
    public RxForm Rx { get; set; } = new();
    public LeaveForm Leave { get; set; } = new();

    /// <summary>El médico confirmó que los datos del perfil son los suyos.</summary>
    public bool DoctorConfirmed { get; set; }

    /// <summary>Hay una receta empezada.</summary>
    public bool RxInProgress => Rx.Items.Count > 0 || Rx.Patient.Trim().Length > 0 || Rx.Dx.Trim().Length > 0;

    /// <summary>Hay un descanso empezado.</summary>
    public bool LeaveInProgress => Leave.Patient.Trim().Length > 0 || Leave.Dx.Trim().Length > 0 || Leave.Days is not null;

    /// <summary>Una receta nueva para el paciente de la cita.</summary>
    public void StartPrescription(Appointment a)
        => Rx = new RxForm { Patient = a.PatientName, Doc = a.Dni ?? "", AppointmentId = a.Id, Teleconsult = a.IsTeleconsult };

    /// <summary>Un descanso nuevo para el paciente de la cita.</summary>
    public void StartSickLeave(Appointment a)
        => Leave = new LeaveForm { Patient = a.PatientName, Doc = a.Dni ?? "", AppointmentId = a.Id, Teleconsult = a.IsTeleconsult };

    /// <summary>Una receta nueva durante la videollamada, con el paciente que se sabe.</summary>
    public void StartPrescriptionInCall(string? patient, string? document, string? appointmentId)
        => Rx = new RxForm { Patient = patient ?? "", Doc = document ?? "", AppointmentId = appointmentId, Teleconsult = true, InCall = true };

    /// <summary>Un descanso nuevo durante la videollamada, con el paciente que se sabe.</summary>
    public void StartSickLeaveInCall(string? patient, string? document, string? appointmentId)
        => Leave = new LeaveForm { Patient = patient ?? "", Doc = document ?? "", AppointmentId = appointmentId, Teleconsult = true, InCall = true };
}
