namespace RaldaRix.Core.Agenda;

/// <summary>
/// Los enlaces que abren el mensaje ya escrito: wa.me (o la app de WhatsApp del escritorio) y
/// mailto:. El texto va codificado en el enlace, y un enlace muy largo no abre: pasado
/// <see cref="MaxLength"/> se abre la conversación sola y el texto se pega.
/// </summary>
public static class ReminderLinks
{
    /// <summary>
    /// Largo máximo de un enlace que se abre en el equipo: Windows y los programas de correo
    /// cortan los enlaces de más de unos 2000 caracteres.
    /// </summary>
    public const int MaxLength = 2000;

    /// <summary>La conversación con ese número, sin texto.</summary>
    public static string WhatsAppChat(string phone, bool desktop)
        => desktop ? "whatsapp://send?phone=" + Digits(phone) : "https://wa.me/" + Digits(phone);

    /// <summary>La conversación con ese número y el texto escrito, o null si no cabe en el enlace.</summary>
    public static string? WhatsAppWithText(string phone, string text, bool desktop)
    {
        string url = desktop
            ? "whatsapp://send?phone=" + Digits(phone) + "&text=" + Encode(text)
            : "https://wa.me/" + Digits(phone) + "?text=" + Encode(text);
        return url.Length <= MaxLength ? url : null;
    }

    /// <summary>El texto escrito, para mandarlo al chat que elija el doctor.</summary>
    public static string WhatsAppPickChat(string text, bool desktop)
        => desktop ? "whatsapp://send?text=" + Encode(text) : "https://wa.me/?text=" + Encode(text);

    /// <summary>Un correo nuevo a esa dirección, con asunto y cuerpo.</summary>
    public static string Mailto(string email, string subject, string body)
        => "mailto:" + email.Trim() + "?subject=" + Encode(subject) + "&body=" + Encode(body, "\r\n");

    /// <summary>Si el correo con ese texto cabe en un enlace mailto: que se pueda abrir.</summary>
    public static bool MailtoFits(string email, string subject, string body)
        => Mailto(email, subject, body).Length <= MaxLength;

    // Solo los dígitos, que es como wa.me recibe el número: +51 987 654 321 → 51987654321.
    private static string Digits(string phone) => new(phone.Where(char.IsAsciiDigit).ToArray());

    // Espacios como %20 y acentos en UTF-8; el correo pide los saltos de línea como %0D%0A (RFC 6068).
    private static string Encode(string text, string newLine = "\n")
        => Uri.EscapeDataString(text.ReplaceLineEndings(newLine));
}
