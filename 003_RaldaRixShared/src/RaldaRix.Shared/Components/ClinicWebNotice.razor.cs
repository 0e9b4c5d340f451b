/*
 * Renders a fixed, parameterless notice that clinical records stay on the clinic's Windows
 * computer, followed by a heading, an explanation and two action links. The whole tree is built by
 * hand in BuildRenderTree, and each element, attribute and nested Icon gets a hard-coded sequence
 * number from 0 to 27.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// En la web: la historia se guarda en la PC de la clínica, no vive aquí.
/// </summary>
public class ClinicWebNotice : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Sequence numbers must stay constant and increasing in source order so Blazor's diff can
    /// match frames between renders; new items need fresh numbers, not reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cz-setup fade-in");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "eyebrow");
        // Icon receives its glyph through the string parameter "Name"; the download and rx icons
        // repeat this pattern.
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", "hospital");
        builder.CloseComponent();
        builder.AddMarkupContent(6, " HCE · Clínica virtual");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");
        // AddMarkupContent inserts raw HTML without encoding, so these strings must be well-formed
        // markup, unlike AddContent, which encodes text.
        builder.AddMarkupContent(8, "<h1>La historia clínica vive en la computadora de su clínica</h1>\r\n    ");
        builder.AddMarkupContent(9, "<p class=\"muted\">Admisión, triaje, consulta, receta y descanso firmados con RaldaRix, registro de accesos y respaldo cifrado. Las historias se guardan en su PC, nunca en nuestros servidores, por eso esta parte funciona solo en la app de Windows.</p>\r\n    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "row");
        builder.AddAttribute(12, "style", "margin-top:14px");
        builder.OpenElement(13, "a");
        builder.AddAttribute(14, "class", "btn primary big glow");
        builder.AddAttribute(15, "href", "https://apps.microsoft.com/detail/YOUR_STORE_PRODUCT_ID?hl=es-PE&gl=PE");
        builder.AddAttribute(16, "target", "_blank");
        // Together with target _blank, noopener opens the page in a new tab without giving it a
        // reference back to this window.
        builder.AddAttribute(17, "rel", "noopener");
        builder.OpenComponent<Icon>(18);
        builder.AddComponentParameter(19, "Name", "download");
        builder.CloseComponent();
        builder.AddContent(20, " Descargar en Microsoft Store");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n        ");
        builder.OpenElement(22, "a");
        builder.AddAttribute(23, "class", "btn ghost");
        // The relative href "receta" resolves against the document's base URI.
        builder.AddAttribute(24, "href", "receta");
        builder.OpenComponent<Icon>(25);
        builder.AddComponentParameter(26, "Name", "rx");
        builder.CloseComponent();
        builder.AddMarkupContent(27, " Hacer una receta aquí");
        builder.CloseElement();
        // Closes the button row; the next call closes the outer container opened first.
        builder.CloseElement();
        builder.CloseElement();
    }
}
