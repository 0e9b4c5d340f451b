/*
 * Renders the page at /ia with a title, a fixed header, the ClinicDoki assistant shown inline for
 * the current profile's profession, and a DokiLibraryCard. The page holds the selected persona id.
 * It seeds the id from the profession's default persona and takes back each change the assistant
 * reports.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Clinical;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>Doki fuera de la clínica: el asistente de IA con la especialidad de su perfil.</summary>
[Route("/ia")]
public sealed class DokiSoporte : ComponentBase
{
    [Inject] private ProfileStore Profiles { get; set; } = default!;

    /// <summary>
    /// Stays unset only until OnInitialized, which Blazor runs before the first BuildRenderTree, so
    /// ClinicDoki is never handed the unset field.
    /// </summary>
    private string _persona = null!;

    protected override void OnInitialized() =>
        _persona = DokiConsult.DefaultPersona(Profiles.Current.ProfessionId).Id;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Doki · Soporte IA")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stage dkm");
        builder.AddMarkupContent(5, "<header class=\"stage-head\"><span class=\"eyebrow\">Doki · Soporte IA</span><h1>Pregunte a Doki</h1><p class=\"stage-sub\">La IA funciona en su computadora: sus preguntas no salen a internet.</p></header>");
        builder.OpenComponent<ClinicDoki>(6);
        builder.AddComponentParameter(7, "Inline", true);
        builder.AddComponentParameter(8, "ProfessionId", Profiles.Current.ProfessionId);
        builder.AddComponentParameter(9, "PersonaId", _persona);
        // An EventCallback bound to this page re-renders it after the write, so the new id comes
        // back down as PersonaId; without the write the page would keep passing the old id.
        builder.AddComponentParameter(10, "PersonaIdChanged", EventCallback.Factory.Create<string>(this, value => _persona = value));
        builder.CloseComponent();
        builder.OpenComponent<DokiLibraryCard>(11);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
