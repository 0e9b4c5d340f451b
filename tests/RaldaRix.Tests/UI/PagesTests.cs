/*
 * Smoke-checks every routed component in the shared assembly, plus the licence page. Each page
 * renders in its own context, and failures are collected so that one assertion lists them all
 * together.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using RaldaRix.Core.Legal;
using RaldaRix.Shared.Pages;

namespace RaldaRix.Tests.UI;

public sealed class PagesTests
{
    /// <summary>Cada página con ruta se dibuja sobre los servicios registrados, sin que le falte ninguno.</summary>
    [Fact]
    public void Every_routed_page_renders_over_the_registered_services()
    {
        // Routed pages are the types in _Imports' assembly that carry RouteAttribute directly, not
        // through inheritance.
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
                    // Pages with an EncounterId property get an id that matches no encounter.
                    if (page.GetProperty("EncounterId") is not null) b.AddAttribute(1, "EncounterId", "no-existe");
                    b.CloseComponent();
                });
            }
            catch (Exception ex) { failures.Add(page.Name + ": " + ex.Message); }
        }
        // Guards against an empty page list, which would let the failure check pass with nothing
        // rendered.
        Assert.NotEmpty(pages);
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    /// <summary>/licencias nombra lo añadido después del primer commit y trae el texto de la licencia de cada programa.</summary>
    [Fact]
    public void The_licence_page_lists_the_added_packages_and_a_text_for_every_licence()
    {
        using var ctx = new Context();
        var names = ctx.Render<Licencias>().FindAll(".lc-name b").Select(b => b.TextContent).ToList();

        // Only these names must be present; the page may list more.
        Assert.Subset(names.ToHashSet(), new HashSet<string> { "Pkcs11Interop", "@microsoft/signalr", "Velopack", "Whisper.net", "NAudio.WinMM" });
        // Every package notice's licence id must have a licence text with the same Id.
        Assert.All(ThirdPartyNotices.Of(NoticeKind.Package), n => Assert.Contains(ThirdPartyNotices.LicenseTexts, t => t.Id == n.License));
    }

    /// <summary>
    /// PagesTests does not derive from UiContext, so each test creates these contexts itself.
    /// </summary>
    private sealed class Context : UiContext { }
}
