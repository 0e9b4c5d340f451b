// Stand-in for NCBI's E-utilities, PubMed's search service (eutils.ncbi.nlm.nih.gov/entrez/eutils/):
// the two calls PubMedSearch makes, esearch.fcgi and esummary.fcgi, over the sample records of
// pubmed-muestra.json (made-up sample data, not PubMed's records).
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OllamaPubMed;

/// <summary>
/// <c>esearch.fcgi</c> finds the sample records by the words of their titles (a word or phrase
/// without a field, or with [ti] or [majr]), by their publication type ([pt]) and by their date
/// (<c>reldate</c>, in days), with AND, OR and parentheses, newest first; a word no title holds
/// finds nothing and is named in <c>errorlist.phrasesnotfound</c>. <c>esummary.fcgi</c> gives each
/// record asked for by its id.
/// </summary>
public static partial class EUtils
{
    public const string Path = "/entrez/eutils/";

    public static void Map(WebApplication app)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("pubmed-muestra.json")!;
        var records = JsonNode.Parse(stream)!["records"]!.AsArray().Select(r => r!.AsObject()).ToList();

        app.MapGet(Path + "esearch.fcgi", (string? term, int? retmax, int? reldate) =>
        {
            var notFound = new List<string>();
            var at = 0;
            var since = reldate is { } days ? DateTime.UtcNow.AddDays(-days) : DateTime.MinValue;
            var ids = Find(records, Tokens(term ?? ""), ref at, notFound)
                .Where(r => Published(r) >= since).OrderByDescending(Published)
                .Select(r => (string)r["uid"]!).ToList();
            var result = new JsonObject
            {
                ["count"] = ids.Count.ToString(CultureInfo.InvariantCulture),
                ["idlist"] = new JsonArray([.. ids.Take(retmax ?? 20).Select(id => JsonValue.Create(id))]),
            };
            if (notFound.Count > 0)
                result["errorlist"] = new JsonObject { ["phrasesnotfound"] = new JsonArray([.. notFound.Select(p => JsonValue.Create(p))]) };
            return Results.Json(new JsonObject { ["esearchresult"] = result });
        });

        app.MapGet(Path + "esummary.fcgi", (string? id) =>
        {
            var uids = (id ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var result = new JsonObject { ["uids"] = new JsonArray([.. uids.Select(u => JsonValue.Create(u))]) };
            foreach (var uid in uids)
                result[uid] = records.FirstOrDefault(r => (string)r["uid"]! == uid)?.DeepClone()
                              ?? new JsonObject { ["uid"] = uid, ["error"] = "cannot get document summary" };
            return Results.Json(new JsonObject { ["result"] = result });
        });
    }

    static DateTime Published(JsonObject record) => DateTime.ParseExact((string)record["pubdate"]!,
        ["yyyy MMM d", "yyyy MMM", "yyyy"], CultureInfo.InvariantCulture);

    /// <summary>The term's parentheses, operators and words; the words just before a [field] join it as one phrase.</summary>
    static List<(string Text, string? Field)> Tokens(string term)
    {
        var tokens = new List<(string Text, string? Field)>();
        foreach (Match token in Token().Matches(term))
        {
            if (!token.Value.StartsWith('[')) { tokens.Add((token.Value, null)); continue; }
            var words = new List<string>();
            while (tokens.Count > 0 && tokens[^1] is (var word, null) && word is not ("(" or ")" or "AND" or "OR"))
            {
                words.Insert(0, word);
                tokens.RemoveAt(tokens.Count - 1);
            }
            tokens.Add((string.Join(' ', words), token.Value[1..^1].ToLowerInvariant()));
        }
        return tokens;
    }

    /// <summary>The records that the tokens from <paramref name="at"/> up to the closing parenthesis find, read
    /// left to right; terms side by side are joined by AND.</summary>
    static HashSet<JsonObject> Find(List<JsonObject> records, List<(string Text, string? Field)> tokens, ref int at, List<string> notFound)
    {
        HashSet<JsonObject>? found = null;
        var or = false;
        for (; at < tokens.Count && tokens[at] is not (")", null); at++)
        {
            var (text, field) = tokens[at];
            if (field is null && text is "AND" or "OR") { or = text == "OR"; continue; }
            HashSet<JsonObject> these;
            if (field is null && text == "(") { at++; these = Find(records, tokens, ref at, notFound); }
            else these = Match(records, text, field, notFound);
            if (found is null) found = these;
            else if (or) found.UnionWith(these);
            else found.IntersectWith(these);
            or = false;
        }
        return found ?? [];
    }

    static HashSet<JsonObject> Match(List<JsonObject> records, string phrase, string? field, List<string> notFound)
    {
        var found = field == "pt"
            ? records.Where(r => r["pubtype"]!.AsArray().Any(t => string.Equals((string?)t, phrase, StringComparison.OrdinalIgnoreCase))).ToHashSet()
            : records.Where(r => Words((string)r["title"]!).Contains(Words(phrase), StringComparison.Ordinal)).ToHashSet();
        if (found.Count == 0 && field is null) notFound.Add(phrase);
        return found;
    }

    /// <summary>The text's words, folded, between spaces.</summary>
    static string Words(string text) => " " + string.Join(' ', Word().Matches(StandIns.Fold(text)).Select(m => m.Value)) + " ";

    [GeneratedRegex(@"[()]|\[[^\]]*\]|[^\s()\[\]]+")]
    private static partial Regex Token();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();
}
