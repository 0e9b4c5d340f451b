/*
 * Renders the telehealth video page by hand with RenderTreeBuilder and starts video rooms through
 * the injected TelehealthCall service. BuildRenderTree chooses the middle section from the call
 * state. BuildOpenRoom is used while a call is active or has ended. Otherwise BuildStart shows the
 * quota, an upgrade prompt and, on hosts that can sign locally, today's and tomorrow's teleconsult
 * appointments. Clicks go to StartFor or StartQuick, which set _busy and a status message around
 * the awaited start. OnInitialized subscribes Refresh to the call and agenda Changed events,
 * Dispose removes both handlers, and the first render fetches the quota when no call is active.
 */
using System.Linq;
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Professions;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// Teleconsulta por video desde el navegador: el paciente entra con un enlace
/// desde su celular, sin instalar nada, y acepta el consentimiento en la misma
/// página.
/// </summary>
/// <remarks>
/// Dos variantes de la misma página:
/// <list type="bullet">
/// <item>Servidor (<c>IPlatformHost.CanSignLocally</c>): hay agenda, se listan
/// las teleconsultas de hoy y mañana y se crea o abre su sala con un clic.</item>
/// <item>Web: no hay agenda en el servidor. El consentimiento que acepte el
/// paciente se queda en el navegador.</item>
/// </list>
/// </remarks>
[Route("/telesalud")]
public class Telesalud : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework sets these injected services before OnInitialized runs; the null! initializers
    /// only silence nullable warnings until then.
    /// </summary>
    [Inject] private FeatureFlags Flags { get; set; } = null!;
    [Inject] private PlanService Plans { get; set; } = null!;
    [Inject] private TimeProvider Clock { get; set; } = null!;
    [Inject] private CallTimingLog Timings { get; set; } = null!;
    [Inject] private ProfileStore Profiles { get; set; } = null!;
    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private IAgendaStore Agenda { get; set; } = null!;
    [Inject] private TelehealthCall Call { get; set; } = null!;

    /// <summary>
    /// Text of the status banner drawn at the top of the page; null hides the banner. StartFor and
    /// StartQuick clear it before each attempt.
    /// </summary>
    private string? _say;
    /// <summary>
    /// Picks the banner style and icon: true gives "ok" with a check icon, false gives "info" with
    /// an info icon.
    /// </summary>
    private bool _sayOk;
    /// <summary>
    /// True while a room start is awaited. It disables every appointment button and the quick-start
    /// button, so a second click cannot start another room during that time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Current local time comes from AgendaTime with the injected clock. Today is its date part,
    /// and it drives both the hoy/mañana label and the two-day window of Upcoming.
    /// </summary>
    private DateTime Now => AgendaTime.Now(Clock);
    private DateOnly Today => DateOnly.FromDateTime(Now);

    // Avisos de la profesión para la telesalud y para las recetas; null si no hay ninguno.
    private string? ProfessionNotice
    {
        get
        {
            // The getter rebuilds the text on every read. Null parts are dropped before joining.
            // For example, a telehealth notice "A" with a null prescription notice gives "A"; two
            // nulls give an empty join, which is returned as null.
            var info = Profiles.Current.ProfessionInfo;
            var parts = new[] { info.TelehealthNotice, ProfessionCatalog.Notice(info, prescriptionRequest: true) }
                .Where(s => s != null);
            var text = string.Join(" ", parts);
            return text.Length == 0 ? null : text;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to source position so that Blazor's diff can
        // match frames across renders. They skip values wherever AddIcon is called, because each
        // icon takes two numbers: the call at 10 uses 10 and 11, and the next literal is 12.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Telesalud · RaldaRix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "stage tele");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "stage-head");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "eyebrow");
        AddIcon(builder, 10, "video");
        builder.AddMarkupContent(12, " Mi consultorio · Telesalud");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.AddMarkupContent(14, "<h1>Teleconsulta por video</h1>\n        ");
        builder.AddMarkupContent(15, "<p class=\"stage-sub\">El paciente entra con un enlace desde su celular, sin instalar nada. Acepta el consentimiento en la misma página y la imagen va directo entre los dos equipos.</p>");
        builder.CloseElement();

        // The banner appears only after Say has set a message; a new start attempt clears it
        // again.
        if (_say != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert " + (_sayOk ? "ok" : "info") + " ag-gap");
            builder.AddAttribute(18, "role", "status");
            AddIcon(builder, 19, _sayOk ? "check" : "info");
            builder.AddContent(21, " ");
            builder.OpenElement(22, "div");
            builder.AddContent(23, _say);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The room view is kept after the call ends, so the ended state and its "Nueva sala"
        // button stay on screen until Call.Clear runs. Every other phase, Failed included, falls
        // through to the start view, which shows the error.
        if (Call.IsActive || Call.Phase == CallPhase.Ended)
            BuildOpenRoom(builder);
        else
            BuildStart(builder);

        // The notice is read once into a local, because each read of the getter rebuilds the
        // joined string.
        var notice = ProfessionNotice;
        if (notice != null)
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "alert note ag-gap");
            AddIcon(builder, 132, "info");
            builder.AddContent(134, " ");
            builder.OpenElement(135, "div");
            builder.AddContent(136, notice);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The public profile card is rendered with no parameters, under the notice and above the
        // explanation.
        builder.OpenComponent<PublicProfileCard>(137);
        builder.CloseComponent();
        builder.AddMarkupContent(138, "\n\n    ");

        BuildHowItWorks(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the card for the current or finished room: a status line, either the room link card
    /// or a layout hint, in-call notes, and a reset button once the call has ended.
    /// </summary>
    private void BuildOpenRoom(RenderTreeBuilder builder)
    {
        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "class", "card tele-open");
        builder.AddAttribute(26, "aria-label", "Sala actual");

        builder.OpenElement(27, "p");
        builder.AddAttribute(28, "class", "tele-status");
        builder.OpenElement(29, "span");
        // The dot gets the "on" class only when the phase is InCall and the call reports
        // Connected. Otherwise the class string ends with an empty suffix.
        builder.AddAttribute(30, "class", "cd-dot " + (Call.Phase == CallPhase.InCall && Call.Connected ? "on" : ""));
        builder.CloseElement();
        builder.AddContent(31, " ");
        builder.AddContent(32, Call.Phase == CallPhase.Ended ? "La sala terminó." : "La sala está abierta.");
        builder.AddContent(33, " ");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "muted");
        builder.AddContent(36, Call.StatusLine);
        builder.CloseElement();
        builder.CloseElement();

        // Only an explicit false value shows the link card and the side-video hint. Any other
        // value shows the text about the video sitting above with its tools.
        if (Call.ViewOverride == false)
        {
            builder.OpenComponent<RoomLinkCard>(37);
            builder.CloseComponent();
            builder.AddMarkupContent(38, "\n                ");
            builder.AddMarkupContent(39, "<p class=\"small muted\">El video está a un costado. «Video grande» lo vuelve a poner en el centro con el chat, los archivos y los apuntes.</p>");
        }
        else
        {
            builder.AddMarkupContent(40, "<p class=\"small muted\">Arriba está el video con sus herramientas: enlace del paciente, consentimiento, tiempo, chat, archivos y apuntes. Con «Recetar» o «Descanso» el video le acompaña en una columna mientras escribe; «Video al costado» y «Video grande» cambian la vista cuando quiera.</p>");
        }

        if (Call.Phase == CallPhase.InCall)
        {
            // This note is shown only during a call whose consent is kept in the browser.
            if (Call.KeepConsentInBrowser)
                builder.AddMarkupContent(41, "<p class=\"small muted\">En la web escriba o dicte el nombre y el documento del paciente: los del consentimiento se quedan en su navegador. La firma con certificado se hace en la app de Windows.</p>");

            // The prescription timing line is drawn from Timings.Recent(200). It is skipped when
            // that list is null or empty, or when Summary returns null for "receta".
            var timings = Timings.Recent(200);
            if (timings != null && timings.Count > 0)
            {
                var summary = CallTimingLog.Summary(timings, "receta");
                if (summary != null)
                {
                    builder.OpenElement(42, "p");
                    builder.AddAttribute(43, "class", "small");
                    AddIcon(builder, 44, "clock");
                    builder.AddContent(46, " ");
                    builder.AddContent(47, summary);
                    builder.CloseElement();
                }
            }
        }

        if (Call.Phase == CallPhase.Ended)
        {
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "btn");
            // The EventCallback is created with this component as receiver. Blazor therefore
            // re-renders the page after Call.Clear runs, and the start view comes back.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Call.Clear));
            builder.AddContent(52, "Nueva sala");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the start view: a failure banner, the quota line, an optional upgrade prompt, the
    /// appointment list or the web-only note, and the quick-start button.
    /// </summary>
    private void BuildStart(RenderTreeBuilder builder)
    {
        // The error banner needs both a Failed phase and a non-null Error; the pattern binds that
        // message to error.
        if (Call.Phase == CallPhase.Failed && Call.Error is { } error)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "alert bad ag-gap");
            builder.AddAttribute(55, "role", "alert");
            AddIcon(builder, 56, "alert");
            builder.AddContent(58, " ");
            builder.OpenElement(59, "div");
            builder.AddContent(60, error);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(61, "section");
        builder.AddAttribute(62, "class", "card tele-start");
        builder.AddAttribute(63, "aria-label", "Nueva videollamada");

        builder.OpenElement(64, "p");
        builder.AddAttribute(65, "class", "tele-quota");
        AddIcon(builder, 66, "activity");
        builder.AddContent(68, " ");
        // Quota stays null until RefreshQuotaAsync has produced it, so the placeholder shows on
        // the first render.
        builder.AddContent(69, Call.Quota?.Line ?? "Consultando su plan…");
        builder.CloseElement();

        // The upgrade prompt needs three things together: a quota known to be exhausted (a null
        // quota counts as not exhausted), the "planes" feature visible, and an upgrade on offer
        // from the plan service.
        if ((Call.Quota?.Exhausted ?? false) && Flags.IsVisible("planes") && Plans.HasUpgrade)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "alert info ag-gap");
            builder.AddAttribute(72, "role", "status");
            AddIcon(builder, 73, "sparkle");
            builder.AddMarkupContent(75, "\n                    ");
            builder.OpenElement(76, "div");
            builder.AddMarkupContent(77, "<b>Llegó al límite de videollamadas de su plan.</b> Con un plan de pago tiene más videollamadas y más minutos por llamada. ");
            builder.AddContent(78, Plans.PromoHeadline);
            builder.AddContent(79, " ");
            builder.AddMarkupContent(80, "<a href=\"planes\">Ver planes</a>");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The appointment list exists only where IPlatformHost.CanSignLocally is true. Web hosts
        // get the explanatory paragraph instead.
        if (Host.CanSignLocally)
        {
            var upcoming = Upcoming();
            builder.AddMarkupContent(81, "<h2>Teleconsultas de hoy y mañana</h2>");
            // With no appointments, the hint is added and the list below is still emitted, but
            // empty.
            if (upcoming.Count == 0)
                builder.AddMarkupContent(82, "<p class=\"muted small\">No hay teleconsultas en la agenda. Cree una cita con «Video en RaldaRix», o abra una sala sin cita.</p>");

            builder.OpenElement(83, "ul");
            builder.AddAttribute(84, "class", "tele-list");
            foreach (var appt in upcoming)
            {
                builder.OpenElement(85, "li");
                builder.OpenElement(86, "span");
                builder.OpenElement(87, "b");
                builder.AddContent(88, MessageTemplates.TimeText(appt.Start));
                builder.CloseElement();
                builder.AddMarkupContent(89, " · ");
                builder.AddContent(90, appt.PatientName);
                builder.AddContent(91, " ");
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", "small muted");
                // Upcoming keeps only today and tomorrow, so any date other than Today is labelled
                // as tomorrow.
                builder.AddContent(94, DateOnly.FromDateTime(appt.Start) == Today ? "hoy" : "mañana");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                            ");
                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "type", "button");
                builder.AddAttribute(98, "class", "btn small primary");
                builder.AddAttribute(99, "disabled", _busy);
                // Since C# 5, each foreach iteration has its own appt variable. Each button's
                // lambda therefore starts the room for its own row.
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartFor(appt)));
                AddIcon(builder, 101, "video");
                builder.AddContent(103, " ");
                // An appointment without a Room offers to create one; with a Room it offers to
                // enter it.
                builder.AddContent(104, appt.Room == null ? "Crear sala" : "Entrar");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(105, "\n                ");
            builder.OpenElement(106, "a");
            builder.AddAttribute(107, "class", "btn ghost small");
            builder.AddAttribute(108, "href", "agenda");
            AddIcon(builder, 109, "calendar");
            builder.AddContent(111, " Ir a la agenda");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(112, "p");
            builder.AddAttribute(113, "class", "small muted");
            AddIcon(builder, 114, "lock");
            builder.AddContent(116, " En la web no hay agenda: los datos de sus pacientes no se guardan en este servidor. El consentimiento que acepte el paciente se queda en este navegador, con una constancia para descargar.");
            builder.CloseElement();
        }

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "tele-quick");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "type", "button");
        builder.AddAttribute(121, "class", "btn primary big glow");
        // Quick start is disabled while a start is pending or the quota is known to be exhausted.
        // An unknown (null) quota leaves it enabled.
        builder.AddAttribute(122, "disabled", _busy || (Call.Quota?.Exhausted ?? false));
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartQuick));
        AddIcon(builder, 124, "plus");
        builder.AddContent(126, " ");
        builder.AddContent(127, Host.CanSignLocally ? "Sala sin cita" : "Abrir una sala");
        builder.CloseElement();
        builder.AddMarkupContent(128, "\n                ");
        builder.AddMarkupContent(129, "<span class=\"small muted\">Se crea un enlace nuevo para enviarle al paciente.</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Static explanation in a collapsible details element. Its sequence numbers continue from 139
    /// so they never clash with the frames emitted earlier.
    /// </summary>
    private static void BuildHowItWorks(RenderTreeBuilder builder)
    {
        builder.OpenElement(139, "details");
        builder.AddAttribute(140, "class", "card tele-how");
        builder.OpenElement(141, "summary");
        AddIcon(builder, 142, "info");
        builder.AddMarkupContent(144, " Cómo funciona y qué pide la norma");
        builder.CloseElement();
        builder.AddMarkupContent(145, "\n        ");

        builder.OpenElement(146, "ol");
        builder.AddMarkupContent(147, "<li><b>Sala y enlace.</b> Cree la sala desde la cita (o sin cita) y envíe el enlace con su WhatsApp o su correo. El enlace solo lleva un código al azar, nunca datos del paciente.</li>\n            ");
        builder.OpenElement(148, "li");
        builder.AddMarkupContent(149, "<b>Consentimiento escrito antes de la imagen.</b> El paciente lee el texto (teleconsulta y uso de datos, versión ");
        builder.AddContent(150, "1.0-video");
        builder.AddContent(151, "), marca las casillas y escribe su nombre y documento. La constancia llega solo a su equipo (NTS 235-MINSA/DIGTEL/2025; Ley 29733).");
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n            ");
        builder.AddMarkupContent(153, "<li><b>Identidad.</b> Al inicio, pídale que muestre su documento a la cámara. No se toman fotos y la llamada no se graba.</li>\n            ");
        builder.OpenElement(154, "li");
        builder.AddMarkupContent(155, "<b>Receta y descanso.</b> Llevan la línea «");
        builder.AddContent(156, "Atención por teleconsulta");
        builder.AddMarkupContent(157, "». ");
        builder.AddContent(158, "La NTS 235 (telesalud) pide firma digital (Ley 27269) en las recetas de telemedicina. RaldaRix todavía no la ofrece: su firma es electrónica, porque el motor aún no está acreditado ante INDECOPI.");
        builder.CloseElement();
        builder.AddMarkupContent(159, "\n            ");
        builder.AddMarkupContent(160, "<li><b>Privacidad.</b> La imagen, el sonido, el consentimiento y los PDF van directo entre los dos equipos, cifrados. El servidor de RaldaRix solo los pone en contacto. Si la red no permite la conexión directa, pasan cifrados por un servidor de apoyo que puede estar fuera del Perú.</li>\n            ");
        builder.AddMarkupContent(161, "<li><b>Redes móviles.</b> El video va a unos 640×360 y se baja solo si la conexión es débil. Si se corta, use «Solo audio».</li>");
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n        ");

        builder.OpenElement(163, "p");
        builder.AddAttribute(164, "class", "small muted");
        builder.AddContent(165, "Su establecimiento debe tener la telesalud registrada en RENIPRESS (SUSALUD).");
        builder.AddContent(166, " ");
        builder.AddContent(167, "El Código de Ética del CMP desaconseja la teleconsulta si no tiene acceso a la historia clínica del paciente (por ejemplo, la primera vez con un paciente que no conoce), salvo emergencia.");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits an Icon component using two consecutive sequence numbers: sequence for the component
    /// and sequence + 1 for its Name parameter. Callers must leave that second number free.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The announcement task is discarded and not awaited, so initialization goes on without
        // waiting for it, and this method never observes its outcome.
        _ = Plans.EnsureAnnouncedAsync();
        // Both subscriptions must be undone in Dispose. Otherwise the services keep a reference to
        // this page and keep calling Refresh after it is gone.
        Call.Changed += Refresh;
        Agenda.Changed += Refresh;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only on the first render, and only when no call is active. The quota line shows its
        // placeholder until this await finishes.
        if (firstRender && !Call.IsActive)
            await Call.RefreshQuotaAsync();
    }

    // Teleconsultas abiertas de hoy y mañana, con sala o sin ella. Solo se
    // ofrece en servidor, que es donde hay agenda.
    private List<Appointment> Upcoming() => Agenda.All()
        .Where(a => a.IsTeleconsult && a.IsOpen
                    && DateOnly.FromDateTime(a.Start) >= Today
                    && DateOnly.FromDateTime(a.Start) <= Today.AddDays(1))
        .OrderBy(a => a.Start)
        .ToList();

    /// <summary>
    /// Starts or enters the room for one appointment. Because the handler is an EventCallback,
    /// Blazor re-renders once the first await yields, so the buttons appear disabled during the
    /// wait, and again on completion. A false result shows Call.Error, or a generic message when
    /// that is null.
    /// </summary>
    private async Task StartFor(Appointment a)
    {
        _busy = true;
        _say = null;
        if (!await Call.StartForAppointmentAsync(a, null))
            Say(Call.Error ?? "No se pudo iniciar la videollamada.");
        _busy = false;
    }

    /// <summary>
    /// Same flow as StartFor, but it opens a room with no appointment behind it.
    /// </summary>
    private async Task StartQuick()
    {
        _busy = true;
        _say = null;
        if (!await Call.StartQuickAsync())
            Say(Call.Error ?? "No se pudo iniciar la videollamada.");
        _busy = false;
    }

    /// <summary>
    /// Stores the banner text and style; the next render shows them.
    /// </summary>
    private void Say(string text, bool ok = false)
    {
        _say = text;
        _sayOk = ok;
    }

    /// <summary>
    /// The Changed events may fire outside the renderer's context. InvokeAsync moves
    /// StateHasChanged onto that context, and the returned task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaches the handlers added in OnInitialized so the shared services stop re-rendering this
    /// disposed page.
    /// </summary>
    public void Dispose()
    {
        Call.Changed -= Refresh;
        Agenda.Changed -= Refresh;
    }
}
