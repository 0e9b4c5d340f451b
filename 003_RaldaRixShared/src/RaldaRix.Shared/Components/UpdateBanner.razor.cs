/*
 * Shows a banner when the injected updater reports an available version, and draws it by hand with
 * a render tree builder that adds the scoped CSS attribute to every element. OnInitialized
 * subscribes to the updater's Changed event and starts a periodic check timer, and Dispose undoes
 * both. Update starts the download, which swaps the buttons for a progress bar fed by progress
 * reports. If the download fails, the buttons come back with an error line. Dismissing the banner
 * hides it until the updater raises Changed again.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Aviso de actualización y barra de progreso.
/// </summary>
public class UpdateBanner : ComponentBase, IDisposable
{
    // Atributo del CSS aislado del componente.
    private const string Scope = "b-gdcsspy99e";

    /// <summary>
    /// Filled in by injection; the null-forgiving initializer only silences nullability warnings.
    /// </summary>
    [Inject] private IAppUpdater Updater { get; set; } = null!;

    /// <summary>
    /// Null means idle, so the buttons show; any value means a download is running and shows the
    /// bar instead.
    /// </summary>
    private int? _progress;
    /// <summary>
    /// Only hides the banner; Refresh clears it again.
    /// </summary>
    private bool _dismissed;
    private string? _error;
    /// <summary>
    /// Created only on supported, non-store installs, so Dispose must tolerate null.
    /// </summary>
    private Timer? _timer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string? available = Updater.Available;
        // With no available version, or after dismissal, nothing at all is rendered.
        if (available is null || _dismissed) return;

        // Sequence numbers are fixed per position and unique across both branches, so the renderer
        // can diff the button and bar variants correctly.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "upd fade-in");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "upd-ico");
        builder.AddAttribute(6, Scope);
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "download");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "upd-text");
        builder.AddAttribute(12, Scope);
        builder.OpenElement(13, "b");
        builder.AddAttribute(14, Scope);
        builder.AddMarkupContent(15, "Nueva versión ");
        builder.AddContent(16, available);
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "small");
        builder.AddAttribute(20, Scope);
        // For example, a progress of 40 reads "Descargando… 40%".
        builder.AddContent(21, _progress is int percent
            ? $"Descargando… {percent}%"
            : "Se actualiza en segundos y se vuelve a abrir sola.");
        builder.CloseElement();
        builder.CloseElement();

        if (_progress is null)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn primary small glow");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Update));
            builder.AddAttribute(25, Scope);
            builder.AddContent(26, "Actualizar");
            builder.CloseElement();
            builder.AddMarkupContent(27, " ");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "upd-x");
            builder.AddAttribute(30, "title", "Más tarde");
            builder.AddAttribute(31, "aria-label", "Más tarde");
            // Only sets the flag; the event callback re-renders afterwards, and BuildRenderTree
            // then returns early.
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dismissed = true));
            builder.AddAttribute(33, Scope);
            builder.OpenComponent<Icon>(34);
            builder.AddComponentParameter(35, "Name", "x");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "upd-bar");
            builder.AddAttribute(38, Scope);
            builder.OpenElement(39, "i");
            // For example, 40 becomes "width:40%".
            builder.AddAttribute(40, "style", "width:" + _progress + "%");
            builder.AddAttribute(41, Scope);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "small upd-err");
            builder.AddAttribute(44, Scope);
            builder.AddContent(45, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Unsupported or store-managed installs get neither the subscription nor the timer.
        if (!Updater.IsSupported || Updater.StoreManaged) return;
        Updater.Changed += Refresh;
        // Primera comprobación poco después de abrir (que el arranque no compita), y luego
        // cada 6 horas mientras la ventana siga abierta. Sin ida y vuelta: un fallo no avisa.
        _timer = new Timer(_ => _ = Updater.CheckAsync(), null,
            TimeSpan.FromSeconds(8), TimeSpan.FromHours(6));
    }

    /// <summary>
    /// As an event callback, the component re-renders when this first yields and again when it
    /// completes, so the catch branch's changes appear without an explicit StateHasChanged.
    /// </summary>
    private async Task Update()
    {
        _error = null;
        // Starting at 0 hides the buttons and shows an empty bar before the first report arrives,
        // which also prevents a second click.
        _progress = 0;
        try
        {
            // La app se cierra sola al terminar: el cliente cae y se recarga al volver.
            await Updater.DownloadAndRestartAsync(new Progress<int>(p =>
            {
                _progress = p;
                // Goes through InvokeAsync so rendering runs on the component's dispatcher,
                // whichever thread reports.
                InvokeAsync(StateHasChanged);
            }));
        }
        catch (Exception ex)
        {
            _progress = null;
            _error = "No se pudo actualizar: " + ex.Message;
        }
    }

    /// <summary>
    /// Changed can fire from the timer's thread, hence InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(() =>
    {
        _dismissed = false;        // una versión nueva siempre se anuncia de nuevo
        StateHasChanged();
    });

    public void Dispose()
    {
        // Removing a handler that was never added is harmless, so this also covers unsupported
        // installs.
        Updater.Changed -= Refresh;
        _timer?.Dispose();
    }
}
