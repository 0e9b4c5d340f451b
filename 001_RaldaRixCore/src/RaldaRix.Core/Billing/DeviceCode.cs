using System.Security.Cryptography;

namespace RaldaRix.Core.Billing;

/// <summary>
/// El código de equipo que el cliente lee por teléfono: ocho símbolos de un alfabeto de 32
/// sin letras que se confundan, con el prefijo «DF». No es un secreto; solo indica en qué
/// equipo hay que fijar la licencia.
/// </summary>
public static class DeviceCode
{
    /// <summary>
    /// 32 symbols, with no I, L, O or U; the &amp; 0x1F mask below depends on the size being
    /// exactly 32.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>«DF-XXXX-XXXX» (32 símbolos posibles por posición).</summary>
    public static string New()
    {
        Span<byte> raw = stackalloc byte[8];
        RandomNumberGenerator.Fill(raw);
        char[] body = new char[8];
        // 256 is a multiple of 32, so the low five bits give every symbol the same chance.
        for (int i = 0; i < 8; i++) body[i] = Alphabet[raw[i] & 0x1F];
        return "DF-" + new string(body, 0, 4) + "-" + new string(body, 4, 4);
    }

    /// <summary>
    /// Acepta el que mostramos y el suelto, con o sin guiones y sin prestar atención a las
    /// mayúsculas.
    ///
    /// La <b>O</b>, la <b>I</b> y la <b>L</b>, que el alfabeto no usa, se leen como
    /// <b>0</b>, <b>1</b> y <b>1</b>.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return null;
        string body = new(typed.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Strip the prefix only when it comes with a full body, so an 8-symbol body that begins
        // with "DF" is kept.
        if (body.Length == 10 && body.StartsWith("DF", StringComparison.Ordinal)) body = body[2..];
        body = body.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        // A U, or any other symbol outside the alphabet, rejects the code.
        if (body.Length != 8 || !body.All(Alphabet.Contains)) return null;
        return "DF-" + body[..4] + "-" + body[4..];
    }
}
