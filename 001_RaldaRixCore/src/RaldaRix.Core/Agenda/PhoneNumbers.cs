namespace RaldaRix.Core.Agenda;

/// <summary>El número tal como se guarda (+51987654321), o por qué no se pudo leer.</summary>
public readonly record struct PhoneCheck(string? E164, string? Error);

/// <summary>
/// El celular del paciente: se escribe como se dicta («987 654 321», «+51 987-654-321») y se
/// guarda en formato internacional, que es lo que piden WhatsApp y los enlaces.
/// </summary>
public static class PhoneNumbers
{
    /// <summary>Código de país del Perú.</summary>
    public const string Peru = "51";

    private const string Invalid = "Revise el celular: 9 dígitos que empiezan con 9 (ejemplo: 987 654 321); si es del extranjero, con + y el código del país.";

    /// <summary>
    /// Lee lo escrito. Vacío vale (sin número, sin error). Un celular del Perú se acepta con o
    /// sin +51; uno del extranjero, con + (o 00) y su código de país.
    /// </summary>
    public static PhoneCheck Normalize(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return new(null, null);
        string text = new(typed.Where(c => !char.IsWhiteSpace(c) && c is not ('(' or ')' or '-' or '.' or '/')).ToArray());
        bool international = text.StartsWith('+') || text.StartsWith("00", StringComparison.Ordinal);
        string digits = text.StartsWith('+') ? text[1..] : text.StartsWith("00", StringComparison.Ordinal) ? text[2..] : text;
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit)) return new(null, Invalid);

        // 51 + 9 dígitos: el celular del Perú escrito con su código, con + o sin él.
        if (digits.Length == 11 && digits.StartsWith(Peru + "9", StringComparison.Ordinal)) return new("+" + digits, null);
        if (!international) return digits.Length == 9 && digits[0] == '9' ? new("+" + Peru + digits, null) : new(null, Invalid);
        // Del extranjero: E.164 tiene hasta 15 dígitos y el código de país no empieza con 0.
        return digits.Length is >= 8 and <= 15 && digits[0] != '0' && !digits.StartsWith(Peru, StringComparison.Ordinal)
            ? new("+" + digits, null)
            : new(null, Invalid);
    }

    /// <summary>
    /// El número para leerlo en pantalla: un celular del Perú como «+51 987 654 321»; otro, como
    /// se guardó. Lo que no se puede leer se muestra tal cual.
    /// </summary>
    public static string Display(string? phone)
    {
        if (Normalize(phone).E164 is not { } e164) return phone?.Trim() ?? "";
        if (!e164.StartsWith("+" + Peru, StringComparison.Ordinal) || e164.Length != 12) return e164;
        string local = e164[3..];
        return $"+{Peru} {local[..3]} {local[3..6]} {local[6..]}";
    }
}
