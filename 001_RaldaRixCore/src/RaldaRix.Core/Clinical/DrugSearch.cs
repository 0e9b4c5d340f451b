namespace RaldaRix.Core.Clinical;

/// <summary>The result of a drug search: product hits plus the strength and form it was run with.</summary>
public sealed record DrugSearch(
    IReadOnlyList<DrugHit> Hits,
    string? Strength,
    string? Form,
    bool Tolerant,
    TimeSpan Elapsed)
{
    public static readonly DrugSearch Empty = new([], null, null, false, TimeSpan.Zero);

    /// <summary>
    /// Builds a new list on every read, in hit order.
    /// </summary>
    public IReadOnlyList<DrugProduct> Products => Hits.Select(h => h.Product).ToList();
}
