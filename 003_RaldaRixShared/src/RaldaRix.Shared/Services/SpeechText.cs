/*
 * Turns LLM output into one line of plain Spanish text for speech. Clean first removes whole-text
 * constructs: think blocks, HTML tags, code fences, markdown images and links, and URLs. It then
 * handles each line: it drops rule and border lines, strips heading, quote and list markers, and
 * joins table cells with commas. Each line then goes through Words and is closed as a sentence.
 * Words spells out dosing abbreviations, units and math signs in Spanish and hands off to
 * StripSymbols, which blanks leftover symbols. The joined text gets its spacing and punctuation
 * tidied and is capped at MaxChars; every member is static, so no state is shared between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Cleans markdown-ish LLM output into one line of plain text that can be spoken naturally.
/// Bullet and numbered markers are stripped and each list line becomes a sentence.
/// </summary>
public static partial class SpeechText
{
    /// <summary>
    /// Upper bound on the returned length; Clean cuts longer output at a sentence end when one is
    /// far enough in.
    /// </summary>
    public const int MaxChars = 4000;

    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // Normalising all line endings to '\n' lets the single Split below see every line.
        var s = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Think blocks must go before HtmlTag runs, or only their tags would be removed and the
        // hidden reasoning would be spoken.
        s = ThinkBlock().Replace(s, " ");
        s = HtmlTag().Replace(s, " ");
        // Fences become line breaks, so a fence line ends up empty and is skipped.
        s = s.Replace("```", "\n");
        // Images are handled before links because MdLink would otherwise match the "[alt](url)"
        // part and leave a stray "!".
        s = MdImage().Replace(s, "$1");
        s = MdLink().Replace(s, "$1");
        // Bare URLs are removed only after links were reduced to their text, so the link text
        // survives.
        s = Url().Replace(s, " ");

        var lines = new List<string>();
        foreach (var raw in s.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            // Drops lines made only of rule or table-border characters, such as "|---|---|" or
            // "***".
            if (line.All(c => c is '|' or '-' or '=' or '~' or ':' or '#' or '*' or '_' or ' ' or '\t'))
                continue;

            line = line.TrimStart('#', '>', ' ', '\t');
            line = Bullet().Replace(line, "");
            // Table rows read as lists, e.g. "| Dosis | 5 mg |" becomes "Dosis, 5 mg".
            if (line.Contains('|'))
                line = string.Join(", ", line.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

            // Words can blank a line entirely, such as one that held only symbols, so emptiness is
            // checked again afterwards.
            line = Words(line).Trim(' ', ',', ';');
            if (line.Length == 0)
                continue;
            // Makes each list item its own sentence, e.g. "Paracetamol 500 mg" gains a final ".".
            if (!EndsSentence(line))
                line += ".";
            lines.Add(line);
        }

        var joined = Spaces().Replace(string.Join(" ", lines), " ");
        // Removes the space left before punctuation, e.g. "fiebre ." becomes "fiebre.", and then
        // collapses runs such as ", ." to their first mark.
        joined = SpaceBeforePunct().Replace(joined, "$1");
        joined = RepeatedPunct().Replace(joined, "$1");
        joined = joined.Trim();
        if (joined.Length > MaxChars)
        {
            // Searches backwards from index 3999. With a 5000-char text and the last '.' at 3500,
            // the result is 3501 chars; if that '.' were at 1500, a hard cut at 4000 is used
            // instead.
            var sentenceEnd = joined.LastIndexOf('.', MaxChars - 1);
            joined = joined[..(sentenceEnd > 2000 ? sentenceEnd + 1 : MaxChars)];
        }
        return joined;
    }

    /// <summary>
    /// Order matters: bold markers go before Italic, and Italic before bare '*'. "&gt;=" is
    /// replaced before "&gt;", and compound units (mg/kg/día, mg/kg) come before plain mg.
    /// Fractions are read before NumberOverNumber, and leftover '/' is blanked last.
    /// </summary>
    private static string Words(string line)
    {
        var s = line;
        s = s.Replace("**", "").Replace("__", "").Replace("~~", "").Replace("`", "");
        s = Italic().Replace(s, "$1");
        s = s.Replace('*', ' ');
        s = Underscore().Replace(s, " ");
        // Text arrows are turned into "→" so the Arrow pass reads them as a pause, e.g. "fiebre ->
        // paracetamol" becomes "fiebre, paracetamol".
        s = s.Replace("->", " → ").Replace("=>", " → ");
        s = Arrow().Replace(s, ", ");
        // Comparison signs left alone by HtmlTag, as in "5<10", are spoken here.
        s = s.Replace("≥", " mayor o igual a ")
             .Replace(">=", " mayor o igual a ")
             .Replace("≤", " menor o igual a ")
             .Replace("<=", " menor o igual a ")
             .Replace(">", " mayor de ")
             .Replace("<", " menor de ")
             .Replace("±", " más o menos ")
             .Replace("≈", " aproximadamente ")
             .Replace("&", " y ")
             .Replace("%", " por ciento");
        s = Plus().Replace(s, " más ");
        // "~5" becomes "aproximadamente 5".
        s = Tilde().Replace(s, " aproximadamente $1");
        s = DegreesC().Replace(s, "$1 grados");
        s = s.Replace("°", " grados ");
        s = MgKgDay().Replace(s, " miligramos por kilo al día");
        s = MgKg().Replace(s, " miligramos por kilo");
        s = MlMin().Replace(s, " mililitros por minuto");
        s = MmHg().Replace(s, "$1 milímetros de mercurio");
        // The number group is optional, so a lone "mg" is still spelled out; "500mg" becomes "500
        // miligramos ".
        s = Mcg().Replace(s, "$1 microgramos ");
        s = Mg().Replace(s, "$1 miligramos ");
        s = Ml().Replace(s, "$1 mililitros ");
        s = Kg().Replace(s, "$1 kilos ");
        s = Grams().Replace(s, "$1 gramos");
        s = Ui().Replace(s, "$1 unidades internacionales");
        // "c/8h" becomes "cada 8 horas".
        s = EveryHours().Replace(s, "cada $1 horas");
        s = Hours().Replace(s, "$1 horas");
        // "3x/día" becomes "3 veces al día"; a separate "x 7" later becomes "por 7".
        s = TimesPerDay().Replace(s, "$1 veces al día");
        s = ForDays().Replace(s, "por $1");
        s = PerDay().Replace(s, " al día");
        // "2–3" becomes "2 a 3".
        s = Range().Replace(s, "$1 a $2");
        s = Dra().Replace(s, "doctora");
        s = Dr().Replace(s, "doctor");
        s = ForExample().Replace(s, "por ejemplo,");
        s = Approx().Replace(s, "aproximadamente");
        s = Max().Replace(s, "máximo");
        s = Min().Replace(s, "mínimo");
        s = Versus().Replace(s, "frente a");
        s = EachOne().Replace(s, "cada uno");
        // The pattern matches only VO, EV and IM, so the default branch is IM.
        s = Route().Replace(s, m => m.Value switch
        {
            "VO" => "vía oral",
            "EV" => "endovenosa",
            _ => "intramuscular",
        });
        // "1/2" becomes "media"; the lookarounds keep "11/2" or "1/2/3" from being read as
        // fractions.
        s = Half().Replace(s, "media");
        s = Quarter().Replace(s, m => m.Groups[1].Value == "1" ? "un cuarto" : "tres cuartos");
        // "120/80" becomes "120 sobre 80"; a letter before a slash and a number reads as "en".
        s = NumberOverNumber().Replace(s, "$1 sobre $2");
        s = UnitPerAmount().Replace(s, "$1 en $2");
        s = s.Replace('/', ' ');
        // Bullet glyphs inside a line become commas, so they are spoken as pauses.
        s = s.Replace('•', ',').Replace('·', ',').Replace('▪', ',').Replace('◦', ',');
        return StripSymbols(s);
    }

    /// <summary>
    /// Walks runes so a surrogate-pair symbol is treated as one unit. Symbols are replaced by a
    /// space so the words around them don't merge. The few code points checked first are dropped
    /// with no space at all.
    /// </summary>
    private static string StripSymbols(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var rune in s.EnumerateRunes())
        {
            if (rune.Value == 8205 || rune.Value is >= 65038 and <= 65039)
                continue;
            var cat = Rune.GetUnicodeCategory(rune);
            if (cat is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.MathSymbol or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol)
            {
                sb.Append(' ');
            }
            else if (rune.Value is '#' or '=' or '@' or '[' or ']' or '{' or '}' or '|' or '\\' or '^' or '"' or '\u201c' or '\u201d' or '\u00ab' or '\u00bb')
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(rune.ToString());
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Callers pass only non-empty lines, so reading the last char is in range.
    /// </summary>
    private static bool EndsSentence(string line) =>
        line[^1] is '.' or '!' or '?' or ';' or ':' or ',' or '…';

    [GeneratedRegex(@"<think>.*?</think>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ThinkBlock();
    // Real tags only — require a letter right after < or </ so math like "5<10>3" is left alone.
    [GeneratedRegex(@"</?[a-zA-Z][^<>\n]*>")]
    private static partial Regex HtmlTag();
    [GeneratedRegex(@"!\[([^\]]*)\]\([^)]*\)")]
    private static partial Regex MdImage();
    [GeneratedRegex(@"\[([^\]]+)\]\([^)]*\)")]
    private static partial Regex MdLink();
    [GeneratedRegex(@"\b(?:https?://|www\.)\S+", RegexOptions.IgnoreCase)]
    private static partial Regex Url();
    // "- / * / + / • / · / ▪ / ◦ / –", "1. / 2) / 10." ; "-5 mg" and "-1" (negative sign) stay intact.
    [GeneratedRegex(@"^(?:[-*+•·▪◦–—]+\s+|\d{1,2}[.)]\s+(?=\D))")]
    private static partial Regex Bullet();
    // "*aspirina*" / "_ácido_": must hug both letters so 5*3 and "paciente_x" (underscores in an id) survive.
    [GeneratedRegex(@"(?<![\p{L}\p{N}])[*_]([^*_\n]+?)[*_](?![\p{L}\p{N}])")]
    private static partial Regex Italic();
    /// <summary>
    /// Runs after Italic, so only leftover underscores, as in "paciente_x", become spaces.
    /// </summary>
    [GeneratedRegex(@"_+")]
    private static partial Regex Underscore();
    [GeneratedRegex(@"\s*[→⇒➜➔►▶⟶↦]+\s*")]
    private static partial Regex Arrow();
    /// <summary>
    /// Matches a '+' with spaces around it or one between letters; a '+' between digits is left for
    /// StripSymbols to blank.
    /// </summary>
    [GeneratedRegex(@"\s\+\s|(?<=\p{L})\s*\+\s*(?=\p{L})")]
    private static partial Regex Plus();
    [GeneratedRegex(@"~\s*(\d)")]
    private static partial Regex Tilde();
    [GeneratedRegex(@"(\d)\s*°\s*C\b")]
    private static partial Regex DegreesC();
    [GeneratedRegex(@"\s*(?<!\p{L})mg\s*/\s*kg\s*/\s*(?:día|dia|d)(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex MgKgDay();
    [GeneratedRegex(@"\s*(?<!\p{L})mg\s*/\s*kg(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex MgKg();
    [GeneratedRegex(@"\s*(?<!\p{L})ml\s*/\s*min(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex MlMin();
    [GeneratedRegex(@"(\d)\s*mm\s*Hg(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex MmHg();
    [GeneratedRegex(@"(\d?)\s*(?<!\p{L})(?:mcg|µg|μg)(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex Mcg();
    [GeneratedRegex(@"(\d?)\s*(?<!\p{L})mg(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex Mg();
    [GeneratedRegex(@"(\d?)\s*(?<!\p{L})ml(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex Ml();
    [GeneratedRegex(@"(\d?)\s*(?<!\p{L})kg(?!\p{L})", RegexOptions.IgnoreCase)]
    private static partial Regex Kg();
    [GeneratedRegex(@"(\d)\s*g\b")]
    private static partial Regex Grams();
    [GeneratedRegex(@"(\d)\s*UI\b")]
    private static partial Regex Ui();
    [GeneratedRegex(@"\bc\s*/\s*(\d+)\s*(?:h|hrs?|horas)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex EveryHours();
    [GeneratedRegex(@"(\d)\s*(?:h|hrs?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Hours();
    [GeneratedRegex(@"(\d)\s*(?:x|veces)\s*(?:/\s*)?(?:al\s+)?(?:día|dia|d)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TimesPerDay();
    [GeneratedRegex(@"\bx\s*(\d)", RegexOptions.IgnoreCase)]
    private static partial Regex ForDays();
    [GeneratedRegex(@"\s*/\s*(?:día|dia)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PerDay();
    [GeneratedRegex(@"(\d)\s*[–—-]\s*(\d)")]
    private static partial Regex Range();
    [GeneratedRegex(@"\bDra\.(?=\s|$)")]
    private static partial Regex Dra();
    [GeneratedRegex(@"\bDr\.(?=\s|$)")]
    private static partial Regex Dr();
    [GeneratedRegex(@"\b(?:p\.\s?ej\.|ej\.)(?::)?", RegexOptions.IgnoreCase)]
    private static partial Regex ForExample();
    [GeneratedRegex(@"\baprox\.", RegexOptions.IgnoreCase)]
    private static partial Regex Approx();
    [GeneratedRegex(@"\bm[áa]x\.", RegexOptions.IgnoreCase)]
    private static partial Regex Max();
    [GeneratedRegex(@"\bm[íi]n\.", RegexOptions.IgnoreCase)]
    private static partial Regex Min();
    [GeneratedRegex(@"\bvs\.?(?=\s)", RegexOptions.IgnoreCase)]
    private static partial Regex Versus();
    [GeneratedRegex(@"\bc\s*/\s*u\b", RegexOptions.IgnoreCase)]
    private static partial Regex EachOne();
    [GeneratedRegex(@"\b(?:VO|EV|IM)\b")]
    private static partial Regex Route();
    [GeneratedRegex(@"(?<![\d/])1\s*/\s*2(?![\d/])")]
    private static partial Regex Half();
    [GeneratedRegex(@"(?<![\d/])([13])\s*/\s*4(?![\d/])")]
    private static partial Regex Quarter();
    [GeneratedRegex(@"(\d)\s*/\s*(\d)")]
    private static partial Regex NumberOverNumber();
    [GeneratedRegex(@"(\p{L})\s*/\s*(\d)")]
    private static partial Regex UnitPerAmount();
    /// <summary>
    /// Collapses every whitespace run, including tabs, to one space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
    [GeneratedRegex(@"\s+([,.;:!?)])")]
    private static partial Regex SpaceBeforePunct();
    /// <summary>
    /// Collapses a run of separators to its first one, e.g. ",." becomes ",".
    /// </summary>
    [GeneratedRegex(@"([,.;:])(?:\s*[,.;:])+")]
    private static partial Regex RepeatedPunct();
}
