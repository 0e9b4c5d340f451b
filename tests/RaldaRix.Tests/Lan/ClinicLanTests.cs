/*
 * Tests ClinicLan, the clinic's LAN service on the main computer. Started by an administrator, it
 * serves HTTPS on loopback with its own certificate, issues link codes and QR images, and
 * remembers that it was enabled, so a new instance on the same host restarts with the same
 * certificate. Every LAN in a test is built by LanAsync over one shared LocalTestHost and
 * protector and tracked for disposal. The second test checks that non-administrators are refused
 * and that a plan needing payment blocks starting.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Admin;
using RaldaRix.Core.Hce;
using RaldaRix.Lan;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Shared;

namespace RaldaRix.Tests.Lan;

public sealed class ClinicLanTests : IAsyncDisposable
{
    /// <summary>
    /// The admin holds both Administrador and Medico roles as flags.
    /// </summary>
    private static readonly ClinicActor Admin = new("u1", "Ana Torres", ClinicRole.Administrador | ClinicRole.Medico);
    /// <summary>
    /// The host is shared by every LAN in a test, which is how the reopened LAN sees the enabled
    /// flag and certificate of the first.
    /// </summary>
    private readonly LocalTestHost _host = new();
    private readonly TestLanProtector _protector = new();
    /// <summary>
    /// Keeps every LAN built so DisposeAsync stops them even when a test fails midway.
    /// </summary>
    private readonly List<ClinicLan> _lans = new();

    public async ValueTask DisposeAsync()
    {
        // The LANs are disposed before the host whose data directory they use.
        foreach (var lan in _lans)
            await lan.DisposeAsync();
        _host.Dispose();
    }

    /// <summary>La computadora principal con el plan que dé el servidor de funciones (sin licencia).</summary>
    private async Task<ClinicLan> LanAsync(bool plansOnSale)
    {
        // plansOnSale turns the "planes" feature on or off. When it is on, the unpaid billing
        // leaves the clinic without Pro.
        var flags = new FeatureFlags(new PlansSource(plansOnSale ? FeatureState.Encendida : FeatureState.Apagada));
        await flags.InitializeAsync();
        // A fixed clock drives the record and the plan service, while the LAN itself is given the
        // system clock.
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));
        var lan = new ClinicLan(_host, new ClinicRecord(_host, clock), new ProfileStore(_host), new ClinicalAssist(_host),
            new PlanService(new PlanTests.UnpaidBilling(), _host, clock, flags), TimeProvider.System, _protector,
            new LanServiceOptions { WebRoot = _host.DataDirectory, LoopbackOnly = true, Port = 0 });
        _lans.Add(lan);
        return lan;
    }

    [Fact]
    public async Task Encendido_atiende_por_HTTPS_en_su_direccion_da_codigos_y_se_recuerda_al_volver_a_abrir()
    {
        var lan = await LanAsync(plansOnSale: false);

        await lan.StartAsync(Admin);

        Assert.True(lan.Enabled);
        Assert.True(lan.Status.Running);
        var address = Assert.Single(lan.Status.Addresses);
        Assert.StartsWith("https://127.0.0.1:", address);
        // El navegador del otro equipo acepta el certificado propio: el que sirve es el de la huella del panel.
        string? served = null;
        // The handler accepts any certificate and records its SHA-256 hash as colon-joined
        // uppercase hex (bytes 0xAB, 0x01 give "AB:01"), the same format as the fingerprint it is
        // compared with.
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                served = string.Join(":", certificate!.GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2")));
                return true;
            },
        });
        // Auto-redirect is off, so a redirect would show as a 3xx and fail the 200 check.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(address + "vincular")).StatusCode);
        Assert.Equal(lan.Status.CertificateFingerprint, served);
        var code = lan.NewCode(Admin);
        Assert.Equal(code, lan.CurrentCode?.Code);
        Assert.NotEmpty(lan.QrPng(address));

        // The first LAN is disposed before reopening on the same host, so the reopened one starts
        // only because Enabled was stored.
        await lan.DisposeAsync();
        var reopened = await LanAsync(plansOnSale: false);
        await reopened.StartIfEnabledAsync();
        Assert.True(reopened.Status.Running);
        Assert.Equal(served, reopened.Status.CertificateFingerprint);

        await reopened.StopAsync(Admin);
        Assert.False(reopened.Enabled);
        Assert.False(reopened.Status.Running);
        // After the stop the request must fail to connect. The fallback to the old address covers
        // an empty Addresses list.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(reopened.Status.Addresses.FirstOrDefault() ?? address));
    }

    [Fact]
    public async Task Sin_plan_Pro_no_se_enciende_y_solo_Administracion_lo_maneja()
    {
        var nurse = new ClinicActor("u2", "Rosa Díaz", ClinicRole.Enfermeria);
        var open = await LanAsync(plansOnSale: false);
        // A nurse cannot start the LAN, and after an admin starts it, the nurse cannot issue codes
        // either.
        var error = await Assert.ThrowsAsync<ClinicException>(() => open.StartAsync(nurse));
        Assert.Equal(ClinicError.NotAllowed, error.Error);
        await open.StartAsync(Admin);
        Assert.Throws<ClinicException>(() => open.NewCode(nurse));
        await open.DisposeAsync();

        // Enabled is already true because the first LAN in this test was started on the same host.
        // With Pro unpaid, StartIfEnabledAsync leaves it stopped and StartAsync throws the Pro
        // notice.
        var unpaid = await LanAsync(plansOnSale: true);
        Assert.True(unpaid.Enabled);
        await unpaid.StartIfEnabledAsync();
        Assert.False(unpaid.Status.Running);
        error = await Assert.ThrowsAsync<ClinicException>(() => unpaid.StartAsync(Admin));
        Assert.Equal(PlanService.ProNotice, error.Message);
        Assert.False(unpaid.Status.Running);
    }

    /// <summary>Las funciones del servidor: los planes a la venta o no.</summary>
    private sealed class PlansSource(FeatureState plans) : IFeatureSource
    {
        /// <summary>
        /// The config holds only the "planes" feature.
        /// </summary>
        public Task<FeatureConfig?> GetAsync(CancellationToken ct = default)
            => Task.FromResult<FeatureConfig?>(new FeatureConfig(new Dictionary<string, FeatureState> { ["planes"] = plans }));
        /// <summary>
        /// The admin login is never accepted and saving returns nothing, so the flags cannot be
        /// changed from the test.
        /// </summary>
        public Task<bool> VerifyAsync(AdminLogin login, CancellationToken ct = default) => Task.FromResult(false);
        public Task<FeatureConfig?> SaveAsync(FeatureConfig config, AdminLogin login, CancellationToken ct = default) => Task.FromResult<FeatureConfig?>(null);
    }
}
