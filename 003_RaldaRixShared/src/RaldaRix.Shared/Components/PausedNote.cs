/*
 * Renders a small button with a lock icon and the Text caption, and clicking it calls
 * Renewal.RequestOpen. Class is appended after the base paused-note class, so a null Class leaves
 * only the base class.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>Aviso discreto de función en pausa. Pulsarlo abre el aviso del fin de mes.</summary>
public class PausedNote : ComponentBase
{
    private const string Scope = "b-blm3xynv10";

    [Parameter] public string Text { get; set; } = "Función en pausa · pulse Continuar";
    [Parameter] public string Class { get; set; }

    [Inject] private RenewalService Renewal { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "paused-note " + Class);
        // Bound straight to the service method, so each click goes to RenewalService with no state
        // kept here.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Renewal.RequestOpen));
        builder.AddAttribute(4, "title", "Pulse Continuar y acepte los términos para reactivarla");
        builder.AddAttribute(5, Scope);

        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Name", "lock");
        builder.CloseComponent();
        builder.AddContent(8, " ");

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, Scope);
        builder.AddContent(11, Text);
        builder.CloseElement();

        builder.CloseElement();
    }
}
