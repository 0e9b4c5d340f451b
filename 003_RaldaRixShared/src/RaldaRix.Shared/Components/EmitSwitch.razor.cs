/*
 * Renders the two-way switch between the prescription page and the "descanso" page. The Descanso
 * flag decides which link is marked current, through both the on class and aria-current, and adds
 * the right class that positions the decorative pill.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

public class EmitSwitch : ComponentBase
{
    /// <summary>
    /// True marks the "descanso" link as current, and false marks the prescription link.
    /// </summary>
    [Parameter] public bool Descanso { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "nav");
        __builder.AddAttribute(1, "class", "emit-switch " + (Descanso ? "right" : ""));
        __builder.AddAttribute(2, "aria-label", "Qué documento emitir");
        __builder.AddMarkupContent(3, "<span class=\"emit-pill\" aria-hidden=\"true\"></span>\r\n    ");
        __builder.OpenElement(4, "a");
        __builder.AddAttribute(5, "class", Descanso ? "" : "on");
        __builder.AddAttribute(6, "href");
        // A null value leaves aria-current out of the markup, so only the active link carries it.
        __builder.AddAttribute(7, "aria-current", Descanso ? null : "page");
        __builder.OpenComponent<Icon>(8);
        __builder.AddComponentParameter(9, "Name", "rx");
        __builder.CloseComponent();
        __builder.AddContent(10, " Receta");
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n    ");
        __builder.OpenElement(12, "a");
        __builder.AddAttribute(13, "class", Descanso ? "on" : "");
        __builder.AddAttribute(14, "href", "descanso");
        __builder.AddAttribute(15, "aria-current", Descanso ? "page" : null);
        __builder.OpenComponent<Icon>(16);
        __builder.AddComponentParameter(17, "Name", "bed");
        __builder.CloseComponent();
        __builder.AddContent(18, " Descanso");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
