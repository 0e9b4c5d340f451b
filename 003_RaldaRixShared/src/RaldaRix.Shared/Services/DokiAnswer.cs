using System.Text.RegularExpressions;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Shared.Services;

/// <summary>
/// An answer from the reference reader: its text and the passages it was read from.
/// </summary>
public sealed record DokiAnswer(string Text, IReadOnlyList<Passage> Sources)
{
    /// <summary>
    /// What is searched for: the doctor's question alone, or, with a consult, the question followed by its
    /// diagnoses (their leading code stripped) and the reason for the visit.
    /// </summary>
    public static string SearchText(string question, ConsultContext context)
    {
        if (context is null)
            return question;

        // This strips a leading code: "J45.9 Asma" becomes "Asma". A diagnosis without such a code
        // passes unchanged.
        var diag = context.Diagnoses.Select(d => Regex.Replace(d, @"^\s*[A-Za-z]\d{2}(\.\w+)?\s+", ""));
        // A null reason adds an empty part. Trim drops the trailing space it leaves.
        return string.Join(' ', new[] { question }.Concat(diag).Append(context.Reason ?? "")).Trim();
    }

    /// <summary>
    /// The citation display: the reading's passages, de-duplicated, each with its address. A passage from
    /// another source reads "title · source"; the own source names itself, with its page where it has one
    /// (", pág. 100").
    /// </summary>
    public static IReadOnlyList<(string Text, string Url)> Citations(IReadOnlyList<Passage> sources)
    {
        var list = new List<(string Text, string Url)>();
        // Distinct compares the (text, url) pair. The same passage read twice shows once, but one
        // title with two addresses shows twice.
        list.AddRange(sources.Select(p => (
            !p.Own ? p.Title + " · " + p.SourceName : p.SourceName + (p.Page is int page ? $", pág. {page}" : ""),
            p.Url)).Distinct());
        return list;
    }

    /// <summary>The attribution of the passages that are not the own source — credits only, de-duplicated.</summary>
    public static IReadOnlyList<string> Credits(IReadOnlyList<Passage> sources)
    {
        var list = new List<string>();
        list.AddRange(sources.Where(p => !p.Own).Select(p => p.Credit).Distinct());
        return list;
    }
}
