namespace RaldaRix.Core.Agenda;

/// <summary>El enlace de la videollamada de una teleconsulta (Meet, Zoom, Teams, Jitsi u otro).</summary>
public static class VideoLinks
{
    // Las plataformas conocidas, por el dominio del enlace.
    private static readonly (string Domain, string Name)[] Platforms =
    [
        ("meet.google.com", "Google Meet"),
        ("zoom.us", "Zoom"),
        ("zoom.com", "Zoom"),
        ("teams.microsoft.com", "Microsoft Teams"),
        ("teams.live.com", "Microsoft Teams"),
        ("meet.jit.si", "Jitsi Meet"),
        ("8x8.vc", "Jitsi Meet"),
    ];

    /// <summary>
    /// El enlace listo para abrir, o null si no lo es. Pegado sin https:// se completa
    /// («meet.google.com/abc-defg-hij» abre igual); tiene que llevar un dominio con punto.
    /// </summary>
    public static string? Normalize(string? link)
    {
        string text = link?.Trim() ?? "";
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return null;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp
            || !uri.Host.Contains('.') || uri.Host.StartsWith('.') || uri.Host.EndsWith('.'))
            return null;
        return text;
    }

    /// <summary>El nombre de la plataforma del enlace («Zoom»); si no es una conocida, su dominio.</summary>
    public static string Platform(string link)
    {
        if (Normalize(link) is not { } text) return "enlace";
        string host = new Uri(text).Host.ToLowerInvariant();
        foreach (var (domain, name) in Platforms)
            if (host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)) return name;
        // Un Jitsi instalado por la propia institución: jitsi.hospital.pe.
        if (host.StartsWith("jitsi.", StringComparison.Ordinal)) return "Jitsi Meet";
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }
}
