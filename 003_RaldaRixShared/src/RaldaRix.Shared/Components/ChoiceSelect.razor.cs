using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Native dropdown with an escape hatch: with <see cref="AllowOther"/> on,
/// the shortlist keeps an «Otro…» option that turns the control into a text
/// box, and a value already outside the shortlist is kept as an option on
/// re-edit (see <see cref="RxChoices.WithCurrent"/>). Closed shortlists
/// (<c>AllowOther</c> off) offer no typed path.
/// </summary>
public class ChoiceSelect : ComponentBase
{
    private const string Scope = "b-0uy34uzs6i";

    /// <summary>Sentinel option value for the escape hatch — never a real entry.</summary>
    private const string OtherKey = "\u0001otro";

    /// <summary>The shortlist, already filtered by the call site.</summary>
    [Parameter] public IReadOnlyList<string> Options { get; set; } = Array.Empty<string>();

    /// <summary>The current value (two-way bound).</summary>
    [Parameter] public string? Value { get; set; }

    /// <summary>Fires on every change, picker or typed path.</summary>
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>Field label, reused as the control's aria-label.</summary>
    [Parameter] public string Label { get; set; } = "";

    /// <summary>Empty-value option shown in the picker.</summary>
    [Parameter] public string Placeholder { get; set; } = "Elegir…";

    /// <summary>Placeholder of the typed box after «Otro…».</summary>
    [Parameter] public string CustomPlaceholder { get; set; } = "Escriba…";

    /// <summary>Show the «Otro…» escape row (disable for closed shortlists).</summary>
    [Parameter] public bool AllowOther { get; set; } = true;

    /// <summary>Label of the escape row.</summary>
    [Parameter] public string OtherLabel { get; set; } = "Otro…";

    private bool _custom;
    private bool _focus;
    private ElementReference _box;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // In typed mode the select is not rendered at all. The method returns after the text box
        // and the back button.
        if (_custom)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "cs-custom");
            builder.AddAttribute(2, Scope);
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "value", Value);
            // onchange fires when the box loses focus or on Enter, not per keystroke, so
            // ValueChanged gets the finished text.
            builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnText));
            builder.AddAttribute(6, "placeholder", CustomPlaceholder);
            builder.AddAttribute(7, "aria-label", Label);
            builder.AddAttribute(8, "autocomplete", "off");
            builder.AddAttribute(9, Scope);
            builder.AddElementReferenceCapture(10, element => _box = element);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n        ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "cs-back");
            builder.AddAttribute(15, "title", "Ver opciones");
            builder.AddAttribute(16, "aria-label", "Ver opciones");
            // Going back leaves Value as typed. The picker is then expected to list it through
            // WithCurrent.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _custom = false));
            builder.AddAttribute(18, Scope);
            builder.OpenComponent<Icon>(19);
            builder.AddComponentParameter(20, "Name", "chevron");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(21, "select");
        builder.AddAttribute(22, "class", "cs-select " + (string.IsNullOrWhiteSpace(Value) ? "empty" : ""));
        // Null maps to the placeholder option, whose value is empty.
        builder.AddAttribute(23, "value", Value ?? "");
        builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPick));
        builder.AddAttribute(25, "aria-label", Label);
        builder.AddAttribute(26, Scope);

        builder.OpenElement(27, "option");
        builder.AddAttribute(28, "value");
        builder.AddAttribute(29, Scope);
        builder.AddContent(30, Placeholder);
        builder.CloseElement();

        // Every iteration reuses sequence numbers 31–34, as they come from the same source
        // location.
        foreach (var option in RxChoices.WithCurrent(Options, Value))
        {
            builder.OpenElement(31, "option");
            builder.AddAttribute(32, "value", option);
            builder.AddAttribute(33, Scope);
            builder.AddContent(34, option);
            builder.CloseElement();
        }

        // Without AllowOther the sentinel option is absent, so OnPick never sees OtherKey and
        // typed mode can't be entered.
        if (AllowOther)
        {
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", OtherKey);
            builder.AddAttribute(37, Scope);
            builder.AddContent(38, OtherLabel);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task OnPick(ChangeEventArgs e)
    {
        // Choosing the placeholder reports "" rather than null.
        var v = e.Value?.ToString() ?? "";
        if (v == OtherKey)
        {
            // ValueChanged isn't raised here, so the bound value stays as it was until text is
            // committed.
            _custom = true;
            // The text box exists only after the next render assigns _box, so focusing waits for
            // OnAfterRenderAsync.
            _focus = true;
            return;
        }
        await ValueChanged.InvokeAsync(v);
    }

    private Task OnText(ChangeEventArgs e)
        => ValueChanged.InvokeAsync((e.Value?.ToString() ?? "").Trim());

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focus)
        {
            return;
        }
        // Cleared before the await, so a render during FocusAsync doesn't focus again.
        _focus = false;
        try
        {
            await _box.FocusAsync();
        }
        catch (InvalidOperationException)
        {
        } // detached: the user flipped back to the picker, so the box is gone.
        catch (Microsoft.JSInterop.JSException)
        {
        } // interop not attached yet (first render race in WebView).
    }
}
