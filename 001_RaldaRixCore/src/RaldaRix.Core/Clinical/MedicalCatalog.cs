/*
 * Gives read-only access to the bundled SQLite medical catalog. Opening it reads the meta table,
 * caches every drug_condition row and checks which optional columns exist. Drug searches use a
 * DrugIndex built once, on first use, from drug_product and brand_alias. Diagnoses, alerts and
 * orphan drugs are queried on each call through the FTS tables. Each query opens its own pooled
 * connection with Connect and disposes it afterwards. LoadInto fills the caller's lexicons while
 * the index builds in parallel, and records the load time that Info reports.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RaldaRix.Core.Clinical;

/// <summary>
/// The offline medical knowledge bundled with RaldaRix — an SQLite file opened read-only:
/// drug products, ICD-10 codes, rare diseases (Orphanet), safety alerts and orphan drugs.
/// </summary>
public sealed partial class MedicalCatalog : ICatalogSearch
{
    readonly string _cs;
    readonly Dictionary<string, string> _meta;
    TimeSpan _loadTime;
    /// <summary>
    /// dx_fts rowids at or above this offset are rare diseases, and their orphacode is the rowid
    /// minus the offset; lower rowids are cie10 ids. For example, rowid 10000558 becomes ORPHA:558.
    /// </summary>
    const long RareOffset = 10000000L;
    /// <summary>
    /// The column order must match the indices 0–10 that ReadOrphan reads; changing one means
    /// changing the other.
    /// </summary>
    const string OrphanColumns = "o.region, o.substance, o.trade_name, o.condition, o.status, o.date, o.approved, o.approved_indication, o.ref, o.orphacode, o.dci";
    public bool IsOffline => true;

    /// <summary>
    /// These wrappers run the synchronous search on the caller's thread and return a completed
    /// task; the token is never checked.
    /// </summary>
    public Task<IReadOnlyList<DrugProduct>> SearchDrugsAsync(string q, int max = 20, CancellationToken ct = default)
        => Task.FromResult(SearchDrugs(q, max));
    public Task<IReadOnlyList<DiagnosisHit>> SearchDiagnosesAsync(string q, int max = 20, CancellationToken ct = default)
        => Task.FromResult(SearchDiagnoses(q, max));
    public Task<IReadOnlyList<DrugAlert>> AlertsForAsync(string brandOrDci, int max = 10, CancellationToken ct = default)
        => Task.FromResult(AlertsFor(brandOrDci, max));
    public Task<IReadOnlyList<DrugCondition>> ConditionForAsync(string dci, CancellationToken ct = default)
        => Task.FromResult(ConditionFor(dci));
    public Task<IReadOnlyList<OrphanDrug>> OrphanDrugsForAsync(int orphaCode, int max = 50, CancellationToken ct = default)
        => Task.FromResult(OrphanDrugsFor(orphaCode, max));
    public Task<IReadOnlyList<OrphanDrug>> SearchOrphanDrugsAsync(string q, int max = 20, CancellationToken ct = default)
        => Task.FromResult(SearchOrphanDrugs(q, max));
    public string Path { get; }
    /// <summary>
    /// Each key is split two ways. For example, "acido ascorbico + paracetamol" gives tokens
    /// [acido, ascorbico, paracetamol], which the controlled-run match uses, and parts [acido
    /// ascorbico, paracetamol], which the exact-set match uses.
    /// </summary>
    readonly List<(string[] tokens, string[] parts, DrugCondition value)> _conditions = new();

    MedicalCatalog(string path)
    {
        Path = path;
        // With pooling on, the many short-lived connections opened by Connect can reuse the same
        // underlying handle.
        _cs = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = true }.ToString();

        using var con = Connect();
        _meta = new();
        // If a key appears twice, the last row read wins.
        using (var r = Query(con, "SELECT key, value FROM meta"))
            while (r.Read()) _meta[r.GetString(0)] = r.GetString(1);
        // This key is the only check that the file really is a catalog.
        if (!_meta.ContainsKey("schema_version"))
            throw new InvalidDataException("El archivo no es un catálogo médico de RaldaRix.");

        // Ingredient sets are read once, so the condition lookup needs no query later.
        using (var r = Query(con, "SELECT dci_norm, condition, list_name, source FROM drug_condition"))
            while (r.Read())
            {
                var key = r.GetString(0);
                // ConditionFor compares these keys with input normalized by DrugLexicon.Key and
                // stripped of salt words, so dci_norm only matches if it is stored in that same
                // form. A null list_name or source becomes "".
                _conditions.Add((key.Replace(" + ", " ").Split(' '), key.Split(" + "),
                    new DrugCondition(r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3))));
            }

        // The newer columns can be missing on catalogs built before this version.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var r = Query(con, "SELECT name FROM pragma_table_info('drug_product')")) while (r.Read()) cols.Add(r.GetString(0));
        HasCategory = cols.Contains("category");
        HasSource = cols.Contains("source");
        HasKeywords = cols.Contains("keywords");
        var cols2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var r = Query(con, "SELECT name FROM pragma_table_info('brand_alias')")) while (r.Read()) cols2.Add(r.GetString(0));
        // Both columns are needed; a table that has only one of them is treated as absent.
        HasBrandAliases = cols2.Contains("alias") && cols2.Contains("brand");
        // ExecutionAndPublication runs BuildIndex at most once. If LoadInto's background task and
        // a search race for it, the later caller blocks until the first one finishes.
        _index = new(BuildIndex, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Catalogs built before the newer columns still load.</summary>
    public bool HasCategory { get; }
    public bool HasSource { get; }
    public bool HasKeywords { get; }
    public bool HasBrandAliases { get; }

    readonly Lazy<DrugIndex> _index;
    public DrugIndex Index => _index.Value;

    DrugIndex BuildIndex()
    {
        using var con = Connect();
        var products = new List<DrugProduct>(16000);
        // A missing column is replaced by the literal '', so the row still has 15 columns and
        // indices 12–14 stay valid.
        var cat = (HasCategory ? "category" : "''") + ", " + (HasSource ? "source" : "''")
                + ", " + (HasKeywords ? "keywords" : "''");
        using (var r = Query(con,
            "SELECT brand, dci, concentration, form, form_detail, presentation, units, kind, registro_sanitario, holder, country,\r\n" +
            "       price_median, " + cat + " FROM drug_product ORDER BY id"))
            while (r.Read()) products.Add(ReadProduct(r) with { Category = Str(r, 12), Source = Str(r, 13), Keywords = Str(r, 14) });
        var aliases = new List<(string AliasText, string Brand)>();
        // Older catalogs simply have no alias table — never fail the load for it.
        if (HasBrandAliases) using (var r = Query(con, "SELECT alias, brand FROM brand_alias"))
            while (r.Read()) aliases.Add((Str(r, 0), Str(r, 1)));
        // When HasBrandAliases is false, the index is built with an empty alias list.
        return DrugIndex.Build(products, aliases);
    }

    static DrugProduct ReadProduct(SqliteDataReader r)
    {
        var brand = Str(r, 0);
        var dci = Str(r, 1);
        var concentration = Str(r, 2);
        var form = Str(r, 3);
        var detail = Str(r, 4);
        var presentation = Str(r, 5);
        // A null units value stays null and does not become 0.
        int? units = r.IsDBNull(6) ? null : r.GetInt32(6);
        var kind = Str(r, 7);
        var expediente = Str(r, 8);
        var holder = Str(r, 9);
        var country = Str(r, 10);
        // Price is read as a double and converted to decimal; null stays null, meaning no price.
        decimal? price = r.IsDBNull(11) ? null : (decimal)r.GetDouble(11);
        // The last three fields are left empty here; BuildIndex fills them from the optional
        // columns.
        return new DrugProduct(brand, dci, concentration, form, detail, presentation, units, kind, expediente, holder, country, price, "", "", "");
    }

    /// <summary>The catalog file shipped with the program, beside its assemblies.</summary>
    public const string FileName = "catalogo-medico.db";
    /// <summary>
    /// The path is resolved against the application base directory, not the current working
    /// directory.
    /// </summary>
    public static string BundledPath => System.IO.Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>Opens the catalog file read-only.</summary>
    public static MedicalCatalog Open(string dbPath)
    {
        // This check makes a missing file surface as a FileNotFoundException that carries the
        // path.
        if (!File.Exists(dbPath)) throw new FileNotFoundException("No se encontró el catálogo médico.", dbPath);
        return new MedicalCatalog(dbPath);
    }

    /// <summary>Meta value, or null if missing.</summary>
    public string? Meta(string key) => _meta.GetValueOrDefault(key);

    /// <summary>
    /// The counts come from the meta values "count.&lt;table&gt;", not from COUNT(*) queries.
    /// _loadTime is zero until LoadInto has run.
    /// </summary>
    public CatalogInfo Info => new(
            Count("drug_product"), Count("drug_generic"), Count("drug_lexicon"), Count("cie10_active"), Count("rare_disease"), Count("alert"),
            Meta("build_date") ?? "", Meta("period.prices") ?? "",
            _meta.Where(kv => kv.Key.StartsWith("attribution.", StringComparison.Ordinal)).Select(kv => kv.Value).ToList(),
            _loadTime, Count("orphan_drug"));

    /// <summary>
    /// A missing or non-numeric meta value counts as 0.
    /// </summary>
    int Count(string table) => int.TryParse(Meta("count." + table), out var n) ? n : 0;

    /// <summary>
    /// Fills the in-memory drug and diagnosis lexicons from the catalog; the drug index is built
    /// alongside and handed to the drug lexicon at the end.
    /// </summary>
    public void LoadInto(DrugLexicon drugs, DiagnosisLexicon dx)
    {
        var sw = Stopwatch.StartNew();
        // The index builds on the thread pool on its own connection while this thread reads the
        // lexicon and the codes.
        var index = Task.Run(() => Index);
        using var con = Connect();
        using (var r = Query(con, "SELECT dci, form, unit, flags, aliases FROM drug_lexicon"))
            while (r.Read())
            {
                // Aliases are separated by ';'. A null or empty value gives an empty array rather
                // than [""].
                var aliases = r.IsDBNull(4) || r.GetString(4).Length == 0 ? Array.Empty<string>() : r.GetString(4).Split(';');
                // Bit 1 marks a controlled drug and bit 2 an antibiotic, so flags 3 sets both. A
                // null unit defaults to "mg".
                var flags = (r.GetInt32(3) & 1) != 0 ? DrugFlags.Controlled : default;
                if ((r.GetInt32(3) & 2) != 0) flags |= DrugFlags.Antibiotic;
                drugs.Merge(new DrugEntry(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "mg" : r.GetString(2),
                    aliases, flags, null, null, ""));
            }

        var codes = new List<(string Code, string NoDot, string Description)>(16000);
        using (var r = Query(con, "SELECT code, code_nodot, description FROM cie10 WHERE active = 1 ORDER BY code_nodot"))
            while (r.Read()) codes.Add((r.GetString(0), r.GetString(1), r.GetString(2)));

        // A three-character category that has subcodes is left out: only its subcodes are loaded.
        var parents = codes.Where(x => x.NoDot.Length > 3).Select(x => x.NoDot.Substring(0, 3)).ToHashSet();
        foreach (var (code, noDot, description) in codes)
        {
            if (noDot.Length == 3 && parents.Contains(noDot)) continue;
            // A code that dx already holds is kept as it is and never overwritten.
            if (dx.Get(code) is null) dx.AddCatalog(new Diagnosis(code, description, Array.Empty<string>()));
        }

        // This blocks until the index is ready; if BuildIndex threw, that exception is rethrown
        // here and _loadTime stays unset.
        drugs.Index = index.GetAwaiter().GetResult();
        _loadTime = sw.Elapsed;
    }

    /// <summary>
    /// The orphan queries run only when meta reports a count other than "" or "0"; a missing key
    /// also returns empty results.
    /// </summary>
    bool HasOrphanDrugs => _meta.TryGetValue("count.orphan_drug", out string? raw) && raw is not "" and not "0";

    /// <summary>
    /// Column 6 counts as approved only when it equals 1. Empty text columns become null, and a
    /// null orphacode stays null.
    /// </summary>
    static OrphanDrug ReadOrphan(SqliteDataReader r) => new(
        Str(r, 0), Str(r, 1), NullIfEmpty(Str(r, 2)), Str(r, 3), Str(r, 4), NullIfEmpty(Str(r, 5)),
        r.GetInt32(6) == 1, NullIfEmpty(Str(r, 7)), NullIfEmpty(Str(r, 8)), r.IsDBNull(9) ? null : r.GetInt32(9), NullIfEmpty(Str(r, 10)));
    static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    public IReadOnlyList<OrphanDrug> OrphanDrugsFor(int orphaCode, int max = 50)
    {
        if (!HasOrphanDrugs) return Array.Empty<OrphanDrug>();
        using var con = Connect();
        // Approved entries come first, then the newest dates.
        using var r = Query(con,
            "SELECT " + OrphanColumns + " " +
            "FROM orphan_drug o WHERE o.orphacode = $o ORDER BY o.approved DESC, o.date DESC LIMIT $max",
            ("$o", orphaCode), ("$max", max));
        var result = new List<OrphanDrug>();
        while (r.Read()) result.Add(ReadOrphan(r));
        return result;
    }

    public IReadOnlyList<OrphanDrug> SearchOrphanDrugs(string q, int max = 20)
    {
        // Returns null when the query has no usable words, which gives an empty result without
        // opening a connection.
        var fts = FtsQuery(q, prefix: true);
        if (fts is null || !HasOrphanDrugs) return Array.Empty<OrphanDrug>();
        using var con = Connect();
        // Approved entries come first, then the FTS rank order.
        using var r = Query(con,
            "SELECT " + OrphanColumns + " " +
            "FROM orphan_fts JOIN orphan_drug o ON o.id = orphan_fts.rowid\r\n" +
            "WHERE orphan_fts MATCH $q ORDER BY o.approved DESC, rank LIMIT $max",
            ("$q", fts), ("$max", max));
        var result = new List<OrphanDrug>();
        while (r.Read()) result.Add(ReadOrphan(r));
        return result;
    }

    // ---------------------- Conditions attached to a drug ----------------------

    static readonly HashSet<string> SaltWords = new(StringComparer.Ordinal)
    {
        // Single words only: each component is split at spaces before the lookup.
        "clorhidrato", "hidrocloruro", "bromhidrato", "hidrobromuro", "sodico", "sodica", "potasico",
        "potasica", "calcico", "calcica", "magnesico", "trihidrato", "dihidrato", "monohidrato", "anhidro",
        "anhidra", "maleato", "besilato", "mesilato", "tartrato", "succinato", "fumarato", "citrato",
        "dietilamina", "epolamina", "trometamol", "trometamina", "n",
    };

    /// <summary>Every condition listed for the drug's ingredients.</summary>
    public IReadOnlyList<DrugCondition> ConditionFor(string? dci)
    {
        // Componentwise: a printed product combines several registry ingredients
        // (paracetamol + ascorbic acid), and each component may itself carry salt words.
        var parts = (dci ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(p => string.Join(' ', DrugLexicon.Key(p).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                                       .Where(w => !SaltWords.Contains(w))))
                        .Where(p => p.Length > 0).ToList();
        // An empty input, or one made only of salt words, yields no components and no conditions.
        if (parts.Count == 0) return Array.Empty<DrugCondition>();
        // Sorting makes the set comparison independent of order: "paracetamol + acido ascorbico"
        // and the stored "acido ascorbico + paracetamol" both sort to [acido ascorbico,
        // paracetamol]. Duplicates still count, so "a + a" does not match "a".
        var sorted = parts.Order(StringComparer.Ordinal).ToArray();

        // The condition cache is read once at construction: searching it
        // is a sequence comparison per entry, not a catalog query.
        var conds = new List<DrugCondition>();
        // This scans every cached row on each call, so the cost grows with the size of the
        // drug_condition table.
        foreach (var (tokens, parts2, value) in _conditions)
        {
            // Controlled conditions match any component; everything else must be the exact set.
            bool hit = value.IsControlled ? parts.Any(p => ContainsRun(p.Split(' '), tokens))
                                          : parts2.Length == sorted.Length &&
                                            parts2.Order(StringComparer.Ordinal).SequenceEqual(sorted);
            // Duplicates are dropped using DrugCondition's equality, and results keep the order in
            // which the table was read.
            if (hit && !conds.Contains(value)) conds.Add(value);
        }
        return conds;
    }

    /// <summary>True if <paramref name="run"/> occurs as a contiguous sequence inside <paramref name="words"/>.</summary>
    static bool ContainsRun(string[] words, string[] run)
    {
        // A run longer than words never matches; an empty run matches at i = 0. For example, words
        // [codeina, fosfato] contain the run [codeina].
        for (int i = 0; i + run.Length <= words.Length; i++)
            if (words.AsSpan(i, run.Length).SequenceEqual(run)) return true;
        return false;
    }

    /// <summary>Search in the bundled drug index.</summary>
    public IReadOnlyList<DrugProduct> SearchDrugs(string q, int max = 20) => Index.Search(q ?? "", max).Products;
    /// <summary>With the scope each result belongs to, for joint ranking with the other sources.</summary>
    public DrugSearch FindDrugs(string q, int max = 60) => Index.Search(q ?? "", max);
    public IReadOnlyList<DrugProduct> ProductsOfDci(string dci) => Index.OfDci(dci);

    /// <summary>
    /// This accepts loose forms such as "j45.9", "J 45,9" or "a09", capturing the letter, the two
    /// digits and up to three subcategory characters (digits or X).
    /// </summary>
    [GeneratedRegex(@"^\s*([A-Za-z])\s*(\d{2})\s*[.,]?\s*([0-9Xx]{0,3})\s*$")]
    private static partial Regex CodeRx();

    /// <summary>
    /// An ICD-10 code is a letter + two digits (+ subcategory), nothing more — so this specific
    /// shape is recognised at the source instead of asking full text search to decide.
    /// </summary>
    public IReadOnlyList<DiagnosisHit> SearchDiagnoses(string q, int max = 20)
    {
        var hits = new List<DiagnosisHit>();
        using var con = Connect();

        var code = CodeRx().Match(q ?? "");
        if (code.Success)
        {
            // "j45.9" becomes J459 and is matched as the prefix J459%, so every subcode below it
            // is returned too. Active codes come first, then shorter codes, then codes in order.
            var p = (code.Groups[1].Value + code.Groups[2].Value + code.Groups[3].Value).ToUpperInvariant();
            using var r = Query(con,
                "SELECT code, description, active FROM cie10 WHERE code_nodot LIKE $p ORDER BY active DESC, length(code_nodot), code_nodot LIMIT $max",
                ("$p", p + "%"), ("$max", max));
            while (r.Read()) hits.Add(new DiagnosisHit(r.GetString(0), r.GetString(1), "CIE-10", r.GetInt32(2) == 1, null));
            // Full text search runs only when the input is not shaped like a code, or when the
            // code prefix found nothing; in that case hits is still empty.
            if (hits.Count > 0) return hits;
        }

        var fts = FtsQuery(q ?? "", prefix: true);
        if (fts is null) return hits;

        var ids = new List<long>();
        // The query asks for twice as many rows because inactive codes and missing rare rows are
        // dropped in the loop below.
        using (var r = Query(con, "SELECT rowid FROM dx_fts WHERE dx_fts MATCH $q ORDER BY rank LIMIT $max", ("$q", fts), ("$max", max * 2)))
            while (r.Read()) ids.Add(r.GetInt64(0));

        foreach (var id in ids)
        {
            if (hits.Count >= max) break;
            if (id < RareOffset)
            {
                // Inactive codes found through full text are skipped.
                using var r = Query(con, "SELECT code, description, active FROM cie10 WHERE id = $id AND active = 1", ("$id", id));
                if (r.Read()) hits.Add(new DiagnosisHit(r.GetString(0), r.GetString(1), "CIE-10", true, null));
            }
            else
            {
                var o = (int)(id - RareOffset);
                using var rd = Query(con, "SELECT name, synonyms FROM rare_disease WHERE orphacode = $o", ("$o", o));
                // A rowid with no matching rare_disease row is skipped.
                if (!rd.Read()) continue;
                var name = rd.GetString(0);
                var syn = Str(rd, 1);
                var cie = new List<string>();
                using (var map = Query(con, "SELECT DISTINCT cie10 FROM rare_cie10 WHERE orphacode = $o ORDER BY cie10", ("$o", o)))
                    while (map.Read()) cie.Add(map.GetString(0));
                // Mapped ICD-10 codes are listed distinct and sorted. Empty synonyms become null.
                hits.Add(new DiagnosisHit($"ORPHA:{o}", name, "Orphanet", true, o, cie, syn.Length > 0 ? syn : null));
            }
        }
        return hits;
    }

    public IReadOnlyList<DrugAlert> AlertsFor(string brandOrDci, int max = 10)
    {
        var fts = FtsQuery(brandOrDci, prefix: false, minLength: 3); // short words would match too many bulletins
        if (fts is null) return Array.Empty<DrugAlert>();
        using var con = Connect();
        using var r = Query(con,
            "SELECT a.id, a.date, a.type, a.title, a.summary, a.url FROM alert_fts JOIN alert a ON a.id = alert_fts.rowid\r\n" +
            "WHERE alert_fts MATCH $q ORDER BY a.date DESC LIMIT $max",
            ("$q", fts), ("$max", max));
        var result = new List<DrugAlert>();
        while (r.Read()) result.Add(new DrugAlert(r.GetInt32(0), Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), Str(r, 5)));
        return result;
    }

    // ----------------------------------------------------------- internals

    internal static string? FtsQuery(string q, bool prefix, int minLength = 1)
    {
        // The input is normalized and split into runs of letters and digits. Words shorter than
        // minLength are dropped and at most 8 are kept.
        var words = Regex.Matches(SpanishText.Normalize(q ?? ""), @"[\p{L}\p{N}]+").Select(m => m.Value)
                         .Where(w => w.Length >= minLength).Take(8).ToList();
        if (words.Count == 0) return null;
        // Quoting each word makes FTS read it as a plain term, not as an operator. If the words
        // are acido and folico, prefix mode gives "acido" "folico"*, where only the last word is a
        // prefix.
        return string.Join(' ', words.Select((w, i) => "\"" + w + "\"" + (prefix && i == words.Count - 1 ? "*" : "")));
    }

    SqliteConnection Connect()
    {
        // The caller owns the open connection and must dispose it; every caller here does so with
        // using.
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    static SqliteDataReader Query(SqliteConnection c, string sql, params (string, object)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Parameters are bound by name, so the names in the SQL must match the keys passed in
        // exactly.
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
        return cmd.ExecuteReader();
    }

    /// <summary>
    /// A null becomes "". Other values are formatted with the invariant culture, so numbers use '.'
    /// whatever the machine's locale.
    /// </summary>
    static string Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
}
