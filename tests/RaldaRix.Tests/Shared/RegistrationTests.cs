using Microsoft.Extensions.DependencyInjection;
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
        typeof(IClinicLan), typeof(DokiVoice), typeof(CallTimingLog),
    ];

    [Fact]
    public async Task The_registration_resolves_every_service_the_pages_inject_for_a_host_that_signs_locally()
    {
        using var host = new LocalTestHost();
        var services = new ServiceCollection();
        services.AddSingleton(host);
        services.AddRaldaRix<LocalTestHost>(ownsClinicData: true);
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        await using var scope = provider.CreateAsyncScope();

        foreach (var type in Injected)
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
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
        services.AddRaldaRix<LocalTestHost>(ownsClinicData: false);
        using var provider = services.BuildServiceProvider();

        Assert.Same(voice, provider.GetRequiredService<IVoiceInput>());
        Assert.Null(provider.GetService<ProfileStore>());
        Assert.Null(provider.GetService<ClinicRecord>());
    }
}
