/*
 * Renders the page at /modo, where the user picks between the clinical zone and the signing zone
 * using two door buttons or the keys 1, 2 and Enter. On first load it marks the start as handled,
 * and if the clinic mode is unavailable it redirects to the app root. Every choice goes through
 * Go. Go records the zone with the mode service and sets _leaving, which adds a "leaving
 * to-<zone>" class to the root div. It then waits briefly and navigates to that zone's home. The
 * root div takes focus after the first render, so key presses reach OnKey without a click.
 */
using RaldaRix.Core.Admin;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Layout;
using RaldaRix.Shared.Pages;

namespace RaldaRix.Shared.Pages;

[Microsoft.AspNetCore.Components.Layout(typeof(ZoneLayout))]
[Microsoft.AspNetCore.Components.Route("/modo")]
public class Modo : ComponentBase
{
    [Microsoft.AspNetCore.Components.Inject] AppModeService Mode { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] FeatureFlags   Flags { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Stays null until a zone is picked and is never cleared afterwards. Once set, it blocks
    /// further choices and drives the leaving class on the root div.
    /// </summary>
    AppZone? _leaving;
    /// <summary>
    /// Filled by the capture on the root div. Until the first render completes it holds no element,
    /// which is why focusing waits for OnAfterRenderAsync.
    /// </summary>
    ElementReference _root;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Elegir · RaldaRix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        // For example, _leaving = AppZone.Firma yields "zc leaving to-firma". While nothing is
        // picked, the class is "zc " with a trailing space.
        builder.AddAttribute(5, "class", "zc " + (_leaving is { } to ? "leaving to-" + to.ToString().ToLowerInvariant() : ""));
        builder.AddAttribute(6, "tabindex", "0");
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(8, value => _root = value);

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "zc-head");
        builder.OpenComponent<BrandMark>(11);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\r\n        ");
        builder.AddMarkupContent(13, "<div><span class=\"zc-kicker\">ESSALUDNET</span>\r\n            <h1>¿Qué va a hacer hoy?</h1></div>");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n    ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "zc-doors");

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        // When Last is null, GetValueOrDefault compares the enum's default value. This condition
        // and the one on the signing door are exact opposites, so exactly one door carries "last"
        // at any time, even before any choice is recorded.
        builder.AddAttribute(19, "class", "zc-door clinic " + (Mode.Last.GetValueOrDefault() == AppZone.Clinica ? "last" : ""));
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(AppZone.Clinica)));
        builder.AddMarkupContent(21, "<span class=\"zc-glow\" aria-hidden=\"true\"></span>\r\n            ");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "zc-ico");
        builder.OpenComponent<Icon>(24);
        builder.AddComponentParameter(25, "Name", "hospital");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n            ");
        builder.AddMarkupContent(27, "<span class=\"zc-name\">HCE <em>Clínica virtual</em></span>\r\n            ");
        builder.AddMarkupContent(28, "<span class=\"zc-what\">Admisión, triaje, consulta e historias de sus pacientes.</span>\r\n            ");
        builder.AddMarkupContent(29, "<span class=\"zc-tags\"><i>Atenciones del día</i><i>Historia por DNI</i><i>Receta firmada</i></span>\r\n            ");
        builder.AddMarkupContent(30, "<span class=\"zc-key\">1</span>");
        // Only the clinic door checks a feature flag. The badge appears only when the
        // "hce-clinica" state is Beta.
        if (Flags.StateOf("hce-clinica") == FeatureState.Beta)
            builder.AddMarkupContent(31, "<span class=\"zc-beta\">Prueba</span>");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n\r\n        ");

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "zc-door firm " + (Mode.Last.GetValueOrDefault() != AppZone.Clinica ? "last" : ""));
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(AppZone.Firma)));
        builder.AddMarkupContent(37, "<span class=\"zc-glow\" aria-hidden=\"true\"></span>\r\n            ");
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "zc-ico");
        builder.OpenComponent<Icon>(40);
        builder.AddComponentParameter(41, "Name", "pen");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n            ");
        builder.AddMarkupContent(43, "<span class=\"zc-name\">RaldaRix <em>Firmar y recetar</em></span>\r\n            ");
        builder.AddMarkupContent(44, "<span class=\"zc-what\">Recetas y descansos en PDF con su certificado digital y QR.</span>\r\n            ");
        builder.AddMarkupContent(45, "<span class=\"zc-tags\"><i>Receta por voz</i><i>Descanso médico</i><i>Firmar PDF</i></span>\r\n            ");
        builder.AddMarkupContent(46, "<span class=\"zc-key\">2</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n    ");

        builder.OpenElement(48, "p");
        builder.AddAttribute(49, "class", "zc-foot");
        builder.AddMarkupContent(50, "Puede cambiar de modo cuando quiera con el botón ");
        builder.AddMarkupContent(51, "<b>Cambiar de modo</b>. ");
        // The Enter hint shows only when a last zone exists, matching the Enter branch in OnKey.
        // With no last zone it adds empty text.
        builder.AddContent(52, Mode.Last is { } last
            ? "Enter: " + (last == AppZone.Clinica ? "HCE" : "RaldaRix") + "."
            : "");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Set before the availability check, so the flag is recorded even when the page redirects
        // away at once.
        Mode.StartHandled = true;
        // Sin modo clínica no hay nada que elegir
        if (!Mode.ClinicAvailable) Nav.NavigateTo("", replace: true);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only on the first render so focus is not pulled back on later re-renders. Any
        // exception from focusing is swallowed, leaving the page usable by mouse.
        if (firstRender)
            try { await _root.FocusAsync(); } catch { }
    }

    async Task OnKey(KeyboardEventArgs e)
    {
        // Keys other than 1, 2 and Enter are ignored. Enter does nothing when no last zone is
        // recorded.
        if (e.Key == "1")            await Go(AppZone.Clinica);
        else if (e.Key == "2")       await Go(AppZone.Firma);
        else if (e.Key == "Enter" && Mode.Last is { } last) await Go(last);
    }

    async Task Go(AppZone zone)
    {
        // A second click or key press during the exit delay returns here, so Choose and navigation
        // each run once per visit.
        if (_leaving is not null) return;
        _leaving = zone;
        Mode.Choose(zone);
        // Re-renders right away so the leaving class is on the page while the delay runs.
        StateHasChanged();
        await Task.Delay(560);                       // que se vea la puerta abrirse
        // This is a plain navigation without replace, so the /modo entry remains in browser
        // history.
        Nav.NavigateTo(Mode.HomeOf(zone));
    }
}
