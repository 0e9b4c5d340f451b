/*
 * Renders the page of saved documents as a hand-built Blazor render tree. It loads the list from
 * the injected history store once, after the first render, and re-renders whenever the
 * verification registry raises Changed. On each render the loaded items are filtered by the chosen
 * period and search text, capped at a growing page limit and grouped by day. Each item then shows
 * one of four things: an error line, a missing-file notice, a folder file list or a row of actions
 * that go through the platform host. Two confirmation sheets act on shared fields: annulling
 * changes the registry and then the store before reloading, and clearing empties the browser
 * history and reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// Page component at /historial that builds its markup in code; it implements IDisposable only to
/// detach its Registry.Changed handler.
/// </summary>
[Route("/historial")]
public class Historial : ComponentBase, IDisposable
{
    [Inject] private VerificationRegistry Registry { get; set; } = null!;
    /// <summary>
    /// Host supplies the platform's file actions and capability flags; CanRevealFolder gates every
    /// reveal fallback and every folder button.
    /// </summary>
    [Inject] private IPlatformHost Host { get; set; } = null!;

    /// <summary>
    /// The store lists the items and also answers per-item questions: file availability, folder
    /// contents, whether it lives in the browser, and the current time used for filtering and day
    /// grouping.
    /// </summary>
    [Inject] private IHistoryStore History { get; set; } = null!;

    /// <summary>
    /// Holds the whole loaded list, and Load replaces it in one step; filtering and paging happen
    /// at render time and never modify it.
    /// </summary>
    private IReadOnlyList<HistoryItem> _items = Array.Empty<HistoryItem>();
    private string _q = "";
    private HistoryRange _range;
    /// <summary>
    /// True until the first Load completes, so the first render always shows the loading
    /// placeholder rather than the empty state.
    /// </summary>
    private bool _loading = true;
    private bool _askClear;
    /// <summary>
    /// Set for the duration of ConfirmAnnul; it disables both sheet buttons and makes the annul
    /// sheet ignore OnClose.
    /// </summary>
    private bool _annulBusy;
    private bool _noteOk;
    /// <summary>
    /// The single status message above the list; Say replaces it, and each file action clears it
    /// first so an old message never sits beside a new attempt.
    /// </summary>
    private string? _note;
    /// <summary>
    /// Doubles as the annul sheet's open flag: a non-null value means the sheet is open for that
    /// item.
    /// </summary>
    private HistoryItem? _annul;
    /// <summary>
    /// Number of filtered items rendered; Mostrar más raises it by 100 and nothing lowers it, so it
    /// carries over when the period or search changes.
    /// </summary>
    private int _limit = 100;
    /// <summary>
    /// Keys of folder items whose file list is open; _files below caches each folder's listing by
    /// item key so repeated renders don't query the store again.
    /// </summary>
    private readonly HashSet<string> _expanded = new();
    private readonly Dictionary<string, IReadOnlyList<HistoryFile>> _files = new();

    /// <summary>
    /// Builds the whole page on each render. Sequence numbers are fixed per call site so the diff
    /// can match frames, and each AddIcon call is followed by a gap of three numbers for the icon's
    /// own frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Historial · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stage hist");

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "stage-head");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "eyebrow");
        AddIcon(builder, 9, "history");
        builder.AddContent(12, " Mi consultorio");
        builder.CloseElement();
        builder.AddMarkupContent(13, "<h1>Historial</h1>");
        builder.AddMarkupContent(14, "<p class=\"stage-sub\">Sus recetas, descansos y teleconsultas, para volver a abrirlos, imprimirlos o compartirlos.</p>");
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "pills small hist-range");
        builder.AddAttribute(17, "role", "tablist");
        builder.AddAttribute(18, "aria-label", "Periodo");
        // Enum.GetValues returns the members in ascending value order, which sets the order of the
        // pills; reusing the same sequence numbers on each loop pass is normal for frames from one
        // call site.
        foreach (var range in Enum.GetValues<HistoryRange>())
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "pill " + (_range == range ? "on" : ""));
            builder.AddAttribute(22, "role", "tab");
            builder.AddAttribute(23, "aria-selected", _range == range ? "true" : "false");
            // Each lambda captures its own loop variable, so each pill sets the range it was drawn
            // for; because the receiver is this, the page re-renders after the click.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _range = range));
            builder.AddContent(25, HistoryLogic.RangeLabel(range));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "hist-search");
        AddIcon(builder, 28, "search", "hist-lens");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "class", "big-field");
        builder.AddAttribute(33, "type", "search");
        builder.AddAttribute(34, "aria-label", "Buscar en el historial");
        builder.AddAttribute(35, "placeholder", "Paciente, receta, descanso, teleconsulta o código");
        builder.AddAttribute(36, "autocomplete", "off");
        // FormatValue plus CreateBinder forms a two-way binding: every keystroke writes _q and
        // re-renders. SetUpdatesAttributeName tells the renderer that the browser already changed
        // value, which keeps the tree and the DOM in step.
        builder.AddAttribute(37, "value", BindConverter.FormatValue(_q));
        builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, value => _q = value, _q));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The browser store gets a privacy warning and a clear button. Any other store gets a note
        // naming the device folders instead, with different wording on Android.
        if (History.InBrowser)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "alert note hist-privacy");
            AddIcon(builder, 41, "lock");
            builder.AddMarkupContent(44, "<div>Se guarda solo en este navegador. En una computadora compartida, bórrelo al terminar.</div>");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "class", "btn small danger");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _askClear = true));
            // Disabled while nothing is loaded, so the clear sheet can't be opened for zero
            // documents.
            builder.AddAttribute(49, "disabled", _items.Count == 0);
            AddIcon(builder, 50, "trash");
            builder.AddContent(53, " Borrar historial de este navegador");
            builder.CloseElement();
            builder.CloseElement();

            // The problem text is read only when the store is a BrowserHistoryStore; for any other
            // store type the cast yields null and the warning is skipped.
            if ((History as BrowserHistoryStore)?.Problem is { } problem)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "alert warn");
                AddIcon(builder, 56, "alert");
                builder.AddContent(59, " ");
                builder.OpenElement(60, "div");
                builder.AddContent(61, problem);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(62, "p");
            builder.AddAttribute(63, "class", "hist-where small muted");
            AddIcon(builder, 64, "lock");
            builder.AddContent(67, " Se guarda solo en este equipo. Los PDF están en ");
            builder.AddContent(68, FolderHint);
            builder.AddContent(69, " y las teleconsultas en ");
            builder.AddContent(70, TeleFolderHint);
            builder.AddContent(71, ".");
            builder.CloseElement();
        }

        // Uses the ok style and check icon when Say was called with ok: true, and the info style
        // otherwise.
        if (_note is not null)
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "alert " + (_noteOk ? "ok" : "info") + " hist-note");
            builder.AddAttribute(74, "role", "status");
            AddIcon(builder, 75, _noteOk ? "check" : "info");
            builder.AddContent(78, " ");
            builder.OpenElement(79, "div");
            builder.AddContent(80, _note);
            builder.CloseElement();
            builder.CloseElement();
        }

        // A hidden status paragraph with a fixed id; this class never writes into it or unhides
        // it.
        builder.AddMarkupContent(81, "<p id=\"dfh-tip\" class=\"alert info hist-note\" role=\"status\" hidden></p>");

        // Three states: still loading, nothing stored at all, or items to filter. The second is
        // separate from a filter that matches nothing, which RenderItems handles with its own
        // message.
        if (_loading)
        {
            builder.AddMarkupContent(82, "<div class=\"empty small\">Cargando su historial…</div>");
        }
        else if (_items.Count == 0)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "hist-empty");
            builder.OpenComponent<DokiRobot>(85);
            builder.AddComponentParameter(86, "Size", 96);
            builder.CloseComponent();
            builder.AddMarkupContent(87, "<h2>Aún no hay documentos</h2>");
            builder.AddMarkupContent(88, "<p class=\"muted\">Cuando emita una receta o un descanso, aparecerá aquí para abrirlo o imprimirlo otra vez.</p>");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "row");
            builder.AddAttribute(91, "style", "justify-content:center");
            builder.OpenElement(92, "a");
            builder.AddAttribute(93, "class", "btn primary glow");
            builder.AddAttribute(94, "href", "receta");
            AddIcon(builder, 95, "rx");
            builder.AddContent(98, " Nueva receta");
            builder.CloseElement();
            builder.OpenElement(99, "a");
            builder.AddAttribute(100, "class", "btn");
            builder.AddAttribute(101, "href", "descanso");
            AddIcon(builder, 102, "bed");
            builder.AddContent(105, " Nuevo descanso");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            RenderItems(builder);
        }

        // Closes the stage div; the two sheets below render as its siblings rather than inside it.
        builder.CloseElement();

        // The annul sheet is open whenever _annul is set. OnClose does nothing while _annulBusy is
        // true, so the sheet can't be dismissed while the registry call is pending.
        builder.OpenComponent<ImmersiveSheet>(400);
        builder.AddComponentParameter(401, "Open", _annul is not null);
        builder.AddComponentParameter(402, "OnClose", EventCallback.Factory.Create(this, () =>
        {
            if (!_annulBusy)
            {
                _annul = null;
            }
        }));
        builder.AddComponentParameter(403, "Kicker", "Registro de verificación");
        builder.AddComponentParameter(404, "Title", "¿Anular este documento?");
        builder.AddComponentParameter(405, "ChildContent", (RenderFragment)RenderAnnulSheet);
        builder.CloseComponent();

        // The clear sheet is driven by _askClear alone; closing or cancelling only resets the
        // flag.
        builder.OpenComponent<ImmersiveSheet>(406);
        builder.AddComponentParameter(407, "Open", _askClear);
        builder.AddComponentParameter(408, "OnClose", EventCallback.Factory.Create(this, () => { _askClear = false; }));
        builder.AddComponentParameter(409, "Kicker", "Este navegador");
        builder.AddComponentParameter(410, "Title", "¿Borrar el historial?");
        builder.AddComponentParameter(411, "ChildContent", (RenderFragment)RenderClearSheet);
        builder.CloseComponent();
    }

    /// <summary>
    /// Filters the full list by period, search text and the store's clock, then renders at most
    /// _limit items grouped by day. Example: with 250 matches and _limit 100, 100 items show, the
    /// count reads 250 documentos and the button reads Mostrar más (150 restantes). One click shows
    /// 200 with 50 remaining; a second click removes the button.
    /// </summary>
    private void RenderItems(RenderTreeBuilder builder)
    {
        var shown = HistoryLogic.Filter(_items, _range, _q, History.Now);
        if (shown.Count == 0)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "hist-empty small-empty");
            builder.OpenComponent<DokiRobot>(112);
            builder.AddComponentParameter(113, "Size", 72);
            builder.CloseComponent();
            builder.OpenElement(114, "p");
            builder.AddAttribute(115, "class", "muted");
            // Names the period when the search box is blank or whitespace, and otherwise echoes
            // the trimmed search text.
            builder.AddContent(116, string.IsNullOrWhiteSpace(_q)
                ? "No hay documentos en «" + HistoryLogic.RangeLabel(_range) + "»."
                : "Nada coincide con «" + _q.Trim() + "».");
            builder.CloseElement();
            if (_range != HistoryRange.Todo)
            {
                builder.OpenElement(117, "button");
                builder.AddAttribute(118, "type", "button");
                builder.AddAttribute(119, "class", "btn");
                builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _range = HistoryRange.Todo));
                builder.AddContent(121, "Buscar en todo el historial");
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        // Paging is applied before grouping, so when there are more matches than _limit the last
        // day shown may list only part of its items.
        var page = shown.Take(_limit).ToList();
        builder.OpenElement(122, "p");
        builder.AddAttribute(123, "class", "hist-count small muted");
        // The count is of all filtered matches, not just the rendered page; a count of exactly 1
        // drops the plural s.
        builder.AddContent(124, shown.Count);
        builder.AddContent(125, " documento");
        builder.AddContent(126, shown.Count == 1 ? "" : "s");
        builder.CloseElement();

        foreach (var day in HistoryLogic.GroupByDay(page, History.Now))
        {
            builder.OpenElement(127, "section");
            builder.AddAttribute(128, "class", "hist-day");
            builder.AddAttribute(129, "aria-label", day.Label);
            // Keys let the diff move whole day sections, and items keyed below, instead of
            // rewriting them when the list shifts.
            builder.SetKey(day.Day);
            builder.OpenElement(130, "h2");
            builder.AddAttribute(131, "class", "hist-day-head");
            builder.AddContent(132, day.Header);
            builder.CloseElement();
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "hist-list");
            // Restarts at zero in each day section and reaches the markup only as the --i CSS
            // variable.
            var index = 0;
            foreach (var item in day.Items)
            {
                RenderItem(builder, item, index++);
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (shown.Count > _limit)
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "row");
            builder.AddAttribute(137, "style", "justify-content:center;margin-top:14px");
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "class", "btn");
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _limit += 100));
            builder.AddContent(142, "Mostrar más (");
            builder.AddContent(143, shown.Count - _limit);
            builder.AddContent(144, " restantes)");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders one item: icon, title and metadata, a status badge, then one body chosen in order.
    /// That body is the error detail when the item isn't Ok, a missing notice when the file or
    /// folder is gone, the folder panel for folder items, or the action buttons otherwise.
    /// </summary>
    private void RenderItem(RenderTreeBuilder builder, HistoryItem item, int index)
    {
        // FileAvailable is asked only for Ok items, because && stops evaluating at a false Ok.
        var available = item.Ok && History.FileAvailable(item);
        builder.OpenElement(150, "article");
        builder.AddAttribute(151, "class", "hist-item " + (item.Annulled ? "annulled" : ""));
        builder.AddAttribute(152, "style", "--i:" + index);
        builder.SetKey(item.Key);

        builder.OpenElement(153, "span");
        // && binds tighter than ||, so this reads (Signed && Ok) || IsRecord: record items get the
        // highlighted chip even when they aren't signed.
        builder.AddAttribute(154, "class", "chip-ico " + (item.Signed && item.Ok || item.IsRecord ? "grad" : ""));
        AddIcon(builder, 155, item.Icon);
        builder.CloseElement();

        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "hist-main");
        builder.OpenElement(160, "b");
        builder.AddAttribute(161, "class", "hist-name");
        // Falls back to the file name when the title is an empty string.
        builder.AddContent(162, item.Title.Length > 0 ? item.Title : item.FileName);
        builder.CloseElement();
        builder.OpenElement(163, "span");
        builder.AddAttribute(164, "class", "hist-meta");
        builder.AddContent(165, item.KindLabel);
        builder.AddContent(166, " · ");
        builder.AddContent(167, item.At.ToString("HH:mm"));
        // The verification code and the patient document are appended only when they are present.
        if (item.VerificationId is { } id)
        {
            builder.OpenElement(168, "span");
            builder.AddContent(169, " · ");
            builder.OpenElement(170, "span");
            builder.AddAttribute(171, "class", "mono");
            builder.AddContent(172, id);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (item.PatientDoc is { } doc)
        {
            builder.OpenElement(173, "span");
            builder.AddContent(174, " · Doc. ");
            builder.AddContent(175, doc);
            builder.CloseElement();
        }
        builder.CloseElement();
        // Shown only for record items with a non-empty detail; for items that aren't Ok, the same
        // Detail appears instead as the error text further down.
        if (item.IsRecord && item.Detail is { Length: > 0 } detail)
        {
            builder.OpenElement(176, "span");
            builder.AddAttribute(177, "class", "hist-detail");
            builder.AddContent(178, detail);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(179, "span");
        // Class and label follow the same first-match precedence: not Ok, then annulled, then
        // record, then signed. At the third step the class tests IsRecord while the label tests
        // Kind. Example: an annulled teleconsultation gets warn and Anulado, because Annulled is
        // checked before Kind; an Ok, unsigned, non-record item gets no extra class and the
        // hand-signing label.
        builder.AddAttribute(180, "class", "badge " + (!item.Ok ? "bad" : item.Annulled ? "warn" : item.IsRecord ? "rec" : item.Signed ? "ok" : ""));
        builder.AddContent(181, !item.Ok ? "Error"
            : item.Annulled ? "Anulado"
            : item.Kind == HistoryDocKind.Teleconsulta ? "Teleconsulta"
            : item.Kind == HistoryDocKind.Consentimiento ? "Constancia"
            : item.Signed ? "Firmado" : "Para firmar a mano");
        builder.CloseElement();

        if (!item.Ok)
        {
            builder.OpenElement(182, "p");
            builder.AddAttribute(183, "class", "hist-missing small");
            builder.AddContent(184, item.Detail);
            builder.CloseElement();
        }
        else if (!available)
        {
            builder.OpenElement(185, "p");
            builder.AddAttribute(186, "class", "hist-missing small");
            AddIcon(builder, 187, "alert");
            builder.AddContent(190, " ");
            builder.OpenElement(191, "span");
            builder.OpenElement(192, "b");
            // Folder and file items get differently worded text, and record items point to the
            // teleconsultation folder instead of the signed-documents folder.
            builder.AddContent(193, item.IsFolder ? "Carpeta no encontrada." : "Archivo no encontrado.");
            builder.CloseElement();
            builder.AddContent(194, " Puede que ");
            builder.AddContent(195, item.IsFolder ? "la" : "lo");
            builder.AddContent(196, " haya movido o borrado de ");
            builder.AddContent(197, item.IsRecord ? TeleFolderHint : FolderHint);
            builder.AddContent(198, ". ");
            // The search hint is left out when FileName is null.
            builder.AddContent(199, item.FileName is { } fileName ? "Búsquelo como «" + fileName + "»." : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (item.IsFolder)
        {
            RenderFolder(builder, item);
        }
        else
        {
            RenderActions(builder, item);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a folder item's buttons and, when expanded, its file list. The listing is fetched
    /// through FilesOf even when the folder is collapsed, because the toggle label shows the file
    /// count.
    /// </summary>
    private void RenderFolder(RenderTreeBuilder builder, HistoryItem item)
    {
        var files = FilesOf(item);
        // The constancia button targets the first PDF whose name starts with consentimiento,
        // ignoring case; when there is none, the button isn't drawn.
        var consent = files.FirstOrDefault(f => f.Name.StartsWith("consentimiento", StringComparison.OrdinalIgnoreCase) && f.IsPdf);
        var expanded = _expanded.Contains(item.Key);

        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "hist-actions");
        builder.OpenElement(212, "button");
        builder.AddAttribute(213, "type", "button");
        builder.AddAttribute(214, "class", "btn small");
        builder.AddAttribute(215, "aria-expanded", expanded ? "true" : "false");
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFiles(item)));
        AddIcon(builder, 217, "file");
        builder.AddContent(220, " ");
        builder.AddContent(221, expanded ? "Ocultar archivos" : $"Ver archivos ({files.Count})");
        builder.CloseElement();
        if (consent is not null)
        {
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "type", "button");
            builder.AddAttribute(224, "class", "btn small");
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPath(consent.Path)));
            AddIcon(builder, 226, "check");
            builder.AddContent(229, " Ver constancia");
            builder.CloseElement();
        }
        // Opening the folder is offered only on hosts that can reveal folders.
        if (Host.CanRevealFolder)
        {
            builder.OpenElement(230, "button");
            builder.AddAttribute(231, "type", "button");
            builder.AddAttribute(232, "class", "btn small ghost");
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPath(item.SavedPath)));
            AddIcon(builder, 234, "folder");
            builder.AddContent(237, " Abrir carpeta");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!expanded)
        {
            return;
        }

        builder.OpenElement(238, "ul");
        builder.AddAttribute(239, "class", "hist-files");
        builder.AddAttribute(240, "aria-label", "Archivos de la teleconsulta");
        // An empty folder still renders the list, with a single placeholder entry.
        if (files.Count == 0)
        {
            builder.AddMarkupContent(241, "<li class=\"muted small\">La carpeta está vacía.</li>");
        }
        foreach (var file in files)
        {
            builder.OpenElement(242, "li");
            builder.OpenElement(243, "span");
            builder.AddAttribute(244, "class", "hf-name");
            builder.AddContent(245, file.Name);
            builder.CloseElement();
            builder.OpenElement(246, "span");
            builder.AddAttribute(247, "class", "hf-size muted");
            builder.AddContent(248, file.SizeLabel);
            builder.CloseElement();
            // A non-PDF file gets Abrir only on hosts that can reveal folders, which is OpenPath's
            // fallback when opening throws; Compartir is offered for PDFs only.
            if (file.IsPdf || Host.CanRevealFolder)
            {
                builder.OpenElement(249, "button");
                builder.AddAttribute(250, "type", "button");
                builder.AddAttribute(251, "class", "btn small ghost");
                builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPath(file.Path)));
                AddIcon(builder, 253, "external");
                builder.AddContent(256, " Abrir");
                builder.CloseElement();
            }
            if (file.IsPdf)
            {
                builder.OpenElement(257, "button");
                builder.AddAttribute(258, "type", "button");
                builder.AddAttribute(259, "class", "btn small ghost");
                builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SharePath(file.Path, file.Name)));
                AddIcon(builder, 261, "share");
                builder.AddContent(264, " Compartir");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the buttons for one document. For the browser store the four buttons have no C#
    /// handler; each carries its action name in data-dfh and the item key in data-key. Elsewhere
    /// the buttons call Open, Print and Share, plus a folder button on hosts that can reveal
    /// folders.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder, HistoryItem item)
    {
        builder.OpenElement(270, "div");
        builder.AddAttribute(271, "class", "hist-actions");
        if (History.InBrowser)
        {
            builder.OpenElement(272, "button");
            builder.AddAttribute(273, "type", "button");
            builder.AddAttribute(274, "class", "btn small");
            builder.AddAttribute(275, "data-dfh", "open");
            builder.AddAttribute(276, "data-key", item.Key);
            AddIcon(builder, 277, "external");
            builder.AddContent(280, " ");
            builder.AddContent(281, item.Kind == HistoryDocKind.Teleconsulta ? "Ver constancia" : "Abrir");
            builder.CloseElement();
            builder.OpenElement(282, "button");
            builder.AddAttribute(283, "type", "button");
            builder.AddAttribute(284, "class", "btn small");
            builder.AddAttribute(285, "data-dfh", "print");
            builder.AddAttribute(286, "data-key", item.Key);
            AddIcon(builder, 287, "printer");
            builder.AddContent(290, " Imprimir");
            builder.CloseElement();
            builder.OpenElement(291, "button");
            builder.AddAttribute(292, "type", "button");
            builder.AddAttribute(293, "class", "btn small share");
            builder.AddAttribute(294, "data-dfh", "share");
            builder.AddAttribute(295, "data-key", item.Key);
            AddIcon(builder, 296, "share");
            builder.AddContent(299, " Compartir (WhatsApp…)");
            builder.CloseElement();
            builder.OpenElement(300, "button");
            builder.AddAttribute(301, "type", "button");
            builder.AddAttribute(302, "class", "btn small ghost");
            builder.AddAttribute(303, "data-dfh", "download");
            builder.AddAttribute(304, "data-key", item.Key);
            AddIcon(builder, 305, "download");
            builder.AddContent(308, " Descargar");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(310, "button");
            builder.AddAttribute(311, "type", "button");
            builder.AddAttribute(312, "class", "btn small");
            builder.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(item)));
            AddIcon(builder, 314, "external");
            builder.AddContent(317, " Abrir");
            builder.CloseElement();
            builder.OpenElement(318, "button");
            builder.AddAttribute(319, "type", "button");
            builder.AddAttribute(320, "class", "btn small");
            builder.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Print(item)));
            AddIcon(builder, 322, "printer");
            builder.AddContent(325, " Imprimir");
            builder.CloseElement();
            builder.OpenElement(326, "button");
            builder.AddAttribute(327, "type", "button");
            builder.AddAttribute(328, "class", "btn small share");
            builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Share(item)));
            AddIcon(builder, 330, "share");
            builder.AddContent(333, " Compartir (WhatsApp…)");
            builder.CloseElement();
            if (Host.CanRevealFolder)
            {
                builder.OpenElement(334, "button");
                builder.AddAttribute(335, "type", "button");
                builder.AddAttribute(336, "class", "btn small ghost");
                // Calls RevealAsync directly, so this button neither clears nor sets the status
                // note.
                builder.AddAttribute(337, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.RevealAsync(item.SavedPath)));
                AddIcon(builder, 338, "folder");
                builder.AddContent(341, " Carpeta");
                builder.CloseElement();
            }
        }
        // The verification link needs both a signed document and a code; its href is relative, v/
        // followed by the code.
        if (item.Signed && item.VerificationId is { } id)
        {
            builder.OpenElement(342, "a");
            builder.AddAttribute(343, "class", "btn small ghost");
            builder.AddAttribute(344, "href", "v/" + id);
            AddIcon(builder, 345, "shield");
            builder.AddContent(348, " Ver verificación");
            builder.CloseElement();
        }
        // Clicking only selects the item, which opens the confirmation sheet; nothing in the
        // registry changes until ConfirmAnnul runs.
        if (CanAnnul(item))
        {
            builder.OpenElement(349, "button");
            builder.AddAttribute(350, "type", "button");
            builder.AddAttribute(351, "class", "btn small ghost danger");
            builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _annul = item));
            AddIcon(builder, 353, "x");
            builder.AddContent(356, " Anular");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Body of the annul sheet for the item in _annul; it renders nothing when that field is null.
    /// Both buttons stay disabled while the annul request runs.
    /// </summary>
    private void RenderAnnulSheet(RenderTreeBuilder sheet)
    {
        if (_annul is not { } item)
        {
            return;
        }
        sheet.OpenElement(420, "p");
        sheet.AddContent(421, item.KindLabel);
        sheet.AddContent(422, " N.° ");
        sheet.OpenElement(423, "span");
        sheet.AddAttribute(424, "class", "mono");
        sheet.OpenElement(425, "b");
        sheet.AddContent(426, item.VerificationId);
        sheet.CloseElement();
        sheet.CloseElement();
        sheet.AddContent(427, " · ");
        sheet.AddContent(428, item.At.ToString("dd/MM/yyyy HH:mm"));
        sheet.CloseElement();
        sheet.AddMarkupContent(429, "<p class=\"muted small\">Quien lo verifique (por el QR o el código) verá que está <b>anulado</b>. El archivo en su equipo no se borra.</p>");
        sheet.OpenElement(430, "div");
        sheet.AddAttribute(431, "class", "row");
        sheet.AddAttribute(432, "style", "margin-top:14px");
        sheet.OpenElement(433, "button");
        sheet.AddAttribute(434, "type", "button");
        sheet.AddAttribute(435, "class", "btn danger");
        sheet.AddAttribute(436, "disabled", _annulBusy);
        sheet.AddAttribute(437, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAnnul));
        AddIcon(sheet, 438, "x");
        sheet.AddContent(441, " ");
        sheet.AddContent(442, _annulBusy ? "Anulando…" : "Sí, anular");
        sheet.CloseElement();
        sheet.OpenElement(443, "button");
        sheet.AddAttribute(444, "type", "button");
        sheet.AddAttribute(445, "class", "btn ghost");
        sheet.AddAttribute(446, "disabled", _annulBusy);
        sheet.AddAttribute(447, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _annul = null));
        sheet.AddContent(448, "Cancelar");
        sheet.CloseElement();
        sheet.CloseElement();
    }

    /// <summary>
    /// Body of the clear sheet; the count covers all loaded items, not the filtered view.
    /// </summary>
    private void RenderClearSheet(RenderTreeBuilder sheet)
    {
        sheet.OpenElement(460, "p");
        sheet.AddContent(461, "Se borrarán de este navegador los ");
        sheet.AddContent(462, _items.Count);
        sheet.AddContent(463, " documento");
        sheet.AddContent(464, _items.Count == 1 ? "" : "s");
        sheet.AddContent(465, " guardados y sus PDF. No se puede deshacer.");
        sheet.CloseElement();
        sheet.AddMarkupContent(466, "<p class=\"muted small\">Los documentos que ya descargó o compartió no se tocan.</p>");
        sheet.OpenElement(467, "div");
        sheet.AddAttribute(468, "class", "row");
        sheet.AddAttribute(469, "style", "margin-top:14px");
        sheet.OpenElement(470, "button");
        sheet.AddAttribute(471, "type", "button");
        sheet.AddAttribute(472, "class", "btn danger");
        sheet.AddAttribute(473, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmClear));
        AddIcon(sheet, 474, "trash");
        sheet.AddContent(477, " Sí, borrar");
        sheet.CloseElement();
        sheet.OpenElement(478, "button");
        sheet.AddAttribute(479, "type", "button");
        sheet.AddAttribute(480, "class", "btn ghost");
        sheet.AddAttribute(481, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _askClear = false));
        sheet.AddContent(482, "Cancelar");
        sheet.CloseElement();
        sheet.CloseElement();
    }

    /// <summary>
    /// An icon uses up to three sequence numbers: the component at sequence, Name at sequence + 1
    /// and, only when a class is given, Class at sequence + 2. Example: AddIcon(builder, 28,
    /// "search", "hist-lens") uses 28, 29 and 30, so the caller continues at 31.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, string? cssClass = null)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(sequence + 2, "Class", cssClass);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// Case-insensitive comparison with the host's platform name; it selects the Android folder
    /// wording and the extra print hint.
    /// </summary>
    private bool IsAndroid
    {
        get => Host.PlatformName.Equals("Android", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder hints are display text only; they appear in notices and are never used as paths.
    /// </summary>
    private string FolderHint
    {
        get => IsAndroid
            ? "la carpeta Documentos/Firmados de la app"
            : "Documentos\\RaldaRix\\Firmados";
    }

    private string TeleFolderHint
    {
        get => IsAndroid
            ? "la carpeta Documentos/Teleconsultas de la app"
            : "Documentos\\RaldaRix\\Teleconsultas";
    }

    /// <summary>
    /// Subscribes to Registry.Changed for the component's lifetime; Dispose removes the same
    /// handler.
    /// </summary>
    protected override void OnInitialized()
    {
        Registry.Changed += Refresh;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }
        await Load();
        if (_items.Count > 0 && HistoryLogic.Filter(_items, HistoryRange.Hoy, null, History.Now).Count == 0)
        {
            _range = HistoryRange.Todo;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Replaces the list and drops every cached folder listing, so folder contents are read again
    /// after each reload. _expanded isn't cleared, so a folder stays open if its key survives the
    /// reload. The method doesn't render by itself.
    /// </summary>
    private async Task Load()
    {
        _items = await History.ListAsync();
        _files.Clear();
        _loading = false;
    }

    /// <summary>
    /// Annulling requires an active registry session and an item that is Ok, signed, not yet
    /// annulled and has a verification code; the sheet and ConfirmAnnul rely on that code being
    /// present.
    /// </summary>
    private bool CanAnnul(HistoryItem e) =>
        Registry.IsSignedIn && e.Ok && e.Signed && !e.Annulled && e.VerificationId is not null;

    /// <summary>
    /// Reads a folder's listing from the store once per key and serves later renders from _files
    /// until ToggleFiles or Load drops the entry.
    /// </summary>
    private IReadOnlyList<HistoryFile> FilesOf(HistoryItem item)
    {
        if (!_files.TryGetValue(item.Key, out var files))
        {
            _files[item.Key] = files = History.FolderFiles(item);
        }
        return files;
    }

    /// <summary>
    /// Remove returns false when the key was collapsed; the cached listing is then dropped before
    /// expanding, so opening a folder always shows fresh contents. Collapsing keeps the cache for
    /// the count label.
    /// </summary>
    private void ToggleFiles(HistoryItem item)
    {
        if (!_expanded.Remove(item.Key))
        {
            _files.Remove(item.Key);
            _expanded.Add(item.Key);
        }
    }

    /// <summary>
    /// Opens a file through the host and treats any exception as no app being able to open it.
    /// Where folders can be revealed, it then opens the folder with the file selected. An exception
    /// from RevealAsync itself isn't caught here.
    /// </summary>
    private async Task OpenPath(string path)
    {
        Say(null);
        try
        {
            await Host.OpenFileAsync(path);
        }
        catch (Exception)
        {
            if (Host.CanRevealFolder)
            {
                // La carpeta sí existe; solo el archivo no pudo abrirse (sin app asociada).
                await Host.RevealAsync(path);
                Say("No hay una app para abrirlo: se abrió la carpeta con el archivo seleccionado.");
                return;
            }
            Say("No se encontró una app para abrir este archivo.");
            return;
        }
    }

    /// <summary>
    /// Tries the host's share first. If ShareFileAsync returns false, it falls back to revealing
    /// the file for dragging, or to an error note on hosts that can't reveal folders.
    /// </summary>
    private async Task SharePath( string path, string name)
    {
        Say(null);
        if (await Host.ShareFileAsync(path, name))
        {
            return;
        }
        if (Host.CanRevealFolder)
        {
            await Host.RevealAsync(path);
            Say("Se abrió la carpeta con el archivo seleccionado: arrástrelo a la conversación de WhatsApp.");
            return;
        }
        Say("No se pudo abrir la ventana para compartir.");
    }

    /// <summary>
    /// Sets the status note, and null hides it; ok picks the success style and defaults to the info
    /// style.
    /// </summary>
    private void Say(string? text, bool ok = false)
    {
        _note = text;
        _noteOk = ok;
    }

    /// <summary>
    /// Same fallback as OpenPath with PDF-specific wording, applied to the item's SavedPath.
    /// </summary>
    private async Task Open(HistoryItem e)
    {
        Say(null);
        try
        {
            await Host.OpenFileAsync(e.SavedPath);
        }
        catch (Exception)
        {
            if (Host.CanRevealFolder)
            {
                // La carpeta sí existe; solo el archivo no pudo abrirse (sin app asociada).
                await Host.RevealAsync(e.SavedPath);
                Say("No hay un visor de PDF configurado: se abrió la carpeta con el archivo.");
            }
            else
            {
                Say("No se encontró una app para abrir PDF. Instale un visor de PDF y vuelva a intentarlo.");
            }
            return;
        }
    }

    /// <summary>
    /// On Android a successful call is followed by a hint to print from the viewer's menu;
    /// elsewhere success leaves no note. Any exception produces a note pointing to the Abrir
    /// button.
    /// </summary>
    private async Task Print(HistoryItem e)
    {
        Say(null);
        try
        {
            await Host.PrintFileAsync(e.SavedPath);
            if (IsAndroid)
            {
                Say("Se abrió el PDF: imprima desde el menú del visor (⋮ → Imprimir).");
            }
        }
        catch (Exception)
        {
            Say("No se pudo abrir el PDF para imprimir. Ábralo con el botón «Abrir».");
            return;
        }
    }

    /// <summary>
    /// The caption is the kind label, followed by a space and the verification code when there is
    /// one. Example: label L and code C give "L C".
    /// </summary>
    private async Task Share(HistoryItem e)
    {
        Say(null);
        var caption = e.VerificationId is null ? e.KindLabel : e.KindLabel + " " + e.VerificationId;
        if (await Host.ShareFileAsync(e.SavedPath, caption))
        {
            return;
        }
        if (Host.CanRevealFolder)
        {
            await Host.RevealAsync(e.SavedPath);
            Say("Se abrió la carpeta con el PDF seleccionado: arrástrelo a la conversación de WhatsApp.");
            return;
        }
        Say("No se pudo abrir la ventana para compartir.");
    }

    /// <summary>
    /// Runs only when the selected item has a verification code. The registry status is set first,
    /// and the local history is marked only after the registry accepts the change; the list then
    /// reloads. The finally block closes the sheet and clears the busy flag even when a call
    /// throws, and a thrown exception leaves no note.
    /// </summary>
    private async Task ConfirmAnnul()
    {
        if (_annul is not { VerificationId: {} id } item)
        {
            return;
        }
        _annulBusy = true;
        try
        {
            // A false result leaves the local item untouched and shows a note about the connection
            // and sign-in.
            if (await Registry.SetStatusAsync(id, "anulado", null))
            {
                await History.MarkAnnulledAsync(item);
                await Load();
                Say("Documento " + id + " anulado en el registro de verificación.", ok: true);
            }
            else
            {
                Say("No se pudo anular. Revise su conexión y que haya iniciado sesión en el registro (Mi firma).");
            }
        }
        finally
        {
            _annulBusy = false;
            _annul = null;
        }
    }

    /// <summary>
    /// Closes the sheet before awaiting, so it doesn't stay open while the store clears. On success
    /// the reload leaves an empty list and the empty state shows.
    /// </summary>
    private async Task ConfirmClear()
    {
        _askClear = false;
        if (await History.ClearAsync())
        {
            await Load();
            Say("Historial de este navegador borrado.", ok: true);
        }
        else
        {
            Say("No se pudo borrar el historial de este navegador.");
        }
    }

    /// <summary>
    /// Dispatches the re-render through InvokeAsync so that a Changed event raised outside the
    /// renderer's context still re-renders; the returned task isn't awaited.
    /// </summary>
    private void Refresh()
    {
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Detaches from Registry so the registry holds no reference to the disposed page and can't
    /// trigger a re-render of it.
    /// </summary>
    public void Dispose()
    {
        Registry.Changed -= Refresh;
    }
}
