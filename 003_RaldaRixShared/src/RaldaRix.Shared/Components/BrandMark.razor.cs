using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// The brand emblem, drawn as a decorative image. <see cref="Animated"/>
/// picks the animated SVG over the static one.
/// </summary>
public class BrandMark : ComponentBase
{
    private const string Scope = "b-w6bd4bqiks";

    /// <summary>True for the animated emblem, false for the static one.</summary>
    [Parameter] public bool Animated { get; set; } = true;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "brand-mark brand-logo");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, Scope);
        builder.OpenElement(4, "img");
        // _content/RaldaRix.Shared/ is this library's static web assets path, so both SVGs must
        // sit under its brand folder.
        builder.AddAttribute(5, "src", "_content/RaldaRix.Shared/brand/"
            + (Animated ? "bratatornet-icono-animado.svg" : "bratatornet-icono.svg"));
        // An alt with no text, together with aria-hidden on the span, keeps screen readers from
        // announcing the emblem.
        builder.AddAttribute(6, "alt");
        builder.AddAttribute(7, Scope);
        builder.CloseElement();
        builder.CloseElement();
    }
}
