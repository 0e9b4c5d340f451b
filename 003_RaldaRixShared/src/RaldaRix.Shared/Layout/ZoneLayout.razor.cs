/*
 * Renders every page that uses this layout inside a div with class "zone-stage", then places a
 * RenewalGate and an UpdateBanner after that div as siblings, separated by line breaks.
 */
#pragma warning disable 219, 612, 618
#nullable enable

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace RaldaRix.Shared.Layout
{
    public class ZoneLayout : LayoutComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The integer arguments are sequence numbers that Blazor uses to diff renders, so they
            // must stay fixed and in increasing order.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "zone-stage");
            __builder.AddContent(2, Body);
            __builder.CloseElement();
            __builder.AddMarkupContent(3, "\r\n");
            // Both components are opened without any attributes, so they receive no parameters
            // from this layout.
            __builder.OpenComponent<global::RaldaRix.Shared.Components.RenewalGate>(4);
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n");
            __builder.OpenComponent<global::RaldaRix.Shared.Components.UpdateBanner>(6);
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 219, 612, 618
