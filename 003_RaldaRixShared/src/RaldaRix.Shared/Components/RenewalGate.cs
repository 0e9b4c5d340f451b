/*
 * Shows a modal sheet that asks the user to accept the terms while RenewalService says it is open
 * and the user hasn't closed it here. The component subscribes to Renewal.Changed when it starts
 * and unsubscribes in Dispose. Every change clears the local close flag and re-renders, so a new
 * request reopens a sheet the user dismissed. Accepting is left to the service; closing only hides
 * the sheet in this component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Components;

/// <summary>
/// La aceptación de fin de mes: la abre <see cref="RenewalService.RequestOpen"/>
/// (las funciones en pausa ofrecen «Continuar»). Explica la pausa o los términos
/// nuevos y, al aceptar, reactiva las funciones.
/// </summary>
public class RenewalGate : ComponentBase, IDisposable
{
    [Inject] private RenewalService Renewal { get; set; } = default!;

    /// <summary>La cerró sin aceptar; vuelve a abrirse con el próximo pedido.</summary>
    private bool _closed;

    protected override void OnInitialized() => Renewal.Changed += OnChanged;

    /// <summary>
    /// Runs on every Renewal.Changed, including the change Accept triggers.
    /// </summary>
    private void OnChanged()
    {
        _closed = false;
        // Routed through InvokeAsync so the re-render runs on the renderer's context whichever
        // thread raised the event; the task is not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    private void Accept() => Renewal.Accept();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ImmersiveSheet>(0);
        // Both must hold: the service asks for it and the user hasn't closed it since the last
        // change.
        builder.AddComponentParameter(1, "Open", Renewal.IsOpen && !_closed);
        // Closing only sets the local flag; RenewalService is not told.
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, () => _closed = true));
        builder.AddComponentParameter(3, "Kicker", "Renovación del mes");
        // The title and the first paragraph both switch on HasNewTerms.
        builder.AddComponentParameter(4, "Title", Renewal.HasNewTerms ? "Cambiaron los términos de uso" : "Continúe usando RaldaRix");
        builder.AddComponentParameter(5, "Class", "renewal-gate");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(7, "p");
            b.AddContent(8, Renewal.HasNewTerms
                ? "Actualizamos los términos de uso. Léalos y acéptelos para seguir emitiendo y firmando."
                : "RaldaRix es gratis: cada mes se aceptan de nuevo los términos de uso. Mientras tanto, las funciones quedan en pausa; su información está a salvo.");
            b.CloseElement();
            b.AddMarkupContent(9, "<p class=\"muted small\">Vea la <a href=\"privacidad\">política de privacidad</a> y los <a href=\"planes\">planes</a>.</p>");
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "actions");
            b.OpenElement(12, "button");
            b.AddAttribute(13, "type", "button");
            b.AddAttribute(14, "class", "btn primary glow");
            b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
            b.OpenComponent<Icon>(16);
            b.AddComponentParameter(17, "Name", "check");
            b.CloseComponent();
            b.AddContent(18, " Acepto los términos");
            b.CloseElement();
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Removes the handler so the service no longer calls back into a disposed component.
    /// </summary>
    public void Dispose() => Renewal.Changed -= OnChanged;
}
