using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared;
using RaldaRix.Shared.Components;

namespace RaldaRix.Tests.UI;

public sealed class RoutesTests : UiContext
{
    [Fact]
    public void The_root_routes_to_a_page_inside_the_main_layout()
    {
        Services.GetRequiredService<NavigationManager>().NavigateTo("verificar");

        var cut = Render<Routes>();

        cut.WaitForAssertion(() =>
        {
            Assert.Contains("vf-stage", cut.Markup);          // la página /verificar
            Assert.Contains("blazor-error-ui", cut.Markup);   // dentro de MainLayout
        });

        // En la web, el aviso de la clínica lleva a la receta con «Hacer una receta aquí».
        Assert.Equal("receta", Render<ClinicWebNotice>().Find("a.btn.ghost").GetAttribute("href"));
    }
}
