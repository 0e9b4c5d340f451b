namespace RaldaRix.Core.Knowledge;

/// <summary>
/// The outcome of a search: the verified studies found, the query as it was sent, any
/// widened fallback that produced them, and the terms MeSH could not match. Carrying
/// these together is the transparency part — the user sees what was actually searched
/// rather than only the headline list.
/// </summary>
public sealed record StudySearch(
    string Sent,
    IReadOnlyList<Study> Studies,
    string? Widened,
    IReadOnlyList<string> NotFound)
{
    /// <summary>
    /// One shared instance with no query sent, no studies, no widened fallback and no unmatched
    /// terms.
    /// </summary>
    public static StudySearch Empty { get; } =
        new("", Array.Empty<Study>(), null, Array.Empty<string>());
}
