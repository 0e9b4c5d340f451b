/*
 * Renders the clinic agenda page by building its render tree by hand: it sets the browser title,
 * then either shows a feature-unavailable notice or an AgendaBoard. The board gets the "ver" and
 * "nueva" query values passed through unchanged.
 */
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages.Clinica;

[Layout(typeof(Layout.ClinicLayout))]
[Route("/clinica/agenda")]
public class Agenda : ComponentBase
{
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    /// <summary>Deep link: ver.</summary>
    [SupplyParameterFromQuery(Name = "ver")] public string? View { get; set; }
    /// <summary>Deep link: nueva.</summary>
    [SupplyParameterFromQuery(Name = "nueva")] public string? NewParam { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–7 are fixed literals so Blazor's diff can match frames between
        // renders, and each must stay unique and constant.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Agenda · HCE");
        }));
        builder.CloseComponent();

        // A practice session is always blocked. Otherwise a hidden route is still shown in dev
        // preview: flag off plus preview on reaches the board.
        if (Clinic.IsPractice || (!Flags.IsRouteVisible("agenda") && !Host.IsDevPreview))
        {
            builder.OpenComponent<FeatureUnavailable>(3);
            builder.CloseComponent();
            return;
        }

        // With no signed-in user, only the title renders.
        if (Clinic.User is not null)
        {
            builder.OpenComponent<AgendaBoard>(4);
            builder.AddComponentParameter(5, "Clinic", true);
            builder.AddComponentParameter(6, "View", View);
            builder.AddComponentParameter(7, "NewParam", NewParam);
            builder.CloseComponent();
        }
    }
}
