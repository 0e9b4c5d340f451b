/*
 * Renders a labelled horizontal progress bar whose fill width and ARIA value both come from
 * Percent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

public class FormProgress : ComponentBase
{
    [Parameter] public int Percent { get; set; }
    [Parameter] public string? Label { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "form-progress");
        __builder.AddAttribute(2, "role", "progressbar");
        __builder.AddAttribute(3, "aria-valuemin", "0");
        __builder.AddAttribute(4, "aria-valuemax", "100");
        // Percent is not clamped, so a value outside 0–100 is written as is to aria-valuenow and
        // to the width. Callers must keep it in range.
        __builder.AddAttribute(5, "aria-valuenow", Percent);
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "form-progress-track");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "form-progress-fill");
        // For example, Percent 40 gives the style "width:40%".
        __builder.AddAttribute(10, "style", "width:" + Percent.ToString() + "%");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n    ");
        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "small muted");
        // A null Label renders an empty span.
        __builder.AddContent(14, Label);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
