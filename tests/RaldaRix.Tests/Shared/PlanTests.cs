/*
 * Checks plan, feature-flag and terms logic on a temporary host with a fake clock. UnpaidBilling
 * returns the default billing config and refuses every other request. OneFeatureSource serves a
 * single flag and accepts any admin login whose password is "clave". The tests show three things:
 * without a licence the plan is free, paid features are locked and a device code file is written;
 * a feature in testing stays hidden until an admin signs in; and accepted terms hold only for the
 * month they were accepted in.
 */
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Admin;
using Feature = RaldaRix.Shared.Services.Feature;
using RaldaRix.Core.Billing;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class PlanTests : IDisposable
{
    private readonly LocalTestHost _host = new();
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));

    public void Dispose() => _host.Dispose();

    /// <summary>El servidor de planes de prueba: responde la lista de siempre y no emite nada.</summary>
    internal sealed class UnpaidBilling : IBillingSource
    {
        public Task<BillingConfig?> GetAsync(CancellationToken ct = default) => Task.FromResult<BillingConfig?>(BillingConfig.Defaults);
        public Task<BillingConfig?> SaveAsync(BillingConfig config, AdminLogin login, CancellationToken ct = default) => Task.FromResult<BillingConfig?>(null);
        public Task<IssueResult> IssueAsync(IssueRequest request, AdminLogin login, CancellationToken ct = default) => Task.FromResult(new IssueResult(null, "no"));
        public Task<bool> AnnounceAsync(string subject, string code, CancellationToken ct = default) => Task.FromResult(false);
        public Task<IssuedList?> ListIssuedAsync(AdminLogin login, CancellationToken ct = default) => Task.FromResult<IssuedList?>(null);
    }

    /// <summary>Banderas leídas de un servidor que tiene una función en prueba.</summary>
    private sealed class OneFeatureSource(string id, FeatureState state) : IFeatureSource
    {
        public Task<FeatureConfig?> GetAsync(CancellationToken ct = default)
            => Task.FromResult<FeatureConfig?>(new FeatureConfig(new Dictionary<string, FeatureState> { [id] = state }));
        /// <summary>
        /// Only the password is compared, so any user name passes.
        /// </summary>
        public Task<bool> VerifyAsync(AdminLogin login, CancellationToken ct = default) => Task.FromResult(login.Password == "clave");
        public Task<FeatureConfig?> SaveAsync(FeatureConfig config, AdminLogin login, CancellationToken ct = default) => Task.FromResult<FeatureConfig?>(null);
    }

    [Fact]
    public async Task Without_a_licence_the_plan_is_free_and_the_paid_features_stay_locked()
    {
        var flags = new FeatureFlags();
        var plans = new PlanService(new UnpaidBilling(), _host, _clock, flags);

        await plans.InitializeAsync();

        Assert.False(plans.IsPaid);
        Assert.Equal("gratis", plans.PlanId);
        Assert.True(plans.OnSale);
        Assert.False(plans.DokiUnlocked);
        Assert.False(plans.ProUnlocked);
        // A string that is not a valid licence is refused and the plan stays free. A device code
        // is still created and written to DeviceFile in the data directory.
        Assert.False(plans.Activate("RDX-NO-ES-UNA-LICENCIA").Ok);
        Assert.False(plans.IsPaid);
        Assert.NotNull(plans.DeviceCodeValue);
        Assert.True(File.Exists(Path.Combine(_host.DataDirectory, PlanService.DeviceFile)));
    }

    [Fact]
    public async Task A_feature_in_testing_shows_only_to_the_superadmin()
    {
        var flags = new FeatureFlags(new OneFeatureSource("agenda", FeatureState.Prueba));
        Assert.True(flags.IsRouteVisible("agenda"));   // sin leer aún: lo de siempre

        await flags.InitializeAsync();
        // Once the flags are read, agenda in Prueba is hidden while routes without a flag stay
        // visible. A successful admin sign-in shows agenda again, including sub-routes such as
        // agenda/hoy.
        Assert.False(flags.IsRouteVisible("agenda"));
        Assert.True(flags.IsRouteVisible("telesalud"));
        Assert.True(flags.IsRouteVisible("mi-firma"));

        Assert.False(await flags.SignInAsync(new AdminLogin("admin", "otra")));
        Assert.True(await flags.SignInAsync(new AdminLogin("admin", "clave")));
        Assert.True(flags.IsRouteVisible("agenda/hoy"));
    }

    [Fact]
    public void Terms_not_yet_accepted_pause_the_features_until_accepted_this_month()
    {
        // On a fresh host nothing has been accepted yet, so features such as SignedPdf are off.
        var renewal = new RenewalService(_host, _clock);
        Assert.True(renewal.NeedsAcceptance);
        Assert.False(renewal.IsEnabled(Feature.SignedPdf));

        renewal.Accept();
        // Acceptance is persisted, so a new service on the same host sees it.
        Assert.True(new RenewalService(_host, _clock).IsEnabled(Feature.SignedPdf));

        // Twenty days from the fixed clock crosses into the next month. The earlier acceptance no
        // longer counts, and Dictation is off.
        _clock.Advance(TimeSpan.FromDays(20));   // pasa a julio
        Assert.False(new RenewalService(_host, _clock).IsEnabled(Feature.Dictation));
    }
}
