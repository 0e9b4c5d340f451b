/*
 * Renders the card that lists Doki's knowledge sources. On a machine allowed to manage the
 * library, it also lets the user download an offered source, stop a running download, remove an
 * installed source or add a local PDF. All library data lives in the DokiLibrary reached through
 * ClinicalAssist. Each render reads its availability, Sources, Running job and LastNotice, and
 * button clicks are forwarded to Start, Stop, Remove and AddPdfAsync. The component subscribes to
 * Library.Changed when initialized, so library work finishing elsewhere repaints it, and
 * unsubscribes on disposal. Its own state is only the PDF-reading flag, the reading label and one
 * result message with its ok flag.
 */
using RaldaRix.Core.Knowledge;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>Gestiona las fuentes de Doki. Una estación puede consultarlas;
/// la computadora principal de la clínica puede instalarlas o quitarlas.</summary>
public class DokiLibraryCard : ComponentBase, IDisposable
{
    /// <summary>
    /// Host decides whether this machine may manage the library, and Assist supplies the library
    /// itself.
    /// </summary>
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private ClinicalAssist Assist { get; set; } = default!;

    /// <summary>
    /// True only while AddPdf is copying and parsing a file. It is the sole input to Busy, which
    /// disables the remove and download buttons and the file input.
    /// </summary>
    private bool _reading;
    /// <summary>
    /// _message and _ok hold the card's own result line, set through Say, and a null message hides
    /// it. This line is separate from the library's LastNotice.
    /// </summary>
    private bool _ok;
    private string? _message;
    /// <summary>
    /// Shown on the add button while reading. AddPdf resets it at each start, and its progress
    /// callback overwrites it.
    /// </summary>
    private string _readingText = "Leyendo el PDF…";

    /// <summary>
    /// Resolved through Assist on every access. Assist must keep returning the same instance, or
    /// the unsubscribe in Dispose would not match the subscription made in OnInitialized.
    /// </summary>
    private DokiLibrary Library => Assist.Library;
    private bool Busy => _reading;
    /// <summary>
    /// Management needs a machine that is not a clinic station and that either signs locally or
    /// runs as a dev preview. For example, a clinic station that can sign locally still gets the
    /// read-only view.
    /// </summary>
    private bool CanManage => !Host.IsClinicStation && (Host.CanSignLocally || Host.IsDevPreview);

    /// <summary>
    /// Sequence numbers are fixed per position in this method so the renderer's diff can match
    /// elements between renders. They must stay unique, so a new element needs a new number rather
    /// than a reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "card dkl");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "dkl-head");
        __builder.OpenElement(4, "div");
        __builder.OpenElement(5, "h2");
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Name", "brain");
        __builder.CloseComponent();
        __builder.AddContent(8, " Biblioteca de Doki");
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n            ");
        __builder.AddMarkupContent(10, "<p class=\"muted small\">Doki consulta primero estos documentos y le dice de dónde sacó cada respuesta. Todo queda guardado en esta computadora.</p>");
        __builder.CloseElement();
        __builder.CloseElement();

        // When the library is unavailable, only its Problem text (or a default) is shown instead
        // of the lists. The notice and message blocks below still render.
        if (!Library.Available)
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "alert note");
            __builder.OpenComponent<Icon>(13);
            __builder.AddComponentParameter(14, "Name", "alert");
            __builder.CloseComponent();
            __builder.AddContent(15, " ");
            __builder.OpenElement(16, "div");
            __builder.AddContent(17, Library.Problem ?? "La biblioteca no está disponible en este equipo.");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            // Sources and the running job are read once, so the whole render works from one
            // snapshot. The same sources list is reused later to tell which offers are already
            // installed.
            var sources = Library.Sources();
            var running = Library.Running;

            if (sources.Count == 0)
            {
                __builder.AddMarkupContent(18, "<p class=\"dkl-empty\">La biblioteca está vacía. Descargue una fuente de la lista o agregue un PDF de su establecimiento.</p>");
            }
            else
            {
                __builder.OpenElement(19, "ul");
                __builder.AddAttribute(20, "class", "dkl-list");
                foreach (var s in sources)
                {
                    __builder.OpenElement(21, "li");
                    // Sources added from a local PDF get the own class and a file icon, while
                    // downloaded ones get a check icon.
                    __builder.AddAttribute(22, "class", "dkl-item " + (s.Own ? "own" : ""));
                    // Keying rows by Id lets Blazor keep each row matched to its source when rows
                    // are added or removed, instead of reusing rows by position.
                    __builder.SetKey(s.Id);
                    __builder.OpenElement(23, "span");
                    __builder.AddAttribute(24, "class", "dkl-ico");
                    __builder.OpenComponent<Icon>(25);
                    __builder.AddComponentParameter(26, "Name", s.Own ? "file" : "check");
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(27, "\n                        ");
                    __builder.OpenElement(28, "div");
                    __builder.AddAttribute(29, "class", "dkl-text");
                    __builder.OpenElement(30, "b");
                    __builder.AddContent(31, s.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(32, "\n                            ");
                    __builder.OpenElement(33, "span");
                    __builder.AddAttribute(34, "class", "muted small");
                    __builder.AddContent(35, Count(s));
                    __builder.AddMarkupContent(36, " · ");
                    __builder.AddContent(37, s.Own ? "agregado" : "actualizado");
                    __builder.AddContent(38, " el ");
                    // UpdatedAt is converted to local time before being formatted as
                    // day/month/year.
                    __builder.AddContent(39, s.UpdatedAt.ToLocalTime().ToString("dd/MM/yyyy"));
                    __builder.AddMarkupContent(40, " · ");
                    __builder.AddContent(41, s.License);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    if (CanManage)
                    {
                        __builder.OpenElement(42, "button");
                        __builder.AddAttribute(43, "type", "button");
                        __builder.AddAttribute(44, "class", "btn ghost small");
                        // Removing is blocked while a PDF is being read, or while this very source
                        // is the one being downloaded. Other rows stay removable during a
                        // download.
                        __builder.AddAttribute(45, "disabled", Busy || running?.OfferId == s.Id);
                        __builder.AddAttribute(46, "title", "Quitar de la biblioteca");
                        __builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(s)));
                        __builder.OpenComponent<Icon>(48);
                        __builder.AddComponentParameter(49, "Name", "trash");
                        __builder.CloseComponent();
                        __builder.AddContent(50, " Quitar");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            // The downloadable offers, the add-PDF button and the explanatory note appear only to
            // managers.
            if (CanManage)
            {
                __builder.AddMarkupContent(51, "<h3 class=\"dkl-sub\">Fuentes que puede descargar</h3>\n            ");
                __builder.OpenElement(52, "ul");
                __builder.AddAttribute(53, "class", "dkl-list");
                foreach (var offer in DokiLibrary.Offers)
                {
                    // Already installed offers are labelled "Actualizar" and lose the primary
                    // style, while new ones read "Descargar".
                    var installed = sources.Any(s => s.Id == offer.Id);
                    var downloading = running?.OfferId == offer.Id;

                    __builder.OpenElement(54, "li");
                    __builder.AddAttribute(55, "class", "dkl-item offer");
                    __builder.SetKey(offer.Id);
                    __builder.OpenElement(56, "span");
                    __builder.AddAttribute(57, "class", "dkl-ico");
                    __builder.OpenComponent<Icon>(58);
                    __builder.AddComponentParameter(59, "Name", "download");
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(60, "\n                        ");
                    __builder.OpenElement(61, "div");
                    __builder.AddAttribute(62, "class", "dkl-text");
                    __builder.OpenElement(63, "b");
                    __builder.AddContent(64, offer.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(65, "\n                            ");
                    __builder.OpenElement(66, "span");
                    __builder.AddAttribute(67, "class", "muted small");
                    __builder.AddContent(68, offer.About);
                    __builder.AddMarkupContent(69, " · Tarda: ");
                    __builder.AddContent(70, offer.Takes.ToLowerInvariant());
                    __builder.AddContent(71, ".");
                    __builder.CloseElement();
                    if (downloading)
                    {
                        __builder.OpenElement(72, "span");
                        __builder.AddAttribute(73, "class", "small dkl-progress");
                        __builder.AddAttribute(74, "role", "status");
                        // The downloading flag is true only when running is non-null, so the
                        // null-forgiving operator holds here.
                        __builder.AddContent(75, Progress(running!));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    if (downloading)
                    {
                        __builder.OpenElement(76, "button");
                        __builder.AddAttribute(77, "type", "button");
                        __builder.AddAttribute(78, "class", "btn ghost small");
                        __builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Library.Stop()));
                        __builder.OpenComponent<Icon>(80);
                        __builder.AddComponentParameter(81, "Name", "x");
                        __builder.CloseComponent();
                        __builder.AddContent(82, " Detener");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(83, "button");
                        __builder.AddAttribute(84, "type", "button");
                        __builder.AddAttribute(85, "class", "btn " + (installed ? "" : "primary") + " small");
                        // Any running job disables every other start button, so this card never
                        // starts a second download while one is running.
                        __builder.AddAttribute(86, "disabled", Busy || running != null);
                        __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start(offer)));
                        __builder.OpenComponent<Icon>(88);
                        __builder.AddComponentParameter(89, "Name", "download");
                        __builder.CloseComponent();
                        __builder.AddContent(90, " ");
                        __builder.AddContent(91, installed ? "Actualizar" : "Descargar");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(92, "\n            ");
                __builder.OpenElement(93, "div");
                __builder.AddAttribute(94, "class", "dkl-actions");
                // The label wraps a hidden InputFile, so clicking the label opens the file picker.
                // The disabled class on the label only styles it; the InputFile's disabled
                // parameter is what blocks a new pick while reading.
                __builder.OpenElement(95, "label");
                __builder.AddAttribute(96, "class", "btn small " + (Busy ? "disabled" : ""));
                __builder.OpenComponent<Icon>(97);
                __builder.AddComponentParameter(98, "Name", "plus");
                __builder.CloseComponent();
                __builder.AddContent(99, " ");
                __builder.AddContent(100, _reading ? _readingText : "Agregar un PDF propio");
                __builder.AddMarkupContent(101, "\n                    ");
                __builder.OpenComponent<InputFile>(102);
                __builder.AddComponentParameter(103, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, AddPdf));
                __builder.AddComponentParameter(104, "accept", ".pdf,application/pdf");
                __builder.AddComponentParameter(105, "disabled", Busy);
                __builder.AddComponentParameter(106, "style", "display:none");
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(107, "\n            ");
                __builder.OpenElement(108, "p");
                __builder.AddAttribute(109, "class", "muted small dkl-note");
                __builder.AddMarkupContent(110, "\n                Cada fuente se baja del sitio de su dueño y puede seguir trabajando mientras tanto. Ninguna respalda este producto.\n                Sus PDF se leen aquí y no salen de esta computadora; agregue solo documentos que su establecimiento tiene derecho a usar.\n                ");
                // The sentence about scanned pages appears only when the library reports it can
                // read them.
                __builder.AddContent(111, Library.ReadsScannedPages ? "Las páginas escaneadas también se leen, más despacio." : "");
                __builder.AddMarkupContent(112, "\n                ");
                __builder.AddMarkupContent(113, "<a href=\"licencias\">Licencias y créditos</a>");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(114, "<p class=\"muted small dkl-note\">La biblioteca se administra en la computadora principal de la clínica. <a href=\"licencias\">Licencias y créditos</a></p>");
            }
        }

        // The library's own notice is shown only to managers, and its "Entendido" button hands it
        // back through TakeNotice.
        if (CanManage)
        {
            var notice = Library.LastNotice;
            if (notice != null)
            {
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "class", "alert " + (notice.Ok ? "ok" : "bad") + " dkl-msg");
                __builder.AddAttribute(117, "role", "status");
                __builder.OpenComponent<Icon>(118);
                __builder.AddComponentParameter(119, "Name", notice.Ok ? "check" : "alert");
                __builder.CloseComponent();
                __builder.AddContent(120, " ");
                __builder.OpenElement(121, "div");
                __builder.AddContent(122, notice.Message);
                __builder.CloseElement();
                __builder.AddMarkupContent(123, "\n            ");
                __builder.OpenElement(124, "button");
                __builder.AddAttribute(125, "type", "button");
                __builder.AddAttribute(126, "class", "btn ghost small");
                __builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Library.TakeNotice()));
                __builder.AddContent(128, "Entendido");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        // The card's own message is shown for every role, even when the library is unavailable.
        if (_message != null)
        {
            __builder.OpenElement(129, "div");
            __builder.AddAttribute(130, "class", "alert " + (_ok ? "ok" : "bad") + " dkl-msg");
            __builder.AddAttribute(131, "role", "status");
            __builder.OpenComponent<Icon>(132);
            __builder.AddComponentParameter(133, "Name", _ok ? "check" : "alert");
            __builder.CloseComponent();
            __builder.AddContent(134, " ");
            __builder.OpenElement(135, "div");
            __builder.AddContent(136, _message);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Changed is raised by the library when its state moves, for example during a download.
        // Dispose removes this handler.
        Library.Changed += Refresh;
    }

    /// <summary>
    /// Going through InvokeAsync puts the re-render on the component's dispatcher even when Changed
    /// is raised from another thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Own PDFs show only passages, for example "1,234 pasajes". Downloaded sources also show
    /// documents, as "12 temas · 1,234 pasajes", grouped according to the current culture.
    /// </summary>
    private static string Count(KnowledgeSource s) => s.Own
        ? $"{s.Passages:N0} pasajes"
        : $"{s.Documents:N0} temas · {s.Passages:N0} pasajes";

    /// <summary>
    /// With Total 400 and Done 120 this gives "Descargando… 120 de 400 páginas". A job that has not
    /// reported a total gets the bare label.
    /// </summary>
    private static string Progress(LibraryJob job) => job.Total > 0
        ? $"Descargando… {job.Done:N0} de {job.Total:N0} páginas"
        : "Descargando…";

    /// <summary>
    /// Clears any previous result so a stale message does not sit beside the new download. Progress
    /// then arrives through Changed.
    /// </summary>
    private void Start(LibraryOffer offer)
    {
        _message = null;
        Library.Start(offer.Id);
    }

    /// <summary>
    /// Reads the picked file into memory, hands it to the library with a throttled page-progress
    /// reporter, and turns the outcome into the card message.
    /// </summary>
    private async Task AddPdf(InputFileChangeEventArgs e)
    {
        var file = e.File;
        // An oversized file only produces a message, and nothing is read.
        if (file.Size > DokiLibrary.MaxPdfBytes)
        {
            Say($"El archivo pesa más de {80} MB. Divídalo o use una versión más liviana.", false);
            return;
        }

        _reading = true;
        _message = null;
        _readingText = "Leyendo el PDF…";
        // The explicit render shows the reading label before the first await. The render that
        // follows the completed event handler shows the reset state.
        StateHasChanged();
        try
        {
            // OpenReadStream gets the same byte limit, so a stream larger than allowed throws
            // during the copy and ends in the "could not open" message.
            using var buffer = new MemoryStream();
            await using (var stream = file.OpenReadStream(DokiLibrary.MaxPdfBytes))
                await stream.CopyToAsync(buffer);

            // Updates are throttled to at most one every 500 ms. Since last starts at MinValue,
            // the first report always passes. For reports at 0, 200 and 600 ms, only those at 0
            // and 600 change the label.
            var last = DateTime.MinValue;
            // Progress<T> posts each report through the synchronization context captured here,
            // which is the one this handler runs on.
            var progress = new Progress<(int Page, int Of)>(p =>
            {
                if (DateTime.UtcNow - last < TimeSpan.FromMilliseconds(500)) return;
                last = DateTime.UtcNow;
                _readingText = $"Leyendo… página {p.Page:N0} de {p.Of:N0}";
                StateHasChanged();
            });

            var added = await Library.AddPdfAsync(file.Name, buffer.ToArray(), progress);
            // Success means passages were extracted. A readable PDF with zero passages is reported
            // as a failure even though nothing threw.
            Say(PdfMessage(file.Name, added), added.Passages > 0);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // The filter above lets cancellation and out-of-memory propagate. Any other failure
            // becomes this generic message.
            Say($"No se pudo abrir «{file.Name}». Puede estar dañado o tener contraseña.", false);
        }
        finally
        {
            // Runs on failure too, so a bad file never leaves the buttons disabled.
            _reading = false;
        }
    }

    /// <summary>
    /// For a file with 10 pages, 2 of them without text, and 45 passages, this gives "Se agregó
    /// «x»: 45 pasajes de 8 páginas." plus a note about the 2 image pages.
    /// </summary>
    public static string PdfMessage(string name, PdfAdded added)
    {
        // A non-empty OCR problem is kept with a leading space so it can be appended directly to a
        // sentence.
        var ocr = added.OcrProblem is { Length: > 0 } p ? " " + p : "";
        // Zero passages means every page was an image. The OCR problem, when present, replaces the
        // generic "cannot read them" sentence.
        if (added.Passages == 0)
            return $"No se pudo leer texto en «{name}»: sus {added.Pages:N0} páginas son imágenes escaneadas." + (ocr.Length > 0 ? ocr : " Este equipo no puede leerlas.");

        var text = $"Se agregó «{name}»: {added.Passages:N0} pasajes de {added.Pages - added.PagesWithoutText:N0} páginas.";
        if (added.PagesReadByOcr > 0)
            text += $" {added.PagesReadByOcr:N0} eran escaneadas y se leyeron de la imagen: revise lo importante en el original.";
        // The over-limit note takes precedence. When it applies, the pages-without-text note is
        // not added, so only one of the two ever appears.
        if (added.PagesOverOcrLimit > 0)
            text += $" El archivo tiene demasiadas páginas escaneadas: {added.PagesOverOcrLimit:N0} quedaron sin leer. Divídalo en partes.";
        else if (added.PagesWithoutText > 0)
            text += $" {added.PagesWithoutText:N0} páginas son imágenes y no se pudieron leer." + ocr;
        return text;
    }

    private void Remove(KnowledgeSource s)
    {
        Library.Remove(s.Id);
        // The message is set right after calling Remove, and the render after the click shows it.
        Say("Se quitó «" + s.Name + "» de la biblioteca.", true);
    }

    /// <summary>
    /// Say only sets the fields. It relies on the render that Blazor runs after an event callback
    /// completes.
    /// </summary>
    private void Say(string message, bool ok)
    {
        _message = message;
        _ok = ok;
    }

    /// <summary>
    /// Removes the handler added in OnInitialized so the library stops calling into a disposed
    /// component.
    /// </summary>
    public void Dispose() => Library.Changed -= Refresh;
}
