namespace RaldaRix.Core.Clinical;

/// <summary>
/// Una marca: una forma nominal, propia suya y sin normalizar, bajo la que
/// se agrupan los registros de productos que la comparten.
/// </summary>
public sealed class BrandInfo
{
    private readonly string _raw;

    internal BrandInfo(string raw, string key, IReadOnlyList<DrugProduct> products)
    {
        _raw = raw;
        Key = key;
        Products = products;
        // An empty product list leaves IsGeneric true.
        IsGeneric = true;
        foreach (var p in products)
            if (p.Kind != "GENERICO") { IsGeneric = false; break; }
    }

    /// <summary>La marca en mayúsculas de título.</summary>
    public string Name => _name ??= SpanishText.TitleCase(_raw);
    private string? _name;

    /// <summary>Clave de comparación bajo la que se agrupan los registros
    /// de la misma marca.</summary>
    public string Key { get; }

    /// <summary>La DCI mayoritaria entre los registros.</summary>
    public string Dci => _dci ??= Dominant(Products.Select(p => p.Dci));
    private string? _dci;

    /// <summary>Dosificación y forma mayoritarias entre los registros.</summary>
    public string Form => _form ??= Dominant(Products.Select(p => p.Form));
    private string? _form;

    /// <summary>Clasificación mayoritaria entre los registros.</summary>
    public string Category => _category ??= Dominant(Products.Select(p => p.Category));
    private string? _category;

    /// <summary>True cuando ningún registro dice otra cosa que GENERICO.</summary>
    public bool IsGeneric { get; }

    public IReadOnlyList<DrugProduct> Products { get; }

    /// <summary>
    /// Blank values never count, and among equally frequent values the first one seen wins because
    /// OrderByDescending is stable. With no non-blank value the result is empty. For example, A,
    /// blank, B, A gives A.
    /// </summary>
    internal static string Dominant(IEnumerable<string> values) =>
        values.Where(v => v.Length > 0).GroupBy(v => v)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
}

/// <summary>
/// Qué del texto del médico nombra una marca, y si ese nombre identifica
/// todavía una sola.
/// </summary>
public sealed record BrandMention(
    int Length,
    IReadOnlyList<BrandInfo> Candidates,
    bool Complete,
    bool Corrected);
