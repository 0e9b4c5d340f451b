namespace RaldaRix.Core.Documents;

/// <summary>Establecimiento que emite el documento (membrete). Un dato en blanco (la clínica guarda
/// "" lo que no llenó) no existe: el membrete no lo imprime.</summary>
public sealed record Establishment(string Name, string? Ruc, string? Renipress, string? Address, string? Phone)
{
    public string? Ruc { get; init; } = NullIfBlank(Ruc);
    public string? Renipress { get; init; } = NullIfBlank(Renipress);
    public string? Address { get; init; } = NullIfBlank(Address);
    public string? Phone { get; init; } = NullIfBlank(Phone);

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>Profesional que firma: nombre, colegiatura (p. ej. CMP 000000), RNE, especialidad.</summary>
public sealed record Prescriber(string FullName, string Cmp, string? Rne, string? Specialty, string Profession, string College);

/// <summary>Paciente tal como se imprime en recetas y certificados. El sexo en blanco (la ficha guarda
/// "" lo que no se llenó) no existe: no se imprime «Sexo:» vacío.</summary>
public sealed record Patient(string FullName, string DocumentType, string DocumentNumber,
    int? AgeYears = null, string? Sex = null, string? ClinicalRecord = null)
{
    public string? Sex { get; init; } = string.IsNullOrWhiteSpace(Sex) ? null : Sex;
}

/// <summary>Un medicamento de la receta (DCI, concentración, forma, cantidad e indicación).</summary>
public sealed record PrescriptionItem(string Dci, string Concentration, string PharmaceuticalForm, string Quantity,
    string Dose, string Frequency, string Duration, string? Route, string? Brand = null)
{
    /// <summary>Nombre del producto: «Paracetamol 500 mg · Tableta».</summary>
    public string Medication => $"{Dci} {Concentration} · {PharmaceuticalForm}";
}

/// <summary>Receta médica.</summary>
public sealed record Prescription
{
    public required string VerificationId { get; set; }
    public required Prescriber Prescriber { get; set; }
    public required Establishment Establishment { get; set; }
    public Patient Patient { get; set; } = null!;
    public string? DiagnosisCie10 { get; set; }
    public string? DiagnosisText { get; set; }
    public IReadOnlyList<PrescriptionItem> Items { get; set; } = [];
    public string? Instructions { get; set; }
    /// <summary>Fecha y hora de emisión (hora de Perú).</summary>
    public DateTime IssuedAt { get; set; } = DocumentClock.PeruNow();
    public string? Place { get; set; }
    /// <summary>Días de vigencia de la receta.</summary>
    public int ValidDays { get; set; } = 30;
    /// <summary>Modalidad; null = presencial.</summary>
    public AttentionMode? Attention { get; set; }
}

/// <summary>Certificado de descanso médico.</summary>
public sealed record SickLeave
{
    public required string VerificationId { get; init; }
    public required Prescriber Prescriber { get; init; }
    public required Establishment Establishment { get; init; }
    public required Patient Patient { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    /// <summary>Días de descanso, contando el primero y el último.</summary>
    public int Days => To.DayNumber - From.DayNumber + 1;
    public string? DiagnosisCie10 { get; init; }
    public string? DiagnosisText { get; init; }
    public string? Observations { get; init; }
    /// <summary>Fecha y hora de emisión (hora de Perú).</summary>
    public DateTime IssuedAt { get; init; } = DocumentClock.PeruNow();
    public string? Place { get; init; }
    /// <summary>Modalidad; null = presencial.</summary>
    public AttentionMode? Attention { get; init; }
}

/// <summary>Una casilla del consentimiento: su texto, lo marcado (null = no consta) y si es obligatoria.</summary>
public sealed record ConsentBox(string Text, bool? Accepted, bool Required);

static class DocumentClock
{
    /// <summary>Ahora en Perú (UTC−5, sin horario de verano).</summary>
    public static DateTime PeruNow() => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-5)).DateTime;
}
