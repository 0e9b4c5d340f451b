/*
 * Renders a fixed placeholder card for a feature that is not available yet. The card shows the
 * Doki robot at size 92, a lock icon with "Muy pronto", a heading and a short explanation. It then
 * offers two ways out: a link to start a prescription and a link to the "verificar" page. It takes
 * no parameters and keeps no state, so every instance renders the same markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

public class FeatureUnavailable : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fg-card fade-in");
        __builder.OpenComponent<DokiRobot>(2);
        __builder.AddComponentParameter(3, "Size", 92);
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\r\n    ");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "fg-text");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "eyebrow");
        __builder.OpenComponent<Icon>(9);
        __builder.AddComponentParameter(10, "Name", "lock");
        __builder.CloseComponent();
        __builder.AddContent(11, " Muy pronto");
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n        ");
        __builder.AddMarkupContent(13, "<h1>Esta función todavía no está disponible</h1>\r\n        ");
        __builder.AddMarkupContent(14, "<p class=\"muted\">La estamos terminando de probar para que funcione bien desde el primer día. Mientras tanto puede seguir haciendo sus recetas y descansos médicos.</p>\r\n        ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "row");
        __builder.AddAttribute(17, "style", "margin-top:14px");
        // The prescription link is the main call to action, styled big and glowing. The
        // verification link beside it is a secondary ghost button.
        __builder.OpenElement(18, "a");
        __builder.AddAttribute(19, "class", "btn primary big glow");
        __builder.AddAttribute(20, "href");
        __builder.OpenComponent<Icon>(21);
        __builder.AddComponentParameter(22, "Name", "rx");
        __builder.CloseComponent();
        __builder.AddContent(23, " Hacer una receta");
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n            ");
        __builder.OpenElement(25, "a");
        __builder.AddAttribute(26, "class", "btn ghost");
        __builder.AddAttribute(27, "href", "verificar");
        __builder.OpenComponent<Icon>(28);
        __builder.AddComponentParameter(29, "Name", "shield");
        __builder.CloseComponent();
        __builder.AddContent(30, " Verificar un documento");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
