/*
 * Renders the page at /agenda: a title, then either FeatureUnavailable or the AgendaBoard in its
 * out-of-clinic form (Clinic false), with the ver and nueva query values passed through unchanged
 * as View and NewParam.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>La agenda del consultorio, fuera de la clínica (el tablero sin HCE).</summary>
[Route("/agenda")]
public sealed class MiAgenda : ComponentBase
{
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;

    /// <summary>Deep link: ver.</summary>
    [SupplyParameterFromQuery(Name = "ver")] public string? View { get; set; }
    /// <summary>Deep link: nueva.</summary>
    [SupplyParameterFromQuery(Name = "nueva")] public string? NewParam { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Agenda · RaldaRix")));
        builder.CloseComponent();

        // The board appears when the agenda route is visible under the flags or the host is a dev
        // preview; rendering stops after the title only when both fail.
        if (!Flags.IsRouteVisible("agenda") && !Host.IsDevPreview)
        {
            builder.OpenComponent<FeatureUnavailable>(3);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<AgendaBoard>(4);
        builder.AddComponentParameter(5, "Clinic", false);
        builder.AddComponentParameter(6, "View", View);
        builder.AddComponentParameter(7, "NewParam", NewParam);
        builder.CloseComponent();
    }
}
