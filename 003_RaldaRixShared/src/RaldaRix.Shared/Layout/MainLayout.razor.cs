/*
 * Builds the app shell around each page: a collapsible side navigation for wide screens, a top bar
 * with mode switch, theme switch and signing-session indicator, the page body, a mobile tab bar
 * and a "More" sheet. The navigation groups are built from fixed entries filtered by feature
 * flags. The lowercased route path in _path decides which entries are active, which group is
 * expanded and whether the emit bar shows. Session, call, profile and flag changes, location
 * changes and a 30-second timer trigger re-rendering through the component's dispatcher. After the
 * first render it restores a stored expanded group through JavaScript and decides, once per start,
 * whether to send the user to the mode chooser, deferring that decision while terms still await
 * acceptance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaldaRix.Core.Admin;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private AppModeService Mode { get; set; } = default!;
    [Inject] private PlanService Plans { get; set; } = default!;
    [Inject] private RenewalService Renewal { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    [Inject] private TelehealthCall Tele { get; set; } = default!;
    [Inject] private IIncomingLinkService Links { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private VerificationRegistry Registry { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private SigningSession Session { get; set; } = default!;

    /// <summary>
    /// Periodic timer whose callbacks re-render the shell so the session countdown stays current;
    /// it is created in OnInitialized and disposed in Dispose.
    /// </summary>
    private Timer? _tick;
    /// <summary>
    /// _groups holds the visible navigation groups and is rebuilt whenever flags change. _path is
    /// the current route as produced by PathOf, lowercased with no leading or trailing slashes, and
    /// every active-state check compares against it.
    /// </summary>
    private NavGroup[] _groups = Array.Empty<NavGroup>(); private string _path = "";
    /// <summary>
    /// True while the mobile "More" sheet is open. The tab button sets it, and it is cleared by the
    /// sheet's close callback, by any tile or footer link, and on every location change.
    /// </summary>
    private bool _more;
    /// <summary>
    /// Id of the single expanded side group, or null when all groups are collapsed. Only multi-item
    /// groups use it, because single-item groups render as plain links.
    /// </summary>
    private string? _open;

    // Invariantes de navegación / accesibilidad.
    private static readonly NavEntry RxEntry = new("", "rx", "Receta", "", "receta");
    private static readonly NavEntry LeaveEntry = new("descanso", "bed", "Descanso", "descanso");
    private static readonly NavEntry VerifyEntry = new("verificar", "shield", "Verificar", "verificar");
    /// <summary>
    /// Also active on "dnie", so that route highlights the signature entry and the "Mi firma" tab.
    /// </summary>
    private static readonly NavEntry SignatureEntry = new("mi-firma", "key", "Mi firma", "mi-firma", "dnie");

    /// <summary>
    /// Match lists every _path value that marks the entry active. Comparison is exact, so it relies
    /// on PathOf having lowercased and trimmed the path.
    /// </summary>
    private sealed record NavEntry(string Href, string Icon, string Label, params string[] Match);
    private sealed record NavGroup(string Id, string Label, string Icon, NavEntry[] Items);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"ambient\" aria-hidden=\"true\"><i></i><i></i><i></i></div>");

        // A call that has ended still counts, so the shell keeps its in-call layout until the
        // phase moves past Ended. CallRoomUi.IsRoom then chooses between the room and companion
        // variants.
        var inCall = Tele.IsActive || Tele.Phase == CallPhase.Ended;
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "shell " + (inCall
            ? (CallRoomUi.IsRoom(Nav.Uri, Tele.ViewOverride) ? "in-call room" : "in-call companion")
            : ""));

        // Navegación lateral (escritorio).
        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "side");
        builder.AddAttribute(5, "aria-label", "Navegación principal");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "brand");
        builder.OpenComponent<BrandMark>(8);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "<div class=\"brand-name\">RaldaRix<small>by NORREVIK</small></div>");
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nav-groups");
        // Sequence numbers are fixed per source position, so every loop iteration reuses the same
        // numbers. They must stay hard-coded constants for Blazor's diffing to match elements
        // across renders.
        foreach (var group in _groups)
        {
            if (group.Items.Length == 1)
            {
                // Un grupo de una sola fila se muestra como enlace directo.
                var single = group.Items[0];
                builder.OpenElement(12, "a");
                builder.AddAttribute(13, "class", "nav-item nav-top " + (IsActive(single) ? "active" : ""));
                builder.AddAttribute(14, "href", single.Href);
                builder.AddAttribute(15, "aria-current", IsActive(single) ? "page" : null);
                builder.OpenComponent<Icon>(16);
                builder.AddComponentParameter(17, "Name", single.Icon);
                builder.CloseComponent();
                builder.AddContent(18, " ");
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "nav-text");
                builder.AddContent(21, single.Label);
                builder.CloseElement();
                builder.CloseElement();
                continue;
            }

            // A group can be expanded and also contain the active page, or either one alone. Both
            // states become separate CSS classes, so a collapsed group still signals that it holds
            // the current page.
            var open = _open == group.Id;
            var hasActive = group.Items.Any(IsActive);
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "nav-group " + (open ? "open" : "") + " " + (hasActive ? "has-active" : ""));
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "nav-item nav-head");
            builder.AddAttribute(27, "id", "navh-" + group.Id);
            builder.AddAttribute(28, "aria-expanded", open ? "true" : "false");
            builder.AddAttribute(29, "aria-controls", "navg-" + group.Id);
            // The lambda captures the foreach variable, which is fresh on each iteration in C#, so
            // each header toggles its own group.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(group.Id)));
            builder.OpenComponent<Icon>(31);
            builder.AddComponentParameter(32, "Name", group.Icon);
            builder.CloseComponent();
            builder.AddContent(33, " ");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "nav-text");
            builder.AddContent(36, group.Label);
            builder.CloseElement();
            builder.AddMarkupContent(37, "<span class=\"nav-dot\" aria-hidden=\"true\"></span>");
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Name", "chevron");
            builder.AddComponentParameter(40, "Class", "nav-chev");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "nav-sub");
            builder.AddAttribute(43, "id", "navg-" + group.Id);
            builder.AddAttribute(44, "role", "group");
            builder.AddAttribute(45, "aria-labelledby", "navh-" + group.Id);
            // Blazor renders a true boolean attribute as present and omits it when false.
            // Collapsed sub-lists therefore become inert and their links leave the tab order.
            builder.AddAttribute(46, "inert", !open);
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "nav-sub-in");
            foreach (var item in group.Items)
            {
                builder.OpenElement(49, "a");
                builder.AddAttribute(50, "class", "nav-item nav-child " + (IsActive(item) ? "active" : ""));
                builder.AddAttribute(51, "href", item.Href);
                builder.AddAttribute(52, "aria-current", IsActive(item) ? "page" : null);
                builder.OpenComponent<Icon>(53);
                builder.AddComponentParameter(54, "Name", item.Icon);
                builder.CloseComponent();
                builder.AddContent(55, " ");
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "nav-text");
                builder.AddContent(58, item.Label);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Mode.ClinicAvailable)
        {
            builder.OpenElement(59, "a");
            builder.AddAttribute(60, "class", "mode-switch");
            builder.AddAttribute(61, "href", "modo");
            builder.AddAttribute(62, "title", "Ir a la HCE · Clínica virtual o volver a elegir");
            builder.OpenComponent<Icon>(63);
            builder.AddComponentParameter(64, "Name", "swap");
            builder.CloseComponent();
            builder.AddContent(65, " Cambiar de modo");
            builder.CloseElement();
        }

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "side-foot");
        builder.OpenElement(68, "a");
        builder.AddAttribute(69, "class", "side-ver");
        builder.AddAttribute(70, "href", "superadmin");
        builder.AddAttribute(71, "title", "RaldaRix");
        builder.AddContent(72, "RaldaRix");
        // The version number is appended only on hosts that can sign locally; other hosts show
        // just the name and platform.
        builder.AddContent(73, Host.CanSignLocally ? " " + Host.AppVersion : "");
        builder.AddMarkupContent(74, " · ");
        builder.AddContent(75, PlatformLabel);
        builder.CloseElement();
        // Place is read once into a local so the profile lookup and trim are not repeated for the
        // test and the output.
        var place = Place;
        if (place != null)
        {
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "side-place");
            builder.AddAttribute(78, "title", "Ciudad de su consultorio (Mi perfil)");
            builder.OpenComponent<Icon>(79);
            builder.AddComponentParameter(80, "Name", "pin");
            builder.CloseComponent();
            builder.AddContent(81, " ");
            builder.AddContent(82, place);
            builder.CloseElement();
        }
        builder.OpenElement(83, "span");
        builder.AddMarkupContent(84, "<a href=\"privacidad\">Privacidad</a>");
        if (Flags.IsSuperAdmin)
        {
            builder.AddMarkupContent(85, " · ");
            builder.AddMarkupContent(86, "<a href=\"superadmin\">Superadmin</a>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Columna principal: barra superior, barra de emisión y página.
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "main");
        builder.OpenElement(89, "header");
        builder.AddAttribute(90, "class", "topbar");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "mobile-brand");
        builder.OpenComponent<BrandMark>(93);
        builder.CloseComponent();
        builder.AddContent(94, " ");
        builder.AddMarkupContent(95, "<span class=\"label\">RaldaRix</span>");
        builder.CloseElement();
        builder.AddMarkupContent(96, "<span class=\"spacer\"></span>");
        if (Mode.ClinicAvailable)
        {
            builder.OpenElement(97, "a");
            builder.AddAttribute(98, "class", "mode-switch top");
            builder.AddAttribute(99, "href", "modo");
            builder.AddAttribute(100, "title", "Cambiar de modo");
            builder.OpenComponent<Icon>(101);
            builder.AddComponentParameter(102, "Name", "swap");
            builder.CloseComponent();
            builder.AddContent(103, " ");
            builder.AddMarkupContent(104, "<span>HCE</span>");
            builder.CloseElement();
        }
        builder.OpenComponent<ThemeSwitch>(105);
        builder.CloseComponent();
        if (Host.CanSignLocally)
        {
            // With an open session the chip shows given name, surname and remaining time, with the
            // full signer name and source in the tooltip. A closed session shows a link to open
            // one instead.
            if (Session.IsOpen)
            {
                builder.OpenElement(106, "a");
                builder.AddAttribute(107, "class", "session on");
                builder.AddAttribute(108, "href", "mi-firma");
                builder.AddAttribute(109, "title", Session.SignerName + " · " + Session.Source);
                builder.AddMarkupContent(110, "<span class=\"dot\"></span>");
                builder.OpenElement(111, "span");
                builder.AddAttribute(112, "class", "first");
                builder.AddContent(113, Session.GivenName);
                builder.CloseElement();
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "rest");
                builder.AddContent(116, "\u00A0");
                builder.AddContent(117, Session.Surname);
                builder.CloseElement();
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "class", "when");
                builder.AddMarkupContent(120, "· ");
                // Remaining is computed at render time, so the 30-second timer's re-render is what
                // keeps this countdown moving.
                builder.AddContent(121, Remaining());
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(122, "<a class=\"session\" href=\"mi-firma\"><span class=\"dot\"></span> <span class=\"when\">Firma cerrada ·</span> Abrir</a>");
            }
        }
        else
        {
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "session");
            builder.OpenComponent<Icon>(125);
            builder.AddComponentParameter(126, "Name", "shield");
            builder.CloseComponent();
            builder.AddMarkupContent(127, " Verificación");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The emit bar appears only on the prescription or rest-leave routes. EmitSwitch is told
        // which of the two is current, so the root path or "receta" gives Descanso false.
        if (IsEmitRoute)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "emit-bar");
            builder.OpenComponent<EmitSwitch>(130);
            builder.AddComponentParameter(131, "Descanso", _path == "descanso");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(132, "main");
        builder.AddAttribute(133, "class", "content page-enter");
        // Keying the main element by path makes a route change count as a new element rather than
        // an update. The content is recreated, and its page-enter class applies again on each
        // navigation.
        builder.SetKey(_path);
        // When flags hide the current route, a FeatureUnavailable placeholder replaces the routed
        // page. A hidden page reached by direct URL therefore never renders.
        if (Flags.IsRouteVisible(_path))
        {
            builder.AddContent(134, Body);
        }
        else
        {
            builder.OpenComponent<FeatureUnavailable>(135);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Barra de apps móvil: Receta · Descanso son variantes de UN destino;
        // el resto se aloja en una hoja modal en vez de cambiar de contexto.
        builder.OpenElement(136, "nav");
        builder.AddAttribute(137, "class", "tabbar");
        builder.AddAttribute(138, "aria-label", "Navegación principal");

        builder.OpenElement(139, "a");
        // The Emitir tab covers both emit routes, because the prescription and rest-leave pages
        // are variants of one destination.
        builder.AddAttribute(140, "class", "tb-item " + (IsEmitRoute ? "active" : ""));
        builder.AddAttribute(141, "href");
        builder.AddAttribute(142, "aria-current", IsEmitRoute ? "page" : null);
        builder.OpenComponent<Icon>(143);
        builder.AddComponentParameter(144, "Name", "pen");
        builder.CloseComponent();
        builder.AddContent(145, " Emitir");
        builder.CloseElement();

        builder.OpenElement(146, "a");
        builder.AddAttribute(147, "class", "tb-item " + (IsActive(VerifyEntry) ? "active" : ""));
        builder.AddAttribute(148, "href", "verificar");
        builder.AddAttribute(149, "aria-current", IsActive(VerifyEntry) ? "page" : null);
        builder.OpenComponent<Icon>(150);
        builder.AddComponentParameter(151, "Name", "shield");
        builder.CloseComponent();
        builder.AddContent(152, " Verificar");
        builder.CloseElement();

        builder.OpenElement(153, "a");
        builder.AddAttribute(154, "class", "tb-item " + (IsActive(SignatureEntry) ? "active" : ""));
        builder.AddAttribute(155, "href", "mi-firma");
        builder.AddAttribute(156, "aria-current", IsActive(SignatureEntry) ? "page" : null);
        builder.OpenComponent<Icon>(157);
        builder.AddComponentParameter(158, "Name", "key");
        builder.CloseComponent();
        builder.AddContent(159, " Mi firma");
        builder.CloseElement();

        builder.OpenElement(160, "button");
        builder.AddAttribute(161, "type", "button");
        // The "More" tab is highlighted whenever the page is not one of the routes owned by the
        // other three tabs, because the sheet is where those other pages are reached.
        builder.AddAttribute(162, "class", "tb-item " + (OnSheetRoute ? "active" : ""));
        builder.AddAttribute(163, "aria-haspopup", "dialog");
        builder.AddAttribute(164, "aria-expanded", _more ? "true" : "false");
        builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _more = true; }));
        builder.OpenComponent<Icon>(166);
        builder.AddComponentParameter(167, "Name", "grid");
        builder.CloseComponent();
        builder.AddMarkupContent(168, " Más");
        builder.CloseElement();
        builder.CloseElement();

        // Hoja «Más»: los grupos con varias filas, en mosaico.
        builder.OpenComponent<ImmersiveSheet>(169);
        builder.AddComponentParameter(170, "Open", _more);
        // Closing the sheet from inside ImmersiveSheet only clears _more; the next render passes
        // Open=false back down.
        builder.AddComponentParameter(171, "OnClose", EventCallback.Factory.Create(this, () => { _more = false; }));
        builder.AddComponentParameter(172, "Kicker", "RaldaRix");
        builder.AddComponentParameter(173, "Title", "Todo en un lugar");
        builder.AddComponentParameter(174, "ChildContent", (RenderFragment)(sheet =>
        {
            // Only multi-item groups go in the sheet. If flags reduce a group to one entry, it
            // disappears from here and shows only as a direct link in the side navigation.
            foreach (var group in _groups.Where(x => x.Items.Length > 1))
            {
                sheet.OpenElement(175, "section");
                sheet.AddAttribute(176, "class", "more-group");
                sheet.AddAttribute(177, "aria-label", group.Label);
                sheet.OpenElement(178, "h3");
                sheet.AddAttribute(179, "class", "more-head");
                sheet.OpenComponent<Icon>(180);
                sheet.AddComponentParameter(181, "Name", group.Icon);
                sheet.CloseComponent();
                sheet.AddContent(182, " ");
                sheet.AddContent(183, group.Label);
                sheet.CloseElement();
                sheet.OpenElement(184, "div");
                sheet.AddAttribute(185, "class", "more-grid");
                foreach (var item in group.Items)
                {
                    sheet.OpenElement(186, "a");
                    sheet.AddAttribute(187, "class", "more-tile " + (IsActive(item) ? "active" : ""));
                    sheet.AddAttribute(188, "href", item.Href);
                    sheet.AddAttribute(189, "aria-current", IsActive(item) ? "page" : null);
                    // Tiles close the sheet on click. OnLocationChanged also clears _more, so the
                    // sheet stays closed after navigation either way.
                    sheet.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _more = false; }));
                    sheet.OpenElement(191, "span");
                    sheet.AddAttribute(192, "class", "chip-ico grad");
                    sheet.OpenComponent<Icon>(193);
                    sheet.AddComponentParameter(194, "Name", item.Icon);
                    sheet.CloseComponent();
                    sheet.CloseElement();
                    sheet.AddContent(195, item.Label);
                    sheet.CloseElement();
                }
                sheet.CloseElement();
                sheet.CloseElement();
            }

            sheet.OpenElement(196, "p");
            sheet.AddAttribute(197, "class", "more-foot");
            sheet.OpenElement(198, "a");
            sheet.AddAttribute(199, "href", "privacidad");
            sheet.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _more = false; }));
            sheet.AddContent(201, "Privacidad");
            sheet.CloseElement();
            if (Flags.IsSuperAdmin)
            {
                sheet.AddMarkupContent(202, " · ");
                sheet.OpenElement(203, "a");
                sheet.AddAttribute(204, "href", "superadmin");
                sheet.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _more = false; }));
                sheet.AddContent(206, "Superadmin");
                sheet.CloseElement();
            }
            sheet.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<RenewalGate>(207);
        builder.CloseComponent();
        builder.OpenComponent<UpdateBanner>(208);
        builder.CloseComponent();

        // The framework's own script looks for this element id and shows it on an unhandled
        // circuit or runtime error. The id must stay unchanged.
        builder.AddMarkupContent(209, "<div id=\"blazor-error-ui\" data-nosnippet>Ocurrió un error inesperado. <a href=\".\" class=\"reload\">Recargar</a> <span class=\"dismiss\">✕</span></div>");
    }

    /// <summary>
    /// Builds the fixed group structure, then passes each group through Visible and drops groups
    /// left with no items. For example, if flags hide both emit entries, the "emitir" group
    /// vanishes and the other groups remain.
    /// </summary>
    private NavGroup[] BuildGroups()
    {
        var tools = new List<NavEntry>
        {
            new("ia", "brain", "Doki · Soporte IA", "ia"),
            new("datos", "zap", "Datos médicos", "datos"),
        };
        // The download entry is offered only where local signing is unavailable, or in a dev
        // preview.
        if (!Host.CanSignLocally || Host.IsDevPreview)
            tools.Add(new("descargar", "download", "Descargar app", "descargar"));
        tools.Add(new("planes", "sparkle", "Planes", "planes"));

        return new NavGroup[]
        {
            // Las rutas experimentales aparecen sólo si el panel las publicó.
            new("emitir", "Emitir", "pen", new[] { RxEntry, LeaveEntry }),
            new("verificar", "Verificar", "shield", new[] { VerifyEntry }),
            new("consultorio", "Mi consultorio", "user", new[]
            {
                SignatureEntry,
                new("diseno", "palette", "Diseño PDF", "diseno"),
                new("inicio", "activity", Host.CanSignLocally ? "Actividad" : "Inicio", "inicio"),
                new("agenda", "calendar", "Agenda", "agenda"),
                new("telesalud", "video", "Telesalud", "telesalud"),
                new("historial", "history", "Historial", "historial"),
            }),
            new("herramientas", "Herramientas", "sparkle", tools.ToArray()),
        }.Select(Visible).Where(g => g.Items.Length > 0).ToArray();
    }

    /// <summary>
    /// Keeps only entries whose Href the flags mark visible. It then relabels entries whose
    /// catalogued feature is in the Prueba state, so "agenda" would read "Agenda (prueba)". The
    /// record "with" expressions produce new instances rather than changing the static entries.
    /// </summary>
    private NavGroup Visible(NavGroup g) => g with
    {
        Items = g.Items
            .Where(e => Flags.IsRouteVisible(e.Href))
            // Marca visible de funciones que todavía se ponen a prueba.
            .Select(e => FeatureCatalog.ForRoute(e.Href) is { } f && Flags.StateOf(f.Id) == FeatureState.Prueba
                ? e with { Label = e.Label + " (prueba)" }
                : e)
            .ToArray()
    };

    // ¿Esta fila de navegación corresponde a la página actual?
    private bool IsActive(NavEntry e) =>
        e.Match.Contains(_path) || (ReferenceEquals(e, VerifyEntry) && _path.StartsWith("v/", StringComparison.Ordinal));

    // Emitir, Verificar y Mi firma tienen pestaña propia en la barra móvil;
    // el resto se abre desde la hoja «Más».
    private bool IsEmitRoute => IsActive(RxEntry) || IsActive(LeaveEntry);
    /// <summary>
    /// True on any route not owned by the emit, verify or signature tabs, including paths that
    /// match no entry at all.
    /// </summary>
    private bool OnSheetRoute => !IsEmitRoute && !IsActive(VerifyEntry) && !IsActive(SignatureEntry);

    protected override void OnInitialized()
    {
        // Order matters here. GroupOfRoute reads both _groups and _path, so both must be set
        // before choosing the expanded group. When the route is in no multi-item group, "emitir"
        // opens by default.
        _groups = BuildGroups();
        _path = PathOf(Nav.Uri);
        _open = GroupOfRoute() ?? "emitir";
        // Every subscription made here has a matching removal in Dispose. Adding a new one there
        // too keeps the scoped services from holding this component alive.
        Nav.LocationChanged += OnLocationChanged;
        Session.Changed += Refresh;
        Tele.Changed += Refresh;
        Profiles.Changed += Refresh;
        // Rutas experimentales: refresca la navegación cuando el panel publica.
        Flags.Changed += OnFlags;
        // Flags initialise without being awaited; their Changed event rebuilds the groups once
        // results arrive.
        _ = Flags.InitializeAsync();
        if (Host.CanSignLocally) _ = Plans.EnsureAnnouncedAsync();
        // Reloj: el indicador muestra el tiempo restante de la sesión.
        _tick = new Timer(_ => Refresh(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        // El almacén se abre ANTES de atender los vínculos.
        if (Host.CanSignLocally) _ = Registry.InitializeAsync();
        // The link subscription comes after the registry initialisation has been started, in line
        // with the rule above about opening the store first.
        Links.Received += OnIncomingLink;
        // Lo recibido (abrir, compartir) va siempre a la HCE, no al último
        // rincón donde se dejó la navegación.
        if (Host.CanSignLocally && Links.HasPending && _path != "hce") Nav.NavigateTo("hce");
        // El selector de modo NO se abre aquí: se evalúa tras el primer render.
    }

    // El selector de modo se abre una sola vez por arranque, y sólo si no
    // hay un enlace pendiente y la ruta es la de inicio. Lo aplaza la
    // aceptación de términos pendiente: sin tocar la bandera de arranque,
    // se reevalúa al aceptar.
    private async Task StartChooserAsync()
    {
        // The chooser is considered only on hosts that can sign locally, and only while the start
        // flag is still unset.
        if (Mode.StartHandled || !Host.CanSignLocally) return;
        // Espera la lectura de banderas con tiempo acotado, para que un
        // anfitrión sin respuesta no aplace el selector indefinidamente.
        try { await Task.WhenAny(Flags.InitializeAsync(), Task.Delay(1200)); }
        catch { /* el selector sale de todos modos */ }
        await InvokeAsync(() =>
        {
            // The flag is checked again on the dispatcher, because a navigation during the wait
            // sets it through OnLocationChanged and must win.
            if (Mode.StartHandled) return;
            // Con términos por aceptar el selector espera: la decisión queda
            // PENDIENTE (la bandera no se consume) hasta que se acepten.
            if (Renewal.NeedsAcceptance)
            {
                // The handler is removed before it is added, so repeated deferrals leave at most
                // one subscription.
                Renewal.Changed -= OnTermsAccepted; Renewal.Changed += OnTermsAccepted;
                return;
            }
            Mode.StartHandled = true;
            // Consuming the flag happens even when no navigation follows. For example, a start on
            // "agenda" marks the start as handled without opening the chooser; a start on "" or
            // "inicio" with the clinic available and no pending link goes to "modo".
            if (Mode.ClinicAvailable && !Links.HasPending &&
                _path is "" or "inicio")
                Nav.NavigateTo("modo");
        });
    }

    /// <summary>
    /// Change events that arrive while acceptance is still needed are ignored and the handler stays
    /// subscribed. After acceptance it unsubscribes and applies the same one-time decision
    /// StartChooserAsync would have made.
    /// </summary>
    private void OnTermsAccepted() => _ = InvokeAsync(() =>
    {
        if (Renewal.NeedsAcceptance) return;
        Renewal.Changed -= OnTermsAccepted;
        if (Mode.StartHandled) return;
        Mode.StartHandled = true;
        if (Mode.ClinicAvailable && !Links.HasPending &&
            _path is "" or "inicio")
            Nav.NavigateTo("modo");
    });

    private void OnIncomingLink() => _ = InvokeAsync(() =>
    {
        // Un vínculo que ya llegó gana al destino predeterminado de la ventana:
        // el selector no debe desviar, una vez resuelto, el aterrizaje en HCE.
        if (Host.CanSignLocally && _path != "hce") Nav.NavigateTo("hce");
    });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // El selector se evalúa aquí, no en OnInitialized, y la espera de
        // bandera es acotada.
        if (firstRender) _ = StartChooserAsync();
        // Restaura el grupo abierto guardado; si la ruta ya pertenece a un
        // grupo, la ruta manda.
        if (!firstRender || GroupOfRoute() != null) return;
        try
        {
            var next = await JS.InvokeAsync<string?>("dfNav.get");
            if (next is null) return;          // sin preferencia: el predeterminado
            // An empty string is the stored form of "all collapsed", as written by Toggle, and is
            // turned back into null here. A null return means nothing was stored, and the default
            // set in OnInitialized stays.
            next = next.Length == 0 ? null : next;
            // A stored id naming a group that no longer exists, for example one hidden by flags,
            // is ignored rather than leaving _open pointing at nothing.
            if (next != null && !_groups.Any(g => g.Id == next)) return;
            // StateHasChanged is needed because this runs after the render that already used the
            // old _open.
            if (next != _open) { _open = next; StateHasChanged(); }
        }
        // Un anfitrión sin almacenamiento, desconectado o cerrándose no debe
        // tumbar el layout por una preferencia.
        catch (JSException) { }
        catch (JSDisconnectedException) { }
        catch (System.InvalidOperationException) { }
        catch (TaskCanceledException) { }
    }

    private async Task Toggle(string id)
    {
        // Un solo grupo abierto a la vez; tocar el abierto lo cierra.
        _open = _open == id ? null : id;
        // _open changes before the JS call, and the event callback re-renders even if storing
        // fails, so the UI never waits on the preference.
        try { await JS.InvokeVoidAsync("dfNav.set", _open is null ? "" : _open); }
        catch (JSException) { }          // anfitrión rechazando la preferencia…
        catch (JSDisconnectedException) { }   // …o la app cerrándose (ver OnAfterRenderAsync)
        catch (InvalidOperationException) { }
        catch (TaskCanceledException) { }
    }

    private static string PathOf(string uri) =>
        new Uri(uri).AbsolutePath.Trim('/').ToLowerInvariant();

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _path = PathOf(e.Location);
        // Any navigation closes the "More" sheet and consumes the start flag, so a later chooser
        // evaluation does nothing.
        _more = false;
        // Llegar a una ruta YA escoge modo (un enlace directo no debe dejar
        // que el selector se abra encima de lo que el médico vino a hacer).
        Mode.StartHandled = true;
        var g = GroupOfRoute();
        // When the new route belongs to no multi-item group, the current expansion is left as it
        // was rather than collapsed.
        if (g != null) _open = g;           // navegar a otro grupo también lo despliega
        Refresh();
    }

    /// <summary>
    /// Only multi-item groups are considered, so single-link groups such as verification never
    /// become _open. The first group containing an active entry wins.
    /// </summary>
    private string? GroupOfRoute() => _groups
        .FirstOrDefault(g => g.Items.Length > 1 && g.Items.Any(IsActive))?.Id;

    private string Remaining()
    {
        var left = Session.ExpiresAt;
        if (left is null) return "";
        // Minutes are rounded up. For example, 4.2 minutes left shows "5 min", while 0.5 or
        // exactly 1 minute yields m = 1 and shows "< 1 min". An expired session gives zero or
        // less, which also shows "< 1 min".
        int m = (int)Math.Ceiling((left.Value - DateTime.Now).TotalMinutes);
        return m > 1 ? $"{m} min" : "< 1 min";
    }

    /// <summary>
    /// Events and the timer can fire off the renderer's thread, so the re-render is marshalled
    /// through InvokeAsync and its task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Groups are rebuilt on the dispatcher, so a render never sees the array half-replaced.
    /// </summary>
    private void OnFlags() => InvokeAsync(() => { _groups = BuildGroups(); StateHasChanged(); });

    // Nombre de la plataforma para el pie; WinUI se muestra como Windows.
    private string PlatformLabel => Host.PlatformName is "WinUI" or "Windows" ? "Windows" : Host.PlatformName;

    // Ciudad de su consultorio, para el pie. Nula si el perfil aún no la
    // informa.
    private string? Place => Profiles.Current.City is { } c && !string.IsNullOrWhiteSpace(c) ? c.Trim() : null;

    /// <summary>
    /// Undoes each subscription from OnInitialized, plus the terms handler StartChooserAsync may
    /// have added, then stops the timer so no callback reaches a disposed component.
    /// </summary>
    public void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
        Session.Changed -= Refresh;
        Tele.Changed -= Refresh;
        Profiles.Changed -= Refresh;
        Flags.Changed -= OnFlags;
        Links.Received -= OnIncomingLink;
        Renewal.Changed -= OnTermsAccepted;
        _tick?.Dispose();
    }
}
