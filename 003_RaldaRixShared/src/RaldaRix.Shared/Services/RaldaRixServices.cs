using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Shared.Services;

/// <summary>El registro de los servicios de la aplicación: uno solo, el que llama cada host.</summary>
public static class RaldaRixServices
{
    /// <summary>
    /// Registra los servicios de la aplicación sobre el host <typeparamref name="THost"/>.
    /// <paramref name="ownsClinicData"/> dice si este proceso es el dueño de los datos de la clínica (la
    /// computadora principal): entonces registra también la historia clínica, el perfil y la ayuda
    /// clínica. Un puesto de la red local pasa falso y registra los de la computadora principal.
    /// Los valores por defecto de cada plataforma van con TryAdd: lo que el host registró antes, gana.
    /// </summary>
    public static IServiceCollection AddRaldaRix<THost>(this IServiceCollection services, bool ownsClinicData)
        where THost : class, IPlatformHost
    {
        // Uno por proceso.
        services.TryAddSingleton<THost>();
        services.AddSingleton<IPlatformHost>(sp => sp.GetRequiredService<THost>());
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton(_ => TelehealthOptions.FromEnvironment());
        services.TryAddSingleton(_ => RegistryOptions.FromEnvironment());
        services.TryAddSingleton<IBillingSource, HttpBillingSource>();
        services.TryAddSingleton<IDirectorySource, HttpDirectorySource>();
        services.TryAddSingleton<IFeatureSource, HttpFeatureSource>();
        services.TryAddSingleton<FeatureFlags>();
        services.TryAddSingleton<PlanService>();
        services.TryAddSingleton<TelehealthIdentity>();
        services.TryAddSingleton<CallTimingLog>();
        services.TryAddSingleton<IConsentEvidenceStore, DeviceConsentEvidenceStore>();
        services.TryAddSingleton<IAgendaStore, DeviceAgendaStore>();
        services.TryAddSingleton<ActivityLog>();
        services.TryAddSingleton<RxTemplateStore>();
        services.TryAddSingleton<RxMemory>();
        services.TryAddSingleton<TrustService>();
        services.TryAddSingleton<VerificationRegistry>();
        services.TryAddSingleton<DirectoryService>();
        services.TryAddSingleton<PdfHandoff>();
        services.TryAddSingleton<IIncomingLinkService, IncomingLinkService>();
        if (ownsClinicData)
        {
            services.TryAddSingleton<ClinicRecord>();
            services.TryAddSingleton<ProfileStore>();
            services.TryAddSingleton<ClinicalAssist>();
        }

        // Uno por usuario (por circuito en la red local).
        services.TryAddScoped<ClinicSession>();
        services.TryAddScoped<ClinicPractice>();
        services.TryAddScoped<TelehealthCall>();
        services.TryAddScoped<AppModeService>();
        services.TryAddScoped<RenewalService>();
        services.TryAddScoped<SigningSession>();
        services.TryAddScoped<DraftStore>();
        services.TryAddScoped<HceSigningFlow>();
        services.TryAddScoped<DokiVoice>();
        services.TryAddScoped<TeleconsultRecorder>();
        services.TryAddScoped<ClinicDocuments>();
        services.TryAddScoped<ClinicTeleconsult>();
        services.TryAddScoped<AgendaMessenger>();
        services.TryAddScoped<ClinicAgenda>();

        // Lo que cada plataforma puede reemplazar (el historial, por usuario: en el navegador vive en su página).
        services.TryAddScoped<IHistoryStore>(sp => sp.GetRequiredService<IPlatformHost>().CanSignLocally
            ? new DeviceHistoryStore(sp.GetRequiredService<ActivityLog>())
            : ActivatorUtilities.CreateInstance<BrowserHistoryStore>(sp));
        services.TryAddSingleton<IClinicLan, NoClinicLan>();
        services.TryAddSingleton<IAppUpdater, NoAppUpdater>();
        services.TryAddSingleton<ILocalAiHost, NoLocalAiHost>();
        services.TryAddSingleton<IVoiceOutput, NoVoiceOutput>();
        services.TryAddSingleton<IVoiceInput, NoVoiceInput>();
        services.TryAddSingleton<IClinicKeyStore, NoClinicKeyStore>();
        services.TryAddSingleton<ICardReaderService, NoCardReader>();
        services.TryAddSingleton<IPdfPageOcr, NoPdfPageOcr>();
        return services;
    }
}
