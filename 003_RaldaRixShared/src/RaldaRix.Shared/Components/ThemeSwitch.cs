/*
 * Button that switches between light and dark theme through the page's dfTheme script. After the
 * first render it reads the stored theme and re-renders; each click flips local state and then
 * tells the script. The title, aria text, pressed state and icon markup all follow _dark.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Cambia entre el tema claro y el oscuro. La elección queda en el navegador
/// (<c>dfTheme</c>), que la pone como <c>data-theme</c> en <c>&lt;html&gt;</c>.
/// </summary>
public class ThemeSwitch : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// False until the first read finishes, so the first render always shows the light-theme state.
    /// </summary>
    private bool _dark;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is only usable after rendering, and the theme needs reading only once.
        if (!firstRender) return;
        try
        {
            // Any value other than "dark", null included, counts as light.
            _dark = await JS.InvokeAsync<string?>("dfTheme.get") == "dark";
            // Needed because the value arrives after the render already happened.
            StateHasChanged();
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    private async Task Toggle()
    {
        // State flips before the JS call, so the button changes even if the call throws; a
        // JSException is swallowed and the flipped state stays.
        _dark = !_dark;
        try { await JS.InvokeVoidAsync("dfTheme.set", _dark ? "dark" : "light"); }
        catch (JSException) { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn ghost theme-switch");
        builder.AddAttribute(3, "title", _dark ? "Tema claro" : "Tema oscuro");
        builder.AddAttribute(4, "aria-label", _dark ? "Usar el tema claro" : "Usar el tema oscuro");
        // Reported as pressed while the dark theme is on.
        builder.AddAttribute(5, "aria-pressed", _dark ? "true" : "false");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(7, _dark
            ? "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" class=\"i\"><circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"M12 2v2M12 20v2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M2 12h2M20 12h2M6.3 17.7l-1.4 1.4M19.1 4.9l-1.4 1.4\"></path></svg>"
            : "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" class=\"i\"><path d=\"M12 3a6 6 0 0 0 9 9 9 9 0 1 1-9-9Z\"></path></svg>");
        builder.CloseElement();
    }
}
