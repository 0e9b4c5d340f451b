namespace RaldaRix.Core.Billing;

/// <param name="Seats">Equipos que el plan cubre.</param>
/// <param name="Id">El mismo de <see cref="License.PlanId"/>, en minúscula.</param>
/// <param name="Name">El nombre que la web y la app muestran.</param>
/// <param name="Summary">Una frase.</param>
/// <param name="Features">Lo que incluye, en bullets.</param>
public sealed record PlanInfo(
    string Id, string Name, string Summary, IReadOnlyList<string> Features, int Seats = 1);

/// El catálogo de planes y sus precios de lanzamiento.
public static class BillingPlans
{
    public const string Free = "gratis";
    public const string Pro = "profesional";

    /// El plan que se lleva la etiqueta "Recomendado".
    public const string Recommended = Pro;

    /// Cuántos profesionales puede atender el plan.
    public static int ProfessionalsFor(string planId) => planId switch
    {
        "profesional" => 5,
        "consultorio" => 10,
        "clinica" => 25,
        _ => 1
    };

    /// El catálogo completo, en orden de nivel.
    public static readonly IReadOnlyList<PlanInfo> All =
    [
        new(Free, "Gratis", "Para empezar hoy, sin tarjeta.",
            ["Recetas y descansos médicos en PDF con QR de verificación",
             "Firma con su certificado digital",
             "Historial en su equipo",
             "Verificación pública de documentos",
             "Teleconsulta: 5 videollamadas al mes, de hasta 20 minutos",
             "Historia clínica para 1 profesional, en un equipo"]),
        new("inicia", "Inicia", "Para quien empieza a atender por video.",
            ["Todo lo del plan Gratis", "Telesalud: 2 videollamadas al día, de hasta 50 minutos"]),
        new("profesional", "Pro", "Para la consulta de todos los días.",
            ["Todo lo del plan Gratis",
             "Teleconsulta: 10 videollamadas al día, de hasta 60 minutos",
             "Historia clínica en varios equipos (celular, tablet u otra PC del consultorio)",
             "Hasta 5 profesionales que atienden", "Su logo y su color en los PDF"]),
        new("consultorio", "Consultorio", "Para un establecimiento con varios profesionales.",
            ["Todo lo del plan Gratis", "Hasta 5 equipos del mismo establecimiento",
             "Telesalud: 10 videollamadas al día por equipo, de hasta 60 minutos"], Seats: 5),
        new("clinica", "Clínica",
            "Para clínicas y centros con varias áreas.",
            ["Todo lo del plan Gratis", "Hasta 25 equipos",
             "Telesalud sin tope diario (uso justo: 100 al día), de hasta 90 minutos"], Seats: 25)
    ];

    public static PlanInfo? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// Si el id nombra un plan de pago de este catálogo.
    public static bool IsPaid(string id) => id != Free && Find(id) is not null;

    /// Precios de lanzamiento por plan (monthly, annual).
    public static readonly IReadOnlyDictionary<string, (decimal Monthly, decimal Annual)> LaunchPrices =
        new Dictionary<string, (decimal, decimal)>
        {
            ["inicia"] = (9.90m, 99m),
            ["profesional"] = (29.90m, 299m),
            ["consultorio"] = (79.90m, 799m),
            ["clinica"] = (249m, 2490m)
        };

    /// Una nota al pie, por plan.
    public static readonly IReadOnlyDictionary<string, string> LaunchNotes =
        new Dictionary<string, string> { ["consultorio"] = "¿Más de 5 equipos? Escríbanos." };
}
