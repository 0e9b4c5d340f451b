using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RaldaRix.Shared.Services;

// Aparte porque la ayuda clínica espera, con la biblioteca de Doki, tipos de Core que aún no llegan.
public static partial class RaldaRixServices
{
    static partial void AddClinicalAssist(IServiceCollection services, bool ownsClinicData)
    {
        if (ownsClinicData) services.TryAddSingleton<ClinicalAssist>();
    }
}
