/*
 * Runs the real LAN web app that LanServer.Build produces on loopback. It uses a temporary data
 * folder, a LanAccess with a fake clock, and an HttpClient that neither follows redirects nor
 * keeps cookies. Each test sends the device cookie by hand through Get, so it sees the raw
 * redirects, status codes and Set-Cookie headers. Devices are linked either through the HTTP
 * pairing form or directly on the shared _access that the app also uses. Downloads and PDFs are
 * offered through the services that the app registered, which are taken from its container.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Lan;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Lan;

/// <summary>El servidor de la red local, en 127.0.0.1 con un puerto libre y una carpeta de datos temporal.</summary>
public sealed class LanServerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder, which
    /// DisposeAsync deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "raldarix-lan-" + Guid.NewGuid().ToString("N"));
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// Initialised in InitializeAsync; the null-forgiving defaults only keep the compiler quiet
    /// until then.
    /// </summary>
    private LanAccess _access = null!;
    private LanServerContext _context = null!;
    private WebApplication _app = null!;
    private HttpClient _http = null!;

    /// <summary>
    /// The wwwroot folder is created before Build because it is passed in as the web root.
    /// </summary>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "wwwroot"));
        var host = new TestHost(_dir);
        _context = new LanServerContext
        {
            AppHost = host, Record = new ClinicRecord(host, TimeProvider.System), Profile = new ProfileStore(host),
            Assist = new ClinicalAssist(host), Clock = _clock, Folder = _dir,
        };
        // The same LanAccess instance goes to the server, so codes and devices created here in the
        // tests are the ones the app checks.
        _access = new LanAccess(_dir, new TestLanProtector(), _clock);
        // Port 0 lets the system pick a free port; BoundPort reads back the port that was actually
        // bound so the client can reach it.
        _app = LanServer.Build(_context, _access, new LanServerOptions { Port = 0, LoopbackOnly = true, WebRoot = Path.Combine(_dir, "wwwroot") });
        await _app.StartAsync();
        // Redirects are not followed, so tests can assert the 302 and its Location. Cookies are
        // not stored, so each request carries only the cookie passed to Get.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{LanServer.BoundPort(_app)}/"),
        };
    }

    /// <summary>
    /// The app is stopped before the record is disposed. SQLite connection pools are cleared so
    /// that pooled connections release the database files before the folder is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        await _context.Record.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private Task<HttpResponseMessage> Get(string path, string? cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        // The device cookie is sent under the name df_equipo, the one that CookieOf reads from
        // responses.
        if (cookie is not null) request.Headers.Add("Cookie", "df_equipo=" + cookie);
        return _http.SendAsync(request);
    }

    /// <summary>
    /// Posts the pairing form with the fields nombre and codigo, the way the pairing page would.
    /// </summary>
    private Task<HttpResponseMessage> Link(string code, string name = "Tablet de triaje")
        => _http.PostAsync("vincular", new FormUrlEncodedContent(new Dictionary<string, string> { ["nombre"] = name, ["codigo"] = code }));

    /// <summary>
    /// Keeps the part of each Set-Cookie before the first ';' and returns the df_equipo value, or
    /// null. For "df_equipo=a.b; path=/; httponly" it returns "a.b".
    /// </summary>
    private static string? CookieOf(HttpResponseMessage response)
        => response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.Select(v => v.Split(';')[0]).FirstOrDefault(v => v.StartsWith("df_equipo="))?["df_equipo=".Length..]
            : null;

    [Fact]
    public async Task Un_equipo_nuevo_se_vincula_con_el_codigo_y_su_cookie_le_abre_la_aplicacion()
    {
        // A device without a cookie is sent from an app page to /vincular, the pairing page itself
        // is served, and the framework script is refused with 401.
        var first = await Get("clinica");
        Assert.Equal(HttpStatusCode.Redirect, first.StatusCode);
        Assert.Equal("/vincular", first.Headers.Location?.OriginalString);
        Assert.Contains("Vincular este equipo", await (await Get("vincular")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("_framework/blazor.web.js")).StatusCode);

        var linked = await Link(_access.NewCode());

        Assert.Equal(HttpStatusCode.Redirect, linked.StatusCode);
        Assert.Equal("/clinica", linked.Headers.Location?.OriginalString);
        // The device cookie is marked HttpOnly, so page scripts cannot read it.
        Assert.Contains("httponly", string.Join(";", linked.Headers.GetValues("Set-Cookie")).ToLowerInvariant());
        var cookie = CookieOf(linked);
        Assert.NotNull(cookie);
        Assert.Equal("Tablet de triaje", Assert.Single(_access.Devices).Name);
        // An already linked device that opens the pairing page is sent on to /clinica.
        Assert.Equal("/clinica", (await Get("vincular", cookie)).Headers.Location?.OriginalString);
        var script = await Get("_framework/blazor.web.js", cookie);
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
        Assert.Equal("text/javascript", script.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Blazor", await script.Content.ReadAsStringAsync());
        // Static assets from the shared library are served to a linked device with their proper
        // content types.
        var style = await Get("_content/RaldaRix.Shared/raldarix.css", cookie);
        Assert.Equal("text/css", style.Content.Headers.ContentType?.MediaType);
        var page = await (await Get("clinica", cookie)).Content.ReadAsStringAsync();
        Assert.Contains("_framework/blazor.web.js", page);
        Assert.Contains("dfLan", page);
    }

    [Fact]
    public async Task Un_codigo_equivocado_o_vencido_no_vincula()
    {
        var code = _access.NewCode();

        // The wrong code is chosen so that it never equals the real one.
        var wrong = await Link(code == "123456" ? "654321" : "123456");
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("El código no es correcto", WebUtility.HtmlDecode(await wrong.Content.ReadAsStringAsync()));
        // A failed attempt sets no device cookie.
        Assert.Null(CookieOf(wrong));

        // Advancing exactly CodeLife expires the code, so the second attempt fails as expired and
        // not as wrong.
        _clock.Advance(LanAccess.CodeLife);
        var expired = await Link(code);
        Assert.Equal(HttpStatusCode.BadRequest, expired.StatusCode);
        Assert.Contains("venció", WebUtility.HtmlDecode(await expired.Content.ReadAsStringAsync()));
        Assert.Null(CookieOf(expired));
        Assert.Empty(_access.Devices);
    }

    [Fact]
    public async Task Un_archivo_abierto_en_un_equipo_se_baja_solo_en_ese_equipo()
    {
        // Both devices are linked directly on LanAccess, without going through the form.
        var tablet = _access.Link(_access.NewCode(), "Tablet", out _)!;
        var phone = _access.Link(_access.NewCode(), "Celular", out _)!;
        var file = Path.Combine(_context.Record.DataFolder, "adjuntos", "analisis.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllBytesAsync(file, "%PDF-1.4 análisis"u8.ToArray());
        // The file is registered for the tablet's device id through the LanDownloads instance that
        // the app itself uses.
        var id = _app.Services.GetRequiredService<LanDownloads>().Add(file, _access.Find(tablet)!.Id);

        // Another linked device gets 404 rather than 403, and a request with no cookie gets 401.
        Assert.Equal(HttpStatusCode.NotFound, (await Get("archivo/" + id, phone)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("archivo/" + id)).StatusCode);
        var mine = await Get("archivo/" + id, tablet);
        Assert.Equal(HttpStatusCode.OK, mine.StatusCode);
        Assert.Equal("application/pdf", mine.Content.Headers.ContentType?.MediaType);
        Assert.Equal(await File.ReadAllBytesAsync(file), await mine.Content.ReadAsByteArrayAsync());

        // El PDF emitido se ve en la página y luego se descarga entero, hasta 15 minutos después.
        var token = _app.Services.GetRequiredService<PdfHandoff>().Offer("receta.pdf", "%PDF-1.4 receta"u8.ToArray());
        // Without descargar the PDF comes back with no Content-Disposition, so the browser shows
        // it in the page.
        var shown = await Get("pdf/" + token, tablet);
        Assert.Equal("application/pdf", shown.Content.Headers.ContentType?.MediaType);
        Assert.Null(shown.Content.Headers.ContentDisposition);
        _clock.Advance(TimeSpan.FromMinutes(14));
        var pdf = await Get("pdf/" + token + "?descargar=1", tablet);
        Assert.Equal("receta.pdf", pdf.Content.Headers.ContentDisposition?.FileName);
        Assert.Equal("%PDF-1.4 receta"u8.ToArray(), await pdf.Content.ReadAsByteArrayAsync());
        // After 15 minutes in total the token no longer resolves.
        _clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(HttpStatusCode.NotFound, (await Get("pdf/" + token, tablet)).StatusCode);
    }
}

/// <summary>El equipo de pruebas: datos en una carpeta temporal.</summary>
file sealed class TestHost(string folder) : IPlatformHost
{
    /// <summary>
    /// Tests that reach SaveOutputAsync fail, since it throws; reveal and open do nothing.
    /// </summary>
    public bool CanSignLocally => true;
    public bool IsClinicStation => false;
    public string PlatformName => "Pruebas";
    public string AppVersion => "1.0";
    public string DataDirectory => folder;
    public Task<string> SaveOutputAsync(string fileName, byte[] content) => throw new NotSupportedException();
    public Task RevealAsync(string path) => Task.CompletedTask;
    public Task OpenFileAsync(string path) => Task.CompletedTask;
}
