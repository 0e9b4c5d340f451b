using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// A sheet shown over the page on a backdrop. Closes with the close button, a
/// tap outside it, or Escape.
/// </summary>
public class ImmersiveSheet : ComponentBase
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Kicker { get; set; }
    /// <summary>What the sheet states about itself, for screen readers, when it
    /// has no Title. A sheet without either is announced only as «dialog».</summary>
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private ElementReference _sheet;
    private bool _focused;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed nothing is rendered, and OnAfterRenderAsync resets the focus flag so the
        // next opening focuses the sheet again.
        if (!Open) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "immersive-backdrop");
        // Any click on the backdrop closes the sheet. Clicks inside the sheet stop at the section
        // and never reach here.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "immersive-sheet " + Class);
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        // Title takes precedence over Label. When both are null, no label is set.
        builder.AddAttribute(7, "aria-label", Title ?? Label);
        // A tabindex of -1 lets code focus the section without adding it to the Tab order.
        builder.AddAttribute(8, "tabindex", "-1");
        // Without this, every click inside the sheet, including on its content, would bubble up to
        // the backdrop and close it.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        // Escape is heard only while focus is inside the sheet, which is why the sheet takes focus
        // when it opens.
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(11, reference => _sheet = reference);
        builder.AddMarkupContent(12, "<span class=\"immersive-grab\" aria-hidden=\"true\"></span>\r\n            ");

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "btn ghost immersive-x");
        builder.AddAttribute(16, "title", "Cerrar");
        builder.AddAttribute(17, "aria-label", "Cerrar");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();

        if (Kicker != null || Title != null)
        {
            builder.OpenElement(21, "div");
            if (Kicker != null)
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "immersive-kicker");
                builder.AddContent(24, Kicker);
                builder.CloseElement();
            }
            if (Title != null)
            {
                builder.OpenElement(25, "h2");
                builder.AddAttribute(26, "class", "immersive-title");
                builder.AddContent(27, Title);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.AddContent(28, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// Sending the keyboard into the sheet has to happen after it is rendered,
    /// and only once per opening: later renders must not steal the focus back
    /// from whatever the user has moved to.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!Open) { _focused = false; return; }
        if (_focused) return;
        // The flag is set before the await, so a render that arrives during the focus call does
        // not focus a second time.
        _focused = true;
        try { await _sheet.FocusAsync(preventScroll: true); }
        // The sheet can close in the very render that opens it, or the
        // renderer can stop between the two; either way the sheet is gone and
        // focusing it would throw nothing a visitor could act on.
        catch (InvalidOperationException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// This only asks the parent to close. The sheet stays open until the parent passes Open as
    /// false.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    private Task OnKey(KeyboardEventArgs e) =>
        e.Key == "Escape" ? Close() : Task.CompletedTask;
}
