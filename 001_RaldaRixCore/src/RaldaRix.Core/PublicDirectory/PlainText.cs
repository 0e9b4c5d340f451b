using System.Globalization;
using System.Text;

namespace RaldaRix.Core.PublicDirectory;

public static class PlainText
{
    /// <summary>
    /// Deja el texto sin espacios de más y en formato NFC. Sin esto, un nombre
    /// idéntico capturado con tildes descompuestas y el mismo nombre con tildes
    /// compuestas se verían distintos solo por codificación.
    /// </summary>
    public static string Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";
        var normalized = Normalized(s, NormalizationForm.FormC);
        var sb = new StringBuilder(normalized.Length);
        var sawSpace = false;
        foreach (var c in normalized)
        {
            if (char.IsWhiteSpace(c))
            {
                // Leading whitespace is dropped because the buffer is still empty. Trailing
                // whitespace is lost because nothing follows it. Tabs, newlines and runs of
                // whitespace become a single ' '.
                sawSpace = sb.Length > 0;
                continue;
            }
            if (sawSpace)
            {
                sb.Append(' ');
                sawSpace = false;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Minúsculas sin tildes, para comparar y para identificar. Se descompone el
    /// texto (NFD), se quitan las marcas de tilde y se deja cada letra en
    /// minúscula.
    /// </summary>
    public static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        var folded = Normalized(s, NormalizationForm.FormD);
        foreach (var c in folded)
        {
            // After NFD, each accent is its own combining mark, so removing it turns "Áncash" into
            // "ancash". The tilde on ñ goes too, so "Muñoz" and "Munoz" fold the same.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        // Recomposed so the result is in the same NFC form that Clean produces.
        return Normalized(sb.ToString(), NormalizationForm.FormC);
    }

    /// <summary>
    /// El texto en la forma pedida. Normalizar puede fallar solo con secuencias
    /// sustitutas aisladas; si ocurre, se entrega el texto tal cual llegó y la
    /// comparación simplemente no lo encuentra igual.
    /// </summary>
    private static string Normalized(string s, NormalizationForm form)
    {
        // Normalize throws ArgumentException on invalid sequences such as lone surrogates.
        try { return s.Normalize(form); }
        catch (ArgumentException) { return s; }
    }

    /// <summary>
    /// True si el texto usa solo letras, espacios, dígitos (si se permiten) y
    /// los signos que se le indiquen.
    /// </summary>
    public static bool Only(string s, bool digits, string signs) =>
        s.All(c => c == ' ' || char.IsLetter(c) || (digits && char.IsAsciiDigit(c)) || signs.Contains(c));
}
