/*
 * Wraps a page section and shows ChildContent only while RenewalService reports the given Feature
 * as enabled. Otherwise it shows Doki, a pause notice and a Continuar button that calls
 * Renewal.RequestOpen. It subscribes to Renewal.Changed on initialization and re-renders on each
 * change, so the gate opens or closes without reloading. Dispose removes that handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Cerco de la renovación. Si la función está activa, muestra lo que lleva dentro; si no,
/// enseña a Doki con un aviso corto y el botón «Continuar», que abre la renovación.
/// </summary>
public class FeatureGate : ComponentBase, IDisposable
{
    /// <summary>
    /// CSS isolation attribute for this component's scoped styles.
    /// </summary>
    private const string Scope = "b-hnqr2tw7lk";

    /// <summary>Qué función está custodiando el cerco.</summary>
    [Parameter, EditorRequired] public Feature For { get; set; }

    /// <summary>Con qué nombre se habla de la función; si no, el que da <c>RenewalService.Label</c>.</summary>
    [Parameter] public string Title { get; set; }

    /// <summary>Lo que se enseña cuando la función está activa.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Shared renewal state. It is read on every render, and its Changed event drives re-rendering.
    /// </summary>
    [Inject] private RenewalService Renewal { get; set; }

    /// <summary>
    /// The handler must be removed in Dispose; otherwise the service keeps a reference to this
    /// component.
    /// </summary>
    protected override void OnInitialized() => Renewal.Changed += Refresh;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the feature is enabled, only the child content renders. Sequence 0 keeps this
        // branch apart from the notice branch in the diff.
        if (Renewal.IsEnabled(For))
        {
            builder.AddContent(0, ChildContent);
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "fg-card fade-in");
        builder.AddAttribute(3, Scope);
        builder.OpenComponent<DokiRobot>(4);
        builder.AddComponentParameter(5, "Size", 92);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n        ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "fg-text");
        builder.AddAttribute(9, Scope);

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "eyebrow");
        builder.AddAttribute(12, Scope);
        builder.OpenComponent<Icon>(13);
        builder.AddComponentParameter(14, "Name", "lock");
        builder.CloseComponent();
        builder.AddMarkupContent(15, " Función en pausa");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n            ");

        builder.OpenElement(17, "h1");
        builder.AddAttribute(18, Scope);
        // An explicit Title wins; when it is null, the name comes from RenewalService.Label.
        builder.AddContent(19, Title ?? RenewalService.Label(For));
        builder.AddMarkupContent(20, " está en pausa");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n            ");

        builder.OpenElement(22, "p");
        builder.AddAttribute(23, "class", "muted");
        builder.AddAttribute(24, Scope);
        // HasNewTerms takes priority over NeedsAcceptance. The first-use text shows only when
        // acceptance is needed and there are no new terms. Any other case reads as an ended free
        // month.
        builder.AddContent(25, Renewal.NeedsAcceptance && !Renewal.HasNewTerms
            ? "Para empezar a usar RaldaRix, pulse Continuar y acepte los términos de uso."
            : Renewal.HasNewTerms
                ? "Hay términos de uso nuevos. Pulse Continuar y acéptelos para reactivar esta función."
                : "Su mes gratis terminó. Pulse Continuar y acepte los términos para reactivar esta función.");
        builder.AddContent(26, " Todo sigue siendo gratis.");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n            ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "row");
        builder.AddAttribute(30, "style", "margin-top:14px");
        builder.AddAttribute(31, Scope);

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "btn primary big glow");
        // This only asks the service to open the renewal. The gate then re-renders through Changed
        // once the service reports a change.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Renewal.RequestOpen));
        builder.AddAttribute(35, Scope);
        builder.OpenComponent<Icon>(36);
        builder.AddComponentParameter(37, "Name", "arrow");
        builder.CloseComponent();
        builder.AddContent(38, " Continuar");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n                ");

        builder.OpenElement(40, "a");
        builder.AddAttribute(41, "class", "btn ghost");
        // A relative link that stays usable while the feature is paused.
        builder.AddAttribute(42, "href", "verificar");
        builder.AddAttribute(43, Scope);
        builder.OpenComponent<Icon>(44);
        builder.AddComponentParameter(45, "Name", "shield");
        builder.CloseComponent();
        builder.AddContent(46, " Verificar un documento");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Changed can be raised outside the renderer's dispatcher, so the re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler added in OnInitialized, so a disposed gate no longer re-renders.
    /// </summary>
    public void Dispose() => Renewal.Changed -= Refresh;
}
