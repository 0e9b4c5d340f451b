namespace RaldaRix.Core.Clinical;

/// <summary>The medical catalog as the screens search it: the bundled SQLite file, or an online copy.</summary>
public interface ICatalogSearch
{
    /// <summary>True when the answers come from this computer, without the network.</summary>
    bool IsOffline { get; }
    Task<IReadOnlyList<DrugProduct>> SearchDrugsAsync(string q, int max = 20, CancellationToken ct = default);
    Task<IReadOnlyList<DiagnosisHit>> SearchDiagnosesAsync(string q, int max = 20, CancellationToken ct = default);
    Task<IReadOnlyList<DrugAlert>> AlertsForAsync(string brandOrDci, int max = 10, CancellationToken ct = default);
    Task<IReadOnlyList<DrugCondition>> ConditionForAsync(string dci, CancellationToken ct = default);
    Task<IReadOnlyList<OrphanDrug>> OrphanDrugsForAsync(int orphaCode, int max = 50, CancellationToken ct = default);
    Task<IReadOnlyList<OrphanDrug>> SearchOrphanDrugsAsync(string q, int max = 20, CancellationToken ct = default);
}

/// <summary>A safety alert (DIGEMID) about a drug or product.</summary>
public sealed record DrugAlert(int Id, string Date, string Type, string Title, string Summary, string Url);

/// <summary>A condition a list puts on a drug, such as the prescription the DIGEMID controlled-substance lists require.</summary>
public sealed record DrugCondition(string Condition, string ListName, string Source)
{
    /// <summary>True for the controlled-substance lists: the drug needs a special or a retained prescription.</summary>
    public bool IsControlled => Condition is "receta_especial" or "receta_retenida";
}

/// <summary>An orphan-drug designation or approval for a rare disease.</summary>
public sealed record OrphanDrug(
    string Region,
    string Substance,
    string? TradeName,
    string Condition,
    string Status,
    string? Date,
    bool Approved,
    string? ApprovedIndication,
    string? Ref,
    int? OrphaCode,
    string? Dci)
{
    /// <summary>The EMA page of a European designation ("EU/3/15/1456"), or null.</summary>
    public string? Url => Ref is { } r && r.StartsWith("EU/3/", StringComparison.OrdinalIgnoreCase)
        ? "https://www.ema.europa.eu/en/medicines/human/orphan-designations/" + r.Replace("/", "").ToLowerInvariant()
        : null;
}

/// <summary>What the catalog holds, when it was built and whose data it carries.</summary>
public sealed record CatalogInfo(
    int Products,
    int Generics,
    int DciEntries,
    int Cie10Codes,
    int RareDiseases,
    int Alerts,
    string BuildDate,
    string PricePeriod,
    IReadOnlyList<string> Attributions,
    TimeSpan LoadTime,
    int OrphanDrugs);
