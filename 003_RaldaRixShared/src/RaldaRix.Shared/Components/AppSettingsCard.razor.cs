/*
 * Renders the app's settings card from the injected updater: the version, then either a store note
 * or a manual update-check button, and optionally a switch to open the app when Windows starts.
 * Each render reads the updater's properties afresh, so the card follows the updater's state.
 * Subscribing to Changed in OnInitialized and unsubscribing in Dispose is what triggers those
 * re-renders. Check sets the two private fields that the button and its hint read.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// The «Esta app» card on the Configuración screen: the running version
/// and, when the updater is supported, a manual update check — or, for a
/// store-managed install, a note that Microsoft Store keeps it up to date.
/// Where supported, a switch opens the app when Windows starts.
/// </summary>
public class AppSettingsCard : ComponentBase, IDisposable
{
    /// <summary>
    /// A valueless attribute added to every element and written inside the literal markup strings
    /// as well; change every occurrence together.
    /// </summary>
    private const string Scope = "b-7tyg7uswd2";

    /// <summary>Injected by registration.</summary>
    [Inject] private IAppUpdater Updater { get; set; } = null!;

    /// <summary>
    /// True while CheckAsync is pending; it disables the button and switches its label to
    /// «Buscando…».
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Outcome text of the last manual check; null shows the default self-update hint instead.
    /// </summary>
    private string? _msg;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the updater is unsupported nothing renders, so the auto-start switch is hidden too,
        // even if AutoStartSupported is true.
        if (!Updater.IsSupported)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel-card glass strong");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-head");
        builder.AddAttribute(5, Scope);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-title");
        builder.AddAttribute(8, Scope);
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "chip-ico");
        builder.AddAttribute(11, Scope);
        builder.OpenComponent<Icon>(12);
        builder.AddComponentParameter(13, "Name", "monitor");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "<h2 b-7tyg7uswd2>Esta app</h2>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "as-row");
        builder.AddAttribute(18, Scope);
        // A store-managed install gets the version and the store note only: no button, so _msg is
        // never shown in this branch.
        if (Updater.StoreManaged)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, Scope);
            builder.OpenElement(21, "b");
            builder.AddAttribute(22, Scope);
            builder.AddMarkupContent(23, "Versión ");
            builder.AddContent(24, Updater.CurrentVersion);
            builder.CloseElement();
            builder.AddMarkupContent(25, "<span class=\"muted small\" b-7tyg7uswd2>Microsoft Store la mantiene al día.</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, Scope);
            builder.OpenElement(28, "b");
            builder.AddAttribute(29, Scope);
            builder.AddMarkupContent(30, "Versión ");
            builder.AddContent(31, Updater.CurrentVersion);
            builder.CloseElement();
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "muted small");
            builder.AddAttribute(34, Scope);
            // _msg is cleared when a check starts, so the default hint shows while it runs and the
            // result replaces it once it finishes.
            builder.AddContent(35, _msg ?? "Se actualiza sola: le avisamos cuando haya una nueva.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n                ");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "btn small");
            // Disabling the button while awaiting keeps a second click from starting an
            // overlapping CheckAsync.
            builder.AddAttribute(39, "disabled", _checking);
            // Created with this component as receiver, so ComponentBase re-renders once Check's
            // synchronous part runs, showing «Buscando…», and again when the task completes.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Check));
            builder.AddAttribute(41, Scope);
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", "download");
            builder.CloseComponent();
            builder.AddContent(44, " ");
            builder.AddContent(45, _checking ? "Buscando…" : "Buscar actualización");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Updater.AutoStartSupported)
        {
            builder.OpenElement(46, "label");
            builder.AddAttribute(47, "class", "as-row as-toggle");
            builder.AddAttribute(48, Scope);
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, Scope);
            builder.AddMarkupContent(51, "<b b-7tyg7uswd2>Abrir al iniciar Windows</b>");
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "muted small");
            builder.AddAttribute(54, Scope);
            // A null AutoStartHint from the updater falls back to the generic sentence.
            builder.AddContent(55, Updater.AutoStartHint ?? "RaldaRix se abre solo cuando prende la computadora.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                ");
            builder.OpenElement(57, "input");
            builder.AddAttribute(58, "type", "checkbox");
            builder.AddAttribute(59, "role", "switch");
            // The box reflects the updater's current AutoStart value on each render rather than a
            // local copy.
            builder.AddAttribute(60, "checked", Updater.AutoStart);
            // Only a boolean true turns auto-start on; a null or non-boolean change value sets it
            // to false.
            builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Updater.AutoStart = e.Value is bool on && on));
            builder.AddAttribute(62, Scope);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnInitialized() => Updater.Changed += Refresh;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so Changed can be raised
    /// from any thread; the returned task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Drives the manual check. The button's state comes from _checking, and the message comes from
    /// the updater's result.
    /// </summary>
    private async Task Check()
    {
        _checking = true;
        _msg = null;
        try
        {
            var found = await Updater.CheckAsync();
            // A null result means no newer version; a non-null one is interpolated into the
            // message. If CheckAsync throws, _msg stays null and the exception propagates after
            // the finally block.
            _msg = found is null
                ? "Ya tiene la última versión."
                : $"Hay una versión nueva: {found}. Pulse «Actualizar» arriba.";
        }
        finally
        {
            // Runs on success and on failure, so the button is always enabled again.
            _checking = false;
        }
    }

    /// <inheritdoc />
    public void Dispose() => Updater.Changed -= Refresh;
}
