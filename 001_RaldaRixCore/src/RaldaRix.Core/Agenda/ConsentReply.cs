using System.Globalization;
using System.Text;

namespace RaldaRix.Core.Agenda;

/// <summary>
/// Lo que dice la respuesta del paciente al pedido de autorización: «ACEPTO 123456», y los
/// números de los permisos que marcó (3: documentos por este medio; 4: recordatorios).
/// </summary>
public sealed record ConsentReply(bool Reminders, bool Documents)
{
    /// <summary>Número que agrega quien acepta recibir sus documentos.</summary>
    public const string DocumentsOption = "3";

    /// <summary>Número que agrega quien acepta los recordatorios.</summary>
    public const string RemindersOption = "4";

    /// <summary>
    /// Lee la respuesta. null si no dice «ACEPTO» (o «SÍ») seguido del código de este pedido:
    /// una respuesta a otro pedido no vale para este.
    /// </summary>
    public static ConsentReply? Parse(string? reply, string code)
    {
        if (string.IsNullOrWhiteSpace(reply) || string.IsNullOrWhiteSpace(code)) return null;
        var words = Words(reply);
        var yes = words.FindIndex(w => w is "ACEPTO" or "SI");
        if (yes < 0) return null;
        // The code is compared with the normalized words. So it can match only if it is uppercase,
        // unaccented and without inner spaces, and it must come after the first ACEPTO or SI.
        var at = words.FindIndex(yes + 1, w => w == code.Trim());
        if (at < 0) return null;
        // If a yes word before the code is preceded by NO or NUNCA, the reply is void: "No acepto
        // 123456" gives null. Index 0 is skipped because it has no predecessor.
        if (Enumerable.Range(1, at - 1).Any(i => words[i] is "ACEPTO" or "SI" && words[i - 1] is "NO" or "NUNCA")) return null;
        // Options count only after the code, so "3 ACEPTO 123456" grants neither permission.
        var options = words.Skip(at + 1).ToList();
        return new ConsentReply(options.Contains(RemindersOption), options.Contains(DocumentsOption));
    }

    // Palabras en mayúsculas y sin tildes: «Sí, acepto 123456 3 y 4.» → SI ACEPTO 123456 3 Y 4.
    private static List<string> Words(string text)
    {
        var plain = new StringBuilder();
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            // FormD splits "í" into "i" plus a combining mark. Dropping the mark leaves SI.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            plain.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
        }
        return plain.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
