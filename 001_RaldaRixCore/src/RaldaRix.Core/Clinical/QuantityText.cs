using System.Globalization;
using System.Text.RegularExpressions;

namespace RaldaRix.Core.Clinical;

/// <summary>
/// The total quantity of a prescription item ("30 tabletas"): on the printed prescription it
/// goes in figures and in words, as a Peruvian prescription requires ("30 (treinta) tabletas").
/// </summary>
public static partial class QuantityText
{
    [GeneratedRegex(@"^\s*(\d+)(?:[.,]0+)?\s*(.*)$")]
    private static partial Regex Leading();

    /// <summary>The quantity for the document: the figure, its words in brackets, then the unit.</summary>
    public static string ForDocument(string? quantity)
    {
        var q = ForScreen(quantity);
        if (Parse(q) is not { } p) return q;
        return $"{p.Number} ({Words(p.Number, Feminine(p.Unit))})" + (p.Unit.Length > 0 ? " " + p.Unit : "");
    }

    /// <summary>The quantity as typed, with its spaces tidied.</summary>
    public static string ForScreen(string? quantity) =>
        Regex.Replace((quantity ?? "").Trim(), @"\s+", " ");

    /// <summary>
    /// A line under the quantity field: the quantity in words, or what is missing for it to be
    /// printed in figures and words; <c>null</c> when nothing has been written.
    /// </summary>
    public static string? Hint(string? quantity)
    {
        var q = ForScreen(quantity);
        if (q.Length == 0) return null;
        if (Parse(q) is not { } p) return "Escriba la cantidad con números, por ejemplo «30 tabletas».";
        var words = Words(p.Number, Feminine(p.Unit));
        return "En letras: " + words + (p.Unit.Length > 0 ? " " + p.Unit : "");
    }

    private static (long Number, string Unit)? Parse(string q)
    {
        var m = Leading().Match(q);
        if (!m.Success || !long.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n > 999_999) return null;
        return (n, m.Groups[2].Value.Trim());
    }

    /// <summary>Units named by a feminine noun take "una", "veintiuna", "doscientas".</summary>
    private static bool Feminine(string unit)
    {
        var w = SpanishText.Singular(SpanishText.Normalize(unit).Split(' ')[0]);
        return w.EndsWith('a') || w.EndsWith("ion") || w.EndsWith("dad");
    }

    private static readonly string[] Small =
    [
        "cero", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez",
        "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve",
        "veinte", "veintiuno", "veintidós", "veintitrés", "veinticuatro", "veinticinco", "veintiséis",
        "veintisiete", "veintiocho", "veintinueve",
    ];

    private static readonly string[] TensWords = ["", "", "", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa"];

    private static readonly string[] HundredsWords =
        ["", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos", "seiscientos", "setecientos", "ochocientos", "novecientos"];

    /// <summary>A whole number in Spanish words, agreeing with the noun that follows it.</summary>
    private static string Words(long n, bool feminine)
    {
        if (n == 0) return "cero";
        var parts = new List<string>();
        var thousands = n / 1000;
        var rest = n % 1000;
        if (thousands == 1) parts.Add("mil");
        else if (thousands > 1) parts.Add(Below1000(thousands, feminine) + " mil");
        if (rest > 0) parts.Add(Below1000(rest, feminine));
        return string.Join(' ', parts);
    }

    private static string Below1000(long n, bool feminine)
    {
        if (n == 100) return "cien";
        var parts = new List<string>();
        var h = n / 100;
        var r = n % 100;
        if (h > 0)
        {
            var w = HundredsWords[h];
            parts.Add(feminine && h > 1 ? w[..^2] + "as" : w);
        }
        if (r > 0)
        {
            string w;
            if (r < 30) w = Small[r];
            else w = TensWords[r / 10] + (r % 10 > 0 ? " y " + Small[r % 10] : "");
            // "uno" before a noun or "mil" is "un" / "una"; "veintiuno" is "veintiún" / "veintiuna".
            if (w.EndsWith("uno"))
                w = feminine ? w[..^1] + "a" : w == "veintiuno" ? "veintiún" : w[..^1];
            parts.Add(w);
        }
        return string.Join(' ', parts);
    }
}
