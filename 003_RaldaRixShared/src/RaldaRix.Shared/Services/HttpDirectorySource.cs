using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RaldaRix.Core.PublicDirectory;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Resultado del directorio visto desde las pantallas: los datos, o en qué quedó y el
/// mensaje listo para mostrar (ya bajado a una frase que entiende quien lo usa).
/// </summary>
public sealed record DirectoryReply(DirectoryListing? Listing, DirectoryFailure Failure = DirectoryFailure.None,
    string? Error = null)
{
    public bool Ok => Failure == DirectoryFailure.None;

    /// <summary>
    /// El resultado del core –<c>Entry</c> más el problema– baja a lo mismo que ya sabía
    /// decir <c>Failure</c>, con el mensaje seco del core.
    /// </summary>
    public static DirectoryReply From(DirectoryResult r) => r.Problem switch
    {
        DirectoryProblem.None => new(r.Entry?.ToListing()),
        DirectoryProblem.NotFound => new(null, DirectoryFailure.NotFound, r.Message),
        DirectoryProblem.NotOwner => new(null, DirectoryFailure.Refused, r.Message),
        _ => new(null, DirectoryFailure.Invalid, r.Message),
    };

    public string Message => Failure switch
    {
        DirectoryFailure.None => "",
        DirectoryFailure.Invalid => Error ?? "Revise los datos del perfil.",
        DirectoryFailure.NotFound => "Ese perfil ya no está en el directorio.",
        DirectoryFailure.Refused => Error ?? "El servidor no aceptó el cambio.",
        DirectoryFailure.Busy => "Demasiados intentos seguidos. Espere unos minutos y vuelva a intentar.",
        _ => "No hay conexión con el servidor. Revise su internet y vuelva a intentar.",
    };
}

public sealed record DirectoryListReply(IReadOnlyList<DirectoryListing>? Listings, string? Error = null);

/// <summary>
/// El directorio público detrás de HTTPS, llamado desde el PC o desde el navegador.
/// </summary>
public sealed class HttpDirectorySource : IDirectorySource
{
    public const string KeyHeader = "X-RaldaRix-Directory-Key";
    public const string ApiPath = "/api/directorio";
    public const string AdminPath = "/api/admin/directorio";
    public const string OwnPath = "/api/directorio/mio";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    readonly TelehealthOptions options;

    public HttpDirectorySource(TelehealthOptions options) => this.options = options;

    string Base => (string.IsNullOrWhiteSpace(options.ServerUrl)
        ? "https://clinic-directory.example" : options.ServerUrl).TrimEnd('/');

    /// <summary>El verbo en minúsculas que coincide con la ruta del moderador.</summary>
    public static string ActionWord(DirectoryAction action) => action switch
    {
        DirectoryAction.Verify => "verificar",
        DirectoryAction.Hide => "ocultar",
        _ => "quitar",
    };

    static HttpRequestMessage Build(HttpMethod method, string url, string? ownerKey, AdminLogin? login, string? json = null)
    {
        var req = new HttpRequestMessage(method, url);
        if (ownerKey is not null) req.Headers.Add(KeyHeader, ownerKey);
        if (login is not null)
        {
            req.Headers.Add("X-RaldaRix-Admin-User", login.User.Trim());
            req.Headers.Add("X-RaldaRix-Admin-Password", Uri.EscapeDataString(login.Password));
        }
        if (json is not null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return req;
    }

    static bool IsNetwork(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException;

    static async Task<DirectoryReply> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try
        {
            using (req)
            using (var res = await Http.SendAsync(req, ct))
            {
                if (res.StatusCode == System.Net.HttpStatusCode.NoContent) return new(null); // borrado
                if (res.IsSuccessStatusCode) return new(await res.Content.ReadFromJsonAsync<DirectoryListing>(ct));

                // El servidor responde en texto seco (una línea entre comillas), no en JSON.
                var body = (await res.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
                var message = body.Length > 0 && body.Length < 600 && !body.StartsWith('<') && !body.StartsWith('{')
                    ? body : null;
                return res.StatusCode switch
                {
                    System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict => new(null, DirectoryFailure.Invalid, message),
                    System.Net.HttpStatusCode.NotFound => new(null, DirectoryFailure.NotFound, message),
                    System.Net.HttpStatusCode.Unauthorized => new(null, DirectoryFailure.Refused, "Vuelva a entrar con su usuario y contraseña."),
                    System.Net.HttpStatusCode.Forbidden => new(null, DirectoryFailure.Refused, message),
                    System.Net.HttpStatusCode.TooManyRequests => new(null, DirectoryFailure.Busy),
                    _ => new(null, DirectoryFailure.Offline),
                };
            }
        }
        catch (Exception ex) when (IsNetwork(ex))
        {
            return new(null, DirectoryFailure.Offline);
        }
    }

    /// <summary>
    /// Alta del perfil. <paramref name="ownerKey"/> puede ser null; <paramref name="login"/>
    /// manda el usuario y la contraseña del moderador.
    /// </summary>
    public Task<DirectoryReply> PublishAsync(DirectoryRequest request, string? ownerKey, AdminLogin? login,
        CancellationToken ct = default)
        => SendAsync(Build(HttpMethod.Post, Base + ApiPath, ownerKey, login, JsonSerializer.Serialize(request)), ct);

    public Task<DirectoryReply> UpdateAsync(string slug, DirectoryRequest request, string? ownerKey, AdminLogin? login,
        CancellationToken ct = default)
        => SendAsync(Build(HttpMethod.Put, $"{Base}/api/directorio/{Uri.EscapeDataString(slug)}", ownerKey, login,
            JsonSerializer.Serialize(request)), ct);

    /// <summary>El perfil con los datos de su dueño; lo manda con la clave.</summary>
    public Task<DirectoryReply> MineAsync(string slug, string ownerKey, CancellationToken ct = default)
        => SendAsync(Build(HttpMethod.Get, $"{Base}/api/directorio/{Uri.EscapeDataString(slug)}", ownerKey, null), ct);

    /// <summary>Su perfil, ubicado por la clave entre todos los del directorio.</summary>
    public Task<DirectoryReply> FindMineAsync(string ownerKey, CancellationToken ct = default)
        => SendAsync(Build(HttpMethod.Get, Base + OwnPath, ownerKey, null), ct);

    /// <summary>Se da de baja a sí mismo.</summary>
    public Task<DirectoryReply> RemoveAsync(string slug, string ownerKey, CancellationToken ct = default)
        => SendAsync(Build(HttpMethod.Delete, $"{Base}/api/directorio/{Uri.EscapeDataString(slug)}", ownerKey, null), ct);

    /// <summary>Todo el directorio, incluido lo que espera revisión. Lo manda el moderador.</summary>
    public async Task<DirectoryListReply> ListAllAsync(AdminLogin login, CancellationToken ct = default)
    {
        try
        {
            using var req = Build(HttpMethod.Get, Base + AdminPath, null, login);
            using var res = await Http.SendAsync(req, ct);
            if (res.IsSuccessStatusCode)
            {
                return new(await res.Content.ReadFromJsonAsync<List<DirectoryListing>>(ct));
            }
            // 503: el servidor dice en texto seco por qué no atiende.
            if (res.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable) return new(null); // 401 y corte de red: null
            var body = (await res.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
            return new(null, body.Length > 0 && body.Length < 600 && !body.StartsWith('<') && !body.StartsWith('{') ? body : null);
        }
        catch (Exception ex) when (IsNetwork(ex))
        {
            return new(null);
        }
    }

    public Task<DirectoryReply> ModerateAsync(string slug, DirectoryAction action, DateTimeOffset? seenUpdatedAt,
        AdminLogin login, CancellationToken ct = default)
        => SendAsync(Build(HttpMethod.Post, $"{Base}{AdminPath}/{Uri.EscapeDataString(slug)}/{ActionWord(action)}",
            null, login, action == DirectoryAction.Verify
                ? JsonSerializer.Serialize(new DirectoryReview(seenUpdatedAt)) : null), ct);
}
