using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using RaldaRix.Core.Verification;

namespace RaldaRix.Shared.Services;

/// <summary>Dónde está el registro público (Supabase): su dirección y su llave pública.</summary>
public sealed record RegistryOptions(string Url, string PublishableKey)
{
    /// <summary>De RALDARIX_REGISTRY_URL y RALDARIX_REGISTRY_KEY; vacío si no están.</summary>
    public static RegistryOptions FromEnvironment() => new(
        Environment.GetEnvironmentVariable("RALDARIX_REGISTRY_URL")?.Trim() ?? "",
        Environment.GetEnvironmentVariable("RALDARIX_REGISTRY_KEY")?.Trim() ?? "");

    public bool IsConfigured => RegistryKeepAlivePolicy.IsConfigured(Url, PublishableKey);
}

/// <summary>
/// El asiento de un documento firmado en el registro público: quién lo firmó, cuándo, la huella del PDF
/// y si sigue vigente o se anuló.
/// </summary>
public sealed record RegistryEntry
{
    public required string Id { get; init; }
    /// <summary>«receta» o «descanso».</summary>
    public required string Kind { get; init; }
    public string SignerName { get; init; } = "";
    public string? SignerCmp { get; init; }
    public string? Establishment { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    /// <summary>La huella SHA-256 del PDF firmado, en hexadecimal.</summary>
    public string Sha256 { get; init; } = "";
    public string? CertificateSerial { get; init; }
    /// <summary>«vigente» o «anulado».</summary>
    public string Status { get; init; } = "vigente";
    public DateTimeOffset? StatusAt { get; init; }

    public string KindLabel => Kind switch
    {
        "receta" => "Receta médica",
        "descanso" => "Descanso médico",
        _ => "Documento firmado",
    };

    /// <summary>El asiento de un PDF recién firmado con ese certificado, con los datos del perfil.</summary>
    public static RegistryEntry ForSigned(string id, string kind, byte[] signedPdf, X509Certificate2 certificate, Profile profile) => new()
    {
        Id = id,
        Kind = kind,
        SignerName = CertificateProviders.HolderName(certificate.SubjectName),
        SignerCmp = string.IsNullOrWhiteSpace(profile.Cmp) ? null : profile.Cmp.Trim(),
        Establishment = string.IsNullOrWhiteSpace(profile.EstablishmentName) ? null : profile.EstablishmentName.Trim(),
        IssuedAt = DateTimeOffset.UtcNow,
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(signedPdf)),
        CertificateSerial = certificate.SerialNumber,
    };

    /// <summary>Si esos bytes son el PDF registrado.</summary>
    public bool Matches(byte[] pdf) => Sha256.Equals(Convert.ToHexStringLower(SHA256.HashData(pdf)), StringComparison.OrdinalIgnoreCase);

    /// <summary>El código en su forma <c>XXXXX-XXXXX</c> (mayúsculas, base 32 de Crockford), o null si no lo es.</summary>
    public static string? NormalizeId(string? id)
    {
        var s = (id ?? "").Trim().ToUpperInvariant();
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        return s.Length == 11 && s[5] == '-' && s.Remove(5, 1).All(alphabet.Contains) ? s : null;
    }
}

/// <summary>Lo que respondió el registro al buscar un código.</summary>
public sealed record RegistryLookup(RegistryEntry? Record, bool NotFound = false, string? Error = null);

/// <summary>En qué quedó publicar un documento.</summary>
public enum PublishOutcome { Registered, Queued, Off }

/// <summary>Lo que respondió el registro al entrar o crear la cuenta.</summary>
public sealed record RegistryAuthResult(bool Ok, string Message);

/// <summary>
/// El registro público de verificación: los documentos firmados en este equipo se publican con su código
/// para que cualquiera los verifique. Publicar pide la cuenta gratuita del médico; sin conexión, el
/// asiento espera en una cola del equipo y se reintenta.
/// </summary>
public sealed class VerificationRegistry(RegistryOptions options, IPlatformHost host, HttpClient? http = null)
{
    public const string SessionFile = "registro-sesion.json";
    public const string OutboxFile = "registro-pendientes.json";
    public const string Table = "documentos";

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = http ?? SharedHttp;
    private readonly object _gate = new();
    private Task? _init;
    private Account? _account;
    private List<RegistryEntry> _outbox = [];

    private sealed record Account(string Email, string AccessToken, string? RefreshToken = null);

    public event Action? Changed;

    public bool IsSignedIn => _account is not null;
    public string? Email => _account?.Email;
    public int PendingCount { get { lock (_gate) return _outbox.Count; } }

    /// <summary>Lee la cuenta y la cola del equipo, una vez.</summary>
    public Task InitializeAsync()
    {
        lock (_gate)
            return _init ??= Task.Run(() =>
            {
                _account = Read<Account>(SessionFile);
                _outbox = Read<List<RegistryEntry>>(OutboxFile) ?? [];
            });
    }

    /// <summary>Publica el asiento; sin cuenta no se publica, y sin conexión queda en la cola.</summary>
    public async Task<PublishOutcome> PublishAsync(RegistryEntry entry)
    {
        await InitializeAsync();
        if (!options.IsConfigured || _account is null) return PublishOutcome.Off;
        if (await SendAsync(entry)) return PublishOutcome.Registered;
        lock (_gate)
        {
            if (_outbox.All(e => e.Id != entry.Id)) _outbox.Add(entry);
            Write(OutboxFile, _outbox);
        }
        Changed?.Invoke();
        return PublishOutcome.Queued;
    }

    /// <summary>Reintenta la cola; devuelve lo que sigue pendiente.</summary>
    public async Task<IReadOnlyList<RegistryEntry>> FlushOutboxAsync()
    {
        await InitializeAsync();
        List<RegistryEntry> pending;
        lock (_gate) pending = [.. _outbox];
        var left = new List<RegistryEntry>();
        foreach (var entry in pending)
            if (_account is null || !await SendAsync(entry)) left.Add(entry);
        lock (_gate)
        {
            _outbox.RemoveAll(e => pending.Contains(e) && !left.Contains(e));
            left = [.. _outbox];
            Write(OutboxFile, _outbox);
        }
        Changed?.Invoke();
        return left;
    }

    /// <summary>Cambia el estado de un documento propio («anulado»). Falso si el registro no lo aceptó.</summary>
    public async Task<bool> SetStatusAsync(string id, string status, string? reason)
    {
        await InitializeAsync();
        if (!options.IsConfigured || _account is null) return false;
        try
        {
            using var res = await SendSignedAsync(HttpMethod.Patch, $"rest/v1/{Table}?id=eq.{Uri.EscapeDataString(id)}",
                new { status, statusAt = DateTimeOffset.UtcNow, reason });
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (IsNetwork(ex)) { return false; }
    }

    /// <summary>Busca un código en el registro; cualquiera puede verificar.</summary>
    public async Task<RegistryLookup> VerifyAsync(string id)
    {
        if (!options.IsConfigured) return new(null, Error: "El registro de verificación no está configurado.");
        if (RegistryEntry.NormalizeId(id) is not { } code) return new(null, NotFound: true);
        try
        {
            using var req = Request(HttpMethod.Get, $"rest/v1/{Table}?id=eq.{Uri.EscapeDataString(code)}&select=*", null, null);
            using var res = await _http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
                return new(null, Error: $"El registro no respondió ({(int)res.StatusCode}).");
            var rows = await res.Content.ReadFromJsonAsync<List<RegistryEntry>>(Json);
            return rows is { Count: > 0 } ? new(rows[0]) : new(null, NotFound: true);
        }
        catch (Exception ex) when (IsNetwork(ex)) { return new(null, Error: "No hay conexión con el registro."); }
    }

    public Task<RegistryAuthResult> SignUpAsync(string email, string password) => AuthAsync("auth/v1/signup", email, password);

    public Task<RegistryAuthResult> SignInAsync(string email, string password) => AuthAsync("auth/v1/token?grant_type=password", email, password);

    public Task SignOutAsync()
    {
        _account = null;
        try { File.Delete(Path.Combine(host.DataDirectory, SessionFile)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    private async Task<RegistryAuthResult> AuthAsync(string path, string email, string password)
    {
        if (!options.IsConfigured) return new(false, "El registro de verificación no está configurado.");
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return new(false, "Escriba su correo y su contraseña.");
        try
        {
            using var req = Request(HttpMethod.Post, path, null, new { email = email.Trim(), password });
            using var res = await _http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
                return new(false, res.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                    ? "El correo o la contraseña no coinciden." : $"El registro no respondió ({(int)res.StatusCode}).");
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("access_token", out var token))
                return new(true, "Revise su correo para confirmar la cuenta y luego entre.");
            _account = new Account(email.Trim(), token.GetString() ?? "", RefreshTokenOf(doc));
            Write(SessionFile, _account);
            Changed?.Invoke();
            return new(true, "Registro conectado.");
        }
        catch (Exception ex) when (IsNetwork(ex)) { return new(false, "No hay conexión con el registro."); }
    }

    private async Task<bool> SendAsync(RegistryEntry entry)
    {
        try
        {
            using var res = await SendSignedAsync(HttpMethod.Post, $"rest/v1/{Table}", entry);
            return res.IsSuccessStatusCode || res.StatusCode == HttpStatusCode.Conflict;   // ya estaba
        }
        catch (Exception ex) when (IsNetwork(ex)) { return false; }
    }

    /// <summary>Envía con la sesión; si el registro la da por vencida, la renueva con su refresh_token y envía otra vez.</summary>
    private async Task<HttpResponseMessage> SendSignedAsync(HttpMethod method, string path, object body)
    {
        using (var req = Request(method, path, _account!.AccessToken, body))
        {
            var res = await _http.SendAsync(req);
            if (res.StatusCode != HttpStatusCode.Unauthorized || !await RefreshAsync()) return res;
            res.Dispose();
        }
        using var again = Request(method, path, _account!.AccessToken, body);
        return await _http.SendAsync(again);
    }

    /// <summary>Pide al registro un token nuevo con el refresh_token de la sesión y lo guarda; falso si no lo dio.</summary>
    private async Task<bool> RefreshAsync()
    {
        if (_account is not { RefreshToken: { } refresh } account) return false;
        using var req = Request(HttpMethod.Post, "auth/v1/token?grant_type=refresh_token", null, new { refresh_token = refresh });
        using var res = await _http.SendAsync(req);
        if (!res.IsSuccessStatusCode) return false;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        if (!doc.RootElement.TryGetProperty("access_token", out var token)) return false;
        _account = account with { AccessToken = token.GetString() ?? "", RefreshToken = RefreshTokenOf(doc) ?? refresh };
        Write(SessionFile, _account);
        return true;
    }

    private static string? RefreshTokenOf(JsonDocument doc) =>
        doc.RootElement.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null;

    private HttpRequestMessage Request(HttpMethod method, string path, string? token, object? body)
    {
        var req = new HttpRequestMessage(method, options.Url.TrimEnd('/') + "/" + path);
        req.Headers.Add("apikey", options.PublishableKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? options.PublishableKey);
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        return req;
    }

    private static bool IsNetwork(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException;

    private T? Read<T>(string file)
    {
        try
        {
            var path = Path.Combine(host.DataDirectory, file);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return default; }
    }

    private void Write<T>(string file, T value)
    {
        try
        {
            Directory.CreateDirectory(host.DataDirectory);
            File.WriteAllText(Path.Combine(host.DataDirectory, file), JsonSerializer.Serialize(value, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
