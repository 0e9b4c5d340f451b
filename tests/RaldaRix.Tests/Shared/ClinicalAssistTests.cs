/*
 * Registers the app services with AddRaldaRix for a host that owns clinic data and resolves
 * ClinicalAssist. It then polls up to 200 times at 50 ms, about ten seconds, until the drug
 * catalog reports either its info or a problem. Finally it runs an offline drug search.
 */
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class ClinicalAssistTests
{
    [Fact]
    public async Task The_assist_a_clinic_pc_registers_finds_drugs_in_the_shipped_catalog()
    {
        using var host = new LocalTestHost();
        var services = new ServiceCollection();
        services.AddSingleton(host);
        services.AddRaldaRix<LocalTestHost>(ownsClinicData: true);
        await using var provider = services.BuildServiceProvider();

        var assist = provider.GetRequiredService<ClinicalAssist>();
        // El catálogo carga aparte, sin detener al que pidió la ayuda.
        for (var i = 0; i < 200 && assist.SearchInfo is null && assist.SearchProblem is null; i++) await Task.Delay(50);

        Assert.Null(assist.SearchProblem);
        Assert.True(assist.Search!.IsOffline);
        // The first hit for "amoxicilina 500" must be the AMOXICILINA entry in 500 mg, and the
        // shipped catalog reports 19 products.
        var drugs = await assist.Search.SearchDrugsAsync("amoxicilina 500");
        Assert.Equal(("AMOXICILINA", "500 mg"), (drugs[0].Dci, drugs[0].Concentration));
        Assert.Equal(19, assist.SearchInfo!.Products);
    }
}
