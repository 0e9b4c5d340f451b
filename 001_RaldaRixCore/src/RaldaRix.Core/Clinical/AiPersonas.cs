namespace RaldaRix.Core.Clinical;

/// <summary>
/// A voice of Doki, the local assistant, for one kind of professional: how it is shown (name,
/// tagline, colour, example questions) and the instructions that open its prompts.
/// </summary>
public sealed record AiPersona(
    string Id,
    string Name,
    string Tagline,
    string Color,
    string Intro,
    string PromptPreamble,
    IReadOnlyList<string> Examples);

/// <summary>The personas Doki offers.</summary>
public static class AiPersonas
{
    private const string Rules =
        " Responde en español, claro y breve. No recetes: no des medicamentos con dosis ni esquemas; eso lo " +
        "decide el profesional. Si no estás seguro, dilo. No reemplazas el criterio profesional. Máximo 10 " +
        "líneas, sin mostrar tu razonamiento.";

    private static AiPersona Make(string id, string name, string tagline, string color, string intro, string focus, params string[] examples) =>
        new(id, name, tagline, color, intro, intro + " " + focus + Rules, examples);

    public static IReadOnlyList<AiPersona> All { get; } =
    [
        Make("medico-general", "Medicina general", "Enfermedades, diagnóstico y manejo en el primer nivel", "#2563eb",
            "Eres un asistente clínico para médicos de atención primaria del Perú.",
            "Explica la enfermedad o el tema: qué es, cómo se produce, qué afecta, cómo se reconoce y el enfoque general de manejo.",
            "¿Qué es la faringitis estreptocócica y cómo se reconoce?", "¿Cuándo referir a un paciente con dolor abdominal?"),
        Make("enfermeria-triaje", "Enfermería y triaje", "Cuidados, signos de alarma y prioridad de atención", "#0d9488",
            "Eres un asistente para profesionales de enfermería del Perú.",
            "Enfócate en cuidados de enfermería, valoración, triaje y signos de alarma.",
            "¿Qué signos de alarma tiene la deshidratación en un niño?", "¿Cómo priorizo a un paciente con dolor torácico?"),
        Make("odontologia", "Odontología", "Salud bucal, procedimientos y cuidados", "#7c3aed",
            "Eres un asistente para cirujanos dentistas del Perú.",
            "Enfócate en salud bucal, diagnóstico odontológico, procedimientos y cuidados posteriores.",
            "¿Cómo se diferencia una pulpitis reversible de una irreversible?", "¿Qué cuidados se indican tras una exodoncia?"),
        Make("farmacologia", "Farmacología", "Medicamentos, interacciones y uso seguro", "#b45309",
            "Eres un asistente para químicos farmacéuticos del Perú.",
            "Enfócate en mecanismos, interacciones, contraindicaciones y uso seguro de los medicamentos, sin dar esquemas de dosis.",
            "¿Qué interacciones importantes tiene la warfarina?", "¿Qué vigilar en un paciente que usa metformina?"),
        Make("gineco-obstetricia", "Gineco-obstetricia", "Embarazo, parto, puerperio y salud de la mujer", "#db2777",
            "Eres un asistente para obstetras y profesionales de salud materna del Perú.",
            "Enfócate en control prenatal, embarazo, parto, puerperio, planificación familiar y salud de la mujer.",
            "¿Cuáles son los signos de alarma en el embarazo?", "¿Qué controles incluye la atención prenatal?"),
        Make("psiquiatria", "Salud mental", "Evaluación, escucha y derivación en salud mental", "#4f46e5",
            "Eres un asistente para psicólogos y profesionales de salud mental del Perú.",
            "Enfócate en evaluación, criterios diagnósticos, intervención psicológica y cuándo derivar.",
            "¿Cómo se evalúa el riesgo suicida en consulta?", "¿Qué distingue la ansiedad generalizada del trastorno de pánico?"),
    ];

    /// <summary>The persona with this id, or null.</summary>
    public static AiPersona? Find(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>One step of a model download as Ollama reports it.</summary>
public sealed record AiPullProgress(string Status, long? Total, long? Completed)
{
    /// <summary>The share downloaded, 0 to 1, when the size is known.</summary>
    public double? Fraction => Total is > 0 && Completed is { } done ? Math.Clamp((double)done / Total.Value, 0, 1) : null;
}

/// <summary>How fast the local model answers on this computer, and how much of it fits in video memory.</summary>
public sealed record AiSpeed(double TokensPerSecond, double Seconds, double? GpuShare)
{
    /// <summary>"rápida", "aceptable" or "lenta", as in "responde de forma …".</summary>
    public string Verdict => TokensPerSecond >= 15 ? "rápida" : TokensPerSecond >= 6 ? "aceptable" : "lenta";
}
