using Bunit;
using Microsoft.AspNetCore.Components;

namespace RaldaRix.Tests.UI;

public sealed class PagesTests
{
    /// <summary>Cada página con ruta se dibuja sobre los servicios registrados, sin que le falte ninguno.</summary>
    [Fact]
    public void Every_routed_page_renders_over_the_registered_services()
    {
        var pages = typeof(RaldaRix.Shared._Imports).Assembly.GetTypes()
            .Where(t => t.IsDefined(typeof(RouteAttribute), false)).ToList();
        var failures = new List<string>();
        foreach (var page in pages)
        {
            using var ctx = new Context();
            try
            {
                ctx.Render(b =>
                {
                    b.OpenComponent(0, page);
                    if (page.GetProperty("EncounterId") is not null) b.AddAttribute(1, "EncounterId", "no-existe");
                    b.CloseComponent();
                });
            }
            catch (Exception ex) { failures.Add(page.Name + ": " + ex.Message); }
        }
        Assert.NotEmpty(pages);
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    private sealed class Context : UiContext { }
}
