using System;
using System.Linq;

namespace RaldaRix.Core.Hce;

// ------------------------------------------------------------------
// Antecedentes — toda la historia clínica de un paciente en un solo
// registro editable. Una ficha por paciente, como un CMA real.
// ------------------------------------------------------------------

/// <summary>Antecedentes completos de un paciente — toda su historia clínica en un solo registro.</summary>
public sealed record PatientBackground // un solo registro por paciente — no es una cronología
{
    /// <summary>Alergias a medicamentos, alimentos u otros. Primer renglón de la ficha más recomendado.</summary>
    public string Allergies { get; init; }

    /// <summary>Enfermedades conocidas: crónicas y agudas no resueltas.</summary>
    public string Pathological { get; init; }

    /// <summary>Cirugías e internaciones previas, con fecha aproximada.</summary>
    public string Surgical { get; init; }

    /// <summary>Historia familiar relevante para la atención (padres, hermanos).</summary>
    public string Family { get; init; }

    /// <summary>Medicamentos y dosis continuos.</summary>
    public string Medications { get; init; }

    /// <summary>Mujeres: embarazos, partos, Papanicolaou, mamografía.</summary>
    public string GynecoObstetric { get; init; }

    /// <summary>Hábitos: tabaco, alcohol, dieta, deporte.</summary>
    public string Habits { get; init; }

    /// <summary>Vacunaciones vigentes y refuerzos.</summary>
    public string Immunizations { get; init; }

    /// <summary>Otros antecedentes no clasificados arriba (laborales, viajes, ambiente).</summary>
    public string Other { get; init; }

    /// <summary>
    /// Nullable here, unlike PatientRecord.UpdatedAt. IsEmpty ignores this stamp and UpdatedBy, so
    /// a record that carries them still counts as empty while every clinical field is null or
    /// whitespace.
    /// </summary>
    public DateTime? UpdatedAt { get; init; }
    /// <summary>
    /// The clinical strings above have no default, so they can be null. IsEmpty treats null the
    /// same as blank text.
    /// </summary>
    public string UpdatedBy { get; init; }

    /// <summary>True si todos los campos clínicos están vacíos — paciente nuevo sin antecedentes.</summary>
    public bool IsEmpty =>
        new[] { Allergies, Pathological, Surgical, Family, Medications,
                GynecoObstetric, Habits, Immunizations, Other }
        .All(string.IsNullOrWhiteSpace);
}
