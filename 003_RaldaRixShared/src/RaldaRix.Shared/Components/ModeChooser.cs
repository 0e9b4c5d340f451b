/*
 * Renders a choice between a signed and an unsigned card, each enabled only while RenewalService
 * reports its feature on; clicking an enabled card raises OnChoose with true for signed and false
 * for unsigned. Both flags are read afresh on every render. The component re-renders whenever
 * Renewal.Changed fires, subscribing in OnInitialized and unsubscribing in Dispose. When a feature
 * is off, a PausedNote appears under the grid.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>Primera pregunta de las herramientas de prescripción: ¿firma electrónica o no firmada?</summary>
public class ModeChooser : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute on every element this component emits, including those inside
    /// markup strings; new elements should carry it as well.
    /// </summary>
    private const string Scope = "b-3m17ts8edl";
    private const string PausedStyle = "opacity:.38;cursor:not-allowed;transform:none";

    [Parameter] public EventCallback<bool> OnChoose { get; set; }
    [Parameter] public string What { get; set; } = "el documento";

    [Inject] private RenewalService Renewal { get; set; } = null!;

    bool SignedOk => Renewal.IsEnabled(Feature.SignedPdf);
    bool UnsignedOk => Renewal.IsEnabled(Feature.UnsignedPdf);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mode-chooser");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "class", "mode-q");
        builder.AddAttribute(5, Scope);
        builder.AddContent(6, "¿Cómo emite ");
        builder.AddContent(7, What);
        builder.AddContent(8, "?");
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mode-grid");
        builder.AddAttribute(12, Scope);
        // Sequence bases 20 and 40 leave room for AddCard's fourteen numbers, seq to seq+13: 20–33
        // and 40–53, clear of each other and of the 60+ used below. A disabled card shows the lock
        // icon instead of its own.
        AddCard(builder, 20, SignedOk, true, SignedOk ? "pen" : "lock", "Con certificado");
        AddCard(builder, 40, UnsignedOk, false, UnsignedOk ? "file" : "lock", "Sin certificado");
        builder.CloseElement();

        // Only one note shows: if signed is off, this branch wins even when unsigned is off too,
        // and the unsigned-only note appears only while signed is on.
        if (!SignedOk)
        {
            builder.AddMarkupContent(60, $"<p style=\"margin:18px 0 0;color:rgba(255,255,255,.85)\" {Scope}>Para emitir, pulse Continuar y acepte los términos del mes. Todo sigue siendo gratis.</p>");
            builder.OpenComponent<PausedNote>(61);
            builder.AddComponentParameter(62, nameof(PausedNote.Class), "on-dark");
            builder.AddComponentParameter(63, nameof(PausedNote.Text), "Emitir en pausa · pulse Continuar");
            builder.CloseComponent();
        }
        else if (!UnsignedOk)
        {
            builder.OpenComponent<PausedNote>(64);
            builder.AddComponentParameter(65, nameof(PausedNote.Class), "on-dark");
            builder.AddComponentParameter(66, nameof(PausedNote.Text), "«Sin certificado digital» en pausa · pulse Continuar");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>Una tarjeta de elección; en pausa queda desactivada y atenuada.</summary>
    private void AddCard(RenderTreeBuilder builder, int seq, bool enabled, bool signed, string icon, string label)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        builder.AddAttribute(seq + 2, "class", "mode-card");
        // Blazor omits a false boolean attribute and a null style, so an enabled card has neither.
        builder.AddAttribute(seq + 3, "disabled", !enabled);
        builder.AddAttribute(seq + 4, "style", enabled ? null : PausedStyle);
        builder.AddAttribute(seq + 5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnChoose.InvokeAsync(signed)));
        builder.AddAttribute(seq + 6, Scope);

        builder.OpenElement(seq + 7, "span");
        builder.AddAttribute(seq + 8, "class", "mode-ico");
        builder.AddAttribute(seq + 9, Scope);
        builder.OpenComponent<Icon>(seq + 10);
        builder.AddComponentParameter(seq + 11, "Name", icon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddContent(seq + 12, " ");
        builder.AddMarkupContent(seq + 13, $"<b {Scope}>{label} <span class=\"mode-digital\" {Scope}>DIGITAL</span></b>");
        builder.CloseElement();
    }

    protected override void OnInitialized() => Renewal.Changed += Refresh;
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so Changed may be raised
    /// from any thread.
    /// </summary>
    void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose() => Renewal.Changed -= Refresh;
}
