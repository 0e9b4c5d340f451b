/*
 * Builds a Blazor settings page where the user designs how their prescription ("Receta") and
 * medical-leave ("Descanso") PDFs look: style, accent colour, logo, paper, monochrome, watermark
 * and footer mark. Editable values live in private fields loaded from `ProfileStore.Current` by
 * `Reload` and written back by `SaveAsync`. Every setter routes through `Changed` or `Schedule`,
 * which cancel any running render and start `RenderAsync`. `RenderAsync` draws a PNG preview and
 * style thumbnails on thread-pool tasks from a snapshot of `Design`, then asks for a redraw. The
 * whole UI is built by hand in `BuildRenderTree`, with fixed sequence numbers per element, and is
 * wrapped in a `FeatureGate` for `Feature.PdfDesign`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// Routed page component; it is `IDisposable` so leaving the page cancels any background render
/// still running.
/// </summary>
[Route("/diseno")]
public class DisenoPdf : ComponentBase, IDisposable
{
    /// <summary>
    /// The profile store is the single source and sink of the saved design: `Reload` reads from
    /// `Current` and `SaveAsync` mutates it.
    /// </summary>
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    [Inject] private PlanService Plans { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;

    /// <summary>
    /// Paper tabs shown in the paper bar, in display order; the third tuple item becomes the button
    /// tooltip. `Ticket` stands for both the 80 mm and 58 mm widths, which are picked in a separate
    /// sub-row.
    /// </summary>
    private static readonly (Kind kind, string nombre, string ayuda)[] PaperKinds =
    [
        (Kind.Auto, "Automático", "Receta en A5 y descanso en A4"),
        (Kind.A4, "A4", "Hoja A4 (21 × 29,7 cm)"),
        (Kind.A5, "A5", "Media hoja A5 (14,8 × 21 cm)"),
        (Kind.Ticket, "Ticket", "Rollo térmico de 80 o 58 mm")
    ];

    private static readonly (Core.Documents.LogoPosition pos, string nom)[] Positions =
    [
        (Core.Documents.LogoPosition.Izquierda, "Izquierda"),
        (Core.Documents.LogoPosition.Centro, "Centro"),
        (Core.Documents.LogoPosition.Derecha, "Derecha")
    ];

    private static readonly (Core.Documents.LogoSize sz, string nom)[] Sizes =
    [
        (Core.Documents.LogoSize.Pequeno, "Pequeño"),
        (Core.Documents.LogoSize.Mediano, "Mediano"),
        (Core.Documents.LogoSize.Grande, "Grande")
    ];

    /// <summary>
    /// Preset accent colours, stored uppercase so they match the normalised value `SetAccent`
    /// stores; `IsCustom` and the swatch buttons compare against them case-insensitively.
    /// </summary>
    private static readonly (string hex, string nombre)[] Swatches =
    [
        ("#00838F", "Turquesa"), ("#1D4ED8", "Azul"), ("#15803D", "Verde"),
        ("#9F1239", "Vino"), ("#6D28D9", "Morado"), ("#334155", "Grafito")
    ];

    /// <summary>
    /// UI-only grouping of paper formats into tabs; it is mapped from `_paper` by `PaperKind` and
    /// back by `SetPaperKind`.
    /// </summary>
    private enum Kind { Auto, A4, A5, Ticket }

    /// <summary>
    /// The fields from here to `_logo` mirror the profile's saved design and feed `Design`;
    /// `SaveAsync` writes each of them back.
    /// </summary>
    bool _brandMark = true;
    Core.Documents.PdfStyle _style;
    string? _accent;
    Core.Documents.LogoPosition _position;
    Core.Documents.LogoSize _size;
    bool _watermark;
    bool _mono;
    Core.Documents.PaperFormat _paper;
    Core.Documents.NoLogoEmblem _emblem;
    byte[]? _logo;
    /// <summary>
    /// `_rx` and `_digital` only pick which sample document the preview shows; `SaveAsync` never
    /// writes them and setting them does not mark the page dirty.
    /// </summary>
    bool _rx = true;
    bool _digital = true;

    // Vistas en curso: pestaña de la tarjeta abierta y variantes ya dibujadas.
    Core.Documents.PdfFamily? _openFamily;
    /// <summary>
    /// Accent the renderer would pick with no colour chosen, taken from the last preview run; it
    /// colours the "Automático" dot and seeds the custom colour input.
    /// </summary>
    string _autoAccent = "#00838F";
    /// <summary>
    /// Accent the renderer actually uses for the current choice, which may differ from `_accent`;
    /// the colour drawer shows a note when they differ.
    /// </summary>
    string _resolvedAccent = "#00838F";
    /// <summary>
    /// Cached thumbnail data URLs per style. They stay valid only while `_thumbKey` matches, and
    /// are cleared when any input except the style itself changes.
    /// </summary>
    readonly Dictionary<Core.Documents.PdfStyle, string> _thumbs = [];

    /// <summary>
    /// `_rendering` drives the "Actualizando" badge, `_saving` disables the action buttons during a
    /// save, and `_dirty` means the fields differ from what was last loaded or saved.
    /// </summary>
    bool _dirty, _saving, _rendering;
    /// <summary>
    /// Set when some request wanted the big preview redrawn; it survives cancellation of that
    /// request and is cleared only after a preview is actually painted.
    /// </summary>
    bool _previewPending;
    string? _preview, _logoUrl, _error, _status;
    /// <summary>
    /// Signature of every thumbnail input except the style; it is compared in `RenderAsync` to
    /// decide whether `_thumbs` is stale.
    /// </summary>
    string? _thumbKey;
    /// <summary>
    /// Token source of the newest scheduled render; `Schedule` cancels the previous one before
    /// replacing it, so only the latest run can publish results.
    /// </summary>
    CancellationTokenSource? _cts;

    /// <summary>
    /// True when a colour is chosen that is not one of the presets, for example "#123456"; it
    /// highlights the custom colour picker instead of a swatch.
    /// </summary>
    bool IsCustom => _accent is not null
        && !Swatches.Any(s => string.Equals(s.hex, _accent, StringComparison.OrdinalIgnoreCase));

    /// <summary>Qué pestaña de papel está elegida.</summary>
    Kind PaperKind => _paper switch
    {
        Core.Documents.PaperFormat.A4 => Kind.A4,
        Core.Documents.PaperFormat.A5 => Kind.A5,
        Core.Documents.PaperFormat.Ticket80 or Core.Documents.PaperFormat.Ticket58 => Kind.Ticket,
        _ => Kind.Auto
    };

    /// <summary>El papel que realmente se dibuja (por el tipo de documento).</summary>
    Core.Documents.PaperFormat ShownPaper => Core.Documents.ClinicalPdf.PaperFor(_rx, Design);

    /// <summary>
    /// CSS class of the preview sheet, based on the paper really rendered rather than the tab; any
    /// format not listed, such as A4, falls back to "a4".
    /// </summary>
    string PaperCss => ShownPaper switch
    {
        Core.Documents.PaperFormat.A5 => "a5",
        Core.Documents.PaperFormat.Ticket80 => "ticket t80",
        Core.Documents.PaperFormat.Ticket58 => "ticket t58",
        _ => "a4"
    };

    string PaperLabel => Core.Documents.PdfStyles.FormatName(ShownPaper);

    /// <summary>Miniatura de las tarjetas: la hoja que ve su destinatario.</summary>
    Core.Documents.PaperFormat ThumbPaper =>
        !Core.Documents.PdfStyles.IsTicket(ShownPaper) ? ShownPaper
        : _rx ? Core.Documents.PaperFormat.A5 : Core.Documents.PaperFormat.A4;

    /// <summary>
    /// Thumbnails only use A4 or A5 classes because `ThumbPaper` never yields a ticket.
    /// </summary>
    string ThumbCss => ThumbPaper == Core.Documents.PaperFormat.A5 ? "a5" : "a4";

    /// <summary>
    /// Builds a fresh design object on every read, so `RenderAsync` takes one snapshot up front and
    /// later field edits cannot change a render already in progress.
    /// </summary>
    Core.Documents.PdfDesign Design => new()
    {
        Style = _style,
        AccentHex = _accent,
        Logo = _logo,
        LogoPosition = _position,
        LogoSize = _size,
        ShowWatermark = _watermark,
        DigitalSignature = _digital,
        Paper = _paper,
        Monochrome = _mono,
        ShowBrandMark = _brandMark,
        Emblem = _emblem
    };

    /// <summary>
    /// Sequence numbers in these builders are literal constants tied to source position, as
    /// Blazor's diffing requires; loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Diseño PDF · RaldaRix")));
        builder.CloseComponent();

        builder.OpenComponent<FeatureGate>(3);
        builder.AddComponentParameter(4, "For", Feature.PdfDesign);
        builder.AddComponentParameter(5, "Title", "Diseño PDF");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildStage);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the header, an optional error banner, the two-column area (preview plus drawers)
    /// and the bottom action bar, in that order.
    /// </summary>
    void BuildStage(RenderTreeBuilder b)
    {
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "stage dz");

        b.OpenElement(12, "header");
        b.AddAttribute(13, "class", "stage-head");
        b.OpenElement(14, "span");
        b.AddAttribute(15, "class", "eyebrow");
        AddIcon(b, 16, "palette");
        b.AddContent(18, " Recetas y descansos");
        b.CloseElement();
        b.AddMarkupContent(19, "<h1>Diseño de sus PDF</h1>");
        b.CloseElement();

        // `_error` is set by logo upload, save and render failures, and is cleared at the start of
        // the next upload, save or `Reload`.
        if (_error is not null)
        {
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "alert bad");
            b.AddAttribute(22, "style", "margin-bottom:14px");
            AddIcon(b, 23, "alert");
            b.AddContent(25, " ");
            b.OpenElement(26, "div");
            b.AddContent(27, _error);
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "dz-layout");
        // The preview section goes inside the layout div before the aside, so the drawers sit
        // beside it.
        BuildPreview(b);

        // Cajones: estilo, logo y color.
        b.OpenElement(40, "aside");
        b.AddAttribute(41, "class", "dz-drawer");
        BuildStyles(b);
        BuildLogoDrawer(b);
        BuildColorDrawer(b);
        BuildFooterDrawer(b);
        b.CloseElement();
        b.CloseElement();

        BuildActionBar(b);
        b.CloseElement();
    }

    // Pantalla: vista previa.
    void BuildPreview(RenderTreeBuilder b)
    {
        b.OpenElement(100, "section");
        b.AddAttribute(101, "class", "dz-hero");

        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "dz-switches");
        b.OpenElement(104, "div");
        b.AddAttribute(105, "class", "pills small");
        b.AddAttribute(106, "role", "tablist");
        b.AddAttribute(107, "aria-label", "Documento");
        b.OpenElement(108, "button");
        b.AddAttribute(109, "class", "pill " + (_rx ? "on" : ""));
        b.AddAttribute(110, "role", "tab");
        b.AddAttribute(111, "aria-selected", _rx ? "true" : "false");
        // The document tabs call `SetDocument`, which redraws at once and leaves `_dirty`
        // untouched because the document type is not part of the saved design.
        b.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDocument(true)));
        AddIcon(b, 113, "rx");
        b.AddContent(115, " Receta");
        b.CloseElement();
        b.OpenElement(116, "button");
        b.AddAttribute(117, "class", "pill " + (!_rx ? "on" : ""));
        b.AddAttribute(118, "role", "tab");
        b.AddAttribute(119, "aria-selected", !_rx ? "true" : "false");
        b.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDocument(false)));
        AddIcon(b, 121, "bed");
        b.AddContent(123, " Descanso");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(124, "div");
        b.AddAttribute(125, "class", "pills small");
        b.AddAttribute(126, "aria-label", "Firma");
        b.OpenElement(127, "button");
        b.AddAttribute(128, "class", "pill " + (_digital ? "on" : ""));
        b.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDigital(true)));
        b.AddAttribute(130, "title", "Con QR de verificación y recuadro de la firma");
        b.AddContent(131, "Con firma");
        b.CloseElement();
        b.OpenElement(132, "button");
        b.AddAttribute(133, "class", "pill " + (!_digital ? "on" : ""));
        b.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDigital(false)));
        b.AddAttribute(135, "title", "Espacio para firma y sello a mano");
        b.AddContent(136, "Sin firma");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(140, "div");
        b.AddAttribute(141, "class", "dz-paperbar");
        b.OpenElement(142, "div");
        b.AddAttribute(143, "class", "pills small");
        b.AddAttribute(144, "role", "radiogroup");
        b.AddAttribute(145, "aria-label", "Tamaño de papel");
        // One radio-style button per paper tab; each iteration reuses sequence numbers 146–152,
        // and the lambda captures that iteration's `kind`.
        foreach (var (kind, etiqueta, ayuda) in PaperKinds)
        {
            var on = PaperKind == kind;
            b.OpenElement(146, "button");
            b.AddAttribute(147, "class", "pill " + (on ? "on" : ""));
            b.AddAttribute(148, "role", "radio");
            b.AddAttribute(149, "aria-checked", on ? "true" : "false");
            b.AddAttribute(150, "title", ayuda);
            b.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPaperKind(kind)));
            b.AddContent(152, etiqueta);
            b.CloseElement();
        }
        b.CloseElement();
        // The width sub-row follows `_paper`, the stored choice, not `ShownPaper`, so it appears
        // only when the user explicitly picked a ticket.
        if (Core.Documents.PdfStyles.IsTicket(_paper))
        {
            b.OpenElement(153, "div");
            b.AddAttribute(154, "class", "pills small mini");
            b.AddAttribute(155, "role", "radiogroup");
            b.AddAttribute(156, "aria-label", "Ancho del ticket");
            b.OpenElement(157, "button");
            b.AddAttribute(158, "class", "pill " + (_paper == Core.Documents.PaperFormat.Ticket80 ? "on" : ""));
            b.AddAttribute(159, "role", "radio");
            b.AddAttribute(160, "aria-checked", _paper == Core.Documents.PaperFormat.Ticket80 ? "true" : "false");
            b.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPaper(Core.Documents.PaperFormat.Ticket80)));
            b.AddContent(162, "80 mm");
            b.CloseElement();
            b.OpenElement(163, "button");
            b.AddAttribute(164, "class", "pill " + (_paper == Core.Documents.PaperFormat.Ticket58 ? "on" : ""));
            b.AddAttribute(165, "role", "radio");
            b.AddAttribute(166, "aria-checked", _paper == Core.Documents.PaperFormat.Ticket58 ? "true" : "false");
            b.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPaper(Core.Documents.PaperFormat.Ticket58)));
            b.AddContent(168, "58 mm");
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenElement(169, "label");
        b.AddAttribute(170, "class", "bw " + (_mono ? "on" : ""));
        b.AddAttribute(171, "title", "Solo negro y grises: ideal para impresoras sencillas, fotocopias y tickets");
        b.OpenElement(172, "input");
        b.AddAttribute(173, "type", "checkbox");
        b.AddAttribute(174, "role", "switch");
        b.AddAttribute(175, "checked", _mono);
        // Blazor reports a checkbox change as a boxed bool, so `e.Value is true` is false for
        // unchecked or for any non-bool value.
        b.AddAttribute(176, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetMono(e.Value is true)));
        b.CloseElement();
        b.AddMarkupContent(177, "<span class=\"bw-track\" aria-hidden=\"true\"><span class=\"bw-knob\"></span></span>");
        b.AddMarkupContent(178, "<span>Blanco y negro</span>");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(180, "div");
        b.AddAttribute(181, "class", "paper " + PaperCss + " " + (_rendering ? "busy" : ""));
        // `_preview` is null before the first render and right after a paper or document switch,
        // so a skeleton shows instead of a stale image of the wrong shape.
        if (_preview is null)
        {
            b.AddMarkupContent(182, "<div class=\"paper-skeleton\" aria-hidden=\"true\"></div>");
        }
        else
        {
            b.OpenElement(183, "img");
            b.AddAttribute(184, "src", _preview);
            b.AddAttribute(185, "alt", "Vista previa del " + (_rx ? "PDF de receta" : "PDF de descanso médico"));
            b.CloseElement();
        }
        if (_rendering)
        {
            b.AddMarkupContent(186, "<span class=\"paper-badge\"><span class=\"spin\"></span> Actualizando</span>");
        }
        b.CloseElement();

        b.OpenElement(187, "p");
        b.AddAttribute(188, "class", "small muted preview-note");
        b.AddMarkupContent(189, "Datos de ejemplo · ");
        b.AddContent(190, Core.Documents.PdfStyles.DisplayName(_style));
        b.AddMarkupContent(191, " · ");
        b.AddContent(192, PaperLabel);
        b.AddContent(193, _mono ? " · blanco y negro" : "");
        // The thermal-printer note depends on the stored paper being a ticket, matching the width
        // sub-row above.
        if (Core.Documents.PdfStyles.IsTicket(_paper))
        {
            b.AddMarkupContent(194, "<br />");
            b.AddMarkupContent(195, "<span>Las ticketeras térmicas imprimen solo en negro.</span>");
        }
        b.CloseElement();

        b.CloseElement();
    }

    void BuildStyles(RenderTreeBuilder b)
    {
        b.OpenElement(200, "section");
        b.AddAttribute(201, "class", "fams");
        b.AddAttribute(202, "aria-label", "Estilo");
        b.OpenElement(203, "h2");
        b.AddAttribute(204, "class", "fams-title");
        b.OpenElement(205, "span");
        b.AddAttribute(206, "class", "chip-ico");
        AddIcon(b, 207, "palette");
        b.CloseElement();
        b.AddContent(209, " Estilo");
        b.CloseElement();

        // Each family becomes a collapsible card. Its header thumbnail is the chosen variant if
        // the current style belongs to that family, otherwise the family's first variant.
        foreach (var fam in Core.Documents.PdfStyles.Families)
        {
            var open = _openFamily == fam.Family;
            var chosen = fam.Variants.FirstOrDefault(at => at.Style == _style);
            // `first` holds that header variant; `RenderAsync` computes the same choice when it
            // decides which thumbnails are missing, so the header image arrives once rendering
            // ends.
            var first = chosen ?? fam.Variants[0];
            b.OpenElement(210, "div");
            b.AddAttribute(211, "class", "fam " + (open ? "open" : "") + " " + (chosen is not null ? "has-sel" : ""));
            b.OpenElement(212, "button");
            b.AddAttribute(213, "class", "fam-head");
            b.AddAttribute(214, "aria-expanded", open ? "true" : "false");
            b.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFamily(fam.Family)));
            b.OpenElement(216, "span");
            b.AddAttribute(217, "class", "thumb fam-thumb " + ThumbCss);
            // A thumbnail may not be rendered yet; the span then stays empty and fills in on the
            // redraw after `RenderAsync` finishes.
            if (_thumbs.TryGetValue(first.Style, out var t))
            {
                b.OpenElement(218, "img");
                b.AddAttribute(219, "src", t);
                b.AddAttribute(220, "alt");
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(221, "span");
            b.AddAttribute(222, "class", "fam-text");
            b.OpenElement(223, "b");
            b.AddContent(224, fam.Name);
            b.CloseElement();
            b.OpenElement(225, "span");
            b.AddAttribute(226, "class", "small muted");
            b.AddContent(227, chosen is not null ? "Elegido: " + chosen.Name : fam.Hint);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(228, "<span class=\"fam-chev\" aria-hidden=\"true\"></span>");
            b.CloseElement();

            // Variants are listed only for the single open family, which `ToggleFamily` sets, so
            // at most one card body is shown.
            if (open)
            {
                b.OpenElement(230, "div");
                b.AddAttribute(231, "class", "fam-body");
                b.AddAttribute(232, "role", "radiogroup");
                b.AddAttribute(233, "aria-label", "Variantes de " + fam.Name);
                foreach (var variant in fam.Variants)
                {
                    var on = variant.Style == _style;
                    b.OpenElement(234, "button");
                    b.AddAttribute(235, "class", "style-card " + (on ? "on" : ""));
                    b.AddAttribute(236, "role", "radio");
                    b.AddAttribute(237, "aria-checked", on ? "true" : "false");
                    b.AddAttribute(238, "title", variant.Name);
                    b.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStyle(variant.Style)));
                    b.OpenElement(240, "span");
                    b.AddAttribute(241, "class", "thumb " + ThumbCss);
                    if (_thumbs.TryGetValue(variant.Style, out var src))
                    {
                        b.OpenElement(242, "img");
                        b.AddAttribute(243, "src", src);
                        b.AddAttribute(244, "alt");
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.OpenElement(245, "span");
                    b.AddAttribute(246, "class", "style-name");
                    b.AddContent(247, variant.Name);
                    if (on)
                    {
                        AddIcon(b, 248, "check");
                    }
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    void BuildLogoDrawer(RenderTreeBuilder b)
    {
        b.OpenElement(300, "details");
        b.AddAttribute(301, "class", "drawer");
        b.OpenElement(302, "summary");
        b.OpenElement(303, "span");
        b.AddAttribute(304, "class", "chip-ico");
        AddIcon(b, 305, "upload");
        b.CloseElement();
        b.AddContent(307, " Logo ");
        b.OpenElement(308, "span");
        b.AddAttribute(309, "class", "muted small");
        b.AddContent(310, _logo is null ? "Sin logo" : "Listo");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(311, "div");
        b.AddAttribute(312, "class", "drawer-body");
        // Without Pro the logo and colour still stay editable and are saved; this text only tells
        // the user they will not print until the plan is upgraded.
        if (!Plans.ProUnlocked)
        {
            b.OpenElement(313, "p");
            b.AddAttribute(314, "class", "small muted");
            AddIcon(b, 315, "info");
            b.AddMarkupContent(317, " Su logo y su color propio salen en los PDF con el plan Pro. Puede dejarlos listos aquí; los estilos son gratis. ");
            b.AddMarkupContent(318, "<a href=\"planes\">Ver planes</a>");
            b.CloseElement();
        }

        b.OpenElement(320, "div");
        b.AddAttribute(321, "class", "logo-row");
        b.OpenElement(322, "div");
        b.AddAttribute(323, "class", "drop logo-drop");
        // Only PNG and JPEG are offered here; `OnLogo` still checks size and readability, since
        // `accept` is only a browser hint.
        b.OpenComponent<InputFile>(324);
        b.AddComponentParameter(325, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnLogo));
        b.AddComponentParameter(326, "accept", "image/png,image/jpeg");
        b.AddComponentParameter(327, "aria-label", "Elegir logo");
        b.CloseComponent();
        if (_logoUrl is not null)
        {
            b.OpenElement(328, "img");
            b.AddAttribute(329, "class", "logo-current");
            b.AddAttribute(330, "src", _logoUrl);
            b.AddAttribute(331, "alt", "Logo actual");
            b.CloseElement();
            b.AddMarkupContent(332, "<span class=\"muted small\">Toque para cambiarlo</span>");
        }
        else
        {
            b.OpenElement(333, "span");
            b.AddAttribute(334, "class", "drop-ico");
            AddIcon(b, 335, "upload");
            b.CloseElement();
            b.AddMarkupContent(337, "<strong>Suba su logo</strong>");
            b.AddMarkupContent(338, "<span class=\"muted small\">PNG o JPG · hasta 2 MB</span>");
        }
        b.CloseElement();
        if (_logo is not null)
        {
            b.OpenElement(339, "button");
            b.AddAttribute(340, "class", "btn ghost danger");
            b.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveLogo));
            AddIcon(b, 342, "trash");
            b.AddContent(344, " Quitar logo");
            b.CloseElement();
        }
        b.CloseElement();

        // The emblem choice matters only when there is no logo, so it is hidden while one is set,
        // but `_emblem` keeps its value.
        if (_logo is null)
        {
            b.AddMarkupContent(350, "<span class=\"seg-label\">Sin logo, usar</span>");
            b.OpenElement(351, "div");
            b.AddAttribute(352, "class", "pills small seg");
            b.AddAttribute(353, "role", "radiogroup");
            b.AddAttribute(354, "aria-label", "Emblema sin logo");
            b.OpenElement(355, "button");
            b.AddAttribute(356, "class", "pill " + (_emblem == Core.Documents.NoLogoEmblem.Iniciales ? "on" : ""));
            b.AddAttribute(357, "role", "radio");
            b.AddAttribute(358, "aria-checked", _emblem == Core.Documents.NoLogoEmblem.Iniciales ? "true" : "false");
            b.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEmblem(Core.Documents.NoLogoEmblem.Iniciales)));
            b.AddContent(360, "Iniciales");
            b.CloseElement();
            b.OpenElement(361, "button");
            b.AddAttribute(362, "class", "pill " + (_emblem == Core.Documents.NoLogoEmblem.Essaludnet ? "on" : ""));
            b.AddAttribute(363, "role", "radio");
            b.AddAttribute(364, "aria-checked", _emblem == Core.Documents.NoLogoEmblem.Essaludnet ? "true" : "false");
            b.AddAttribute(365, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEmblem(Core.Documents.NoLogoEmblem.Essaludnet)));
            b.AddMarkupContent(366, "<img class=\"pill-ico\" src=\"_content/RaldaRix.Shared/brand/essaludnet-icono.svg\" alt=\"\"> Ícono ESSALUDNET");
            b.CloseElement();
            b.CloseElement();
        }

        b.AddMarkupContent(370, "<span class=\"seg-label\">Posición</span>");
        b.OpenElement(371, "div");
        b.AddAttribute(372, "class", "pills small seg");
        b.AddAttribute(373, "role", "radiogroup");
        b.AddAttribute(374, "aria-label", "Posición del logo");
        foreach (var (pos, nom) in Positions)
        {
            b.OpenElement(375, "button");
            b.AddAttribute(376, "class", "pill " + (_position == pos ? "on" : ""));
            b.AddAttribute(377, "role", "radio");
            b.AddAttribute(378, "aria-checked", _position == pos ? "true" : "false");
            b.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPosition(pos)));
            b.AddContent(380, nom);
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(381, "<span class=\"seg-label\">Tamaño</span>");
        b.OpenElement(382, "div");
        b.AddAttribute(383, "class", "pills small seg");
        b.AddAttribute(384, "role", "radiogroup");
        b.AddAttribute(385, "aria-label", "Tamaño del logo");
        foreach (var (sz, nom) in Sizes)
        {
            b.OpenElement(386, "button");
            b.AddAttribute(387, "class", "pill " + (_size == sz ? "on" : ""));
            b.AddAttribute(388, "role", "radio");
            b.AddAttribute(389, "aria-checked", _size == sz ? "true" : "false");
            b.AddAttribute(390, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSize(sz)));
            b.AddContent(391, nom);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    void BuildColorDrawer(RenderTreeBuilder b)
    {
        b.OpenElement(400, "details");
        b.AddAttribute(401, "class", "drawer");
        b.OpenElement(402, "summary");
        b.OpenElement(403, "span");
        b.AddAttribute(404, "class", "chip-ico");
        AddIcon(b, 405, "sparkle");
        b.CloseElement();
        b.AddContent(407, " Color ");
        b.OpenElement(408, "span");
        b.AddAttribute(409, "class", "dot-inline");
        // In monochrome the summary dot is shown dark grey rather than the accent, matching what
        // would print; the accent itself is kept.
        b.AddAttribute(410, "style", "background:" + (_mono ? "#222222" : _resolvedAccent));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(411, "div");
        b.AddAttribute(412, "class", "drawer-body");
        if (_mono)
        {
            b.AddMarkupContent(413, "<p class=\"small muted\" style=\"margin:0 0 10px\">En blanco y negro el color no se imprime; se usará al volver a color.</p>");
        }
        b.OpenElement(414, "div");
        b.AddAttribute(415, "class", "colors");
        b.AddAttribute(416, "role", "radiogroup");
        b.AddAttribute(417, "aria-label", "Color del documento");

        b.OpenElement(418, "button");
        // The "Automático" option stores a null accent, letting the renderer pick; its dot shows
        // `_autoAccent` from the last render.
        b.AddAttribute(419, "class", "color-auto " + (_accent is null ? "on" : ""));
        b.AddAttribute(420, "role", "radio");
        b.AddAttribute(421, "aria-checked", _accent is null ? "true" : "false");
        b.AddAttribute(422, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAccent(null)));
        b.OpenElement(423, "span");
        b.AddAttribute(424, "class", "dot");
        b.AddAttribute(425, "style", "background:" + _autoAccent);
        b.CloseElement();
        b.OpenElement(426, "span");
        b.AddMarkupContent(427, "<b>Automático</b><br />");
        b.OpenElement(428, "span");
        b.AddAttribute(429, "class", "small muted");
        b.AddContent(430, _logo is null ? "color del estilo" : "de su logo");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        foreach (var (hex, nombre) in Swatches)
        {
            // Case-insensitive match so a lowercase value from the colour input still lights up
            // the matching preset.
            var sel = string.Equals(_accent, hex, StringComparison.OrdinalIgnoreCase);
            b.OpenElement(431, "button");
            b.AddAttribute(432, "class", "swatch " + (sel ? "on" : ""));
            b.AddAttribute(433, "style", "background:" + hex);
            b.AddAttribute(434, "title", nombre);
            b.AddAttribute(435, "aria-label", nombre);
            b.AddAttribute(436, "role", "radio");
            b.AddAttribute(437, "aria-checked", sel ? "true" : "false");
            b.AddAttribute(438, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAccent(hex)));
            b.CloseElement();
        }

        b.OpenElement(439, "label");
        b.AddAttribute(440, "class", "swatch custom " + (IsCustom ? "on" : ""));
        b.AddAttribute(441, "title", "Otro color");
        b.OpenElement(442, "input");
        b.AddAttribute(443, "type", "color");
        // The colour input is fed the chosen colour or, when automatic, the computed auto colour,
        // lowercased; its `oninput` goes through `SetAccent`, which uppercases it again.
        b.AddAttribute(444, "value", (_accent ?? _autoAccent).ToLowerInvariant());
        b.AddAttribute(445, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetAccent(e.Value?.ToString())));
        b.AddAttribute(446, "aria-label", "Elegir otro color");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Shown only for an explicit accent that the renderer changed, for example a very light
        // colour replaced by a darker one for legibility.
        if (_accent is not null && !string.Equals(_resolvedAccent, _accent, StringComparison.OrdinalIgnoreCase))
        {
            b.OpenElement(447, "p");
            b.AddAttribute(448, "class", "small muted");
            b.AddAttribute(449, "style", "margin-top:10px");
            b.AddMarkupContent(450, "Se imprimirá como ");
            b.OpenElement(451, "span");
            b.AddAttribute(452, "class", "dot-inline");
            b.AddAttribute(453, "style", "background:" + _resolvedAccent);
            b.CloseElement();
            b.AddContent(454, " ");
            b.AddContent(455, _resolvedAccent);
            b.AddContent(456, " para que se lea bien.");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    void BuildFooterDrawer(RenderTreeBuilder b)
    {
        b.OpenElement(500, "details");
        b.AddAttribute(501, "class", "drawer");
        b.OpenElement(502, "summary");
        b.OpenElement(503, "span");
        b.AddAttribute(504, "class", "chip-ico");
        AddIcon(b, 505, "file");
        b.CloseElement();
        b.AddContent(507, " Fondo y pie ");
        b.OpenElement(508, "span");
        b.AddAttribute(509, "class", "muted small");
        b.AddContent(510, _watermark ? "Marca de agua" : "Sin marca de agua");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(511, "div");
        b.AddAttribute(512, "class", "drawer-body");
        b.OpenElement(513, "label");
        b.AddAttribute(514, "class", "check");
        b.OpenElement(515, "input");
        b.AddAttribute(516, "type", "checkbox");
        b.AddAttribute(517, "checked", _watermark);
        b.AddAttribute(518, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetWatermark(e.Value is true)));
        b.CloseElement();
        b.AddMarkupContent(519, "<span>Marca de agua: su logo (o el emblema del estilo), suave, al centro de la hoja</span>");
        b.CloseElement();
        b.OpenElement(520, "label");
        b.AddAttribute(521, "class", "check");
        b.AddAttribute(522, "style", "margin-top:10px");
        b.OpenElement(523, "input");
        b.AddAttribute(524, "type", "checkbox");
        b.AddAttribute(525, "checked", _brandMark);
        b.AddAttribute(526, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetBrandMark(e.Value is true)));
        b.CloseElement();
        b.AddMarkupContent(527, "<span class=\"brand-line\"><img class=\"pill-ico\" src=\"_content/RaldaRix.Shared/brand/raldarix-icono.svg\" alt=\"\"> «Emitido con RaldaRix» en el pie</span>");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    void BuildActionBar(RenderTreeBuilder b)
    {
        b.OpenElement(600, "div");
        b.AddAttribute(601, "class", "action-bar");
        if (_status is not null)
        {
            b.OpenElement(602, "span");
            b.AddAttribute(603, "class", "badge ok bar-saved");
            b.AddAttribute(604, "title", "Sus próximos documentos saldrán así");
            AddIcon(b, 605, "check");
            b.AddContent(607, " ");
            b.AddContent(608, _status);
            b.CloseElement();
        }
        else if (_dirty)
        {
            b.AddMarkupContent(609, "<span class=\"small muted bar-status\">Cambios sin guardar</span>");
        }
        else
        {
            b.OpenElement(610, "span");
            b.AddAttribute(611, "class", "small muted bar-status");
            // With no status and no pending changes, the hint depends on the host; when it cannot
            // sign locally, the text says the design lasts only while the page is open.
            b.AddContent(612, Host.CanSignLocally ? "Su diseño actual" : "En la web dura mientras tenga abierta esta página");
            b.CloseElement();
        }
        b.AddMarkupContent(613, "<span class=\"spacer\"></span>");
        b.OpenElement(614, "button");
        b.AddAttribute(615, "class", "btn ghost");
        // Undo and Save are both disabled until something changes and while a save runs, which
        // prevents overlapping saves.
        b.AddAttribute(616, "disabled", !_dirty || _saving);
        b.AddAttribute(617, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        b.AddContent(618, "Deshacer");
        b.CloseElement();
        b.OpenElement(619, "button");
        b.AddAttribute(620, "class", "btn primary " + (_dirty ? "glow pulse" : ""));
        b.AddAttribute(621, "disabled", !_dirty || _saving);
        b.AddAttribute(622, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        AddIcon(b, 623, "check");
        b.AddMarkupContent(625, " Guardar diseño");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Uses two sequence numbers (`sequence` and `sequence + 1`), which is why callers skip a
    /// number after each icon, for example 16 then content at 18.
    /// </summary>
    static void AddIcon(RenderTreeBuilder b, int sequence, string name)
    {
        b.OpenComponent<Icon>(sequence);
        b.AddComponentParameter(sequence + 1, "Name", name);
        b.CloseComponent();
    }

    /// <summary>
    /// First load uses the same path as the "Deshacer" button.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Reload();

    /// <summary>
    /// Resets every editable field from the stored profile, throwing away unsaved edits, then
    /// schedules an immediate preview and thumbnail render. `_rx` and `_digital` are not reset.
    /// </summary>
    async Task Reload()
    {
        var o = Profiles.Current;
        _style = o.PdfStyle;
        _accent = o.AccentHex;
        _position = o.LogoPosition;
        _size = o.LogoSize;
        _watermark = o.ShowWatermark;
        _paper = o.PaperFormat;
        _mono = o.Monochrome;
        _brandMark = o.ShowBrandMark;
        _emblem = o.NoLogoEmblem;
        // Se abre en la pestaña de su estilo: es lo primero que uno quiere ver o cambiar.
        _openFamily = Core.Documents.PdfStyles.Info(_style).Family;
        // The logo comes from a separate async store call and is not part of `Profiles.Current`.
        _logo = await Profiles.LogoAsync();
        _logoUrl = DataUrl(_logo);
        // Clearing `_status` too makes the action bar fall back to the neutral host message.
        _dirty = false; _error = null; _status = null;
        Schedule(0, previewToo: true);
    }

    /// <summary>
    /// Each setter ignores a repeated value where it checks equality; otherwise it updates the
    /// field and calls `Changed`, which marks dirty and schedules a debounced render.
    /// </summary>
    void SetStyle(Core.Documents.PdfStyle s) { if (_style == s) return; _style = s; Changed(); }
    void SetPosition(Core.Documents.LogoPosition v) { if (_position == v) return; _position = v; Changed(); }
    void SetSize(Core.Documents.LogoSize v) { if (_size == v) return; _size = v; Changed(); }
    /// <summary>
    /// These two checkbox setters have no equality check and always mark the page dirty.
    /// </summary>
    void SetWatermark(bool v) { _watermark = v; Changed(); }
    void SetBrandMark(bool v) { _brandMark = v; Changed(); }

    /// <summary>
    /// Monochrome is part of the saved design, so it goes through `Changed` like the others.
    /// </summary>
    void SetMono(bool v)
    {
        if (_mono == v) return;
        _mono = v; Changed();
    }

    void SetEmblem(Core.Documents.NoLogoEmblem v)
    {
        if (_emblem == v) return;
        _emblem = v; Changed();
    }

    /// <summary>La pestaña define el tipo de hoja; el ancho se queda en el del ticket.</summary>
    void SetPaperKind(Kind k) => SetPaper(k switch
    {
        Kind.A4 => Core.Documents.PaperFormat.A4,
        Kind.A5 => Core.Documents.PaperFormat.A5,
        Kind.Ticket => Core.Documents.PdfStyles.IsTicket(_paper) ? _paper : Core.Documents.PaperFormat.Ticket80,
        _ => Core.Documents.PaperFormat.Auto
    });

    /// <summary>
    /// Switching paper clears the preview so the skeleton matches the new sheet shape, and forces a
    /// full preview render via `Schedule`.
    /// </summary>
    void SetPaper(Core.Documents.PaperFormat f)
    {
        if (_paper == f) return;
        // El ticket es de una tinta: al entrar en él pasamos al blanco y negro,
        // para no mostrar una hoja que en la práctica no se podría imprimir.
        if (Core.Documents.PdfStyles.IsTicket(f) && !Core.Documents.PdfStyles.IsTicket(_paper)) _mono = true;
        // Only entering a ticket from a non-ticket format forces monochrome; switching 80→58 mm or
        // leaving ticket keeps the current `_mono`.
        _paper = f; _preview = null; Changed();
    }

    /// <summary>Abre o cierra una familia de estilos y dibuja las miniaturas que falten.</summary>
    void ToggleFamily(Core.Documents.PdfFamily f)
    {
        // Clicking the open family closes it; clicking another opens that one instead. The
        // thumbnail-only render then draws any variants of the newly opened family that are
        // missing.
        _openFamily = _openFamily == f ? null : f;
        Schedule(0, previewToo: false);
    }

    void SetAccent(string? hex)
    {
        // Blank or whitespace becomes null (automatic); anything else is trimmed and uppercased,
        // so " #1d4ed8" is stored as "#1D4ED8" and the equality check below avoids a redundant
        // render.
        hex = string.IsNullOrWhiteSpace(hex) ? null : hex.Trim().ToUpperInvariant();
        if (hex == _accent) return;
        _accent = hex; Changed();
    }

    /// <summary>Receta o descanso: es la mitad del preview, así que cambia de inmediato.</summary>
    void SetDocument(bool rx)
    {
        // Clearing `_preview` makes `Schedule` force a preview render; the thumbnails also change
        // because the key includes `rx`.
        if (_rx == rx) return;
        _rx = rx; _preview = null;
        Schedule(0, previewToo: true);
    }

    /// <summary>Con o sin firma digital: afecta al recuadro, al QR y al sello a mano.</summary>
    void SetDigital(bool d)
    {
        // Unlike `SetDocument`, the old preview stays visible until the new one arrives.
        if (_digital == d) return;
        _digital = d;
        Schedule(0, previewToo: true);
    }

    /// <summary>
    /// The 150 ms delay debounces rapid input such as dragging the colour picker: each call cancels
    /// the previous pending render before its delay ends.
    /// </summary>
    void Changed()
    {
        _dirty = true; _status = null;
        Schedule(150, previewToo: true);
    }

    /// <summary>
    /// Validates an uploaded image in three stages: size check, bounded read, and a decode check on
    /// a worker thread. Only a logo that passes all three is stored and marks the page dirty.
    /// </summary>
    async Task OnLogo(InputFileChangeEventArgs e)
    {
        _error = null;
        var f = e.File;
        // The 2 MB limit is checked on the reported size first, so an oversized file is rejected
        // without reading it.
        if (f.Size > 2 * 1024 * 1024) { _error = "El logo pesa más de 2 MB. Use una imagen más liviana."; return; }
        try
        {
            using var ms = new MemoryStream();
            // The same 2 MB cap is passed to `OpenReadStream`, which throws if the stream exceeds
            // it; that error ends up in the `IOException` handler below.
            await f.OpenReadStream(2 * 1024 * 1024).CopyToAsync(ms);
            var bytes = ms.ToArray();

            // La comprobación se hace fuera del hilo de la interfaz y decide si
            // hay que rechazar la imagen, así que se espera su resultado.
            var usable = await Task.Run(() => Core.Documents.ClinicalPdf.IsUsableLogo(bytes));
            // A file that fails the check leaves the previous logo untouched and only sets the
            // error message.
            if (!usable) { _error = "No pudimos leer esa imagen. Use un archivo PNG o JPG."; return; }

            // The data URL is built once here, so the logo preview image is not re-encoded on
            // every render.
            _logo = bytes;
            _logoUrl = DataUrl(bytes);
            Changed();
        }
        catch (IOException) { _error = "No se pudo leer el archivo. Intente de nuevo."; }
    }

    /// <summary>
    /// Removing the logo shows the emblem choice again and turns the automatic colour label back to
    /// "color del estilo".
    /// </summary>
    void RemoveLogo() { _logo = null; _logoUrl = null; Changed(); }

    /// <summary>
    /// Copies the editing fields onto the current profile object, then persists either the logo or
    /// the profile. The fields are assigned before persisting, so the in-memory profile changes
    /// even if persisting then fails.
    /// </summary>
    async Task SaveAsync()
    {
        _saving = true; _error = null;
        try
        {
            // `Profiles.Current` is mutated in place rather than replaced.
            var o = Profiles.Current;
            o.PdfStyle = _style;
            o.AccentHex = _accent;
            o.LogoPosition = _position;
            o.LogoSize = _size;
            o.ShowWatermark = _watermark;
            o.PaperFormat = _paper;
            o.Monochrome = _mono;
            o.ShowBrandMark = _brandMark;
            o.NoLogoEmblem = _emblem;

            // `!=` on byte arrays compares references, not contents. When the reference differs,
            // only `SaveLogo` is called; otherwise `Save(o)` stores the profile.
            if (await Profiles.LogoAsync() != _logo) Profiles.SaveLogo(_logo);
            else Profiles.Save(o);

            // Reached only when no exception was thrown; `_status` then replaces the "Cambios sin
            // guardar" hint until the next `Changed` clears it.
            _dirty = false;
            _status = "Diseño guardado";
        }
        catch (ArgumentException ex) { _error = ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _error = "No se pudo guardar: " + ex.Message; }
        finally { _saving = false; }
    }

    /// <summary>Con debounce y cancelación: la versión vieja nunca pisa a la nueva.</summary>
    void Schedule(int delayMs, bool previewToo = true)
    {
        // Cancels the previous run's token; that run stops at its next cancellation point and
        // returns without publishing anything.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // Un pedido puntual de actualizar la vista previa no se pierde si otro en
        // curso ya generaba las tarjetas: queda anotado y se atiende en el siguiente dibujo.
        _previewPending |= previewToo || _preview is null;
        // Fire-and-forget: errors are caught inside `RenderAsync`. The preview flag passed is the
        // accumulated `_previewPending`, so a thumbnail-only request right after a preview request
        // still repaints the preview.
        _ = RenderAsync(delayMs, _previewPending, _cts.Token);
    }

    /// <summary>Renderiza fuera de la interfaz y muestra lo que va saliendo de a poco.</summary>
    async Task RenderAsync(int delayMs, bool previewToo, CancellationToken ct)
    {
        // Reads fields on the component's context, does the heavy drawing on thread-pool tasks,
        // and checks the token after each await. Each visible change goes through
        // `InvokeAsync(StateHasChanged)`.
        try
        {
            // The debounce wait; cancelling during it ends the run before anything is drawn.
            if (delayMs > 0) await Task.Delay(delayMs, ct);
            // The busy badge shows only when the big preview is being redrawn; a thumbnail-only
            // run does not show it.
            _rendering = previewToo; await InvokeAsync(StateHasChanged);
            // Snapshot design, document type and letterhead now, so the preview and every
            // thumbnail in this run use the same inputs even if the user edits meanwhile.
            var design = Design;
            var rx = _rx;
            var (est, doc) = Letterhead();

            if (previewToo)
            {
                // The sample document uses the profile's establishment and prescriber when they
                // are set; `Letterhead` passes null for any that are blank.
                var png = await Task.Run(() => Core.Documents.ClinicalPdf.RenderPreviewPng(
                    design, rx,
                    establishment: est, prescriber: doc), ct);
                // A run superseded while its task was working discards the PNG here instead of
                // overwriting a newer result.
                ct.ThrowIfCancellationRequested();
                _preview = DataUrl(png);
                _previewPending = false;   // ya pintada: el aviso de «falta actualizar» se cumplió
                // Computes the accent twice: once with the accent forced to null (the automatic
                // choice) and once as the renderer would resolve the actual choice.
                var (auto, real) = await Task.Run(() => (
                    Core.Documents.ClinicalPdf.AccentFor(design with { AccentHex = null }),
                    Core.Documents.ClinicalPdf.AccentFor(design)), ct);
                _autoAccent = auto; _resolvedAccent = real;
                _rendering = false; await InvokeAsync(StateHasChanged);
            }

            // ─── Tarjetas de estilo ───
            var hoja = ThumbPaper;
            // The key lists every thumbnail input except the style. The logo enters by identity
            // hash, so a newly uploaded array changes the key even if its bytes are the same. The
            // establishment name is included because it appears on the sample.
            var clave = $"{rx}|{_accent}|{_position}|{_size}|{_watermark}|{_digital}|{_mono}|{_brandMark}|{_emblem}|{hoja}|{RuntimeHelpers.GetHashCode(_logo ?? [])}|{est?.Name}";
            if (clave != _thumbKey)
            {
                // El logo, el diseño o el papel cambiaron: las miniaturas viejas ya no valen.
                _thumbs.Clear();
                _thumbKey = clave;
            }

            // Por cada familia, la variante elegida (o la primera) y, si hay una familia
            // abierta, todas sus variantes; solo las que aún no están dibujadas.
            var missing = Core.Documents.PdfStyles.Families.Select(f =>
                    (f.Variants.FirstOrDefault(v => v.Style == _style) ?? f.Variants[0]).Style)
                .Concat(_openFamily is { } fam
                    ? Core.Documents.PdfStyles.Family(fam).Variants.Select(v => v.Style)
                    : [])
                .Distinct()
                .Where(s => !_thumbs.ContainsKey(s)).ToList();
            // Example: with families A, B and C, style chosen in B and family A open, this asks
            // for A's first variant, B's chosen one, C's first and all of A's variants; `Distinct`
            // drops A's first from the repeat, and already-cached styles are skipped.
            if (missing.Count > 0)
            {
                // Thumbnails use `ThumbPaper`, so with a ticket selected they show the full A5 or
                // A4 sheet.
                var thumbDesign = design with { Paper = hoja };
                // Cada miniatura se pinta en su propio hilo; se muestran todas juntas al terminar.
                var results = await Task.WhenAll(missing.Select(s => Task.Run(() => (s,
                    png: Core.Documents.ClinicalPdf.RenderPreviewPng(thumbDesign with { Style = s }, rx,
                        establishment: est, prescriber: doc)), ct)));
                // All thumbnails are awaited together, and a cancelled run publishes none of them.
                ct.ThrowIfCancellationRequested();
                foreach (var (s, png) in results)
                {
                    // `DataUrl` returns null only for a null array, hence the null-forgiving
                    // operator on a rendered PNG.
                    _thumbs[s] = DataUrl(png)!;
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { _error = "No se pudo generar la vista previa: " + ex.Message; }
        // Reached after success or a non-cancellation error, so the badge is cleared and any error
        // shows; a cancelled run returns earlier and leaves this to the newer run.
        _rendering = false; await InvokeAsync(StateHasChanged);
    }

    (Core.Documents.Establishment? est, Core.Documents.Prescriber? doc) Letterhead()
    {
        // A blank establishment or doctor name sends null for that part rather than a half-empty
        // record.
        var o = Profiles.Current;
        return (string.IsNullOrWhiteSpace(o.EstablishmentName) ? null : o.ToEstablishment(),
                string.IsNullOrWhiteSpace(o.DoctorName) ? null : o.ToPrescriber());
    }

    /// <summary>
    /// Picks the MIME type from the first two bytes: FF D8 is the JPEG start marker and 89 50
    /// begins the PNG signature; anything else is labelled SVG. Null in gives null out.
    /// </summary>
    static string? DataUrl(byte[]? b) => b is null ? null
        : "data:" + (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xD8 ? "image/jpeg"
            : b.Length >= 2 && b[0] == 0x89 && b[1] == 0x50 ? "image/png" : "image/svg+xml")
          + ";base64," + Convert.ToBase64String(b);

    /// <summary>
    /// Cancelling stops a pending or in-flight render from calling `StateHasChanged` after the
    /// component is gone.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
