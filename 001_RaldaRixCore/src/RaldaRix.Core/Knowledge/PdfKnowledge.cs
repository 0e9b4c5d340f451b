using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace RaldaRix.Core.Knowledge;

/// <summary>
/// One PDF → a knowledge document. The text is kept per page, so every passage knows its page.
/// Scanned pages come out blank — those are what OCR is for, not this class.
/// </summary>
public static partial class PdfKnowledge
{
    /// <summary>Letters a page needs before it counts as text. Below that it was almost certainly an image.</summary>
    public const int MinLettersPerPage = 40;

    /// <summary>
    /// OCR is slow, a page at a time, and holds the machine while it runs. Past this a scanned PDF is
    /// still attached — just unread, and that is said out loud instead of spending the afternoon on it.
    /// </summary>
    public const int MaxOcrPages = 400;

    /// <summary>Failures, not blank pages. Five in a row means OCR has gone (interrupted, out of model) and every page still to come is wasted waiting.</summary>
    public const int MaxOcrFailuresInARow = 5;

    /// <summary>Where a file the office attached comes from. Stable, because the store keys the document by it.</summary>
    public static KnowledgeSource SourceFor(string fileName, byte[] content)
    {
        var name = Path.GetFileName(fileName);
        // The id hashes only the bytes, so a renamed copy keeps its id and an edited copy gets a
        // new one. It is "pdf-" plus the first 16 hex digits of SHA-256, 20 characters in all.
        return new KnowledgeSource("pdf-" + Convert.ToHexString(SHA256.HashData(content))[..16].ToLowerInvariant(),
            name,
            "Documento propio de la clínica: " + name,
            "Documento propio; se usa solo en esta computadora", Own: true);
    }

    /// <summary>
    /// Text layer only. Every blank page counts as unreadable and nothing is read by OCR.
    /// </summary>
    public static PdfRead Read(byte[] pdf, string fileName)
    {
        var (pages, unreadable, total) = TextPages(pdf, null, countImages: true, CancellationToken.None);
        return Result(fileName, pages, total, unreadable.Count, 0, 0);
    }

    /// <summary>
    /// First the text every reader can take (fast), then OCR for the rest if a reader is plugged in.
    /// With no reader the unread pages are simply left out, and <see cref="PdfRead.Unread" /> says how many.
    /// </summary>
    public static Task<PdfRead> ReadAsync(byte[] pdf, string fileName, IPdfPageOcr? ocr,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default) =>
        ReadAsync(pdf, fileName, ocr, progress, MaxOcrPages, ct);

    internal static async Task<PdfRead> ReadAsync(byte[] pdf, string fileName, IPdfPageOcr? ocr,
        IProgress<(int Done, int Total)>? progress, int maxOcrPages, CancellationToken ct)
    {
        // A reader that reports itself unavailable is treated exactly as no reader.
        var reader = ocr is { Available: true } ? ocr : null;
        // With a reader, the text pass reports only readable pages and the OCR loop reports the
        // blank ones, so the count ends at total. For ten pages with seven of text, 1–7 are
        // reported here and 8–10 below.
        var (pages, blank, total) = await Task.Run(() => TextPages(pdf, progress, countImages: reader is null, ct), ct)
            .ConfigureAwait(false);
        if (reader is null) return Result(fileName, pages, total, blank.Count, 0, 0);

        var done = pages.Count;
        var byOcr = 0;
        var unreadable = 0;
        var overLimit = 0;
        var tried = 0;
        var failedInARow = 0;
        foreach (var number in blank)
        {
            ct.ThrowIfCancellationRequested();
            // Past the limit, pages are counted, not tried. 500 blank pages with a limit of 400
            // give 100 over the limit, all unreadable.
            if (tried >= maxOcrPages)
            {
                overLimit++;
                unreadable++;
            }
            else if (failedInARow >= MaxOcrFailuresInARow) unreadable++;
            else
            {
                // Failed attempts count toward the limit too, so it bounds time spent, not pages
                // won.
                tried++;
                string ocred;
                // An OperationCanceledException while the caller's token is not cancelled comes
                // from the reader and counts as a failed page. OutOfMemoryException always goes
                // up.
                try
                {
                    ocred = Tidy(await reader.ReadPageAsync(pdf, number, ct).ConfigureAwait(false));
                    // Only a thrown exception breaks the streak; a page read back nearly empty
                    // still resets it.
                    failedInARow = 0;
                }
                catch (Exception e) when (e is not OutOfMemoryException && (e is not OperationCanceledException || !ct.IsCancellationRequested))
                {
                    // One page the plug-in cannot take shows as blank and is counted away.
                    // Cancellation is never swallowed — the caller has to see it to say it stopped.
                    ocred = "";
                    failedInARow++;
                }
                if (ocred.Count(char.IsLetter) < MinLettersPerPage) unreadable++;
                else
                {
                    pages.Add((number, ocred));
                    byOcr++;
                }
            }
            // Skipped pages are reported too, so progress still reaches total after the limit or a
            // failure streak.
            progress?.Report((++done, total));
        }
        // OCR pages were appended after the text pages; sorting puts the sections back in document
        // order.
        pages.Sort((a, b) => a.Page.CompareTo(b.Page));
        return Result(fileName, pages, total, unreadable, byOcr, overLimit);
    }

    /// <summary>The pages the PDF already carries as text; the others are listed for OCR.</summary>
    private static (List<(int Page, string Text)> Pages, List<int> Unreadable, int Total) TextPages(
        byte[] pdf, IProgress<(int, int)>? progress, bool countImages, CancellationToken ct)
    {
        using var document = PdfDocument.Open(pdf);
        var total = document.NumberOfPages;
        var pages = new List<(int, string)>();
        var unreadable = new List<int>();
        var reported = 0;
        foreach (var page in document.GetPages())
        {
            ct.ThrowIfCancellationRequested();
            string text;
            // Only these extraction errors blank a page. Any other exception fails the whole read.
            try { text = ContentOrderTextExtractor.GetText(page); }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or NotSupportedException or IndexOutOfRangeException or KeyNotFoundException)
            {
                // A page whose font defeats the extractor comes out blank, not a crash.
                text = "";
            }
            text = Tidy(text);
            var readable = text.Count(char.IsLetter) >= MinLettersPerPage;
            if (readable) pages.Add((page.Number, text));
            else unreadable.Add(page.Number);
            // Without countImages, blank pages stay unreported here because the OCR loop reports
            // them.
            if ((readable || countImages) && progress is not null) progress.Report((++reported, total));
        }
        return (pages, unreadable, total);
    }

    private static PdfRead Result(string fileName, List<(int Page, string Text)> pages, int total,
        int unreadable, int byOcr, int overLimit)
    {
        // With no readable page there is no document, but the counts still go back so the caller
        // can say why.
        if (pages.Count == 0) return new PdfRead(null, total, unreadable, byOcr, overLimit);
        pages = WithoutRunningLines(pages);
        // "guia_de_campo.pdf" becomes "guia de campo". A name of only underscores or spaces falls
        // back to "Documento".
        var title = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ').Trim();
        var document = new KnowledgeDocument(title.Length > 0 ? title : "Documento", "", null, null) { Sections = pages };
        return new PdfRead(document, total, unreadable, byOcr, overLimit);
    }

    /// <summary>Un-hyphenation, runs of spaces, lines with nothing real on them.</summary>
    public static string Tidy(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // CRLF becomes LF first so the hyphen rule, which looks for "\n", also joins Windows line
        // ends. No-break spaces become plain ones so Spaces collapses them.
        var text2 = text.Replace("\r\n", "\n").Replace('\u00A0', ' ');
        text2 = Hyphen().Replace(text2, "$1$2");              // "vacu-\nnación" is one word
        text2 = Spaces().Replace(text2, " ");
        // "a  b \n\n c" becomes "a b\nc": lines are trimmed and empty lines dropped.
        return string.Join('\n', text2.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    /// <summary>
    /// Takes out the running header and footer a document prints on almost every page. A line goes only
    /// if it is the first or last line of at least 40% of the pages, and only when more than one line is
    /// left on the page. Documents of fewer than five pages are left as they are.
    /// </summary>
    public static List<(int Page, string Text)> WithoutRunningLines(List<(int Page, string Text)> pages)
    {
        // With under five pages, 40% is two pages or fewer, too few to tell a header from a line
        // that merely repeats.
        if (pages.Count < 5) return pages;
        var edgeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (_, text) in pages)
        {
            var lines = text.Split('\n');
            // A page whose first and last line share a key counts once, as a one-line page does,
            // so no count exceeds the page count.
            foreach (var edge in new[] { Key(lines[0]), Key(lines[^1]) }.Distinct())
                edgeCounts[edge] = edgeCounts.GetValueOrDefault(edge) + 1;
        }
        // With ten pages, a line must be an edge on at least four of them.
        var runningLines = edgeCounts.Where(kv => kv.Value >= pages.Count * 0.4).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
        if (runningLines.Count == 0) return pages;
        var result = new List<(int Page, string Text)>(pages.Count);
        foreach (var (number, text) in pages)
        {
            var lines = text.Split('\n').ToList();
            // Footer first, then header, each only while two or more lines remain, so a page is
            // never emptied. A two-line page where both lines are running keeps its first line.
            if (lines.Count > 1 && runningLines.Contains(Key(lines[^1]))) lines.RemoveAt(lines.Count - 1);
            if (lines.Count > 1 && runningLines.Contains(Key(lines[0]))) lines.RemoveAt(0);
            result.Add((number, string.Join('\n', lines)));
        }
        return result;

        // Page numbers and dates change from page to page; digits are masked so the same header still matches.
        static string Key(string linea) => Digits().Replace(linea.Trim().ToLowerInvariant(), "#");
    }

    /// <summary>
    /// Joins only when the next line starts lowercase, so a hyphen before a capital stays.
    /// </summary>
    [GeneratedRegex(@"(\p{L})-\n(\p{Ll})")] private static partial Regex Hyphen();
    [GeneratedRegex(@"[ \t]+")] private static partial Regex Spaces();
    [GeneratedRegex(@"\d+")] private static partial Regex Digits();
}
