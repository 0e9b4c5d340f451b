using System.Security.Cryptography;

namespace RaldaRix.Core.Documents;

/// <summary>
/// Códigos de verificación de los documentos: <c>XXXXX-XXXXX</c> en base 32 de Crockford
/// (sin I, L, O ni U, que se confunden al leerlos), y su dirección <c>{base}/v/{código}</c>.
/// </summary>
public static class VerificationIds
{
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Código nuevo al azar (50 bits).</summary>
    public static string New()
    {
        var s = RandomNumberGenerator.GetString(Alphabet, 10);
        return $"{s[..5]}-{s[5..]}";
    }

    /// <summary>Dirección de verificación del código (la que lleva el QR).</summary>
    public static string Url(string? baseUrl, string id)
        => $"{(baseUrl ?? "").TrimEnd('/')}/v/{Uri.EscapeDataString(id)}";
}
