using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RaldaRix.Shared.Services;

// Aparte porque los documentos de la historia esperan los PDF de la clínica de Core.
public static partial class RaldaRixServices
{
    static partial void AddClinicServices(IServiceCollection services)
    {
        services.TryAddScoped<ClinicDocuments>();
        services.TryAddScoped<ClinicAgenda>();
        services.TryAddScoped<ClinicTeleconsult>();
    }
}
