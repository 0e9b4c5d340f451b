/*
 * Talks to the billing server over HTTP to read and save the price list, issue licenses, list
 * issued licenses and post announcements. Every request goes through one shared HttpClient and
 * builds its URL from Base. Saving, issuing and listing pass through Signed, which attaches the
 * admin login as headers; reading the price list and announcing send no login. Network, timeout
 * and JSON failures are caught by the IsNetwork filter and come back as null, false or an
 * IssueResult carrying a message, so callers never see those exceptions.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RaldaRix.Core.Billing;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La lista de precios y las licencias, pedidas al servidor; lo que cambia algo va
/// firmado con el usuario y la contraseña del administrador.
/// </summary>
public sealed class HttpBillingSource : IBillingSource
{
    /// <summary>
    /// Static, so every instance and call reuses the same connections; a request that runs past 10
    /// seconds ends as a TaskCanceledException, which IsNetwork catches.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    TelehealthOptions options;

    public HttpBillingSource(TelehealthOptions options) => this.options = options;

    string Base => (string.IsNullOrWhiteSpace(options.ServerUrl)
        ? "https://servidor.example"
        : options.ServerUrl).TrimEnd('/');

    static HttpRequestMessage Signed(HttpMethod method, string url, AdminLogin login, string? json = null)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Add("X-RaldaRix-Admin-User", login.User.Trim());
        // The password is percent-escaped, so spaces or non-ASCII letters travel as %XX sequences
        // and the server has to unescape them; the user name is only trimmed.
        req.Headers.Add("X-RaldaRix-Admin-Password", Uri.EscapeDataString(login.Password));
        if (json is not null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>
    /// Exceptions of any other type are not caught and reach the caller.
    /// </summary>
    static bool IsNetwork(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException;

    public async Task<BillingConfig?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            var json = await Http.GetStringAsync(Base + "/api/planes", ct);
            return BillingConfig.Parse(json);
        }
        catch (Exception ex) when (IsNetwork(ex)) { return null; }
    }

    public async Task<BillingConfig?> SaveAsync(BillingConfig config, AdminLogin login,
        CancellationToken ct = default)
    {
        try
        {
            using var req = Signed(HttpMethod.Put, Base + "/api/admin/planes", login, config.ToJson());
            using var res = await Http.SendAsync(req, ct);
            // Returns the configuration as the server echoes it back; a non-success status gives
            // null, just as a network failure does.
            return res.IsSuccessStatusCode
                ? BillingConfig.Parse(await res.Content.ReadAsStringAsync(ct))
                : null;
        }
        catch (Exception ex) when (IsNetwork(ex)) { return null; }
    }

    public async Task<IssueResult> IssueAsync(IssueRequest request, AdminLogin login,
        CancellationToken ct = default)
    {
        try
        {
            using var req = Signed(HttpMethod.Post, Base + "/api/admin/licencias", login,
                JsonSerializer.Serialize(request));
            using var res = await Http.SendAsync(req, ct);

            if (res.IsSuccessStatusCode)
                return new IssueResult(await res.Content.ReadFromJsonAsync<IssuedLicense>(cancellationToken: ct), null);

            // Los rechazos del servidor ya son frases para el administrador.
            var text = (await res.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
            // For example, a 400 response with the body "Plan desconocido" in quotes is trimmed
            // and shown as Plan desconocido. An empty 400 body, or one of 300 characters or more,
            // falls through to the generic message.
            var message = res.StatusCode switch
            {
                System.Net.HttpStatusCode.BadRequest when text.Length is > 0 and < 300 => text,
                System.Net.HttpStatusCode.Unauthorized => "Vuelva a entrar con su usuario y contraseña.",
                System.Net.HttpStatusCode.TooManyRequests => "Demasiados intentos. Espere 10 minutos.",
                _ => "El servidor no pudo emitir el código.",
            };
            return new IssueResult(null, message);
        }
        catch (Exception ex) when (IsNetwork(ex))
        {
            return new IssueResult(null, "No hay conexión con el servidor.");
        }
    }

    public async Task<bool> AnnounceAsync(string subject, string code, CancellationToken ct = default)
    {
        try
        {
            using var res = await Http.PostAsJsonAsync(Base + "/api/planes/telesalud",
                new AnnounceRequest(subject, code), ct);
            // Only the status counts here; the response body is never read.
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (IsNetwork(ex)) { return false; }
    }

    public async Task<IssuedList?> ListIssuedAsync(AdminLogin login, CancellationToken ct = default)
    {
        try
        {
            using var req = Signed(HttpMethod.Get, Base + "/api/admin/licencias", login);
            using var res = await Http.SendAsync(req, ct);
            return res.IsSuccessStatusCode
                ? await res.Content.ReadFromJsonAsync<IssuedList>(cancellationToken: ct)
                : null;
        }
        catch (Exception ex) when (IsNetwork(ex)) { return null; }
    }
}
