using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RaldaRix.Shared.Services;

// Aparte porque los mensajes de la agenda esperan los enlaces y teléfonos de la agenda de Core.
public static partial class RaldaRixServices
{
    static partial void AddAgendaServices(IServiceCollection services)
    {
        services.TryAddScoped<AgendaMessenger>();
        services.TryAddScoped<ClinicAgenda>();
    }
}
