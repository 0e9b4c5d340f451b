using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Telehealth;

/// <summary>
/// Un plan comercial de Telesalud.
/// </summary>
public sealed record TelehealthPlan(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nombre")] string Name,
    [property: JsonPropertyName("videollamadasPorDia")] int? VideoCallsPerDay,
    [property: JsonPropertyName("descripcion")] string? Description = null)
{
    /// <summary>
    /// Videollamadas por mes.
    /// </summary>
    [JsonPropertyName("videollamadasPorMes")] public int? VideoCallsPerMonth { get; init; }

    /// <summary>
    /// Uso justo por día.
    /// </summary>
    [JsonPropertyName("usoJustoPorDia")] public int? FairUsePerDay { get; init; }

    /// <summary>
    /// Duración máxima de cada llamada, en minutos.
    /// </summary>
    [JsonPropertyName("duracionMinutos")] public int? MaxCallMinutes { get; init; }

    /// <summary>
    /// Sin techo: ninguno de los tres límites está definido.
    /// </summary>
    [JsonIgnore]
    public bool Unlimited => VideoCallsPerDay == null && VideoCallsPerMonth == null && FairUsePerDay == null;

    /// <summary>
    /// El techo diario: el de videollamadas o, si falta, el de uso justo.
    /// </summary>
    [JsonIgnore]
    public int? DailyCeiling => VideoCallsPerDay ?? FairUsePerDay;
}

/// <summary>
/// El catálogo de planes de Telesalud.
/// </summary>
public sealed class PlanCatalog
{
    /// <summary>
    /// Nombre del recuadro embebido en este ensamblado.
    /// </summary>
    public const string ResourceName = "RaldaRix.Core.Telehealth.planes-telesalud.json";

    /// <summary>
    /// Los planes, en el orden del catálogo.
    /// </summary>
    public IReadOnlyList<TelehealthPlan> Plans { get; }

    /// <summary>
    /// El plan por defecto.
    /// </summary>
    public string DefaultPlanId { get; }

    /// <summary>
    /// La versión que viaja en el JSON.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// Crea el catálogo a partir de una lista de planes.
    /// </summary>
    public PlanCatalog(IReadOnlyList<TelehealthPlan> plans, string defaultPlanId, string version = "")
    {
        if (plans.Count == 0) throw new ArgumentException("El catálogo de planes está vacío.", nameof(plans));
        // Ids are compared ignoring case, as Find does, so "A" and "a" count as repeats. Otherwise
        // Find could only ever reach the first of them.
        if (plans.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != plans.Count)
            throw new ArgumentException("Hay planes repetidos.", nameof(plans));
        // Null limits pass, because a pattern on null never matches. Zero is allowed for the
        // counts. MaxCallMinutes must be at least 1 when set.
        if (plans.Any(p => string.IsNullOrWhiteSpace(p.Id) || p.VideoCallsPerDay is < 0 || p.VideoCallsPerMonth is < 0 || p.FairUsePerDay is < 0 || p.MaxCallMinutes is < 1))
            throw new ArgumentException("Hay un plan sin id o con un límite negativo.", nameof(plans));
        Plans = plans;
        // The default must match a plan ignoring case, so Default's Find never returns null.
        // DefaultPlanId keeps the caller's casing.
        if (!plans.Any(p => p.Id.Equals(defaultPlanId, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"El plan por defecto «{defaultPlanId}» no existe.", nameof(defaultPlanId));
        DefaultPlanId = defaultPlanId;
        Version = version;
    }

    /// <summary>
    /// El plan por defecto ya resuelto.
    /// </summary>
    public TelehealthPlan Default => Find(DefaultPlanId)!;

    /// <summary>
    /// Busca por id, sin importar mayúsculas.
    /// </summary>
    /// <param name="id">Id del plan a buscar.</param>
    public TelehealthPlan? Find(string id) => Plans.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lee el texto del recuadro.
    /// </summary>
    /// <param name="json">Texto del recuadro, sin traducir.</param>
    public static PlanCatalog Parse(string json)
    {
        // The resource may contain comments and trailing commas. A literal JSON null deserializes
        // to null and becomes a FormatException.
        var file = JsonSerializer.Deserialize<FileShape>(json,
                       new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                   ?? throw new FormatException("Catálogo de planes vacío.");
        if (file.Plans is null || file.Plans.Count == 0) throw new FormatException("El catálogo no tiene planes.");
        // Without planPorDefecto the first plan becomes the default, and a missing version becomes
        // an empty string.
        return new PlanCatalog(file.Plans, file.DefaultPlan ?? file.Plans[0].Id, file.Version ?? "");
    }

    /// <summary>
    /// The cache is filled lazily without a lock. Concurrent first reads may each parse the
    /// resource, and the last write wins.
    /// </summary>
    private static PlanCatalog? _embedded;

    /// <summary>
    /// El catálogo embebido en el ensamblado.
    /// </summary>
    public static PlanCatalog Embedded => _embedded ??= Parse(ReadResource());

    private static string ReadResource()
    {
        // The name must match the manifest name of the embedded file. If it does not, the first
        // access to Embedded throws.
        using var stream = typeof(PlanCatalog).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException("Falta el catálogo de planes de Telesalud.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private sealed record FileShape(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("planPorDefecto")] string? DefaultPlan,
        [property: JsonPropertyName("planes")] List<TelehealthPlan>? Plans);
}
