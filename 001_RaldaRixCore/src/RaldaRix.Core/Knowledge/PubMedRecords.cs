namespace RaldaRix.Core.Knowledge;

/// <summary>
/// In Kind the first match wins, so a study typed both Systematic Review and Review reads as a
/// systematic review.
/// </summary>
public sealed record Study(
    string Pmid, string Title, string Journal, int? Year, string Authors, string Url, string Language,
    IReadOnlyList<string> PublicationTypes)
{
    /// <summary>Systematic review, meta-analysis, guideline or review — null for any other study.</summary>
    public string? Kind =>
        Has("Systematic Review") ? "Revisión sistemática" :
        Has("Meta-Analysis") ? "Metaanálisis" :
        Has("Practice Guideline") || Has("Guideline") ? "Guía" :
        Has("Review") ? "Revisión" : null;

    /// <summary>
    /// Unlisted codes come back as the raw code.
    /// </summary>
    public string LanguageName => Language switch
    {
        "eng" => "inglés", "spa" => "español", "por" => "portugués", "fre" => "francés",
        "ger" => "alemán", "ita" => "italiano", "chi" => "chino", "jpn" => "japonés", "rus" => "ruso", _ => Language,
    };

    /// <summary>
    /// Case is ignored, so "meta-analysis" matches "Meta-Analysis".
    /// </summary>
    private bool Has(string type) => PublicationTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// What PubMed found of what the doctor asked: the ids, the terms it understood and the ones it did not find.
/// </summary>
public sealed record SearchAnswer(
    IReadOnlyList<string> Ids, IReadOnlyList<PubMedTerm> Understood, IReadOnlyList<string> NotFound);

public sealed record PubMedTerm(string Words, bool Concept);

public sealed record PubMedQuery(string Term, string? Focused);
