namespace RaldaRix.Core.Knowledge;

/// <summary>
/// oba odłowu źródła bibliograficznego — artykuły znalezione pod nim, on sam i
/// podsumowanie: ile trafiono, ile nie, ile nie niosło tekstu.
/// </summary>
public sealed record NihDownload(
    KnowledgeSource Source,
    IReadOnlyList<KnowledgeDocument> Documents,
    int Found,
    int Failed,
    int WithoutArticle,
    string? StoppedEarly);
