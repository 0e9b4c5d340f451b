using System.Text.Json;

namespace RaldaRix.Core.Telehealth;

/// <summary>
/// Credenciales TURN generadas por Cloudflare.
/// </summary>
public static class CloudflareTurn
{
    /// <summary>
    /// Base de la API.
    /// </summary>
    public const string ApiBase = "https://rtc.live.cloudflare.com/v1/turn/keys/";

    /// <summary>
    /// URL del POST que genera las credenciales de una llave.
    /// </summary>
    /// <param name="keyId">Id de la llave TURN.</param>
    public static string GenerateUrl(string keyId)
        => ApiBase + Uri.EscapeDataString(keyId) + "/credentials/generate-ice-servers";

    /// <summary>
    /// Cuerpo del POST: el <c>ttl</c> en segundos.
    /// </summary>
    public static string RequestBody(TimeSpan ttl)
        => JsonSerializer.Serialize(new { ttl = (int)ttl.TotalSeconds });

    /// <summary>
    /// Convierte el JSON de Cloudflare en servidores ICE.
    /// </summary>
    /// <remarks>
    /// <c>iceServers</c> puede venir como arreglo o como objeto. Las URL con puerto 53
    /// quedan fuera. Un servidor sólo con URL inválidas deja de existir entero.
    /// </remarks>
    public static IReadOnlyList<IceServer> Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("iceServers", out var raw))
            throw new FormatException("La respuesta de Cloudflare no trae iceServers.");

        var servers = new List<IceServer>();
        // Any other kind of iceServers leaves the list empty, which ends in the FormatException
        // below.
        if (raw.ValueKind == JsonValueKind.Array)
            foreach (var item in raw.EnumerateArray())
                Add(servers, item);
        else if (raw.ValueKind == JsonValueKind.Object)
            Add(servers, raw);

        return servers.Count > 0
            ? servers
            : throw new FormatException("La respuesta de Cloudflare no trae servidores.");
    }

    private static void Add(List<IceServer> list, JsonElement s)
    {
        // Entries that are not objects or have no urls are skipped silently instead of failing the
        // whole response.
        if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("urls", out var urlsValue)) return;
        // urls may be a single string or an array. Non-string items are dropped before IsUsable
        // filters the rest.
        var urls = (urlsValue.ValueKind == JsonValueKind.Array
            ? urlsValue.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : urlsValue.ValueKind == JsonValueKind.String ? [urlsValue.GetString()!] : []).Where(IsUsable).ToList();
        // A server left with no usable URL is dropped whole, along with its credentials.
        if (urls.Count == 0) return;

        // A missing or non-string username or credential becomes null, leaving a server without
        // credentials.
        var user = s.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
        var pass = s.TryGetProperty("credential", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        list.Add(new IceServer(urls, user, pass));
    }

    /// <summary>
    /// Si un URL sirve para ICE.
    /// </summary>
    public static bool IsUsable(string url)
    {
        if (!url.StartsWith("stun:", StringComparison.OrdinalIgnoreCase)
         && !url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase)
         && !url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)) return false;
        // Everything up to the first colon is cut off, so "turn:host:53?transport=udp" becomes
        // "host:53?transport=udp" and then "host:53", which is rejected.
        var hostAndQuery = url[(url.IndexOf(':') + 1)..];
        var query = hostAndQuery.IndexOf('?');
        if (query >= 0) hostAndQuery = hostAndQuery[..query];
        // Only an explicit ":53" suffix is rejected. A URL with no port is kept.
        return !hostAndQuery.EndsWith(":53", StringComparison.Ordinal);
    }
}
