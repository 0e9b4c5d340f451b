using System.Globalization;
using System.Text;

namespace RaldaRix.Core.Clinical;

/// <summary>
/// Spanish text for matching: normalization without diacritics, a tokenizer that reads spoken
/// numbers ("quinientos" → 500, "treinta y cinco" → 35, "una y media" → 1.5), search words,
/// singulars and a bounded edit distance for typos.
/// </summary>
public static class SpanishText
{
    /// <summary>Lower case (invariant), without accents or other diacritics ("ñ" → "n"), white space folded and trimmed.</summary>
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        var space = false;
        foreach (var c in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark) continue;
            if (char.IsWhiteSpace(c)) { space = sb.Length > 0; continue; }
            if (space) { sb.Append(' '); space = false; }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    // ---- Spoken numbers -------------------------------------------------------

    private static readonly Dictionary<string, int> Units = new(StringComparer.Ordinal)
    {
        ["cero"] = 0, ["un"] = 1, ["uno"] = 1, ["una"] = 1, ["dos"] = 2, ["tres"] = 3, ["cuatro"] = 4,
        ["cinco"] = 5, ["seis"] = 6, ["siete"] = 7, ["ocho"] = 8, ["nueve"] = 9,
        ["diez"] = 10, ["once"] = 11, ["doce"] = 12, ["trece"] = 13, ["catorce"] = 14, ["quince"] = 15,
        ["dieciseis"] = 16, ["diecisiete"] = 17, ["dieciocho"] = 18, ["diecinueve"] = 19,
        ["veintiun"] = 21, ["veintiuno"] = 21, ["veintiuna"] = 21, ["veintidos"] = 22, ["veintitres"] = 23,
        ["veinticuatro"] = 24, ["veinticinco"] = 25, ["veintiseis"] = 26, ["veintisiete"] = 27,
        ["veintiocho"] = 28, ["veintinueve"] = 29,
    };

    private static readonly Dictionary<string, int> Tens = new(StringComparer.Ordinal)
    {
        ["veinte"] = 20, ["treinta"] = 30, ["cuarenta"] = 40, ["cincuenta"] = 50,
        ["sesenta"] = 60, ["setenta"] = 70, ["ochenta"] = 80, ["noventa"] = 90,
    };

    private static readonly Dictionary<string, int> Hundreds = new(StringComparer.Ordinal)
    {
        ["cien"] = 100, ["ciento"] = 100, ["doscientos"] = 200, ["doscientas"] = 200, ["trescientos"] = 300,
        ["trescientas"] = 300, ["cuatrocientos"] = 400, ["cuatrocientas"] = 400, ["quinientos"] = 500,
        ["quinientas"] = 500, ["seiscientos"] = 600, ["seiscientas"] = 600, ["setecientos"] = 700,
        ["setecientas"] = 700, ["ochocientos"] = 800, ["ochocientas"] = 800, ["novecientos"] = 900,
        ["novecientas"] = 900,
    };

    private static bool IsNumberWord(string w) =>
        Units.ContainsKey(w) || Tens.ContainsKey(w) || Hundreds.ContainsKey(w) || w == "mil";

    // ---- Tokenize -------------------------------------------------------------

    private readonly record struct Raw(TokenKind Kind, string Norm, int Start, int End);

    /// <summary>
    /// Splits text into words, numbers and punctuation. Words are normalized; letters and digits
    /// are split apart ("500mg" → 500, mg); "2,5" and "2.5" are one number; spoken numbers become
    /// one number token spanning their words.
    /// </summary>
    public static List<Token> Tokenize(string text)
    {
        text ??= "";
        var raw = new List<Raw>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c) || char.IsControl(c)) { i++; continue; }
            var start = i;
            if (char.IsDigit(c))
            {
                while (i < text.Length && char.IsDigit(text[i])) i++;
                if (i + 1 < text.Length && text[i] is '.' or ',' && char.IsDigit(text[i + 1]))
                {
                    i++;
                    while (i < text.Length && char.IsDigit(text[i])) i++;
                }
                raw.Add(new Raw(TokenKind.Number, text[start..i].Replace(',', '.'), start, i));
            }
            else if (char.IsLetter(c) || char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                while (i < text.Length && (char.IsLetter(text[i]) || char.GetUnicodeCategory(text[i]) == UnicodeCategory.NonSpacingMark)) i++;
                raw.Add(new Raw(TokenKind.Word, Normalize(text[start..i]), start, i));
            }
            else
            {
                i++;
                raw.Add(new Raw(TokenKind.Punct, c.ToString(), start, i));
            }
        }

        var tokens = new List<Token>(raw.Count);
        for (var k = 0; k < raw.Count; k++)
        {
            var r = raw[k];
            if (r.Kind == TokenKind.Number)
            {
                var value = double.Parse(r.Norm, CultureInfo.InvariantCulture);
                var end = k;
                // "2 y medio"
                if (k + 2 < raw.Count && raw[k + 1].Norm == "y" && raw[k + 2].Norm is "medio" or "media") { value += 0.5; end = k + 2; }
                tokens.Add(NumberToken(text, r.Start, raw[end].End, value));
                k = end;
                continue;
            }
            if (r.Kind == TokenKind.Word && (IsNumberWord(r.Norm) || r.Norm is "medio" or "media"))
            {
                var end = ReadSpoken(raw, k, out var value);
                tokens.Add(NumberToken(text, r.Start, raw[end].End, value));
                k = end;
                continue;
            }
            tokens.Add(new Token(r.Kind, r.Norm, text[r.Start..r.End], 0, r.Start, r.End));
        }
        return tokens;
    }

    private static Token NumberToken(string text, int start, int end, double value) =>
        new(TokenKind.Number, value.ToString(CultureInfo.InvariantCulture), text[start..end], value, start, end);

    /// <summary>Reads the spoken number starting at raw[k]; returns the index of its last word.</summary>
    private static int ReadSpoken(List<Raw> raw, int k, out double value)
    {
        if (raw[k].Norm is "medio" or "media") { value = 0.5; return k; }
        double total = 0, group = 0;
        var last = k;
        var rank = int.MaxValue;   // 3 hundreds, 2 tens, 1 units: a word only follows a higher rank
        for (var j = k; j < raw.Count && raw[j].Kind == TokenKind.Word; j++)
        {
            var w = raw[j].Norm;
            if (w == "mil" && rank != 4)
            {
                total += (group == 0 ? 1 : group) * 1000;
                group = 0; rank = 4; last = j;
                continue;
            }
            if (Hundreds.TryGetValue(w, out var h) && rank > 3) { group += h; rank = 3; last = j; continue; }
            if (Tens.TryGetValue(w, out var t) && rank > 2) { group += t; rank = 2; last = j; continue; }
            if (Units.TryGetValue(w, out var u) && rank > 2) { group += u; rank = 1; last = j; continue; }
            // "treinta y cinco"
            if (w == "y" && rank == 2 && j + 1 < raw.Count && Units.TryGetValue(raw[j + 1].Norm, out var u2) && u2 < 10)
            {
                group += u2; rank = 1; last = ++j;
                continue;
            }
            break;
        }
        value = total + group;
        // "una y media", "dos y medio"
        if (last + 2 < raw.Count && raw[last + 1].Norm == "y" && raw[last + 2].Norm is "medio" or "media")
        {
            value += 0.5;
            last += 2;
        }
        // "cero punto cinco", "dos coma cinco"
        else if (last + 2 < raw.Count && raw[last + 1].Norm is "punto" or "coma" && Units.TryGetValue(raw[last + 2].Norm, out var dec) && dec < 10)
        {
            value += dec / 10.0;
            last += 2;
        }
        return last;
    }

    // ---- Words ----------------------------------------------------------------

    /// <summary>The normalized words and numbers of a text, in order ("500mg" → "500", "mg"; "2,5" → "2.5").</summary>
    public static List<string> SearchWords(string text) =>
        Tokenize(text ?? "").Where(t => t.Kind != TokenKind.Punct && t.Norm.Length > 0).Select(t => t.Norm).ToList();

    /// <summary>The singular of a normalized Spanish word ("tabletas" → "tableta", "lociones" → "locion", "veces" → "vez").</summary>
    public static string Singular(string w)
    {
        if (string.IsNullOrEmpty(w) || w.Length <= 3 || !w.EndsWith('s')) return w;
        if (w.EndsWith("is") || w.EndsWith("us")) return w;
        if (w.EndsWith("ces")) return w[..^3] + "z";
        if (w.EndsWith("es") && w.Length > 4 && w[^3] is 'l' or 'r' or 'n' or 'd' or 'j' or 'y' or 's') return w[..^2];
        return w[..^1];
    }

    /// <summary>The text with its first letter in upper case.</summary>
    public static string Capitalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        for (var i = 0; i < s.Length; i++)
            if (char.IsLetter(s[i])) return s[..i] + char.ToUpper(s[i], Culture) + s[(i + 1)..];
        return s;
    }

    private static readonly CultureInfo Culture = new("es-PE");

    private static readonly HashSet<string> Particles = new(StringComparer.Ordinal) { "de", "del", "la", "las", "los", "el", "y", "e", "o", "con", "en", "para", "por" };

    /// <summary>Each word with a capital initial and the rest in lower case; Spanish particles stay lower case after the first word.</summary>
    public static string TitleCase(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var words = s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var lower = words[i].ToLower(Culture);
            words[i] = i > 0 && Particles.Contains(lower) ? lower : Capitalize(lower);
        }
        return string.Join(' ', words);
    }

    /// <summary>A number for the text of a prescription: no trailing zeros, a dot for decimals ("8", "2.5").</summary>
    public static string FormatNumber(double n) => Math.Round(n, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>How many typos a word of this length may hold and still be recognized.</summary>
    public static int MaxTypos(int length) => length < 5 ? 0 : length < 9 ? 1 : 2;

    /// <summary>
    /// Edit distance (insertions, deletions, substitutions and swaps of two neighbours) between two
    /// words, or <c>max + 1</c> as soon as it is known to exceed <paramref name="max"/>.
    /// </summary>
    public static int Distance(string a, string b, int max)
    {
        a ??= ""; b ??= "";
        if (Math.Abs(a.Length - b.Length) > max) return max + 1;
        if (a.Length == 0 || b.Length == 0) return Math.Min(Math.Max(a.Length, b.Length), max + 1);
        var prev2 = new int[b.Length + 1];
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            var rowMin = cur[0];
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var d = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d = Math.Min(d, prev2[j - 2] + 1);
                cur[j] = d;
                rowMin = Math.Min(rowMin, d);
            }
            if (rowMin > max) return max + 1;
            (prev2, prev, cur) = (prev, cur, prev2);
        }
        return Math.Min(prev[b.Length], max + 1);
    }

    /// <summary>
    /// Everyday Spanish words and the words of a dictation (articles, prepositions, dosing and
    /// clinical vocabulary): never read as a brand name and never corrected as a typo.
    /// </summary>
    public static ISet<string> CommonWords { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "a", "al", "ante", "antes", "bajo", "cada", "como", "con", "contra", "cual", "cuando", "de", "del",
        "desde", "despues", "donde", "durante", "el", "ella", "ellos", "en", "entre", "era", "es", "esa", "ese",
        "eso", "esta", "este", "esto", "fue", "ha", "hasta", "hay", "la", "las", "le", "les", "lo", "los", "luego",
        "mas", "me", "menos", "mi", "muy", "ni", "no", "nos", "o", "otra", "otro", "para", "pero", "por", "porque",
        "que", "se", "ser", "si", "sin", "sobre", "solo", "su", "sus", "tambien", "te", "tiene", "todo", "todos",
        "tras", "u", "un", "una", "uno", "unos", "unas", "usted", "x", "y", "ya", "bien", "mal", "dar", "dele",
        "tomar", "tome", "toma", "tomara", "aplicar", "aplique", "usar", "use", "colocar", "coloque", "administrar",
        "inhalar", "dia", "dias", "diario", "diaria", "noche", "noches", "manana", "tarde", "hora", "horas",
        "semana", "semanas", "mes", "meses", "ano", "anos", "vez", "veces", "dosis", "unica", "continuo",
        "tableta", "tabletas", "capsula", "capsulas", "jarabe", "crema", "gotas", "gota", "ampolla", "sobre",
        "frasco", "frascos", "caja", "cajas", "tubo", "tubos", "via", "oral", "topica", "comida", "comidas",
        "ayunas", "dormir", "dolor", "fiebre", "tos", "paciente", "nombre", "edad", "diagnostico", "receta",
        "indicaciones", "control", "reposo", "dieta", "agua", "abundante", "liquidos", "cucharadita",
        "cucharada", "mitad", "medio", "media", "cuarto", "total", "cantidad", "caso", "necesario",
        "condicional", "senor", "senora", "nino", "nina", "forte", "plus", "compuesto", "compuesta",
    };
}
