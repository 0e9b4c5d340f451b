/*
 * Builds the service collection through AddRaldaRix the way each kind of host does, then checks
 * that every service the pages inject resolves. A host that signs locally owns the clinic data and
 * gets the device history store. A local-network station gets the main computer's profile, record
 * and plan from outside, plus a page JavaScript runtime, and it gets the browser history store. A
 * registration made before AddRaldaRix is kept instead of the default.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class RegistrationTests
{
    /// <summary>Los servicios que las páginas inyectan y que ya están en el build.</summary>
    private static readonly Type[] Injected =
    [
        typeof(IPlatformHost), typeof(ClinicSession), typeof(ProfileStore), typeof(TelehealthCall), typeof(FeatureFlags),
        typeof(RenewalService), typeof(SigningSession), typeof(PlanService), typeof(IAgendaStore), typeof(VerificationRegistry),
        typeof(IHistoryStore), typeof(DraftStore), typeof(PdfHandoff), typeof(TrustService), typeof(IVoiceInput),
        typeof(IIncomingLinkService), typeof(IAppUpdater), typeof(ClinicPractice), typeof(AppModeService), typeof(TimeProvider),
        typeof(TelehealthOptions), typeof(TeleconsultRecorder), typeof(RxTemplateStore), typeof(RxMemory), typeof(ILocalAiHost),
        typeof(IClinicLan), typeof(DokiVoice), typeof(CallTimingLog), typeof(ClinicDocuments), typeof(ClinicTeleconsult),
        typeof(DirectoryService), typeof(HceSigningFlow), typeof(AgendaMessenger), typeof(ClinicAgenda),
    ];

    [Fact]
    public async Task The_registration_resolves_every_service_the_pages_inject_for_a_host_that_signs_locally()
    {
        using var host = new LocalTestHost();
        var services = new ServiceCollection();
        services.AddSingleton(host);
        services.AddRaldaRix<LocalTestHost>(ownsClinicData: true);
        // ValidateScopes makes the provider throw when a scoped service is taken from the root
        // provider or held by a singleton, so a lifetime mistake in the registration fails here.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        await using var scope = provider.CreateAsyncScope();

        foreach (var type in Injected)
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
        // AddRaldaRix maps IPlatformHost onto the LocalTestHost instance registered just before
        // it, not onto a new one.
        Assert.Same(host, scope.ServiceProvider.GetRequiredService<IPlatformHost>());
        Assert.IsType<DeviceHistoryStore>(scope.ServiceProvider.GetRequiredService<IHistoryStore>());
    }

    [Fact]
    public void A_platform_registration_made_first_wins_over_the_default()
    {
        using var host = new LocalTestHost();
        var services = new ServiceCollection();
        services.AddSingleton(host);
        var voice = new NoVoiceInput();
        services.AddSingleton<IVoiceInput>(voice);
        // With ownsClinicData false, ProfileStore and ClinicRecord are not registered, as the
        // asserts below show, so the host side has to add them itself.
        services.AddRaldaRix<LocalTestHost>(ownsClinicData: false);
        using var provider = services.BuildServiceProvider();

        Assert.Same(voice, provider.GetRequiredService<IVoiceInput>());
        Assert.Null(provider.GetService<ProfileStore>());
        Assert.Null(provider.GetService<ClinicRecord>());
    }

    /// <summary>Un puesto de la red local: no firma, y los datos son los de la computadora principal.</summary>
    private sealed class StationHost(LocalTestHost main) : IPlatformHost
    {
        /// <summary>
        /// Cannot sign and reports itself as a clinic station. Its version and data directory come
        /// from the main computer's host, and saving output throws.
        /// </summary>
        public bool CanSignLocally => false;
        public bool IsClinicStation => true;
        public string PlatformName => "Red local";
        public string AppVersion => main.AppVersion;
        public string DataDirectory => main.DataDirectory;
        public Task<string> SaveOutputAsync(string fileName, byte[] content) => throw new NotSupportedException();
        public Task RevealAsync(string path) => Task.CompletedTask;
        public Task OpenFileAsync(string path) => Task.CompletedTask;
    }

    /// <summary>El JavaScript de la página, que en estas pruebas no se llama.</summary>
    private sealed class NoJs : IJSRuntime
    {
        /// <summary>
        /// Throws on every call, so the resolution below passes only if building the services makes
        /// no JavaScript call.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => throw new NotSupportedException();
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => throw new NotSupportedException();
    }

    [Fact]
    public async Task The_registration_resolves_the_pages_services_for_a_station_given_the_main_pcs_instances()
    {
        using var main = new LocalTestHost();
        var clock = TimeProvider.System;
        var services = new ServiceCollection();
        // Lo que pone el servidor de la red local, como LanServer: los datos y el plan de la computadora principal.
        services.AddSingleton(new StationHost(main));
        // Scoped, like a page's runtime, so it lives only as long as the scope created below.
        services.AddScoped<IJSRuntime, NoJs>();
        services.AddRaldaRix<StationHost>(ownsClinicData: false);
        // The main computer's instances are built by hand on the main host's data and added after
        // AddRaldaRix. The same ProfileStore is passed both to DI and to the PlanService inside
        // ClinicPcPlan.
        var profiles = new ProfileStore(main);
        services.AddSingleton(new ClinicRecord(main, clock));
        services.AddSingleton(profiles);
        services.AddSingleton(new ClinicPcPlan(new PlanService(new HttpBillingSource(TelehealthOptions.FromEnvironment()), main, clock, new FeatureFlags(), profiles: profiles)));
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        await using var scope = provider.CreateAsyncScope();

        foreach (var type in Injected)
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
        // A station gets the browser history store instead of the device store used when the
        // clinic data is owned.
        Assert.IsType<BrowserHistoryStore>(scope.ServiceProvider.GetRequiredService<IHistoryStore>());
        // Both services must see the station setup made by this registration.
        Assert.True(scope.ServiceProvider.GetRequiredService<PlanService>().IsStation);
        Assert.True(scope.ServiceProvider.GetRequiredService<ClinicSession>().IsStation);
    }
}
