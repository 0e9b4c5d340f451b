namespace RaldaRix.Core.Knowledge;

/// <summary>A primary text the firm uses. <c>Own</c> is true when the firm wrote it (sovereign);
/// otherwise it is someone else's work and carries the terms on which it may be used.</summary>
public sealed record KnowledgeSource(
    string Id,
    string Name,
    string Credit,
    string License,
    string? Url = null,
    bool Own = false)
{
    /// <summary>
    /// Not a constructor parameter, so a source created without an initializer keeps
    /// default(DateTime), which is DateTime.MinValue with an unspecified Kind.
    /// </summary>
    public DateTime UpdatedAt { get; init; }   // when the firm's copy was last refreshed
    /// <summary>
    /// Record equality includes these counts, so two copies of the same source Id with different
    /// counts are not equal. Counts left unset read as zero.
    /// </summary>
    public int Documents { get; init; }        // how many documents it contributed
    public int Passages { get; init; }         // how many passages
}

/// <summary>One document in a source — a Supreme Court ruling, a statute's section, a bank's
/// regulation — with the page it came from when there is one.</summary>
public sealed record KnowledgeDocument(
    string Title,
    string Text,
    string? Url = null,
    string? AlsoCalled = null,
    int? Page = null)
{
    /// <summary>The sub-parts of the document, when the firm can identify them — a statute's
    /// articles, a code's rules — each with where to find it on the page.</summary>
    public IReadOnlyList<(int Page, string Text)> Sections { get; init; }
}

/// <summary>One retrieved unit of knowledge, with the attribution it carries.</summary>
public sealed record Passage(
    long Id,
    string SourceId,
    string SourceName,
    string Credit,
    string Title,
    string? Url,
    int? Page,
    string Text,
    bool Own);
