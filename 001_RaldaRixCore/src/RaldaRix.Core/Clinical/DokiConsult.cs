using System.Text;

namespace RaldaRix.Core.Clinical;

/// <summary>
/// Lo que se conoce de un caso de consulta. Todos los campos son opcionales:
/// Doki solo reporta lo que aporta este contexto y no inventa el resto.
/// </summary>
public sealed record ConsultContext
{
    public string? Age { get; init; }
    public string? Sex { get; init; }                 // "F" / "M" / null
    public decimal? WeightKg { get; init; }
    public decimal? HeightCm { get; init; }
    public int? Systolic { get; init; }
    public int? Diastolic { get; init; }
    public int? HeartRate { get; init; }
    public int? RespiratoryRate { get; init; }
    public decimal? TemperatureC { get; init; }
    public int? SpO2 { get; init; }
    public int? GlucoseMgDl { get; init; }
    public string? Allergies { get; init; }
    public string? Pathological { get; init; }
    public string? Medications { get; init; }
    public string? Reason { get; init; }
    public string? IllnessTime { get; init; }
    public string? History { get; init; }
    public string? Exam { get; init; }
    public IReadOnlyList<string> Diagnoses { get; init; } = Array.Empty<string>();
}

public sealed record DokiSuggestion(string Label, string Question);

/// <summary>
/// Arma el contexto de la consulta para Doki. Funciones puras: se
/// alimentan del modelo de la ficha y son probables sin WPF ni IA.
/// </summary>
public static class DokiConsult
{
    public const int MaxFieldChars = 500;
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Texto de los datos aportados, con etiquetas. Cada valor se colapsa a una línea
    /// y se acota a <see cref="MaxFieldChars"/>.
    /// </summary>
    public static string ContextText(ConsultContext c)
    {
        var sb = new StringBuilder();

        // Values that clean to empty are skipped, so absent or blank fields never print a label.
        void Add(string label, string? value)
        {
            var clean = Clean(value);
            if (clean.Length > 0) sb.Append(label).Append(": ").Append(clean).Append('\n');
        }

        Add("Edad", c.Age);
        // Only exact "F" or "M" is shown; other values, including lowercase ones, leave the line
        // out.
        Add("Sexo", c.Sex switch { "F" => "femenino", "M" => "masculino", _ => null });
        // Invariant culture always writes '.' as the decimal point. For example, 72.50 becomes
        // "72.5 kg".
        Add("Peso", c.WeightKg is { } kg ? kg.ToString("0.##", Inv) + " kg" : null);
        Add("Talla", c.HeightCm is { } cm ? cm.ToString("0.#", Inv) + " cm" : null);
        Add("Signos vitales", Vitals(c));
        Add("Alergias", c.Allergies);
        Add("Antecedentes", c.Pathological);
        Add("Medicación habitual", c.Medications);
        Add("Motivo de consulta", c.Reason);
        Add("Tiempo de enfermedad", c.IllnessTime);
        Add("Relato", c.History);
        Add("Examen físico", c.Exam);
        // Each diagnosis is cleaned and blank ones are dropped. The joined list then goes through
        // Clean again, so all diagnoses together share one 500-character limit.
        Add("Diagnóstico registrado",
            string.Join("; ", c.Diagnoses.Select(Clean).Where(d => d.Length > 0)));

        // Removes the last newline. A context with no usable data gives an empty string, which
        // HasData and Compose check for.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>True si hay al menos un dato útil del caso.</summary>
    public static bool HasData(ConsultContext c) => c is not null && ContextText(c).Length > 0;

    /// <summary>
    /// Pregunta final hacia la IA: el caso y la pregunta. Sin contexto, devuelve la
    /// pregunta tal cual.
    /// </summary>
    public static string Compose(string question, ConsultContext? context)
    {
        var q = question.Trim();
        if (context is null) return q;
        var data = ContextText(context);
        // With no usable data, the question goes out the same as with a null context.
        return data.Length == 0
            ? q
            : "Caso (sin datos que identifiquen al paciente):\n" + data + "\n\nPregunta: " + q;
    }

    /// <summary>
    /// Preguntas sugeridas según lo que ya está escrito: pensar antes de diagnosticar
    /// si falta información, plan de estudios y manejo cuando ya se formuló.
    /// </summary>
    public static IReadOnlyList<DokiSuggestion> Suggestions(ConsultContext? c)
    {
        var list = new List<DokiSuggestion>();
        // A null context sets both flags to false, so it gets an empty list.
        var hasHistory = c is not null && (Clean(c.Reason).Length > 0 || Clean(c.History).Length > 0);
        var hasDx = c is not null && c.Diagnoses.Any(d => Clean(d).Length > 0);

        if (hasHistory)
        {
            list.Add(new DokiSuggestion("Preguntas que faltan",
                "Con estos datos, ¿qué preguntas de la anamnesis faltan hacer y qué debo buscar en el examen físico?"));
            // Differentials are suggested only while no diagnosis is recorded.
            if (!hasDx)
                list.Add(new DokiSuggestion("Diagnósticos a considerar",
                    "¿Qué diagnósticos diferenciales debo considerar y qué los distingue?"));
        }
        if (hasDx)
        {
            list.Add(new DokiSuggestion("Explicar el diagnóstico",
                "Explica el diagnóstico registrado: qué es, cómo se produce, qué órganos afecta y cuál es el enfoque general de manejo."));
            list.Add(new DokiSuggestion("Exámenes a pedir",
                "¿Qué exámenes auxiliares conviene pedir y con qué criterio?"));
            list.Add(new DokiSuggestion("Medidas sin medicamentos",
                "¿Qué medidas no farmacológicas y de estilo de vida ayudan en este caso?"));
        }
        if (hasHistory || hasDx)
        {
            list.Add(new DokiSuggestion("Signos de alarma",
                "¿Qué signos de alarma debo explicar al paciente y cuándo referir?"));
            list.Add(new DokiSuggestion("Indicaciones para el paciente",
                "Redacta indicaciones claras y breves para el paciente, sin medicamentos: cuidados, reposo y cuándo volver."));
        }
        return list;
    }

    /// <summary>Persona por defecto según la profesión de la ficha.</summary>
    public static AiPersona DefaultPersona(string? professionId) => AiPersonas.Find((professionId ?? "").Trim().ToLowerInvariant() switch
    {
        "enfermero" => "enfermeria-triaje",
        "cirujano-dentista" => "odontologia",
        "quimico-farmaceutico" => "farmacologia",
        "obstetra" => "gineco-obstetricia",
        "psicologo" => "psiquiatria",
        _ => "medico-general",
    }) ?? AiPersonas.All[0];

    private static string? Vitals(ConsultContext c)
    {
        var parts = new List<string>();
        // Blood pressure is written only when both values are present; a lone systolic or
        // diastolic is left out.
        if (c.Systolic is { } s && c.Diastolic is { } d) parts.Add($"PA {s}/{d} mmHg");
        if (c.HeartRate is { } fc) parts.Add($"FC {fc}/min");
        if (c.RespiratoryRate is { } fr) parts.Add($"FR {fr}/min");
        if (c.TemperatureC is { } t) parts.Add("T " + t.ToString("0.#", Inv) + " °C");
        if (c.SpO2 is { } sp) parts.Add($"SpO2 {sp} %");
        if (c.GlucoseMgDl is { } g) parts.Add($"glucosa {g} mg/dL");
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>Colapsa espacios/saltos a una línea y acota la longitud.</summary>
    private static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Splitting on a null separator breaks on any whitespace and drops the empty pieces, so
        // runs of spaces, tabs and line breaks become one space.
        var oneLine = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Text over the limit is cut to 500 characters, trailing spaces are trimmed and "…" is
        // appended, so the result can be 501 characters long.
        return oneLine.Length <= MaxFieldChars
            ? oneLine
            : oneLine[..MaxFieldChars].TrimEnd() + "…";
    }
}
