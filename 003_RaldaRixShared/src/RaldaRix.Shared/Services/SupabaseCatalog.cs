/*
 * Answers catalog queries by posting JSON arguments to named Supabase RPC endpoints and mapping
 * the JSON rows that come back onto Core clinical records. Every search goes through Rpc, which
 * builds the call with Request, requires a success status and reads a list using web-style
 * (camelCase, case-insensitive) JSON options. InfoAsync repeats that path by hand because its RPC
 * returns one flat string dictionary. Private row records mirror the wire shape, and each mapper
 * turns missing text into empty strings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RaldaRix.Core.Clinical;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Supabase-backed drug/diagnosis catalog (read-only, anon) via RPCs.
/// Same ICatalogSearch surface as LocalCatalog.
/// </summary>
public sealed class SupabaseCatalog : ICatalogSearch
{
    private RegistryOptions _options;
    public SupabaseCatalog(RegistryOptions options, HttpClient? http = null)
    {
        _options = options;
        // A null client falls back to one static client shared by every instance; this class never
        // disposes either client.
        _http = http ?? SharedHttp;
    }
    private readonly HttpClient _http;
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Always reports online: each query needs the network, and HTTP errors or timeouts reach the
    /// caller as exceptions rather than empty results.
    /// </summary>
    public bool IsOffline => false;

    /// Opt-in engine switch (RALDARIX_CATALOG=supabase).
    public static bool Enabled =>
        string.Equals(Environment.GetEnvironmentVariable("RALDARIX_CATALOG"),
            "supabase", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<DrugProduct>> SearchDrugsAsync(string q, int max = 20, CancellationToken ct = default)
    {
        var rows = await Rpc<DrugRow>("search_drugs", new { q, max }, ct);
        // Units and PriceMedian stay nullable, while the last three DrugProduct arguments are
        // always empty because the drug RPC returns no such columns.
        return [.. rows.Select(r => new DrugProduct(
            r.Brand ?? "", r.Dci ?? "", r.Concentration ?? "", r.Form ?? "",
            r.FormDetail ?? "", r.Presentation ?? "", r.Units, r.Kind ?? "",
            r.RegistroSanitario ?? "", r.Holder ?? "", r.Country ?? "",
            r.PriceMedian, "", "", ""))];
    }

    public async Task<IReadOnlyList<DiagnosisHit>> SearchDiagnosesAsync(string q, int max = 20, CancellationToken ct = default)
    {
        var rows = await Rpc<DxRow>("search_diagnoses", new { q, max }, ct);
        // Synonyms go to null when null or empty, unlike the other text fields, which become "".
        return [.. rows.Select(r => new DiagnosisHit(
            r.Code ?? "", r.Description ?? "", r.Source ?? "", r.Active,
            r.Orphacode, r.Cie10Codes, string.IsNullOrEmpty(r.Synonyms) ? null : r.Synonyms))];
    }

    public async Task<IReadOnlyList<DrugAlert>> AlertsForAsync(string brandOrDci, int max = 10, CancellationToken ct = default)
    {
        // Anonymous-object member names become the JSON keys, so the argument is renamed to q to
        // match the function's parameter name.
        var rows = await Rpc<AlertRow>("drug_alerts", new { q = brandOrDci, max }, ct);
        return [.. rows.Select(r => new DrugAlert(
            r.Id, r.Date ?? "", r.Type ?? "", r.Title ?? "", r.Summary ?? "", r.Url ?? ""))];
    }

    public async Task<IReadOnlyList<DrugCondition>> ConditionForAsync(string dci, CancellationToken ct = default)
    {
        var rows = await Rpc<ConditionRow>("drug_conditions", new { dci }, ct);
        return [.. rows.Select(r => new DrugCondition(r.Condition ?? "", r.ListName ?? "", r.Source ?? ""))];
    }

    /// <summary>Orphan (medicamento órfão) records for an Orphanet rare-disease
    /// code.</summary>
    public async Task<IReadOnlyList<OrphanDrug>> OrphanDrugsForAsync(int orphaCode, int max = 50, CancellationToken ct = default)
    {
        // The RPC expects the Orphanet code under the key oc.
        var rows = await Rpc<OrphanRow>("orphan_drugs_for", new { oc = orphaCode, max }, ct);
        return [.. rows.Select(ToOrphan)];
    }

    public async Task<IReadOnlyList<OrphanDrug>> SearchOrphanDrugsAsync(string q, int max = 20, CancellationToken ct = default)
    {
        var rows = await Rpc<OrphanRow>("search_orphan_drugs", new { q, max }, ct);
        return [.. rows.Select(ToOrphan)];
    }

    /// <summary>
    /// Shared by both orphan queries; TradeName, Date, ApprovedIndication, Ref, Orphacode and Dci
    /// pass through and may be null.
    /// </summary>
    private static OrphanDrug ToOrphan(OrphanRow r) => new(
        r.Region ?? "", r.Substance ?? "", r.TradeName, r.Condition ?? "",
        r.Status ?? "", r.Date, r.Approved, r.ApprovedIndication, r.Ref, r.Orphacode, r.Dci);

    /// <summary>Counts + build date + price period + attributions.
    /// TimeSpan.Zero = unpinned build.</summary>
    public async Task<CatalogInfo> InfoAsync(CancellationToken ct = default)
    {
        // An empty anonymous object serializes to {}, so catalog_info is called with no arguments.
        using var req = Request("catalog_info", new { });
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        var meta = await res.Content.ReadFromJsonAsync<Dictionary<string, string>>(Json, ct)
            ?? new();
        // Counts live under keys such as "count.alert"; "12" yields 12, while an absent or
        // non-numeric value yields 0.
        int Cnt(string k) => int.TryParse(meta.GetValueOrDefault("count." + k), out var n) ? n : 0;
        // Attributions are the values of every key starting with "attribution.", in dictionary
        // enumeration order; the TimeSpan is always zero here.
        return new CatalogInfo(
            Cnt("drug_product"), Cnt("drug_generic"), Cnt("drug_lexicon"),
            Cnt("cie10_active"), Cnt("rare_disease"), Cnt("alert"),
            meta.GetValueOrDefault("build_date") ?? "",
            meta.GetValueOrDefault("period.prices") ?? "",
            [.. meta.Where(kv => kv.Key.StartsWith("attribution.", StringComparison.Ordinal)).Select(kv => kv.Value)],
            TimeSpan.Zero, Cnt("orphan_drug"));
    }

    /// <summary>
    /// A non-success status throws before parsing, and a literal JSON null body becomes an empty
    /// list.
    /// </summary>
    private async Task<List<T>> Rpc<T>(string fn, object args, CancellationToken ct)
    {
        using var req = Request(fn, args);
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<List<T>>(Json, ct) ?? [];
    }

    private HttpRequestMessage Request(string fn, object args)
    {
        // TrimEnd stops a double slash, so a base of "base/" still yields
        // "base/rest/v1/rpc/search_drugs".
        var req = new HttpRequestMessage(HttpMethod.Post,
            _options.Url.TrimEnd('/') + "/rest/v1/rpc/" + fn)
        {
            Content = JsonContent.Create(args),
        };
        // Only the apikey header is set; no Authorization header is added.
        req.Headers.Add("apikey", _options.PublishableKey); // anon/publishable only
        return req;
    }

    /// <summary>
    /// Single-word columns bind without attributes through the case-insensitive web options;
    /// snake_case columns need JsonPropertyName.
    /// </summary>
    private sealed record DrugRow(
        string? Brand, string? Dci, string? Concentration, string? Form,
        [property: JsonPropertyName("form_detail")] string? FormDetail,
        string? Presentation, int? Units, string? Kind,
        [property: JsonPropertyName("registro_sanitario")] string? RegistroSanitario,
        string? Holder, string? Country, [property: JsonPropertyName("price_median")] decimal? PriceMedian);

    /// <summary>
    /// Active is a plain bool, so a row without an active field deserializes as false.
    /// </summary>
    private sealed record DxRow(
        string? Code, string? Description, string? Source, bool Active,
        int? Orphacode, [property: JsonPropertyName("cie10_codes")] List<string>? Cie10Codes,
        string? Synonyms);

    /// <summary>
    /// Id is a non-nullable int, so an alert row lacking id reads as 0.
    /// </summary>
    private sealed record AlertRow(int Id, string? Date, string? Type, string? Title,
        string? Summary, string? Url);

    private sealed record OrphanRow(
        string? Region, string? Substance,
        [property: JsonPropertyName("trade_name")] string? TradeName, string? Condition,
        string? Status, string? Date, bool Approved,
        [property: JsonPropertyName("approved_indication")] string? ApprovedIndication,
        string? Ref, int? Orphacode, string? Dci);

    private sealed record ConditionRow(string? Condition,
        [property: JsonPropertyName("list_name")] string? ListName, string? Source);
}
