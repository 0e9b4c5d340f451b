/*
 * Renders the clinic zone's layout by hand through a render tree. The left rail holds the brand, a
 * menu filtered by user, role, feature flags and mode, the signed-in user and the signing status.
 * The main area shows a header and one body chosen from a priority chain of conditions.
 * OnInitializedAsync subscribes Refresh to the Changed events of the injected services, runs
 * RecomputeAsync to derive `_state` from the clinic store, and starts a 20-second idle-lock timer.
 * Dispose undoes the subscriptions and stops the timer. The folded-rail preference is read and
 * written through the `dfRail` script functions.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RaldaRix.Core.Admin;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Layout;

/// <summary>
/// Implements IDisposable so the event subscriptions and the idle timer created in
/// OnInitializedAsync are released when the layout is removed.
/// </summary>
public class ClinicLayout : LayoutComponentBase, IDisposable
{
    /// <summary>Página actual (para resaltar el menú).</summary>
    private string _path = "";

    /// <summary>La agenda se muestra en el menú solo si está habilitada; en la vista previa de
    /// desarrollo se muestra igual para poder probarla.</summary>
    private bool AgendaVisible => !Clinic.IsPractice && !Clinic.IsStation
        && (Flags.IsRouteVisible("agenda") || Host.IsDevPreview);
    /// <summary>Ídem para la teleconsulta; nunca se muestra en la práctica ni en una estación
    /// de red local.</summary>
    private bool TeleVisible => !Clinic.IsPractice && !Clinic.IsStation
        && (Flags.IsRouteVisible("telesalud") || Host.IsDevPreview);
    /// <summary>
    /// Used only for the `dfRail.get` and `dfRail.set` calls that keep the folded-rail preference
    /// in this browser.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Call state adds the in-call CSS classes and the live dot on the Teleconsulta item, and
    /// counts as activity in CheckIdle.
    /// </summary>
    [Inject] private TelehealthCall Tele { get; set; } = default!;
    /// <summary>
    /// IsDevPreview shows the agenda and teleconsulta items even when their flags hide them, and
    /// selects the preview badge.
    /// </summary>
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private SigningSession Session { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;
    [Inject] private AppModeService Mode { get; set; } = default!;
    [Inject] private ClinicPractice Practice { get; set; } = default!;
    /// <summary>
    /// Central source for the signed-in user, the practice and station modes, permissions,
    /// settings, the store and the idle clock; most branches below read it.
    /// </summary>
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    /// <summary>
    /// Starts as Loading so the first render shows the "opening" message until RecomputeAsync sets
    /// Unreadable, Setup or Ready; Retry returns it to Loading.
    /// </summary>
    private State _state = State.Loading;
    /// <summary>
    /// Holds the reason the record can't be opened, from Clinic.UnreadableReasonAsync or from an
    /// exception message; null means no problem was found.
    /// </summary>
    private string? _blocked;
    /// <summary>
    /// Error text from a failed StartPractice; only the practice invitation screen shows it, and
    /// each new attempt clears it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while StartPractice runs, which disables both buttons on the practice invitation so the
    /// start can't be triggered twice.
    /// </summary>
    private bool _busy;
    /// <summary>Riel reducido a íconos (preferencia guardada en este navegador).</summary>
    private bool _railMin;

    /// <summary>Reloj que revisa el bloqueo automático por inactividad.</summary>
    private System.Threading.Timer? _idle;

    /// <summary>
    /// Drives which body the main area renders, together with the practice and user checks in
    /// BuildRenderTree.
    /// </summary>
    private enum State
    {
        Loading = 0,
        Setup = 1,
        Ready = 2,
        Unreadable = 3,
        Blocked = 4,
    }

    /// <summary>
    /// The sequence numbers passed to the builder are fixed literals that Blazor uses to match
    /// frames between renders. Each position in the code needs its own number, and the numbers rise
    /// through the method, so a new element needs a fresh number rather than a reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Sets the document title through PageTitle by passing it a ChildContent fragment.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "HCE · Clínica virtual")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");

        // While a call is active, or has just ended, the shell gets "in-call room" when
        // CallRoomUi.IsRoom says the current URI (or the view override) is the call room, and
        // "in-call companion" on any other page. With no call the string is empty.
        var callClass = Tele.IsActive || Tele.Phase == CallPhase.Ended
            ? (CallRoomUi.IsRoom(Nav.Uri, Tele.ViewOverride) ? "in-call room" : "in-call companion")
            : "";
        // For example, with Practice.Step 3 and RecordVisited true the result is "practice
        // p-step-3 p-visited"; outside practice it is empty.
        var practiceClass = Practice.Active
            ? $"practice p-step-{Practice.Step}{(Practice.RecordVisited ? " p-visited" : "")}"
            : "";
        builder.OpenElement(4, "div");
        // The parts are joined with spaces even when some are empty, which leaves extra spaces
        // that the class attribute ignores.
        builder.AddAttribute(5, "class", "zone-clinic cz-shell zone-enter " + (_railMin ? "rail-min" : "")
            + " " + callClass + " " + practiceClass);
        // Any click inside the shell calls Clinic.Touch, which is the activity that the idle check
        // in CheckIdle measures against.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clinic.Touch));
        // Keystrokes go to OnKey, which also touches the idle clock before handling the F2 and F3
        // shortcuts.
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        // Riel lateral: marca, menú, usuario y estado de la firma.
        builder.OpenElement(8, "aside");
        builder.AddAttribute(9, "class", "cz-rail");
        builder.AddAttribute(10, "aria-label", "Menú de la clínica");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "cz-brand-row");
        builder.OpenElement(13, "a");
        builder.AddAttribute(14, "class", "cz-brand");
        builder.AddAttribute(15, "href", "clinica");
        builder.AddAttribute(16, "title", "HCE · Clínica virtual");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "cz-logo");
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", "hospital");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n                ");
        builder.AddMarkupContent(22, "<span class=\"cz-brand-text\"><b>HCE</b><small>Clínica virtual</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n            ");
        // The label, the title and aria-expanded all follow _railMin, so screen readers get the
        // same state the folded rail shows.
        var foldText = _railMin ? "Mostrar el menú" : "Esconder el menú";
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "cz-fold");
        builder.AddAttribute(27, "aria-expanded", _railMin ? "false" : "true");
        builder.AddAttribute(28, "aria-label", foldText);
        builder.AddAttribute(29, "title", foldText);
        // ToggleRail flips the state and saves it; Blazor re-renders this component once the
        // handler finishes.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRail));
        builder.OpenComponent<Icon>(31);
        builder.AddComponentParameter(32, "Name", "chevron");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The menu needs a signed-in user, and it is hidden on the "practice finished" screen so
        // that only its button leads on.
        if (Clinic.User is not null && !Practice.Finished)
        {
            builder.OpenElement(33, "nav");
            builder.AddAttribute(34, "class", "cz-nav");

            builder.OpenElement(35, "a");
            // Active is an exact match, so on "clinica/admision" only Admisión is highlighted and
            // not the "clinica" item.
            builder.AddAttribute(36, "class", "cz-item " + (Active("clinica") ? "on" : ""));
            builder.AddAttribute(37, "href", "clinica");
            builder.AddAttribute(38, "title", "Atenciones del día (F2)");
            builder.OpenComponent<Icon>(39);
            builder.AddComponentParameter(40, "Name", "clipboard");
            builder.CloseComponent();
            builder.AddContent(41, " ");
            builder.AddMarkupContent(42, "<span>Atenciones del día</span>");
            builder.AddMarkupContent(43, "<kbd>F2</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                ");

            builder.OpenElement(45, "a");
            builder.AddAttribute(46, "class", "cz-item " + (Active("clinica/admision") ? "on" : ""));
            builder.AddAttribute(47, "href", "clinica/admision");
            builder.AddAttribute(48, "title", "Admisión (F3)");
            builder.OpenComponent<Icon>(49);
            builder.AddComponentParameter(50, "Name", "plus");
            builder.CloseComponent();
            builder.AddContent(51, " ");
            builder.AddMarkupContent(52, "<span>Admisión</span>");
            builder.AddMarkupContent(53, "<kbd>F3</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n                ");

            builder.OpenElement(55, "a");
            // Patients also lights up on any patient detail path, such as "clinica/paciente/42",
            // besides the exact list path.
            builder.AddAttribute(56, "class", "cz-item "
                + (Active("clinica/pacientes") || _path.StartsWith("clinica/paciente/") ? "on" : ""));
            builder.AddAttribute(57, "href", "clinica/pacientes");
            builder.AddAttribute(58, "title", "Pacientes");
            builder.OpenComponent<Icon>(59);
            builder.AddComponentParameter(60, "Name", "users");
            builder.CloseComponent();
            builder.AddContent(61, " ");
            builder.AddMarkupContent(62, "<span>Pacientes</span>");
            builder.CloseElement();

            // AgendaVisible hides the item in practice and on a station, and otherwise needs the
            // agenda route flag or the dev preview.
            if (AgendaVisible)
            {
                builder.OpenElement(63, "a");
                builder.AddAttribute(64, "class", "cz-item " + (Active("clinica/agenda") ? "on" : ""));
                builder.AddAttribute(65, "href", "clinica/agenda");
                builder.AddAttribute(66, "title", "Agenda");
                builder.OpenComponent<Icon>(67);
                builder.AddComponentParameter(68, "Name", "calendar");
                builder.CloseComponent();
                builder.AddContent(69, " ");
                builder.AddMarkupContent(70, "<span>Agenda</span>");
                builder.CloseElement();
            }

            if (TeleVisible)
            {
                builder.OpenElement(71, "a");
                builder.AddAttribute(72, "class", "cz-item " + (Active("clinica/teleconsulta") ? "on" : ""));
                builder.AddAttribute(73, "href", "clinica/teleconsulta");
                builder.AddAttribute(74, "title", "Teleconsulta");
                builder.OpenComponent<Icon>(75);
                builder.AddComponentParameter(76, "Name", "video");
                builder.CloseComponent();
                builder.AddContent(77, " ");
                builder.AddMarkupContent(78, "<span>Teleconsulta</span>");
                // The red dot appears on the menu item while a call is active, so the user can
                // find the call from any page.
                if (Tele.IsActive)
                    builder.AddMarkupContent(79, "<i class=\"cz-live\" title=\"Hay una videollamada en curso\"></i>");
                builder.CloseElement();
            }

            // Doki is hidden only in practice mode; stations still show it.
            if (!Clinic.IsPractice)
            {
                builder.OpenElement(80, "a");
                builder.AddAttribute(81, "class", "cz-item " + (Active("clinica/doki") ? "on" : ""));
                builder.AddAttribute(82, "href", "clinica/doki");
                builder.AddAttribute(83, "title", "Doki · Agentes de IA");
                builder.OpenComponent<Icon>(84);
                builder.AddComponentParameter(85, "Name", "brain");
                builder.CloseComponent();
                builder.AddContent(86, " ");
                builder.AddMarkupContent(87, "<span>Doki · IA</span>");
                builder.AddMarkupContent(88, "<kbd title=\"Función de los planes de pago\">VIP</kbd>");
                builder.CloseElement();
            }

            // Administration needs the ManageSettings permission and is hidden in practice and on
            // stations. It uses a prefix match so that every page under "clinica/admin" highlights
            // it.
            if (Clinic.Can(ClinicAction.ManageSettings) && !Clinic.IsPractice && !Clinic.IsStation)
            {
                builder.OpenElement(89, "a");
                builder.AddAttribute(90, "class", "cz-item " + (_path.StartsWith("clinica/admin") ? "on" : ""));
                builder.AddAttribute(91, "href", "clinica/admin");
                builder.AddAttribute(92, "title", "Administración");
                builder.OpenComponent<Icon>(93);
                builder.AddComponentParameter(94, "Name", "sliders");
                builder.CloseComponent();
                builder.AddContent(95, " ");
                builder.AddMarkupContent(96, "<span>Administración</span>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.AddMarkupContent(97, "<span class=\"cz-grow\"></span>");

        var user = Clinic.User;
        if (user is not null)
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "cz-me");
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "cz-avatar");
            // Initials drops "Dr.", "Dra." and "(" and takes the first letter of the first two
            // words, so "Dra. Ana María Pérez" gives "AM".
            builder.AddContent(102, Initials(user.DisplayName));
            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n                ");
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "cz-me-text");
            builder.OpenElement(106, "b");
            builder.AddContent(107, user.DisplayName);
            builder.CloseElement();
            builder.OpenElement(108, "small");
            // In practice the role line is replaced by a note that the data is fictitious.
            builder.AddContent(109, Clinic.IsPractice ? "Datos de práctica" : ClinicPermissions.RoleLabel(user.Roles));
            builder.CloseElement();
            builder.CloseElement();
            // Lock signs the user out so that another person can sign in with their PIN; it is not
            // offered in practice.
            if (!Clinic.IsPractice)
            {
                builder.OpenElement(110, "button");
                builder.AddAttribute(111, "type", "button");
                builder.AddAttribute(112, "class", "cz-icon-btn");
                builder.AddAttribute(113, "title", "Bloquear (otra persona ingresa con su PIN)");
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Lock));
                builder.OpenComponent<Icon>(115);
                builder.AddComponentParameter(116, "Name", "lock");
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Guided practice starts only from a full installation, not from practice itself or
            // from a station.
            if (!Clinic.IsPractice && !Clinic.IsStation)
            {
                builder.OpenElement(117, "button");
                builder.AddAttribute(118, "type", "button");
                builder.AddAttribute(119, "class", "cz-help");
                builder.AddAttribute(120, "title", "Práctica guiada: practique con un paciente ficticio; no toca sus datos");
                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPractice));
                builder.OpenComponent<Icon>(122);
                builder.AddComponentParameter(123, "Name", "sparkle");
                builder.CloseComponent();
                builder.AddContent(124, " ");
                builder.AddMarkupContent(125, "<span>Práctica guiada</span>");
                builder.CloseElement();
            }
        }

        // A station shows which main computer it is linked to, in place of the mode switch and the
        // signing link, because signing happens on that main machine.
        if (Clinic.IsStation)
        {
            builder.OpenElement(126, "span");
            builder.AddAttribute(127, "class", "cz-sign");
            builder.AddAttribute(128, "title", "Este equipo trabaja con la historia clínica guardada en la computadora principal. Firmar con certificado y Administración se hacen allá.");
            builder.AddMarkupContent(129, "<span class=\"dot\"></span> ");
            builder.OpenElement(130, "span");
            builder.AddMarkupContent(131, "Red local · ");
            builder.AddContent(132, Clinic.StationName ?? "equipo vinculado");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(133, "a");
            builder.AddAttribute(134, "class", "cz-switch");
            builder.AddAttribute(135, "href", "modo");
            builder.AddAttribute(136, "title", "Cambiar de modo: volver a elegir HCE o RaldaRix");
            builder.OpenComponent<Icon>(137);
            builder.AddComponentParameter(138, "Name", "swap");
            builder.CloseComponent();
            builder.AddContent(139, " ");
            builder.AddMarkupContent(140, "<span>Cambiar de modo</span>");
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n            ");
            builder.OpenElement(142, "a");
            builder.AddAttribute(143, "class", "cz-sign " + (Session.IsOpen ? "on" : ""));
            // The return path is built from _path, which is lowercased and has no query string;
            // for example "clinica/pacientes" gives "mi-firma?volver=/clinica/pacientes".
            builder.AddAttribute(144, "href", "mi-firma?volver=/" + _path);
            builder.AddAttribute(145, "title", "La firma de RaldaRix firma las recetas y descansos de la HCE");
            builder.AddMarkupContent(146, "<span class=\"dot\"></span> ");
            builder.OpenElement(147, "span");
            builder.AddMarkupContent(148, "RaldaRix · ");
            // Shows the given name from the open signing session, or "firma cerrada" when no
            // session is open.
            builder.AddContent(149, Session.IsOpen ? "firma abierta (" + Session.GivenName + ")" : "firma cerrada");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(150, "\r\n\r\n    ");

        // Zona principal: cabecera con el establecimiento y contenido según el estado.
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "cz-main");

        builder.OpenElement(153, "header");
        builder.AddAttribute(154, "class", "cz-top");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "cz-place");
        builder.OpenElement(157, "b");
        // Falls back to a generic name until the establishment has one; AfterSetup reloads the
        // settings so that a new name appears here.
        builder.AddContent(158, string.IsNullOrWhiteSpace(Clinic.Settings.Name) ? "Mi establecimiento" : Clinic.Settings.Name);
        builder.CloseElement();
        builder.AddMarkupContent(159, "\r\n                ");
        builder.OpenElement(160, "span");
        builder.AddAttribute(161, "class", "muted small");
        // The weekday, day and month come from the local clock and are formatted in Peruvian
        // Spanish. The date only changes when the layout re-renders.
        builder.AddContent(162, DateTime.Now.ToString("dddd d 'de' MMMM", CultureInfo.GetCultureInfo("es-PE")));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(163, "\r\n            <span class=\"spacer\"></span>");
        // Only the first matching badge is shown, in this order: station, then practice, then dev
        // preview, then the Prueba flag state.
        if (Clinic.IsStation)
            builder.AddMarkupContent(164, "<span class=\"badge brand\" title=\"Los datos se guardan en la computadora principal de la clínica\">Red local</span>");
        else if (Clinic.IsPractice)
            builder.AddMarkupContent(165, "<span class=\"badge brand\">Práctica · datos ficticios</span>");
        else if (Host.IsDevPreview)
            builder.AddMarkupContent(166, "<span class=\"badge warn\" title=\"Vista previa de desarrollo: datos ficticios\">Vista previa</span>");
        else if (Flags.StateOf("hce-clinica") == FeatureState.Prueba)
            builder.AddMarkupContent(167, "<span class=\"badge warn\">Prueba (solo superadmin)</span>");
        builder.OpenComponent<ThemeSwitch>(168);
        builder.CloseComponent();
        builder.CloseElement();

        // The coach receives the current path so it can follow the practice step by step across
        // pages.
        if (Practice.Active)
        {
            builder.OpenComponent<ClinicCoach>(169);
            builder.AddComponentParameter(170, "Path", _path);
            builder.CloseComponent();
        }

        builder.OpenElement(171, "main");
        builder.AddAttribute(172, "class", "cz-content page-enter");
        // Keying the main element by path makes Blazor replace it, and its children, on each
        // navigation rather than diff it. This replays the page-enter animation and starts the
        // page's components afresh.
        builder.SetKey(_path);

        // The first matching branch wins. Platform support and mode availability come first, then
        // the finished-practice screen, then loading. Practice mode shows the page before the
        // store state and sign-in checks, so practice never goes through setup or PIN sign-in.
        if (!Clinic.Supported)
        {
            builder.OpenComponent<ClinicWebNotice>(173);
            builder.CloseComponent();
        }
        else if (!Mode.ClinicAvailable)
        {
            builder.OpenComponent<FeatureUnavailable>(174);
            builder.CloseComponent();
        }
        else if (Practice.Finished)
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "cz-setup cz-done fade-in");
            builder.OpenElement(177, "span");
            builder.AddAttribute(178, "class", "cz-done-ico");
            builder.OpenComponent<Icon>(179);
            builder.AddComponentParameter(180, "Name", "check");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(181, "\r\n                    ");
            builder.AddMarkupContent(182, "<h1>Listo, ya puede atender pacientes reales</h1>\r\n                    ");
            builder.AddMarkupContent(183, "<p class=\"muted\">La práctica se borró: no quedó ningún dato de prueba. La HCE es gratis y sus historias se guardan solo en esta computadora.</p>\r\n                    ");
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "row");
            builder.AddAttribute(186, "style", "justify-content:center;margin-top:16px");
            builder.OpenElement(187, "button");
            builder.AddAttribute(188, "class", "btn primary big glow");
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AfterPractice));
            builder.OpenComponent<Icon>(190);
            builder.AddComponentParameter(191, "Name", "arrow");
            builder.CloseComponent();
            builder.AddContent(192, " ");
            // The label depends on the state at render time. If the store was still empty the
            // button leads to creating the record, and otherwise to the day's visits.
            builder.AddContent(193, _state == State.Setup ? "Crear mi historia clínica" : "Ir a mis atenciones");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(194, "\r\n                    ");
            builder.AddMarkupContent(195, "<p class=\"small muted\" style=\"margin-top:14px\">Puede repetir la práctica cuando quiera con «Práctica guiada», en el menú.</p>");
            builder.CloseElement();
        }
        else if (_state == State.Loading)
        {
            builder.AddMarkupContent(196, "<div class=\"empty\">Abriendo la historia clínica…</div>");
        }
        else if (Clinic.IsPractice)
        {
            // In practice the page renders even while _state is Unreadable or Setup and without a
            // signed-in user.
            builder.AddContent(197, Body);
        }
        else if (_state == State.Unreadable)
        {
            // ClinicSetup receives the reason text so it can offer a fresh start or a guided
            // restore. AfterSetup runs when it reports that it is done.
            builder.OpenComponent<ClinicSetup>(198);
            builder.AddComponentParameter(199, "Unreadable", _blocked);
            builder.AddComponentParameter(200, "OnDone", EventCallback.Factory.Create(this, AfterSetup));
            builder.CloseComponent();
        }
        else if (_state == State.Blocked)
        {
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "cz-setup fade-in");
            builder.OpenElement(203, "span");
            builder.AddAttribute(204, "class", "eyebrow");
            builder.OpenComponent<Icon>(205);
            builder.AddComponentParameter(206, "Name", "alert");
            builder.CloseComponent();
            builder.AddMarkupContent(207, " No se puede abrir la historia clínica");
            builder.CloseElement();
            builder.AddMarkupContent(208, "\r\n                    ");
            builder.AddMarkupContent(209, "<h1>Sus datos siguen en esta computadora</h1>\r\n                    ");
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "alert bad");
            builder.OpenComponent<Icon>(212);
            builder.AddComponentParameter(213, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(214, " ");
            builder.OpenElement(215, "div");
            // The reason text is added as content, so Blazor shows it as text and not as markup.
            builder.AddContent(216, _blocked);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(217, "\r\n                    ");
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "row");
            builder.AddAttribute(220, "style", "margin-top:16px");
            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "class", "btn primary big");
            // Retry goes back to Loading and recomputes the state, so the problem is checked again
            // without reloading the page.
            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
            builder.OpenComponent<Icon>(224);
            builder.AddComponentParameter(225, "Name", "replay");
            builder.CloseComponent();
            builder.AddContent(226, " Intentar otra vez");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_state == State.Setup && Clinic.IsStation)
        {
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "cz-setup fade-in");
            builder.OpenElement(229, "span");
            builder.AddAttribute(230, "class", "eyebrow");
            builder.OpenComponent<Icon>(231);
            builder.AddComponentParameter(232, "Name", "hospital");
            builder.CloseComponent();
            builder.AddContent(233, " Falta un paso");
            builder.CloseElement();
            builder.AddMarkupContent(234, "\r\n                    ");
            builder.AddMarkupContent(235, "<h1>Cree primero la historia clínica en la computadora principal</h1>\r\n                    ");
            builder.AddMarkupContent(236, "<p class=\"muted\">Este equipo trabaja con la historia clínica guardada en la computadora de la clínica. Ábrala allá una vez, cree su establecimiento y su personal con PIN, y vuelva a cargar esta página.</p>");
            builder.CloseElement();
        }
        else if (_state == State.Setup && !Practice.Seen)
        {
            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "cz-setup fade-in");
            builder.OpenElement(239, "span");
            builder.AddAttribute(240, "class", "eyebrow");
            builder.OpenComponent<Icon>(241);
            builder.AddComponentParameter(242, "Name", "sparkle");
            builder.CloseComponent();
            builder.AddMarkupContent(243, " Antes de empezar · 3 minutos");
            builder.CloseElement();
            builder.AddMarkupContent(244, "\r\n                    ");
            builder.AddMarkupContent(245, "<h1>Practique con un paciente ficticio</h1>\r\n                    ");
            builder.AddMarkupContent(246, "<p class=\"muted\">Siete pasos cortos, con ayuda al lado de cada botón: admitir, triaje, diagnóstico, receta, cerrar, buscar al paciente y borrar la práctica. Nada de esto toca sus datos reales y funciona sin internet.</p>\r\n                    ");
            builder.OpenElement(247, "ol");
            builder.AddAttribute(248, "class", "cz-plan");
            // The loop uses the same sequence numbers on each pass and has no keys, so Blazor
            // matches the list items by their position.
            foreach (PracticeStep step in ClinicPractice.Steps)
            {
                builder.OpenElement(249, "li");
                builder.OpenElement(250, "b");
                builder.AddContent(251, step.Number);
                builder.CloseElement();
                builder.AddContent(252, " ");
                builder.AddContent(253, step.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
            // The error block only appears after a failed StartPractice on this screen.
            if (_error != null)
            {
                builder.OpenElement(254, "div");
                builder.AddAttribute(255, "class", "alert bad");
                builder.OpenComponent<Icon>(256);
                builder.AddComponentParameter(257, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(258, " ");
                builder.OpenElement(259, "div");
                builder.AddContent(260, _error);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "row");
            builder.AddAttribute(263, "style", "margin-top:16px");
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "class", "btn primary big glow");
            // A bool attribute that is false is left out of the markup by Blazor, so the button is
            // only disabled while _busy is true.
            builder.AddAttribute(266, "disabled", _busy);
            builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPractice));
            builder.OpenComponent<Icon>(268);
            builder.AddComponentParameter(269, "Name", "sparkle");
            builder.CloseComponent();
            builder.AddMarkupContent(270, " Empezar la práctica");
            builder.CloseElement();
            builder.AddMarkupContent(271, "\r\n                        ");
            builder.OpenElement(272, "button");
            builder.AddAttribute(273, "class", "link-btn");
            builder.AddAttribute(274, "disabled", _busy);
            builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipPractice));
            builder.AddMarkupContent(276, "Saltar práctica");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_state == State.Setup)
        {
            builder.OpenComponent<ClinicSetup>(277);
            builder.AddComponentParameter(278, "OnDone", EventCallback.Factory.Create(this, AfterSetup));
            builder.CloseComponent();
        }
        else if (Clinic.User is null)
        {
            builder.OpenComponent<ClinicSignIn>(279);
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(280, Body);
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The renewal gate and the update banner sit outside the shell and are not shown on
        // stations.
        if (!Clinic.IsStation)
        {
            builder.OpenComponent<RenewalGate>(281);
            builder.CloseComponent();
            builder.AddMarkupContent(282, "\r\n    ");
            builder.OpenComponent<UpdateBanner>(283);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The flag is flipped before the script call so the rail changes even if saving fails. A
    /// failed call is ignored, which only loses the saved preference. "1" is stored for folded and
    /// an empty string for open, the same values OnAfterRenderAsync compares against.
    /// </summary>
    private async Task ToggleRail()
    {
        _railMin = !_railMin;
        try { await JS.InvokeVoidAsync("dfRail.set", _railMin ? "1" : ""); } catch { }
    }

    /// <summary>
    /// JS interop is only available after rendering, so the saved preference is read once after the
    /// first render. A folded result needs StateHasChanged for a second render. Any failure leaves
    /// the rail open.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            if (await JS.InvokeAsync<string>("dfRail.get") == "1")
            {
                _railMin = true;
                StateHasChanged();
            }
        }
        catch { /* sin el script: sin riel reducido */ }
    }

    /// <summary>
    /// The order matters here. The path is set before anything renders, the handlers are attached
    /// before the state is computed so no change is missed, and the timer starts only after the
    /// first RecomputeAsync.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _path = PathOf(Nav.Uri);
        // Each subscription added here has a matching removal in Dispose.
        Nav.LocationChanged += OnLocation;
        Clinic.Changed += Refresh;
        Practice.Changed += Refresh;
        Session.Changed += Refresh;
        Flags.Changed += Refresh;
        Tele.Changed += Refresh;
        // The task is not awaited, so RecomputeAsync runs without waiting for it. Any
        // Flags.Changed it raises re-renders the layout through the subscription above.
        Flags.InitializeAsync();
        Mode.StartHandled = true;
        // Until this completes _state stays Loading, and the body shows the "opening" message.
        await RecomputeAsync();
        // Cada 20 segundos se revisa el bloqueo automático por inactividad.
        _idle = new System.Threading.Timer(
            _ => _ = InvokeAsync(CheckIdle),
            null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    /// <summary>Volver a intentarlo después de arreglar el problema del equipo.</summary>
    private async Task Retry()
    {
        // Setting Loading first makes Blazor render "Abriendo…" when the handler yields, then
        // render the final state when it finishes.
        _state = State.Loading;
        await RecomputeAsync();
    }

    /// <summary>
    /// Runs every 20 seconds from the timer. It signs the user out when the clinic reports them
    /// idle, which leads the body to the PIN sign-in.
    /// </summary>
    private async Task CheckIdle()
    {
        // Durante una videollamada no se bloquea: la llamada cuenta como actividad.
        if (Tele.IsActive) { Clinic.Touch(); return; }
        // Practice mode is never locked for inactivity.
        if (!Clinic.IsPractice && Clinic.IsIdle)
        {
            await Clinic.SignOutAsync();
            // Called directly because this runs from the timer and not from a UI event, so Blazor
            // would not re-render on its own.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Called by ClinicSetup when it is done. The state moves straight to Ready without another
    /// RecomputeAsync, and the settings are reloaded so the header shows the new establishment's
    /// name.
    /// </summary>
    private async Task AfterSetup()
    {
        _state = State.Ready;
        // Releer la configuración del establecimiento recién creado.
        await Clinic.ReloadSettingsAsync();
    }

    /// <summary>Guía de práctica: datos ficticios aislados que se borran al terminar.</summary>
    private async Task StartPractice()
    {
        // The error is cleared and the buttons disabled before the await, so the first render
        // during the handler already shows this.
        _busy = true;
        _error = null;
        try
        {
            await Practice.StartAsync();
            Nav.NavigateTo("clinica", forceLoad: false);
        }
        catch (Exception ex) when (ex is ClinicException or IOException
            or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            _error = "No se pudo abrir la práctica: " + ex.Message;
        }
        finally
        {
            // Resetting in finally keeps the buttons from staying disabled after a failure.
            _busy = false;
        }
    }

    /// <summary>Rechazar la guía deja constancia (quien no quiso ver no vuelve a verla).</summary>
    private async Task SkipPractice()
    {
        // After skipping, the state is recomputed, and the Setup branches choose again through
        // Practice.Seen, which normally leads to ClinicSetup.
        await Practice.SkipAsync();
        await RecomputeAsync();
    }

    /// <summary>Tras «¡Listo!»: cerrar la guía y volver a las atenciones (o al alta del
    /// establecimiento).</summary>
    private async Task AfterPractice()
    {
        // The guide is closed before the state is recomputed, and only then does the app navigate
        // to the day's visits, so the new page renders with the real data's state.
        Practice.Close();
        await RecomputeAsync();
        Nav.NavigateTo("clinica", forceLoad: false);
    }

    /// <summary>Atajos de operación rápida: F2 atenciones del día, F3 admisión.</summary>
    private void OnKey(KeyboardEventArgs e)
    {
        // Every key counts as activity, even without a user or when no shortcut applies.
        Clinic.Touch();
        // F2 and F3 only work with a signed-in user and are off on the finished-practice screen,
        // the same rule that hides the menu.
        if (Clinic.User is null || Practice.Finished) return;   // sin usuario, sin atajos
        if (e.Key == "F2") { Nav.NavigateTo("clinica", forceLoad: false); return; }
        if (e.Key == "F3") { Nav.NavigateTo("clinica/admision", forceLoad: false); }
    }

    private async Task Lock()
    {
        await Clinic.SignOutAsync();
    }

    /// <summary>
    /// Exact comparison against the lowercased path; prefix matches are written inline where they
    /// are needed.
    /// </summary>
    private bool Active(string path) => _path == path;

    /// <summary>
    /// Keeps _path current for the menu highlight, the coach, the return link and the content key,
    /// then re-renders.
    /// </summary>
    private void OnLocation(object? sender, LocationChangedEventArgs e)
    {
        _path = PathOf(e.Location);
        Refresh();
    }

    /// <summary>
    /// Reduces the absolute URI to a lowercase path without slashes or query string; for example
    /// ".../Clinica/Pacientes/?x=1" gives "clinica/pacientes".
    /// </summary>
    private static string PathOf(string uri)
        => new Uri(uri).AbsolutePath.Trim('/').ToLowerInvariant();

    /// <summary>
    /// A name with no words left after removing the titles gives an empty string, and a single word
    /// gives one letter.
    /// </summary>
    private static string Initials(string name)
        => string.Concat(name.Replace("Dr.", "").Replace("Dra.", "").Replace("(", "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>
    /// The steps are ordered. Clinic.RecomputeAsync runs first, then the unreadable check, and the
    /// store is asked whether it is empty only when no reason was found. The result is Unreadable,
    /// Setup or Ready.
    /// </summary>
    private async Task RecomputeAsync()
    {
        try
        {
            await Clinic.RecomputeAsync();
            _blocked = await Clinic.UnreadableReasonAsync();
            _state = _blocked != null ? State.Unreadable
                : await Clinic.Store.IsEmptyAsync() ? State.Setup : State.Ready;
        }
        catch (Exception ex)
        {
            // Cualquier fallo (archivo ilegible, SQLite ocupado, etc.) lleva a Ajustes,
            // donde se puede crear la clínica a cero o hacer restauración guiada.
            _blocked = "No se puede abrir la historia clínica: " + ex.Message;
            // Every failure ends in Unreadable with the message as the reason, so the exception
            // never reaches the caller.
            _state = State.Unreadable;
        }
        // Refresh runs in both the success and failure paths, so the new state is always drawn.
        Refresh();
    }

    /// <summary>
    /// Service events and location changes can arrive off the renderer's thread, so the render is
    /// sent through InvokeAsync. The returned task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes every handler added in OnInitializedAsync. Without this, the services would keep a
    /// reference to the removed layout and keep calling its Refresh.
    /// </summary>
    public void Dispose()
    {
        Nav.LocationChanged -= OnLocation;
        Clinic.Changed -= Refresh;
        Practice.Changed -= Refresh;
        Session.Changed -= Refresh;
        Flags.Changed -= Refresh;
        Tele.Changed -= Refresh;
        // The null check covers disposal before OnInitializedAsync reached the point where the
        // timer is created.
        _idle?.Dispose();
    }
}
