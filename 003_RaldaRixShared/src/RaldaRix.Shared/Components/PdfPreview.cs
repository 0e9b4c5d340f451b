/*
 * Shows an issued PDF with actions to print, download, reveal or share it and to start a new one,
 * plus an optional in-page preview. The preview starts expanded or collapsed from the profile's
 * AutoPreviewPdf flag. Expanding calls PrepareAsync, which picks the mode once: rendered page
 * images when running natively, an iframe when _canInline is true, otherwise a fallback with an
 * open link or button. _canInline also decides whether printing is a button or a link to a new
 * tab. The switch at the bottom writes AutoPreviewPdf back to the profile store, and DisposeAsync
 * frees the JS module and blob URL when they are set.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Vista previa del PDF justo después de emitir.
/// Nativo: el PDF se renderiza a imágenes en el equipo.
/// Web: se intenta el visor del navegador;
/// si el navegador no lo muestra, se avisa y se ofrece abrirlo en pestaña.
/// </summary>
public partial class PdfPreview : ComponentBase, IAsyncDisposable
{
    public PdfPreview()
    {
    }

    [Parameter] public string? LocalPath { get; set; }
    /// <summary>
    /// When non-null, WebUrl becomes pdf/{token}, and the download link, privacy note and web frame
    /// or fallback paths apply.
    /// </summary>
    [Parameter] public string? WebToken { get; set; }
    [Parameter] public string FileName { get; set; } = "documento.pdf";
    [Parameter] public string ShareTitle { get; set; } = "Documento";
    [Parameter] public string NewLabel { get; set; } = "Nuevo";
    [Parameter] public EventCallback OnNew { get; set; }

    [Inject] private ProfileStore Profiles { get; set; } = null!;
    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private const string Scope = "b-bw30zd0i5d";

    /// <summary>
    /// Released in DisposeAsync together with _blobUrl; while it is null, disposal only sets
    /// _disposed.
    /// </summary>
    private IJSObjectReference? _module;
    private ElementReference _frame;
    /// <summary>
    /// Pending renders the loading placeholder until PrepareAsync moves it to Frame, Pages or
    /// Fallback.
    /// </summary>
    private Mode _mode = Mode.Pending;
    /// <summary>
    /// PNG data URLs, one per page, set only when native rendering returns at least one page.
    /// </summary>
    private IReadOnlyList<string> _pages = Array.Empty<string>();
    /// <summary>
    /// While false, the 'Ver el PDF aquí' button shows in place of the view.
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// Makes PrepareAsync run only once, so a later Expand or Toggle keeps the mode chosen first.
    /// </summary>
    private bool _prepared;
    private bool _frameStarted;
    /// <summary>
    /// True while Run awaits its action; it disables the Print button and swaps its label to
    /// 'Abriendo…'.
    /// </summary>
    private bool _printing;
    private bool _printWhenReady;
    private bool _disposed;
    /// <summary>
    /// Si el navegador muestra el PDF dentro de la página; null mientras no se sabe.
    /// </summary>
    private bool? _canInline;
    private string? _blobUrl;
    private string? _note;

    private enum Mode
    {
        Pending,
        Frame,
        Pages,
        Fallback,
    }

    /// <summary>
    /// Example: with LocalPath set but IsDevPreview true, this is false, so without a WebToken the
    /// preview ends in Fallback with 'No se pudo mostrar el PDF aquí.' and no open button.
    /// </summary>
    private bool Native => LocalPath != null && Host.CanSignLocally && !Host.IsDevPreview;

    // #navpanes=0: sin panel de marcadores; view=FitH: al ancho de la página.
    private const string ViewParams = "#navpanes=0&view=FitH";
    /// <summary>
    /// Relative URL, null without a token, but it is only used in branches that check WebToken
    /// first; the download link appends ?descargar=1.
    /// </summary>
    private string? WebUrl => WebToken != null ? $"pdf/{WebToken}" : null;

    /// <summary>
    /// If this starts the view expanded, it shows the loading placeholder until PrepareAsync sets a
    /// mode.
    /// </summary>
    protected override void OnInitialized() => _expanded = Profiles.Current.AutoPreviewPdf;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pv");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pv-actions");
        builder.AddAttribute(5, Scope);
        if (WebToken != null && _canInline == false)
        {
            // Sin visor en el navegador: imprimir es abrir el PDF en otra pestaña.
            builder.OpenElement(6, "a");
            builder.AddAttribute(7, "class", "btn primary big glow");
            builder.AddAttribute(8, "href", WebUrl);
            builder.AddAttribute(9, "target", "_blank");
            builder.AddAttribute(10, "rel", "noopener");
            builder.AddAttribute(11, Scope);
            // AddIcon takes two sequence numbers, seq and seq+1, so the next item starts two
            // later: icon at 12–13, text at 14.
            AddIcon(builder, 12, "printer");
            builder.AddContent(14, " Abrir para imprimir");
            builder.CloseElement();
        }
        else
        {
            // Shown natively, and on the web while _canInline is null or true.
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "btn primary big glow");
            builder.AddAttribute(18, "disabled", _printing);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Print));
            builder.AddAttribute(20, Scope);
            AddIcon(builder, 21, "printer");
            builder.AddContent(23, " ");
            builder.AddContent(24, _printing ? "Abriendo…" : "Imprimir");
            builder.CloseElement();
        }

        // Second action, first match wins: the download link on the web, else reveal folder
        // natively when the host supports it, else native share; otherwise no button.
        if (WebToken != null)
        {
            builder.OpenElement(25, "a");
            builder.AddAttribute(26, "class", "btn");
            builder.AddAttribute(27, "href", WebUrl + "?descargar=1");
            builder.AddAttribute(28, "download");
            builder.AddAttribute(29, Scope);
            AddIcon(builder, 30, "download");
            builder.AddContent(32, " Descargar");
            builder.CloseElement();
        }
        else if (Native && Host.CanRevealFolder)
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "btn");
            // LocalPath! holds here because Native requires a non-null LocalPath.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.RevealAsync(LocalPath!)));
            builder.AddAttribute(37, Scope);
            AddIcon(builder, 38, "folder");
            builder.AddContent(40, " Abrir carpeta");
            builder.CloseElement();
        }
        else if (Native)
        {
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "btn");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Share));
            builder.AddAttribute(45, Scope);
            AddIcon(builder, 46, "share");
            builder.AddContent(48, " Compartir");
            builder.CloseElement();
        }

        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "button");
        builder.AddAttribute(51, "class", "btn");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNew));
        builder.AddAttribute(53, Scope);
        AddIcon(builder, 54, "plus");
        builder.AddContent(56, " ");
        builder.AddContent(57, NewLabel);
        builder.CloseElement();
        builder.CloseElement();

        if (_note != null)
        {
            builder.OpenElement(58, "p");
            builder.AddAttribute(59, "class", "small muted pv-note");
            builder.AddAttribute(60, Scope);
            builder.AddContent(61, _note);
            builder.CloseElement();
        }

        if (_expanded)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "pv-view");
            builder.AddAttribute(64, Scope);
            switch (_mode)
            {
                case Mode.Frame:
                    builder.OpenElement(65, "iframe");
                    builder.AddAttribute(66, "class", "pv-frame");
                    builder.AddAttribute(67, "title", "Vista previa: " + FileName);
                    builder.AddAttribute(68, Scope);
                    // Stores the iframe's reference in _frame on each render; it is only valid
                    // after the iframe has rendered.
                    builder.AddElementReferenceCapture(69, r => _frame = r);
                    builder.CloseElement();
                    break;

                case Mode.Pages:
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "pv-pages");
                    builder.AddAttribute(72, Scope);
                    // Every image reuses sequence numbers 73–77 and no keys are set, so Blazor
                    // matches the pages by their order.
                    for (var i = 0; i < _pages.Count; i++)
                    {
                        builder.OpenElement(73, "img");
                        builder.AddAttribute(74, "class", "pv-page");
                        builder.AddAttribute(75, "src", _pages[i]);
                        builder.AddAttribute(76, "alt", $"Página {i + 1} de {FileName}");
                        builder.AddAttribute(77, Scope);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case Mode.Fallback:
                    builder.OpenElement(78, "div");
                    builder.AddAttribute(79, "class", "pv-fallback");
                    builder.AddAttribute(80, Scope);
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "chip-ico");
                    builder.AddAttribute(83, Scope);
                    AddIcon(builder, 84, "file");
                    builder.CloseElement();
                    builder.OpenElement(87, "p");
                    builder.AddAttribute(88, Scope);
                    // The message depends only on WebToken: web users get the browser-specific
                    // text, everyone else the generic one.
                    builder.AddContent(89, WebToken != null ? "Este navegador no muestra el PDF dentro de la página." : "No se pudo mostrar el PDF aquí.");
                    builder.CloseElement();
                    if (WebToken != null)
                    {
                        builder.OpenElement(90, "a");
                        builder.AddAttribute(91, "class", "btn");
                        builder.AddAttribute(92, "href", WebUrl);
                        builder.AddAttribute(93, "target", "_blank");
                        builder.AddAttribute(94, "rel", "noopener");
                        builder.AddAttribute(95, Scope);
                        AddIcon(builder, 96, "external");
                        builder.AddContent(98, " Abrir PDF");
                        builder.CloseElement();
                    }
                    else if (Native)
                    {
                        builder.OpenElement(99, "button");
                        builder.AddAttribute(100, "type", "button");
                        builder.AddAttribute(101, "class", "btn");
                        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.OpenFileAsync(LocalPath!)));
                        builder.AddAttribute(103, Scope);
                        AddIcon(builder, 104, "external");
                        builder.AddContent(106, " Abrir en el visor");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                default:
                    builder.AddMarkupContent(107, $"<div class=\"pv-loading\" {Scope}><div class=\"progress\" {Scope}><div class=\"indeterminate\" {Scope}></div></div><span class=\"small muted\" {Scope}>Preparando la vista…</span></div>");
                    break;
            }
            builder.CloseElement();

            // Only Pages mode shows this link, and only Native reaches Pages, so LocalPath! is
            // non-null.
            if (_mode == Mode.Pages)
            {
                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "type", "button");
                builder.AddAttribute(110, "class", "link-btn small pv-open");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.OpenFileAsync(LocalPath!)));
                builder.AddAttribute(112, Scope);
                AddIcon(builder, 113, "external");
                builder.AddContent(115, " Abrir con otra app");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(116, "button");
            builder.AddAttribute(117, "type", "button");
            builder.AddAttribute(118, "class", "btn ghost pv-show");
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Expand));
            builder.AddAttribute(120, Scope);
            AddIcon(builder, 121, "file");
            builder.AddContent(123, " Ver el PDF aquí");
            builder.CloseElement();
        }

        builder.OpenElement(124, "label");
        builder.AddAttribute(125, "class", "pv-switch");
        builder.AddAttribute(126, Scope);
        builder.AddMarkupContent(127, $"<span {Scope}><b {Scope}>Mostrar el PDF al terminar</b><span class=\"muted small\" {Scope}>Para revisarlo e imprimirlo enseguida.</span></span> ");
        builder.OpenElement(128, "input");
        builder.AddAttribute(129, "type", "checkbox");
        builder.AddAttribute(130, "role", "switch");
        // Reflects the stored profile rather than _expanded, so switching it off leaves an open
        // view open.
        builder.AddAttribute(131, "checked", Profiles.Current.AutoPreviewPdf);
        builder.AddAttribute(132, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Toggle));
        builder.AddAttribute(133, Scope);
        builder.CloseElement();
        builder.CloseElement();

        if (WebToken != null)
        {
            builder.AddMarkupContent(134, $"<p class=\"small muted pv-privacy\" {Scope}>El enlace dura 15 minutos y no se guarda en el servidor. Una copia queda en el <a href=\"historial\" {Scope}>Historial</a> de este navegador.</p>");
        }

        builder.CloseElement();
    }

    private static void AddIcon(RenderTreeBuilder builder, int seq, string name)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.CloseComponent();
    }

    private async Task PrepareAsync()
    {
        // Set before the first await, so a second call made while pages are still rendering
        // returns at once.
        if (_prepared) return;
        _prepared = true;

        if (Native)
        {
            try
            {
                // At most 6 pages, 1100 px wide; each byte array becomes a PNG data URL.
                var pages = await Host.RenderPdfPagesAsync(LocalPath!, maxPages: 6, widthPx: 1100);
                if (pages.Count > 0)
                {
                    _pages = pages.Select(p => "data:image/png;base64," + Convert.ToBase64String(p)).ToList();
                    _mode = Mode.Pages;
                    return;
                }
            }
            catch
            {
                // Valdrá lo de abajo.
            }
            // Reached when rendering returns zero pages or throws: the iframe if the browser shows
            // PDFs inline, otherwise Fallback.
            _mode = _canInline == true ? Mode.Frame : Mode.Fallback;
            return;
        }

        // Web: solo se monta el marco si este navegador muestra el PDF; si no, se ofrece
        // abrirlo en una pestaña.
        _mode = WebToken != null && _canInline == true ? Mode.Frame : Mode.Fallback;
    }

    private async Task Expand()
    {
        // Set before awaiting, so the loading placeholder can render while the pages are prepared.
        _expanded = true;
        await PrepareAsync();
    }

    /// <summary>Compartir: la hoja del sistema; si no se puede, se abre la carpeta.</summary>
    private async Task Share()
    {
        // When ShareFileAsync returns false, the file's folder is revealed instead; Share is wired
        // up only when Native, so LocalPath! is non-null.
        if (!await Host.ShareFileAsync(LocalPath!, ShareTitle))
            await Host.RevealAsync(LocalPath!);
    }

    /// <summary>
    /// Wraps a print action: it clears any earlier note and marks printing, and any exception
    /// leaves a note telling the user to print from the folder; _printing is reset whatever the
    /// outcome.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        _note = null;
        _printing = true;
        try
        {
            await action();
        }
        catch
        {
            _note = "No se pudo abrir la impresión. Abra el PDF desde su carpeta e imprímalo desde allí.";
        }
        finally
        {
            _printing = false;
        }
    }

    private async Task Toggle(ChangeEventArgs e)
    {
        // Any value that is not a bool counts as off.
        var on = e.Value is bool b && b;
        var p = Profiles.Current;
        p.AutoPreviewPdf = on;
        // Persists at once; switching on also expands the view, switching off does not collapse
        // it.
        Profiles.Save(p);
        if (on && !_expanded) await Expand();
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, before any await, so it holds even when the release calls below fail.
        _disposed = true;
        if (_module == null) return;
        // Si el circuito ya cayó, las llamadas al navegador fallan: no queda nada que liberar.
        try
        {
            // The blob URL is released through the module before the module itself is disposed,
            // because the release call needs a live module.
            if (_blobUrl != null) await _module.InvokeVoidAsync("release", _blobUrl);
            await _module.DisposeAsync();
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException)
        {
        }
    }
}
