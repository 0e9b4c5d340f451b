/*
 * Guides the user through getting the local AI assistant working. On initialization RefreshAsync
 * probes the service and sets _step to one of the Step stages. BuildRenderTree then draws one
 * panel per stage, each with buttons for the matching action: open the download page, start the
 * program, pull the model or measure speed. While an action runs it sets _busy or _pulling so
 * buttons disable or swap, and it keeps the user message in _error and raw detail in _problem.
 * TurnOnAsync and PullAsync end by refreshing again to reach the next stage, and OnReady fires
 * whenever a refresh lands on Ready.
 */
using System.Globalization;
using RaldaRix.Core.Clinical;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Apartado para activar el asistente Doki (motor de IA local).
/// </summary>
public class AiSetup : ComponentBase, IDisposable
{
    /// <summary>
    /// Checking is the enum default; RefreshAsync never assigns it, so it only shows until the
    /// first refresh completes.
    /// </summary>
    private enum Step { Checking, NotHere, NeedProgram, Off, NeedModel, Ready }

    /// <summary>
    /// Also quoted in the error text when the browser cannot be opened, so the user can type the
    /// address by hand.
    /// </summary>
    public const string DownloadPage = "https://ollama.com/download";

    private Step _step;
    /// <summary>
    /// _busy disables buttons during a refresh, start or speed test. During a pull, _pulling swaps
    /// the NeedModel panel to the progress view, which hides the pull button instead of disabling
    /// it.
    /// </summary>
    private bool _busy;
    private bool _pulling;
    private bool _disposed;
    /// <summary>
    /// _error is the message shown under the panel; _problem holds raw detail shown only inside the
    /// technical details.
    /// </summary>
    private string? _error;
    private string? _problem;
    private string? _pullStatus;
    /// <summary>
    /// Progress of the current pull: _fraction runs from 0 to 1 and is scaled by 100 for the bar,
    /// while _total and _done are byte counts.
    /// </summary>
    private double _fraction;
    private long _total, _done;
    private AiSpeed? _speed;
    /// <summary>
    /// Token source of the running pull, or null when none runs; StopPull and Dispose cancel
    /// through it.
    /// </summary>
    private CancellationTokenSource? _cts;

    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private ILocalAiHost AiHost { get; set; } = null!;
    [Inject] private ClinicalAssist Assist { get; set; } = null!;

    /// <summary>Se invoca cada vez que la revisión encuentra a Doki listo.</summary>
    [Parameter] public EventCallback OnReady { get; set; }
    [Parameter] public bool HideWhenReady { get; set; }

    // ----- vista ---------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ais " + (_step == Step.Ready ? "ok" : ""));
        builder.AddAttribute(2, "role", "status");

        switch (_step)
        {
            case Step.Checking:
                builder.AddMarkupContent(3, "<p class=\"ais-line muted\">Revisando a Doki…</p>");
                break;

            case Step.NotHere:
                builder.OpenElement(4, "b");
                builder.AddAttribute(5, "class", "ais-title");
                builder.OpenComponent<Icon>(6);
                builder.AddComponentParameter(7, "Name", "sparkle");
                builder.CloseComponent();
                builder.AddContent(8, " Doki todavía no está activado");
                builder.CloseElement();
                builder.AddMarkupContent(9, "\n            ");
                builder.AddMarkupContent(10, "<p class=\"ais-line\">Se activa una sola vez en la computadora principal, desde el módulo «Doki · IA» de la app de Windows.</p>\n            ");
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "ais-row");
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "type", "button");
                builder.AddAttribute(15, "class", "btn small");
                builder.AddAttribute(16, "disabled", _busy);
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
                builder.AddContent(18, "Volver a revisar");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case Step.NeedProgram:
                builder.OpenElement(19, "b");
                builder.AddAttribute(20, "class", "ais-title");
                builder.OpenComponent<Icon>(21);
                builder.AddComponentParameter(22, "Name", "sparkle");
                builder.CloseComponent();
                builder.AddContent(23, " Active a Doki (una sola vez)");
                builder.CloseElement();
                builder.AddMarkupContent(24, "\n            ");
                builder.AddMarkupContent(25, "<p class=\"ais-line\">Doki piensa en esta computadora, sin internet. Para eso necesita un programa gratuito.</p>\n            ");
                builder.AddMarkupContent(26, "<ol class=\"ais-steps\"><li>Descargue e instale el programa.</li>\n                <li>Vuelva aquí y pulse «Ya lo instalé».</li></ol>\n            ");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "ais-row");
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                builder.AddAttribute(31, "class", "btn primary small");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDownload));
                builder.OpenComponent<Icon>(33);
                builder.AddComponentParameter(34, "Name", "download");
                builder.CloseComponent();
                builder.AddContent(35, " Descargar el programa");
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n                ");
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "class", "btn small");
                builder.AddAttribute(40, "disabled", _busy);
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
                builder.AddContent(42, "Ya lo instalé");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case Step.Off:
                builder.OpenElement(43, "b");
                builder.AddAttribute(44, "class", "ais-title");
                builder.OpenComponent<Icon>(45);
                builder.AddComponentParameter(46, "Name", "sparkle");
                builder.CloseComponent();
                builder.AddContent(47, " Doki está apagado");
                builder.CloseElement();
                builder.AddMarkupContent(48, "\n            ");
                builder.AddMarkupContent(49, "<p class=\"ais-line\">Enciéndalo para poder preguntarle.</p>\n            ");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "ais-row");
                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "type", "button");
                builder.AddAttribute(54, "class", "btn primary small");
                builder.AddAttribute(55, "disabled", _busy);
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TurnOnAsync));
                builder.AddContent(57, _busy ? "Encendiendo…" : "Encender a Doki");
                builder.CloseElement();
                builder.CloseElement();
                break;

            case Step.NeedModel:
                builder.OpenElement(58, "b");
                builder.AddAttribute(59, "class", "ais-title");
                builder.OpenComponent<Icon>(60);
                builder.AddComponentParameter(61, "Name", "sparkle");
                builder.CloseComponent();
                builder.AddContent(62, " Falta un paso para usar a Doki");
                builder.CloseElement();

                if (_pulling)
                {
                    builder.OpenElement(63, "p");
                    builder.AddAttribute(64, "class", "ais-line");
                    builder.AddContent(65, PullText);
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\n                ");
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "ais-bar");
                    builder.AddAttribute(69, "role", "progressbar");
                    builder.AddAttribute(70, "aria-valuemin", "0");
                    builder.AddAttribute(71, "aria-valuemax", "100");
                    // Truncation and rounding can differ here: a fraction of 0.427 gives
                    // aria-valuenow 42, while the width string below formats 42.7 as 43%.
                    builder.AddAttribute(72, "aria-valuenow", (int)(_fraction * 100));
                    builder.OpenElement(73, "i");
                    // Invariant culture keeps the CSS number free of culture-specific formatting.
                    builder.AddAttribute(74, "style", "width:" + (_fraction * 100).ToString("0", CultureInfo.InvariantCulture) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(75, "\n                ");
                    builder.OpenElement(76, "div");
                    builder.AddAttribute(77, "class", "ais-row");
                    builder.OpenElement(78, "button");
                    builder.AddAttribute(79, "type", "button");
                    builder.AddAttribute(80, "class", "btn small");
                    builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopPull));
                    builder.AddContent(82, "Detener");
                    builder.CloseElement();
                    builder.AddContent(83, " ");
                    builder.AddMarkupContent(84, "<span class=\"muted small\">Puede seguir trabajando mientras descarga.</span>");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(85, "<p class=\"ais-line\">Hay que descargar lo que Doki sabe. Se hace una sola vez y puede tardar varios minutos según su internet.</p>\n                ");
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "ais-row");
                    builder.OpenElement(88, "button");
                    builder.AddAttribute(89, "type", "button");
                    builder.AddAttribute(90, "class", "btn primary small");
                    builder.AddAttribute(91, "disabled", _busy);
                    builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PullAsync));
                    builder.OpenComponent<Icon>(93);
                    builder.AddComponentParameter(94, "Name", "download");
                    builder.CloseComponent();
                    builder.AddContent(95, " Descargar ahora");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                break;

            case Step.Ready:
                builder.OpenElement(96, "b");
                builder.AddAttribute(97, "class", "ais-title");
                builder.OpenComponent<Icon>(98);
                builder.AddComponentParameter(99, "Name", "check");
                builder.CloseComponent();
                builder.AddContent(100, " Doki está listo");
                builder.CloseElement();

                // The verdict line shows only after a successful measurement.
                if (_speed is { } speed)
                {
                    builder.OpenElement(101, "p");
                    builder.AddAttribute(102, "class", "ais-line");
                    builder.AddContent(103, "En esta computadora responde de forma ");
                    builder.OpenElement(104, "b");
                    builder.AddContent(105, speed.Verdict);
                    builder.CloseElement();
                    builder.AddContent(106, ".");
                    // GpuShare is nullable, and a null share compares false, so the slow-hardware
                    // warning appears only when a share below one half was measured.
                    builder.AddContent(107, speed.GpuShare < 0.5
                        ? " No tiene una tarjeta de video que alcance: Doki tardará más. Puede usar la HCE igual, con o sin Doki."
                        : "");
                    builder.CloseElement();
                }

                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "ais-row");
                builder.OpenElement(110, "button");
                builder.AddAttribute(111, "type", "button");
                builder.AddAttribute(112, "class", "btn small");
                builder.AddAttribute(113, "disabled", _busy);
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MeasureAsync));
                // The label reflects three states: a test running, no test yet, or a result
                // already on screen.
                builder.AddContent(115, _busy ? "Probando…"
                    : _speed == null ? "Probar qué tan rápido responde"
                    : "Probar otra vez");
                builder.CloseElement();
                builder.CloseElement();
                break;
        }

        if (_error != null)
        {
            builder.OpenElement(116, "p");
            builder.AddAttribute(117, "class", "ais-err small");
            builder.OpenComponent<Icon>(118);
            builder.AddComponentParameter(119, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(120, " ");
            builder.AddContent(121, _error);
            builder.CloseElement();
        }

        // Technical details are hidden while checking, and on Ready until a speed has been
        // measured; a non-null _speed shows them whatever the stage.
        if (_step is not (Step.Checking or Step.Ready) || _speed != null)
        {
            builder.OpenElement(122, "details");
            builder.AddAttribute(123, "class", "ais-tech");
            builder.AddMarkupContent(124, "<summary>Detalle técnico</summary>\n            ");
            builder.OpenElement(125, "p");
            builder.AddAttribute(126, "class", "small muted");
            builder.AddContent(127, "\n                Programa: Ollama (");
            // When this host cannot manage the program, its install state is not checked here.
            builder.AddContent(128, AiHost.CanManage
                ? AiHost.IsInstalled ? "instalado" : "no encontrado"
                : "se revisa en la computadora principal");
            builder.AddContent(129, ").\n                Modelo: ");
            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "mono");
            builder.AddContent(132, Assist.Ai.Model);
            builder.CloseElement();
            builder.AddContent(133, ".\n");

            if (_problem != null)
            {
                builder.OpenElement(134, "span");
                builder.AddContent(135, _problem);
                builder.CloseElement();
            }

            if (_speed is { } measured)
            {
                builder.OpenElement(136, "span");
                builder.AddContent(137, " Velocidad medida: ");
                builder.AddContent(138, measured.TokensPerSecond.ToString("0.#"));
                builder.AddContent(139, " tokens por segundo");
                // P0 prints the share as a whole percentage, so 0.85 shows as about 85 % in the
                // current culture's format.
                builder.AddContent(140, measured.GpuShare is double share
                    ? $"; {share:P0} del modelo en la tarjeta de video"
                    : "");
                builder.AddContent(141, ".");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // ----- estado --------------------------------------------------------

    protected override Task OnInitializedAsync() => RefreshAsync();

    /// <summary>
    /// Clears _error at the start, so a caller that wants to keep a message must save it first, as
    /// PullAsync does. Both branches overwrite _problem.
    /// </summary>
    private async Task RefreshAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // Primero se ve si el programa responde; solo entonces se prueba el modelo.
            // Con el programa apagado, el problema no es el modelo.
            if (await Assist.Ai.IsRunningAsync())
            {
                var (ok, problem) = await Assist.AiStatusAsync(true);
                _problem = problem;
                _step = ok ? Step.Ready : Step.NeedModel;   // responde pero no sirve ⇒ le falta el modelo
            }
            else
            {
                _problem = null;
                // When the service is not running, hosts that cannot manage the program get
                // NotHere; otherwise the install state picks Off or NeedProgram.
                _step = !AiHost.CanManage ? Step.NotHere
                      : AiHost.IsInstalled ? Step.Off
                      : Step.NeedProgram;
            }
        }
        finally
        {
            // _busy is cleared even when the probe throws; this method catches nothing, so such an
            // exception reaches the caller.
            _busy = false;
        }

        // Fires after _busy is cleared, on every refresh that ends on Ready, not just the first.
        if (_step == Step.Ready) await OnReady.InvokeAsync();
    }

    // ----- pasos ---------------------------------------------------------

    private async Task OpenDownload()
    {
        // When OpenUriAsync reports failure, the error text carries the address instead.
        if (!await Host.OpenUriAsync(DownloadPage))
            _error = "No se pudo abrir el navegador. Entre a " + DownloadPage + " y descargue el programa.";
    }

    private async Task TurnOnAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // A failed start returns at once: finally still clears _busy, RefreshAsync is skipped
            // and the stage stays as it was.
            if (!await AiHost.StartAsync())
            {
                _error = "No se pudo encender. Reinicie la computadora e intente otra vez.";
                return;
            }

            // El programa tarda unos segundos en responder.
            for (int i = 0; i < 20 && !_disposed; i++)
            {
                if (await Assist.Ai.IsRunningAsync()) break;
                await Task.Delay(750);
            }
        }
        finally
        {
            _busy = false;
        }

        // The refresh clears _error, so the still-off message is set afterwards. It shows only if
        // the program is installed but still not answering.
        await RefreshAsync();
        if (_step == Step.Off) _error = "Todavía no enciende. Espere un momento y pulse otra vez.";
    }

    /// <summary>
    /// Once a total is known it shows both sizes and a whole percent: with 1.2e9 of 4.7e9 bytes
    /// done, that is 1.2 and 4.7 GB at 26 %. Before a total arrives, any non-empty status text
    /// switches the wording from starting to preparing.
    /// </summary>
    private string PullText => _total > 0
        ? $"Descargando… {Gb(_done)} de {Gb(_total)} GB ({_fraction:P0})"
        : _pullStatus is { Length: > 0 } ? "Preparando la descarga…" : "Empezando…";

    /// <summary>Gigabytes con un decimal, en formato peruano.</summary>
    private static string Gb(long bytes) => (bytes / 1e9).ToString("0.0", CultureInfo.GetCultureInfo("es-PE"));

    /// <summary>
    /// La descarga es de varios gigabytes. Va de una en una (el botón se esconde mientras
    /// dura), la barra nunca retrocede y «Detener» la deja para después: lo ya bajado no
    /// se pierde.
    /// </summary>
    private async Task PullAsync()
    {
        // Progress is reset so a retried pull starts its bar from zero.
        _pulling = true;
        _error = null;
        _fraction = 0;
        _total = _done = 0;

        // The local copy lets finally dispose this exact source, while _cts is cleared to null for
        // StopPull.
        var cts = _cts = new();
        // Progress<T> posts callbacks to the context captured when it is created, if there is one.
        // The redraw still goes through InvokeAsync and is skipped after disposal.
        var report = new Progress<AiPullProgress>(p =>
        {
            _pullStatus = p.Status;
            // Sizes update only when a report carries a total at least as large as the largest
            // seen. After a 4.7e9 total, a report with total 1e6, or with none, only changes the
            // status text.
            if (p.Total is { } tot && tot >= _total)      // nunca hacia atrás: lo que baja, sube
            {
                _total = tot;
                // In an accepted report, a missing Completed or Fraction reads as zero.
                _done = p.Completed ?? 0;
                _fraction = p.Fraction ?? 0;
            }
            InvokeAsync(() => { if (!_disposed) StateHasChanged(); });
        });

        try
        {
            await Assist.Ai.PullAsync(report, cts.Token);
        }
        catch (OperationCanceledException)
        {
            _error = "Descarga detenida. Lo ya descargado no se pierde: puede continuar después.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or System.Text.Json.JsonException)
        {
            _error = "La descarga no terminó. Revise su internet y el espacio en disco, y pulse «Descargar ahora» otra vez.";
            _problem = ex.Message;
        }
        finally
        {
            _pulling = false;
            _cts = null;
            cts.Dispose();
        }

        // After disposal the component skips the follow-up refresh.
        if (_disposed) return;
        // RefreshAsync clears _error, so the pull's outcome message is saved and restored unless
        // another error was set during the refresh.
        var kept = _error;
        await RefreshAsync();
        if (_error == null) _error = kept;
    }

    /// <summary>
    /// Does nothing when no pull is running.
    /// </summary>
    private void StopPull() => _cts?.Cancel();

    private async Task MeasureAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // The token caps the speed test at three minutes.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // _speed is replaced only on success, so a failed test leaves any earlier measurement
            // on screen.
            _speed = await Assist.Ai.MeasureAsync(cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            _error = "Doki no respondió a la prueba. Intente otra vez en un momento.";
            _problem = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    public void Dispose()
    {
        // _disposed is set first so the polling loop and progress redraws stop. Any running pull
        // is then cancelled.
        _disposed = true;
        _cts?.Cancel();
    }
}
