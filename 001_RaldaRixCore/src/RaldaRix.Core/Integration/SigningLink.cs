/*
 * Reads and writes the custom-scheme links that start a signing job. Parse checks the scheme and
 * action, the query parameters, the origin's form, the job id and token patterns, and finally that
 * the origin is in a trusted list. Each failure raises an IntegrationException with a message for
 * the user. ParseOrigin reduces an origin to scheme, host and port. Parse, ClaimedOrigin and the
 * trusted-list comparison all go through it and OriginText, so origins are compared in a single
 * normalized form.
 */
using System.Text.RegularExpressions;
namespace RaldaRix.Core.Integration;
/// <summary>
/// <c>raldarix://firmar?v=1&amp;origin=&lt;origen de la historia clínica&gt;&amp;job=&lt;id&gt;&amp;token=&lt;token&gt;</c>
/// El origen identifica la historia clínica que manda (y a ella se le responde); el token es el
/// permiso para firmar ese pedido.
/// </summary>
public sealed partial record SigningLink
{
    public const string Scheme = "raldarix", Action = "firmar", JobPath = "/api/raldarix/jobs/";
    public required Uri Origin { get; init; }
    public required string JobId { get; init; }
    public required string Token { get; init; }
    public Uri JobUrl => new(Origin, JobPath + Uri.EscapeDataString(JobId));
    /// <summary>
    /// Tokens are 32 to 256 characters drawn from letters, digits, underscore and hyphen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{32,256}$")] private static partial Regex TokenRx();
    /// <summary>
    /// Leaves out the token and the version, and the job id is not escaped here.
    /// </summary>
    public override string ToString() => $"{Scheme}://{Action}?origin={OriginText(Origin)}&job={JobId}";
    /// <summary>Esquema, anfitrión y puerto del origen, en minúsculas. El origen es lo que nombra al sistema.</summary>
    public static string OriginText(Uri origin) => origin.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    /// <summary>El enlace tal como lo fabrica la historia clínica.</summary>
    public static string Build(string origin, string jobId, string token)
        => $"{Scheme}://{Action}?v=1&origin={Uri.EscapeDataString(origin)}&job={Uri.EscapeDataString(jobId)}&token={Uri.EscapeDataString(token)}";
    /// <summary>Interpreta el enlace: solo si el origen que declara es uno autorizado (con id y token con forma válida).</summary>
    public static SigningLink Parse(string link, IEnumerable<string> trustedOrigins, bool allowLoopbackHttp = false)
    {
        // Links longer than 2048 characters or not parsable as absolute URIs are rejected before
        // anything else is read.
        if (string.IsNullOrWhiteSpace(link) || link.Length > 2048 || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out Uri? uri))
            throw new IntegrationException("El enlace de firma no es válido.");
        if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals(Action, StringComparison.OrdinalIgnoreCase))
            throw new IntegrationException("El enlace no es un pedido de firma de RaldaRix (raldarix://firmar).");
        // ParseQuery throws on a repeated key, so a second origin, job or token cannot override
        // the first.
        Dictionary<string, string> q = ParseQuery(uri.Query);
        // The version is optional, but when present it must be exactly "1".
        if (q.GetValueOrDefault("v") is { } v and not "1")
            throw new IntegrationException($"Versión de enlace no soportada ({v}). Actualice RaldaRix.");
        string? origin = q.GetValueOrDefault("origin");
        string jobId = q.GetValueOrDefault("job") ?? "";
        string token = q.GetValueOrDefault("token") ?? "";
        if (origin is null)
            throw new IntegrationException("El enlace no indica de qué sistema viene.");
        // The origin's form is checked before the job id and token, so a malformed origin is
        // reported first.
        Uri o = ParseOrigin(origin, allowLoopbackHttp);
        if (!SigningJobParser.JobIdRx().IsMatch(jobId))
            throw new IntegrationException("El enlace no trae un identificador de trabajo válido.");
        if (!TokenRx().IsMatch(token))
            throw new IntegrationException("El enlace no trae un permiso válido. Vuelva a pulsar «Firmar con RaldaRix».");
        // Trusted entries are normalized the same way as the link's origin. An entry that fails
        // ParseOrigin is silently dropped instead of failing the whole parse.
        HashSet<string> allowed = trustedOrigins.Select(t =>
        { try { return OriginText(ParseOrigin(t, allowLoopbackHttp)); } catch (IntegrationException) { return null; } })
            .Where(t => t != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)!;
        if (!allowed.Contains(OriginText(o)))
            throw new IntegrationException($"Este pedido de firma viene de {OriginText(o)}, que no está autorizado en RaldaRix. Si es su historia clínica, agréguela en Sistemas conectados (Mi consultorio › Actividad).");
        return new SigningLink { Origin = o, JobId = jobId, Token = token };
    }
    /// <summary>Origen que declara el enlace, sin autorizarlo. Sirve para saber de qué sistema viene el pedido aunque no esté confiado todavía.</summary>
    public static string? ClaimedOrigin(string link, bool allowLoopbackHttp = false)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(link) || link.Length > 2048 || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out Uri? uri)) return null;
            string? origin = ParseQuery(uri.Query).GetValueOrDefault("origin");
            // Runs the full Parse with the link's own origin as the only trusted one. The
            // normalized origin is therefore returned only when the rest of the link is well
            // formed, and null otherwise.
            return origin is null ? null : OriginText(Parse(link, [origin], allowLoopbackHttp).Origin);
        }
        catch (IntegrationException) { return null; }
    }
    /// <summary>«https://dominio» (o con barra al final) → URL de origen. Solo esquema, anfitrión y puerto.</summary>
    public static Uri ParseOrigin(string text, bool allowLoopbackHttp = false)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0)
            throw new IntegrationException($"El origen «{text}» no es una dirección válida.");
        // A lone trailing "/" is allowed as the path, but user info, any other path, a query or a
        // fragment is rejected.
        if (uri.UserInfo.Length > 0 || (uri.AbsolutePath != "/" && uri.AbsolutePath.Length > 0)
            || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new IntegrationException($"El origen «{text}» debe ser solo https://dominio, sin rutas.");
        bool https = uri.Scheme == Uri.UriSchemeHttps;
        // Plain HTTP is accepted only when the caller enables it and the host is loopback.
        bool loopback = allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        if (!https && !loopback)
            throw new IntegrationException($"El origen «{text}» no usa HTTPS. RaldaRix solo se conecta por HTTPS.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }
    public static bool SameOrigin(Uri a, Uri b) =>
        a.IsAbsoluteUri && b.IsAbsoluteUri && a.Scheme.Equals(b.Scheme, StringComparison.OrdinalIgnoreCase)
        && a.Host.Equals(b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;
    private static Dictionary<string, string> ParseQuery(string query)
    {
        Dictionary<string, string> d = new(StringComparer.Ordinal);
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first "=" only, so a value may contain "=". A key without "=" gets an
            // empty value.
            string[] kv = pair.Split('=', 2);
            string key = Uri.UnescapeDataString(kv[0]);
            // A "+" in a value is turned into a space before unescaping, while keys are only
            // unescaped.
            string val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            if (!d.TryAdd(key, val)) throw new IntegrationException("El enlace de firma tiene parámetros repetidos.");
        }
        return d;
    }
}
