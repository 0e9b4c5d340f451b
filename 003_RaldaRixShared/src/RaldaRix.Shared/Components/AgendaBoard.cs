/*
 * Shows a week of appointments from the injected `IAgendaStore` and drives every action on them
 * through a set of overlay sheets, of which at most one is open at a time. The render tree is
 * built by hand: `BuildRenderTree` draws either a download invitation or the board, then always
 * appends the five sheets, each opened by comparing `_sheet` with its own value. Click handlers
 * change private fields such as `_sheet`, `_detailId`, `_confirm` and `_say`, and the next render
 * reads them back. Changes to stored data go through `Store`, `Messenger`, `Drafts`, `HceAgenda`
 * or `Tele`, and leaving the board is done with `Nav`. Before acting, most handlers look the
 * appointment up again by id, and the store's `Changed` event triggers a re-render until `Dispose`
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Agenda de citas, con dos vistas:
///
/// consultorio (por defecto): las citas del médico, sus recordatorios por WhatsApp o
/// correo con un clic y la teleconsulta (video propio, WhatsApp o un enlace de Meet/Zoom).
///
/// clinica (<c>/clinica/agenda</c>): las citas de la clínica: el día de la cita se admite
/// al paciente o se inicia su teleconsulta, y todo queda en su historia (HCE).
///
/// Las dos comparten el tablero semanal, la garantía de consentimiento de la teleconsulta
/// y la hoja de recordatorios pendientes.
/// </summary>
public class AgendaBoard : ComponentBase, IDisposable
{
    /// <summary>
    /// Chooses which overlay is open. The five sheets in `RenderSheets` each compare against one
    /// value, so setting this field closes whichever sheet was open before.
    /// </summary>
    private enum Sheet { None, Edit, Detail, Gate, Pending, Templates }

    /// <summary>
    /// Stores what the user was about to do when the consent gate interrupted, so `GateEmergency`
    /// can carry on with it.
    /// </summary>
    private enum GateAction { Call, Prescription, SickLeave }

    /// <summary>
    /// Vista de la clínica (<c>/clinica/agenda</c>): reutiliza todo el tablero y
    /// habla con <see cref="ClinicAgenda"/>, que traduce a la HCE (y, en la teleconsulta, abre la
    /// atención con receta, descanso y archivos).
    /// </summary>
    [Parameter] public bool Clinic { get; set; }

    /// <summary>«recordatorios» abre la hoja de recordatorios pendientes.</summary>
    [Parameter] public string? View { get; set; }

    /// <summary>«nueva», si se entro para anotar una cita.</summary>
    [Parameter] public string? NewParam { get; set; }

    /// <summary>
    /// Injected services: `Store` holds the appointments, and `Messenger` supplies the clock and
    /// the status, notification and message-opening calls. `HceAgenda` and `Hce` are used only on
    /// the clinic paths, and `Drafts` holds the unfinished prescription and sick-leave drafts.
    /// </summary>
    [Inject] private ClinicAgenda HceAgenda { get; set; } = default!;
    [Inject] private ClinicSession Hce { get; set; } = default!;
    [Inject] private TelehealthCall Tele { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private DraftStore Drafts { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private AgendaMessenger Messenger { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;
    [Inject] private IAgendaStore Store { get; set; } = default!;

    /// <summary>Profesionales de la clinica para anotar una cita (solo en la vista de la clinica).</summary>
    private IReadOnlyList<ClinicUser> _professionals = Array.Empty<ClinicUser>();

    /// <summary>
    /// Every time comparison on the board uses this one clock from `Messenger`, so past, today and
    /// pending are judged against the same instant.
    /// </summary>
    private DateTime Now => Messenger.Now;
    private DateOnly Today => DateOnly.FromDateTime(Now);

    /// <summary>El primer día de los siete que se están viendo.</summary>
    private DateOnly _from;
    /// <summary>
    /// The window covers seven days and includes both ends. For example, when `_from` is the 3rd,
    /// `To` is the 9th.
    /// </summary>
    private DateOnly To => _from.AddDays(6);

    /// <summary>
    /// Only one sheet can be open, and `CloseSheet` resets it together with all per-sheet state.
    /// </summary>
    private Sheet _sheet;
    private RaldaRix.Shared.Services.AppointmentForm? _form;
    /// <summary>
    /// `_tried` makes the editor show validation errors only after the first save attempt.
    /// `_rescheduling` changes only the sheet's kicker text.
    /// </summary>
    private Appointment? _editing;            // null: cita nueva
    private bool _tried;
    private bool _rescheduling;
    /// <summary>
    /// The id of the appointment shown in the detail and gate sheets. `Detail` looks it up in the
    /// store on every access, so the sheet reflects saves made elsewhere and becomes null if the
    /// appointment is deleted.
    /// </summary>
    private string? _detailId;
    /// <summary>
    /// `_detailNote` is a green confirmation shown at the top of the detail sheet. `_confirm` holds
    /// which inline confirmation is open: "rx", "leave", "cancel" or "delete". Because these share
    /// one field, only one can show at a time.
    /// </summary>
    private string? _detailNote;
    private string? _confirm;
    /// <summary>
    /// `_linkInput` is the text typed in the video-link box. `_kind` is the message kind
    /// preselected in `AppointmentMessages`. `_changingLink` forces the link editor to appear even
    /// when a link is already saved.
    /// </summary>
    private string _linkInput = "";
    private MessageKind _kind;
    private bool _changingLink;
    private GateAction _gateAction;
    /// <summary>Evita iniciar dos veces la teleconsulta de la clínica.</summary>
    private bool _starting;
    /// <summary>
    /// Ids handled from the pending sheet in this session. They keep those rows visible as "Listo"
    /// after they leave the pending list, and the set is cleared when the sheet opens or closes.
    /// </summary>
    private readonly HashSet<string> _sentNow = new();   // recordatorios enviados en esta hoja
    /// <summary>El mensaje de éxito/error del tablero o de la hoja abierta.</summary>
    private string? _say;
    /// <summary>
    /// Picks the alert style: true gives the "ok" look with a check icon, and false gives "info".
    /// </summary>
    private bool _sayOk;

    /// <summary>
    /// Read from the store on every access rather than cached, so deleting the appointment makes
    /// every sheet that depends on it close on the next render.
    /// </summary>
    private Appointment? Detail =>
        _detailId == null ? null : Store.Find(_detailId);

    /// <summary>La cita pendiente de la garantía de consentimiento.</summary>
    private Appointment? GateAppointment => Detail;

    /// <summary>
    /// Subscribes to store changes before the visitor early return, so `Dispose` always has a
    /// matching handler to remove.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The window starts on today's date itself, not on the first day of the calendar week.
        _from = Today;
        Store.Changed += Refresh;
        // Without local signing there is no local data to load, so professionals and deep-link
        // sheets are skipped.
        if (!Host.CanSignLocally)
        {
            return;   // visitante web: ve la invitación a descargar la app
        }
        // The professional list is loaded only for the clinic view when the clinical service
        // reports itself available. Otherwise it stays empty, which also hides the "con …" text on
        // cards.
        if (Clinic && HceAgenda.Available)
        {
            _professionals = await HceAgenda.ProfessionalsAsync();
        }
        // The "recordatorios" deep link opens the pending sheet only when something is pending.
        // Otherwise it falls through to the `NewParam` check, so the link does nothing or opens
        // the new-appointment form.
        if (View == "recordatorios" && PendingNow().Count > 0)
        {
            OpenPending();
        }
        else if (NewParam != null)
        {
            NewAppointment();
        }
    }

    // ---------- la vista ----------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants per source position so the diff can match frames
        // between renders. Helpers take a base number and use fixed offsets from it, so each call
        // site leaves a gap of reserved numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stage agenda");
        if (!Host.CanSignLocally)
        {
            RenderVisitor(builder);
        }
        else
        {
            RenderBoard(builder);
        }
        builder.CloseElement();
        // The sheets sit outside the stage div and are always emitted, even for a visitor. They
        // stay closed there because `_sheet` remains `None`.
        builder.AddMarkupContent(241, "\n\n\n");
        RenderSheets(builder);
    }

    /// <summary>
    /// Uses `seq` and `seq+1`, so the next free number at the call site is `seq+2`.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.CloseComponent();
    }

    /// <summary>
    /// These two overloads adapt a plain or async handler to the `EventCallback` overload. Passing
    /// `this` as receiver makes the component re-render after the click.
    /// </summary>
    private void OpenButton(RenderTreeBuilder b, int seq, string cssClass, Action onClick)
        => OpenButton(b, seq, cssClass, EventCallback.Factory.Create<MouseEventArgs>(this, onClick));

    private void OpenButton(RenderTreeBuilder b, int seq, string cssClass, Func<Task> onClick)
        => OpenButton(b, seq, cssClass, EventCallback.Factory.Create<MouseEventArgs>(this, onClick));

    /// <summary>
    /// Opens a button element and leaves it open for the caller to fill and close. It consumes
    /// `seq` through `seq+3`, which is why call sites continue at `seq+4`.
    /// </summary>
    private static void OpenButton(RenderTreeBuilder b, int seq, string cssClass, EventCallback<MouseEventArgs> onClick)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "type", "button");
        b.AddAttribute(seq + 2, "class", cssClass);
        b.AddAttribute(seq + 3, "onclick", onClick);
    }

    /// <summary>
    /// Reserves `seq` through `seq+4`: the icon takes `seq+2` and `seq+3`, and the text takes
    /// `seq+4`.
    /// </summary>
    private static void AddSectionHead(RenderTreeBuilder b, int seq, string icon, string text)
    {
        b.OpenElement(seq, "h3");
        b.AddAttribute(seq + 1, "class", "ag-sec-head");
        AddIcon(b, seq + 2, icon);
        b.AddContent(seq + 4, text);
        b.CloseElement();
    }

    /// <summary>El aviso de <see cref="_say"/>, en el tablero o en una hoja.</summary>
    private void AddSay(RenderTreeBuilder b, int seq, string extraClass)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "alert " + (_sayOk ? "ok" : "info") + extraClass);
        b.AddAttribute(seq + 2, "role", "status");
        AddIcon(b, seq + 3, _sayOk ? "check" : "info");
        b.AddContent(seq + 5, " ");
        b.OpenElement(seq + 6, "div");
        b.AddContent(seq + 7, _say);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Static because it reads no component state; the same invitation is shown to every visitor.
    /// </summary>
    private static void RenderVisitor(RenderTreeBuilder b)
    {
        b.OpenElement(2, "header");
        b.AddAttribute(3, "class", "stage-head");
        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "eyebrow");
        AddIcon(b, 6, "calendar");
        b.AddContent(8, " Mi consultorio");
        b.CloseElement();
        b.AddMarkupContent(9, "\n");
        b.AddMarkupContent(10, "<h1>Su agenda vive en su equipo</h1>\n");
        b.AddMarkupContent(11, "<p class=\"stage-sub\">Citas, recordatorios por WhatsApp y teleconsultas están en la app de RaldaRix para Windows. Los datos de sus pacientes se quedan en su computadora o celular: esta web no los guarda.</p>\n");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "stage-actions");
        b.OpenElement(14, "a");
        b.AddAttribute(15, "class", "btn primary big glow");
        b.AddAttribute(16, "href", "descargar");
        AddIcon(b, 17, "download");
        b.AddContent(19, " Descargar la app");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderBoard(RenderTreeBuilder b)
    {
        // One store snapshot feeds both the pending count and the grouping into days, so the
        // banner and the board always agree.
        IReadOnlyList<Appointment> all = Store.All();
        List<Appointment> pending = AgendaLogic.PendingReminders(all, Now);
        List<AgendaDay> days = AgendaLogic.GroupByDay(all, _from, To, Today);

        b.OpenElement(20, "header");
        b.AddAttribute(21, "class", "stage-head");
        b.OpenElement(22, "span");
        b.AddAttribute(23, "class", "eyebrow");
        AddIcon(b, 24, "calendar");
        b.AddContent(26, " ");
        b.AddContent(27, Clinic ? "HCE · Clínica" : "Mi consultorio");
        b.CloseElement();
        b.AddMarkupContent(28, "\n");
        b.AddMarkupContent(29, "<h1>Agenda</h1>\n");
        b.OpenElement(30, "p");
        b.AddAttribute(31, "class", "stage-sub");
        b.AddContent(32, Clinic
            ? "Las citas de la clínica: el día de la cita se admite al paciente o se inicia su teleconsulta, y todo queda en su historia."
            : "Sus citas, recordatorios por WhatsApp y teleconsultas.");
        b.CloseElement();
        b.AddMarkupContent(33, "\n");
        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "stage-actions");
        OpenButton(b, 36, "btn primary big glow", NewAppointment);
        AddIcon(b, 40, "plus");
        b.AddContent(42, " Nueva cita");
        b.CloseElement();
        b.AddMarkupContent(43, "\n");
        OpenButton(b, 44, "btn", OpenTemplates);
        AddIcon(b, 48, "message");
        b.AddContent(50, " Mensajes");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // A storage problem reported by the store stays visible until "Entendido" calls
        // `ClearProblem`.
        string? problem = Store.Problem;
        if (problem != null)
        {
            b.OpenElement(51, "div");
            b.AddAttribute(52, "class", "alert note ag-gap");
            b.AddAttribute(53, "role", "alert");
            AddIcon(b, 54, "alert");
            b.AddContent(56, " ");
            b.OpenElement(57, "div");
            b.AddContent(58, problem);
            b.CloseElement();
            b.AddContent(59, " ");
            OpenButton(b, 60, "btn small ghost", new Action(Store.ClearProblem));
            b.AddContent(64, "Entendido");
            b.CloseElement();
            b.CloseElement();
        }

        // The board shows `_say` only while no sheet is open. Sheets show it themselves, so a
        // message appears in one place at most.
        if (_say != null && _sheet == Sheet.None)
        {
            AddSay(b, 65, " ag-gap");
        }

        // The banner lists the first three first names and adds an ellipsis when more are pending.
        // For example, five pending show three names followed by "…".
        if (pending.Count > 0)
        {
            OpenButton(b, 73, "ag-pending glass strong", OpenPending);
            b.OpenElement(77, "span");
            b.AddAttribute(78, "class", "chip-ico grad");
            AddIcon(b, 79, "bell");
            b.CloseElement();
            b.AddMarkupContent(81, "\n");
            b.OpenElement(82, "span");
            b.AddAttribute(83, "class", "ag-pending-text");
            b.OpenElement(84, "b");
            b.AddContent(85, PendingTitle(pending.Count));
            b.CloseElement();
            b.AddMarkupContent(86, "\n");
            b.OpenElement(87, "span");
            b.AddAttribute(88, "class", "small muted");
            b.AddContent(89, string.Join(", ", pending.Take(3).Select(p => MessageTemplates.FirstName(p.PatientName))));
            b.AddContent(90, pending.Count > 3 ? "…" : "");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(91, "\n");
            b.OpenElement(92, "span");
            b.AddAttribute(93, "class", "btn primary small ag-pending-go");
            b.AddContent(94, "Enviar recordatorios ");
            AddIcon(b, 95, "arrow");
            b.CloseElement();
            b.CloseElement();
        }

        RenderWeekNav(b);

        // Grouping returned no day at all. The text tells apart an empty agenda from a week that
        // merely has nothing in it.
        if (days.Count == 0)
        {
            b.OpenElement(141, "div");
            b.AddAttribute(142, "class", "hist-empty ag-empty");
            b.OpenComponent<DokiRobot>(143);
            b.AddComponentParameter(144, "Size", 88);
            b.CloseComponent();
            b.AddMarkupContent(145, "\n");
            b.OpenElement(146, "h2");
            b.AddContent(147, all.Count == 0 ? "Aún no tiene citas" : "No hay citas en estos días");
            b.CloseElement();
            b.AddMarkupContent(148, "\n");
            b.OpenElement(149, "p");
            b.AddAttribute(150, "class", "muted");
            b.AddContent(151, all.Count == 0
                ? "Anote aquí a sus pacientes. RaldaRix le ayuda a recordarles la cita por WhatsApp, con un clic."
                : AgendaLogic.RangeLabel(_from, To, Today) + ": sin citas.");
            b.CloseElement();
            b.AddMarkupContent(152, "\n");
            OpenButton(b, 153, "btn primary glow", NewAppointment);
            AddIcon(b, 157, "plus");
            b.AddContent(159, " Nueva cita");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            // Today falls inside the window but no group is for today, so a note says today is
            // free while the other days still render.
            if (_from <= Today && Today <= To && days.All(d => d.Day != Today))
            {
                b.OpenElement(160, "p");
                b.AddAttribute(161, "class", "ag-today-empty small muted");
                AddIcon(b, 162, "calendar");
                b.AddContent(164, " Hoy no tiene citas.");
                b.CloseElement();
            }
            foreach (AgendaDay day in days)
            {
                RenderDay(b, day);
            }
        }

        b.OpenElement(236, "p");
        b.AddAttribute(237, "class", "hist-where small muted");
        AddIcon(b, 238, "lock");
        b.AddMarkupContent(240, " Se guarda solo en este equipo. Nada se envía solo: usted pulsa Enviar en su WhatsApp o su correo.");
        b.CloseElement();
    }

    private void RenderWeekNav(RenderTreeBuilder b)
    {
        b.OpenElement(97, "div");
        b.AddAttribute(98, "class", "ag-nav");
        b.AddAttribute(99, "role", "group");
        b.AddAttribute(100, "aria-label", "Semana");
        b.OpenElement(101, "button");
        b.AddAttribute(102, "type", "button");
        b.AddAttribute(103, "class", "btn ghost ag-arrow");
        b.AddAttribute(104, "title", "Semana anterior");
        b.AddAttribute(105, "aria-label", "Semana anterior");
        // The arrows shift the window a whole week back or forward and clear any message.
        b.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(-7)));
        b.OpenComponent<Icon>(107);
        b.AddComponentParameter(108, "Name", "arrow");
        b.AddComponentParameter(109, "Class", "flip");
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(110, "\n");
        b.OpenElement(111, "b");
        b.AddAttribute(112, "class", "ag-range");
        b.AddContent(113, AgendaLogic.RangeLabel(_from, To, Today));
        b.CloseElement();
        b.AddMarkupContent(114, "\n");
        b.OpenElement(115, "button");
        b.AddAttribute(116, "type", "button");
        b.AddAttribute(117, "class", "btn ghost ag-arrow");
        b.AddAttribute(118, "title", "Semana siguiente");
        b.AddAttribute(119, "aria-label", "Semana siguiente");
        b.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(7)));
        AddIcon(b, 121, "arrow");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(123, "\n");

        b.OpenElement(124, "div");
        b.AddAttribute(125, "class", "ag-nav-sub");
        // "Volver a hoy" appears only when the window does not start today.
        if (_from != Today)
        {
            OpenButton(b, 126, "pill", GoToday);
            AddIcon(b, 130, "calendar");
            b.AddContent(132, " Volver a hoy");
            b.CloseElement();
        }
        b.OpenElement(133, "label");
        b.AddAttribute(134, "class", "ag-date");
        b.AddMarkupContent(135, "<span>Ir a una fecha</span>\n");
        b.OpenElement(136, "input");
        b.AddAttribute(137, "type", "date");
        // The value uses the same "yyyy-MM-dd" format that `OnPickDate` parses, and that the date
        // input expects.
        b.AddAttribute(138, "value", _from.ToString("yyyy-MM-dd"));
        b.AddAttribute(139, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPickDate));
        b.AddAttribute(140, "aria-label", "Ir a una fecha");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderDay(RenderTreeBuilder b, AgendaDay day)
    {
        b.OpenElement(165, "section");
        b.AddAttribute(166, "class", "ag-day");
        b.AddAttribute(167, "aria-label", day.Label);
        // Keyed by date, so moving between weeks reuses or drops whole day sections instead of
        // patching them in place.
        b.SetKey(day.Day);
        b.OpenElement(168, "h2");
        b.AddAttribute(169, "class", "ag-day-head " + (day.Day == Today ? "today" : ""));
        b.AddContent(170, day.Header);
        b.CloseElement();
        b.AddMarkupContent(171, "\n");
        b.OpenElement(172, "div");
        b.AddAttribute(173, "class", "ag-list");
        // The running index feeds the card's `--i` style variable and restarts at 0 for each day.
        int index = 0;
        foreach (Appointment a in day.Items)
        {
            RenderCard(b, a, index++);
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Una cita en el tablero, con sus botones rápidos.</summary>
    private void RenderCard(RenderTreeBuilder b, Appointment a, int index)
    {
        (string Text, bool Due)? line = AgendaUi.CardLine(a, Now);
        // "Past" is measured from the end, so an appointment in progress still counts as current.
        bool past = a.End < Now;

        b.OpenElement(174, "article");
        // Cancelled appointments and open appointments that have already ended get their own
        // classes. Both can appear in the string, and an empty one leaves only spaces.
        b.AddAttribute(175, "class", "ag-item " + (a.Status == AppointmentStatus.Cancelada ? "cancelled" : "") + " " + (past && a.IsOpen ? "past" : ""));
        b.AddAttribute(176, "style", "--i:" + index);
        b.SetKey(a.Id);

        OpenButton(b, 177, "ag-open", () => Open(a));
        b.AddAttribute(181, "aria-label", "Ver la cita de " + a.PatientName + " a las " + a.Start.ToString("HH:mm"));
        b.OpenElement(182, "span");
        b.AddAttribute(183, "class", "ag-time");
        b.OpenElement(184, "b");
        b.AddContent(185, a.Start.ToString("HH:mm"));
        b.CloseElement();
        b.OpenElement(186, "span");
        b.AddContent(187, a.DurationMinutes);
        b.AddContent(188, " min");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(189, "\n");
        b.OpenElement(190, "span");
        b.AddAttribute(191, "class", "ag-main");
        b.OpenElement(192, "b");
        b.AddAttribute(193, "class", "ag-name");
        b.AddContent(194, a.PatientName);
        b.CloseElement();
        b.AddMarkupContent(195, "\n");
        b.OpenElement(196, "span");
        b.AddAttribute(197, "class", "ag-meta");
        AddIcon(b, 198, a.IsTeleconsult ? "video" : "user");
        b.AddContent(200, " ");
        b.AddContent(201, Modality(a));
        // The professional's name is added only in the clinic view with more than one professional
        // and clinic data on the appointment, because with a single professional it would add
        // nothing.
        b.AddContent(202, Clinic && _professionals.Count > 1 && a.Clinic is { } clinic
            ? " · con " + MessageTemplates.DoctorText(clinic.Professional)
            : "");
        b.CloseElement();
        if (line is { } l)
        {
            b.OpenElement(203, "span");
            b.AddAttribute(204, "class", "ag-line " + (l.Due ? "due" : ""));
            AddIcon(b, 205, l.Due ? "bell" : "message");
            b.AddContent(207, " ");
            b.AddContent(208, l.Text);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(209, "\n");
        b.OpenElement(210, "span");
        b.AddAttribute(211, "class", "ag-badges");
        b.OpenElement(212, "span");
        b.AddAttribute(213, "class", "badge " + AgendaUi.StatusClass(a.Status));
        b.AddContent(214, Appointment.StatusLabel(a.Status));
        b.CloseElement();
        if (!Clinic && a.IsClinic)
        {
            b.AddMarkupContent(215, "<span class=\"badge brand\" title=\"Cita dada desde la historia clínica (HCE)\">HCE</span>");
        }
        if (a.IsOpen && a.NeedsConsent)
        {
            b.AddMarkupContent(216, "<span class=\"badge bad\">Falta consentimiento</span>");
        }
        b.CloseElement();
        b.CloseElement();

        // Quick actions show for open appointments that are still ahead, or for teleconsults that
        // have not ended. A teleconsult that has started can still be joined.
        if (a.IsOpen && (a.Start > Now || (a.IsTeleconsult && !past)))
        {
            b.OpenElement(217, "div");
            b.AddAttribute(218, "class", "ag-quick");
            // A WhatsApp call needs a phone number. Any other call needs either the built-in video
            // or a saved link.
            bool canCall = a.IsWhatsAppCall ? a.Phone != null : a.IsRaldaRixCall || a.VideoLink != null;
            // The start button appears only on the appointment's own day, and it is disabled while
            // a clinic teleconsult is being started.
            if (a.IsTeleconsult && DateOnly.FromDateTime(a.Start) == Today && canCall)
            {
                b.OpenElement(219, "button");
                b.AddAttribute(220, "type", "button");
                b.AddAttribute(221, "class", "btn small primary");
                b.AddAttribute(222, "disabled", _starting);
                b.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCall(a)));
                AddIcon(b, 224, "video");
                b.AddContent(226, " ");
                b.AddContent(227, Clinic && a.IsRaldaRixCall ? "Iniciar teleconsulta" : "Iniciar videollamada");
                b.CloseElement();
            }
            // The quick WhatsApp button needs a phone, a future start and opt-in. The suggested
            // kind is computed at render time and captured by the click handler.
            if (a.Phone != null && a.Start > Now && a.RemindersOptIn)
            {
                MessageKind kind = AgendaLogic.SuggestedKind(a, Now);
                OpenButton(b, 228, "btn small", () => QuickWhatsApp(a, kind));
                AddIcon(b, 232, "message");
                b.AddContent(234, " ");
                b.AddContent(235, AgendaUi.QuickWhatsApp(kind));
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderSheets(RenderTreeBuilder b)
    {
        b.OpenComponent<ImmersiveSheet>(242);
        // The editor sheet opens only when a form exists, so a stale `Edit` value with a null form
        // stays closed.
        b.AddComponentParameter(243, "Open", _sheet == Sheet.Edit && _form != null);
        b.AddComponentParameter(244, "OnClose", EventCallback.Factory.Create(this, CloseSheet));
        b.AddComponentParameter(245, "Class", "wide");
        b.AddComponentParameter(246, "Kicker", _editing == null ? "Agenda" : _rescheduling ? "Reprogramar" : "Editar");
        b.AddComponentParameter(247, "Title", _editing == null ? "Nueva cita" : _editing.PatientName);
        b.AddComponentParameter(248, "ChildContent", (RenderFragment)RenderEditor);
        b.CloseComponent();
        b.AddMarkupContent(257, "\n\n");

        Appointment? detail = Detail;
        b.OpenComponent<ImmersiveSheet>(258);
        b.AddComponentParameter(259, "Open", _sheet == Sheet.Detail && detail != null);
        b.AddComponentParameter(260, "OnClose", EventCallback.Factory.Create(this, CloseSheet));
        b.AddComponentParameter(261, "Class", "wide");
        // The detail kicker reads like "day label · time". It is null while there is no
        // appointment.
        b.AddComponentParameter(262, "Kicker", detail == null
            ? null
            : AgendaLogic.DayLabel(DateOnly.FromDateTime(detail.Start), Today) + " · " + MessageTemplates.TimeText(detail.Start));
        b.AddComponentParameter(263, "Title", detail?.PatientName);
        b.AddComponentParameter(264, "ChildContent", (RenderFragment)RenderDetail);
        b.CloseComponent();
        b.AddMarkupContent(693, "\n\n");

        b.OpenComponent<ImmersiveSheet>(694);
        b.AddComponentParameter(695, "Open", _sheet == Sheet.Gate && GateAppointment != null);
        // Closing the gate does not close everything. It returns to the detail sheet of the same
        // appointment.
        b.AddComponentParameter(696, "OnClose", EventCallback.Factory.Create(this, () => Open(GateAppointment!)));
        b.AddComponentParameter(697, "Kicker", "Teleconsulta");
        b.AddComponentParameter(698, "Title", "Falta el consentimiento del paciente");
        b.AddComponentParameter(699, "ChildContent", (RenderFragment)RenderGate);
        b.CloseComponent();
        b.AddMarkupContent(739, "\n\n");

        b.OpenComponent<ImmersiveSheet>(740);
        // The pending sheet's title is recomputed from the store on every render, so the count
        // drops as reminders are sent.
        b.AddComponentParameter(741, "Open", _sheet == Sheet.Pending);
        b.AddComponentParameter(742, "OnClose", EventCallback.Factory.Create(this, CloseSheet));
        b.AddComponentParameter(743, "Class", "wide");
        b.AddComponentParameter(744, "Kicker", "Recordatorios");
        b.AddComponentParameter(745, "Title", PendingTitle(PendingNow().Count));
        b.AddComponentParameter(746, "ChildContent", (RenderFragment)RenderPending);
        b.CloseComponent();
        b.AddMarkupContent(819, "\n\n");

        b.OpenComponent<ImmersiveSheet>(820);
        b.AddComponentParameter(821, "Open", _sheet == Sheet.Templates);
        b.AddComponentParameter(822, "OnClose", EventCallback.Factory.Create(this, CloseSheet));
        b.AddComponentParameter(823, "Class", "wide");
        b.AddComponentParameter(824, "Kicker", "Agenda");
        b.AddComponentParameter(825, "Title", "Mensajes a sus pacientes");
        // The templates editor is instantiated only while its sheet is open, so its state is
        // rebuilt each time it opens.
        b.AddComponentParameter(826, "ChildContent", (RenderFragment)(content =>
        {
            if (_sheet == Sheet.Templates)
            {
                content.OpenComponent<MessageTemplatesEditor>(827);
                content.CloseComponent();
            }
        }));
        b.CloseComponent();
    }

    private void RenderEditor(RenderTreeBuilder b)
    {
        // Nothing is drawn without a form, which happens after save or close.
        if (_form == null)
        {
            return;
        }
        b.OpenComponent<AppointmentEditor>(249);
        b.AddComponentParameter(250, "Form", _form);
        b.AddComponentParameter(251, "Existing", _editing);
        b.AddComponentParameter(252, "Tried", _tried);
        b.AddComponentParameter(253, "OnSave", EventCallback.Factory.Create(this, SaveForm));
        b.AddComponentParameter(254, "OnCancel", EventCallback.Factory.Create(this, CloseSheet));
        b.AddComponentParameter(255, "ClinicMode", Clinic);
        b.AddComponentParameter(256, "Professionals", _professionals);
        b.CloseComponent();
    }

    private void RenderDetail(RenderTreeBuilder b)
    {
        // The appointment may have been deleted since the sheet opened, in which case the sheet
        // renders empty.
        Appointment? a = Detail;
        if (a == null)
        {
            return;
        }
        RenderFacts(b, a);
        if (_detailNote != null)
        {
            b.OpenElement(330, "div");
            b.AddAttribute(331, "class", "alert ok");
            b.AddAttribute(332, "role", "status");
            AddIcon(b, 333, "check");
            b.AddContent(335, " ");
            b.OpenElement(336, "div");
            b.AddContent(337, _detailNote);
            b.CloseElement();
            b.CloseElement();
        }
        // Only the detail sheet shows the shared message here, so the board or other sheets do not
        // repeat it.
        if (_say != null && _sheet == Sheet.Detail)
        {
            AddSay(b, 338, "");
        }
        // The teleconsult section is hidden for cancelled appointments, while the status and
        // attend sections follow their own rules.
        if (a.IsTeleconsult && a.Status != AppointmentStatus.Cancelada)
        {
            RenderTeleconsult(b, a);
        }
        RenderAttend(b, a);
        // Messages are offered while `IsOpen` is true, or after cancellation so the patient can be
        // told.
        if (a.IsOpen || a.Status == AppointmentStatus.Cancelada)
        {
            b.OpenComponent<AppointmentMessages>(573);
            b.AddComponentParameter(574, "A", a);
            b.AddComponentParameter(575, "Kind", _kind);
            // Keeps the user's kind choice across re-renders. `Open` resets it to the suggestion.
            b.AddComponentParameter(576, "KindChanged", EventCallback.Factory.Create<MessageKind>(this, kind => { _kind = kind; }));
            b.CloseComponent();
        }
        RenderStatus(b, a);
    }

    private void RenderFacts(RenderTreeBuilder b, Appointment a)
    {
        b.OpenElement(265, "p");
        b.AddAttribute(266, "class", "ag-when");
        b.OpenElement(267, "span");
        b.AddAttribute(268, "class", "badge " + AgendaUi.StatusClass(a.Status));
        b.AddContent(269, Appointment.StatusLabel(a.Status));
        b.CloseElement();
        b.AddMarkupContent(270, "\n");
        b.OpenElement(271, "span");
        b.AddContent(272, MessageTemplates.DateText(a.Start));
        b.AddMarkupContent(273, " · ");
        b.AddContent(274, MessageTemplates.TimeText(a.Start));
        b.AddContent(275, " a ");
        b.AddContent(276, MessageTemplates.TimeText(a.End));
        b.AddMarkupContent(277, " · ");
        b.AddContent(278, a.DurationMinutes);
        b.AddContent(279, " min");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(280, "\n");

        b.OpenElement(281, "ul");
        b.AddAttribute(282, "class", "ag-facts");
        b.OpenElement(283, "li");
        AddIcon(b, 284, a.IsTeleconsult ? "video" : "user");
        b.AddContent(286, " ");
        // Teleconsults show their channel; in-person appointments show "Presencial" with the place
        // when there is one.
        b.AddContent(287, a.IsTeleconsult ? Modality(a) : "Presencial" + (a.Place == null ? "" : " · " + a.Place));
        b.CloseElement();
        if (a.Phone != null)
        {
            b.OpenElement(288, "li");
            AddIcon(b, 289, "message");
            b.AddContent(291, " ");
            b.AddContent(292, PhoneNumbers.Display(a.Phone));
            b.CloseElement();
        }
        if (a.Email != null)
        {
            b.OpenElement(293, "li");
            AddIcon(b, 294, "mail");
            b.AddContent(296, " ");
            b.AddContent(297, a.Email);
            b.CloseElement();
        }
        // A missing document number is flagged only for teleconsults.
        if (a.Dni != null)
        {
            b.OpenElement(298, "li");
            AddIcon(b, 299, "idcard");
            b.AddContent(301, " Doc. ");
            b.AddContent(302, a.Dni);
            b.CloseElement();
        }
        else if (a.IsTeleconsult)
        {
            b.OpenElement(303, "li");
            b.AddAttribute(304, "class", "ag-warn");
            AddIcon(b, 305, "idcard");
            b.AddContent(307, " Falta el DNI: la receta lo necesita");
            b.CloseElement();
        }
        b.CloseElement();

        // In the clinic view, shows the professional and whether the person is already linked to a
        // patient record, judged by `PatientId`.
        if (Clinic && a.Clinic is { } clinic)
        {
            b.OpenElement(308, "p");
            b.AddAttribute(309, "class", "small muted ag-with");
            AddIcon(b, 310, "stethoscope");
            b.AddContent(312, " Cita con ");
            b.OpenElement(313, "b");
            b.AddContent(314, MessageTemplates.DoctorText(clinic.Professional));
            b.CloseElement();
            b.AddContent(315, clinic.PatientId == null ? " · la persona aún no está unida a una historia" : " · unida a su historia clínica");
            b.CloseElement();
        }

        string? note = a.PrivateNote;
        // Outside the clinic view the note is always shown. In the clinic view it shows for
        // appointments with clinic data, or to a user allowed to manage settings.
        if (note != null && (!Clinic || a.IsClinic || Hce.Can(ClinicAction.ManageSettings)))
        {
            b.OpenElement(316, "p");
            b.AddAttribute(317, "class", "ag-note");
            AddIcon(b, 318, "lock");
            b.AddContent(320, " ");
            b.OpenElement(321, "span");
            b.OpenElement(322, "b");
            b.AddContent(323, Clinic ? "Nota interna:" : "Nota privada:");
            b.CloseElement();
            b.AddContent(324, " ");
            b.AddContent(325, note);
            b.AddContent(326, " ");
            b.OpenElement(327, "span");
            b.AddAttribute(328, "class", "muted");
            b.AddContent(329, Clinic ? "(la ve quien usa la agenda; nunca el paciente)" : "(solo usted la ve)");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
    }

    private void RenderTeleconsult(RenderTreeBuilder b, Appointment a)
    {
        b.OpenElement(346, "section");
        b.AddAttribute(347, "class", "ag-sec");
        b.AddAttribute(348, "aria-label", "Teleconsulta");
        AddSectionHead(b, 349, "video", " Teleconsulta");
        b.AddMarkupContent(354, "\n");
        b.OpenComponent<ConsentPanel>(355);
        b.AddComponentParameter(356, "A", a);
        b.CloseComponent();

        // There are four branches: built-in video, WhatsApp call, saved link being shown, or the
        // link editor. The editor is the fallback when no link is saved or "Cambiar enlace" was
        // pressed.
        if (a.IsRaldaRixCall)
        {
            b.AddMarkupContent(357, "<p class=\"small\">Video en RaldaRix: el paciente entra con el enlace desde su celular, sin instalar nada, y acepta el consentimiento en la misma página antes de que empiece la imagen.</p>");
            string? roomLink = a.VideoLink;
            if (roomLink != null)
            {
                b.OpenElement(358, "p");
                b.AddAttribute(359, "class", "ag-linkline");
                AddIcon(b, 360, "link");
                b.AddContent(362, " ");
                b.OpenElement(363, "span");
                b.AddAttribute(364, "class", "mono");
                b.AddContent(365, roomLink);
                b.CloseElement();
                b.CloseElement();
            }
            b.OpenElement(366, "div");
            b.AddAttribute(367, "class", "ag-btns");
            b.OpenElement(368, "button");
            b.AddAttribute(369, "type", "button");
            b.AddAttribute(370, "class", "btn primary glow");
            b.AddAttribute(371, "disabled", _starting);
            b.AddAttribute(372, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCall(a)));
            AddIcon(b, 373, "video");
            b.AddContent(375, " ");
            // Without a room yet, the same `StartCall` creates one. The label only reflects which
            // of the two will happen.
            b.AddContent(376, a.Room == null ? "Crear sala y entrar" : "Entrar a la sala");
            b.CloseElement();
            if (roomLink != null)
            {
                OpenButton(b, 377, "btn ghost", () => CopyText(roomLink, "Enlace copiado."));
                AddIcon(b, 381, "copy");
                b.AddContent(383, " Copiar enlace");
                b.CloseElement();
            }
            b.CloseElement();
        }
        else if (a.IsWhatsAppCall)
        {
            b.AddMarkupContent(384, "<p class=\"small\">Videollamada por WhatsApp: a la hora de la cita se abre el chat del paciente; toque el ícono de la cámara para llamarlo.</p>\n");
            b.OpenElement(385, "div");
            b.AddAttribute(386, "class", "ag-btns");
            b.OpenElement(387, "button");
            b.AddAttribute(388, "type", "button");
            b.AddAttribute(389, "class", "btn primary glow");
            // A WhatsApp call with no phone disables the button and shows a hint to add the
            // number.
            b.AddAttribute(390, "disabled", a.Phone == null);
            b.AddAttribute(391, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCall(a)));
            AddIcon(b, 392, "video");
            b.AddContent(394, " Iniciar videollamada");
            b.CloseElement();
            b.CloseElement();
            if (a.Phone == null)
            {
                b.AddMarkupContent(395, "<p class=\"ag-warn small\">Falta el celular del paciente: agréguelo con «Editar».</p>");
            }
        }
        else if (a.VideoLink is string link && !_changingLink)
        {
            b.OpenElement(396, "p");
            b.AddAttribute(397, "class", "ag-linkline");
            AddIcon(b, 398, "link");
            b.AddContent(400, " ");
            b.OpenElement(401, "span");
            b.AddAttribute(402, "class", "mono");
            b.AddContent(403, link);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(404, "\n");
            b.OpenElement(405, "div");
            b.AddAttribute(406, "class", "ag-btns");
            OpenButton(b, 407, "btn primary glow", () => StartCall(a));
            AddIcon(b, 411, "video");
            b.AddContent(413, " Iniciar videollamada");
            b.CloseElement();
            b.AddMarkupContent(414, "\n");
            OpenButton(b, 415, "btn ghost", () => CopyText(link, "Enlace copiado."));
            AddIcon(b, 419, "copy");
            b.AddContent(421, " Copiar enlace");
            b.CloseElement();
            b.AddMarkupContent(422, "\n");
            // Pressing "Cambiar enlace" prefills the input with the current link and sets the
            // flag, so the next render shows the editor branch.
            OpenButton(b, 423, "btn ghost", () =>
            {
                _changingLink = true;
                _linkInput = link;
            });
            b.AddContent(427, "Cambiar enlace");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(428, "div");
            b.AddAttribute(429, "class", "ag-link-row");
            b.OpenElement(430, "input");
            b.AddAttribute(431, "placeholder", "https://meet.google.com/…");
            b.AddAttribute(432, "aria-label", "Enlace de la videollamada");
            b.AddAttribute(433, "autocomplete", "off");
            b.AddAttribute(434, "inputmode", "url");
            // A hand-written two-way binding: `value` comes from `_linkInput`, and `oninput`
            // writes every keystroke back to it.
            b.AddAttribute(435, "value", BindConverter.FormatValue(_linkInput));
            b.AddAttribute(436, "oninput", EventCallback.Factory.CreateBinder(this, value => _linkInput = value!, _linkInput));
            // Tells the renderer that the `oninput` binder updates `value`, so its copy of the
            // attribute stays in step with what the browser shows.
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(437, "\n");
            b.OpenElement(438, "button");
            b.AddAttribute(439, "type", "button");
            b.AddAttribute(440, "class", "btn");
            // Save stays disabled until `Normalize` accepts the text. The click normalizes again
            // and stores that result, not the raw input.
            b.AddAttribute(441, "disabled", VideoLinks.Normalize(_linkInput) == null);
            b.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLink(a, VideoLinks.Normalize(_linkInput))));
            b.AddContent(443, "Guardar enlace");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(444, "\n");
            b.OpenElement(445, "p");
            b.AddAttribute(446, "class", "small muted");
            b.AddContent(447, "Puede usar Google Meet gratis: en meet.google.com cree una reunión y pegue aquí el enlace.");
            b.CloseElement();
        }

        b.OpenElement(448, "details");
        b.AddAttribute(449, "class", "ag-notes");
        b.OpenElement(450, "summary");
        AddIcon(b, 451, "info");
        b.AddContent(453, " Antes de una teleconsulta");
        b.CloseElement();
        b.AddMarkupContent(454, "\n");
        b.OpenElement(455, "ul");
        b.OpenElement(456, "li");
        b.AddContent(457, "Su establecimiento debe tener la telesalud registrada en RENIPRESS (SUSALUD).");
        b.CloseElement();
        b.OpenElement(458, "li");
        b.AddContent(459, "El Código de Ética del CMP desaconseja la teleconsulta si no tiene acceso a la historia clínica del paciente (por ejemplo, la primera vez con un paciente que no conoce), salvo emergencia.");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Once an emergency has been recorded, its timestamp stays visible in the teleconsult
        // section.
        if (a.EmergencyWithoutConsentAt is DateTime at)
        {
            b.OpenElement(460, "p");
            b.AddAttribute(461, "class", "small ag-warn");
            AddIcon(b, 462, "alert");
            b.AddContent(464, " Atendida como emergencia sin consentimiento (");
            b.AddContent(465, at.ToString("dd/MM HH:mm"));
            b.AddContent(466, ").");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderAttend(RenderTreeBuilder b, Appointment a)
    {
        // Cancelled appointments offer no way to attend them.
        if (a.Status == AppointmentStatus.Cancelada)
        {
            return;
        }
        if (Clinic)
        {
            b.OpenElement(467, "section");
            b.AddAttribute(468, "class", "ag-sec");
            b.AddAttribute(469, "aria-label", "Atender en la historia clínica");
            AddSectionHead(b, 470, "stethoscope", " Atender");
            b.AddMarkupContent(475, "\n");
            b.OpenElement(476, "div");
            b.AddAttribute(477, "class", "ag-btns");
            // In the clinic view, built-in video teleconsults have no admit button; the
            // explanatory text says starting the teleconsult opens the care instead.
            if (!a.IsRaldaRixCall)
            {
                OpenButton(b, 478, "btn", () => Admit(a));
                AddIcon(b, 482, "plus");
                b.AddContent(484, " Admitir al paciente");
                b.CloseElement();
            }
            // "Ver su historia" appears only with permission to view clinical records.
            if (Hce.Can(ClinicAction.ViewClinicalRecord))
            {
                OpenButton(b, 485, "btn", () => OpenRecord(a));
                AddIcon(b, 489, "users");
                b.AddContent(491, " Ver su historia");
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(492, "\n");
            b.OpenElement(493, "p");
            b.AddAttribute(494, "class", "small muted");
            b.AddContent(495, a.IsRaldaRixCall
                ? "Al iniciar la teleconsulta se abre su atención: la receta, el descanso, el consentimiento y los archivos quedan en su historia."
                : "«Admitir» lo pone en las atenciones del día. Si la persona aún no está en la historia, se registra ahí mismo con su documento.");
            b.CloseElement();
            b.CloseElement();
        }
        else if (a.IsClinic)
        {
            b.OpenElement(496, "section");
            b.AddAttribute(497, "class", "ag-sec");
            b.AddAttribute(498, "aria-label", "Atender");
            AddSectionHead(b, 499, "stethoscope", " Atender");
            b.AddMarkupContent(504, "\n");
            b.AddMarkupContent(505, "<p class=\"small\">Esta cita se dio desde la historia clínica (HCE): se atiende allí, para que la atención y sus documentos queden en la historia del paciente.</p>\n");
            b.OpenElement(506, "div");
            b.AddAttribute(507, "class", "ag-btns");
            b.OpenElement(508, "a");
            b.AddAttribute(509, "class", "btn");
            b.AddAttribute(510, "href", "clinica/agenda");
            AddIcon(b, 511, "hospital");
            b.AddContent(513, " Abrir la agenda de la HCE");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(514, "section");
            b.AddAttribute(515, "class", "ag-sec");
            b.AddAttribute(516, "aria-label", "Atender");
            AddSectionHead(b, 517, "pen", " Atender");
            b.AddMarkupContent(522, "\n");
            b.OpenElement(523, "div");
            b.AddAttribute(524, "class", "ag-btns");
            // Both buttons go through `MakeDocument`, which may stop at the consent gate or at a
            // replace confirmation first.
            OpenButton(b, 525, "btn", () => MakeDocument(a, prescription: true));
            AddIcon(b, 529, "rx");
            b.AddContent(531, " Hacer receta");
            b.CloseElement();
            b.AddMarkupContent(532, "\n");
            OpenButton(b, 533, "btn", () => MakeDocument(a, prescription: false));
            AddIcon(b, 537, "bed");
            b.AddContent(539, " Hacer descanso");
            b.CloseElement();
            b.CloseElement();
            // Shown when `MakeDocument` found an unfinished draft of that type belonging to
            // another appointment.
            if (_confirm is "rx" or "leave")
            {
                RenderReplaceConfirm(b, a);
            }
            b.OpenElement(566, "p");
            b.AddAttribute(567, "class", "small muted");
            b.AddContent(568, "Se abre con el nombre");
            b.AddContent(569, a.Dni == null ? "" : " y el documento");
            b.AddContent(570, " del paciente ya escritos");
            b.AddContent(571, a.IsTeleconsult ? "; el PDF dirá «Atención por teleconsulta»" : "");
            b.AddContent(572, ".");
            b.CloseElement();
            b.CloseElement();
        }
    }

    /// <summary>Pregunta antes de reemplazar una receta o un descanso a medio llenar.</summary>
    private void RenderReplaceConfirm(RenderTreeBuilder b, Appointment a)
    {
        // The same confirmation serves both document types. `_confirm` decides whether it talks
        // about the prescription draft or the sick-leave draft.
        bool rx = _confirm == "rx";
        b.OpenElement(540, "div");
        b.AddAttribute(541, "class", "alert note ag-confirm");
        AddIcon(b, 542, "alert");
        b.AddMarkupContent(544, "\n");
        b.OpenElement(545, "div");
        b.AddMarkupContent(546, "\nTiene ");
        b.AddContent(547, rx ? "una receta" : "un descanso");
        b.AddContent(548, " a medio llenar");
        // The draft's patient name is shown trimmed in parentheses, or left out when empty.
        string? patient = rx ? Drafts.Rx.Patient : Drafts.Leave.Patient;
        b.AddContent(549, !string.IsNullOrEmpty(patient) ? " (" + patient.Trim() + ")" : "");
        b.AddMarkupContent(550, ".\nSi sigue, se reemplaza por uno nuevo para ");
        b.AddContent(551, a.PatientName);
        b.AddMarkupContent(552, ".\n");
        b.OpenElement(553, "div");
        b.AddAttribute(554, "class", "row ag-confirm-row");
        // "Sí" calls `StartDocument` directly, skipping `MakeDocument`'s draft checks, so the
        // other draft is replaced.
        OpenButton(b, 555, "btn small primary", () => StartDocument(a, rx));
        b.AddMarkupContent(559, "Sí, empezar de nuevo");
        b.CloseElement();
        b.AddMarkupContent(560, "\n");
        OpenButton(b, 561, "btn small ghost", () => { _confirm = null; });
        b.AddContent(565, "No");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderStatus(RenderTreeBuilder b, Appointment a)
    {
        b.OpenElement(577, "section");
        b.AddAttribute(578, "class", "ag-sec");
        b.AddAttribute(579, "aria-label", "Estado de la cita");
        AddSectionHead(b, 580, "check", " Estado");
        b.AddMarkupContent(585, "\n");
        b.OpenElement(586, "div");
        b.AddAttribute(587, "class", "ag-btns");
        // "Confirmó" is offered only from Programada. Open appointments can be marked Atendida or
        // No asistió. Any other status can be returned to Programada.
        if (a.Status == AppointmentStatus.Programada)
        {
            OpenButton(b, 588, "btn", () => SetStatus(a, AppointmentStatus.Confirmada));
            AddIcon(b, 592, "check");
            b.AddMarkupContent(594, " Confirmó");
            b.CloseElement();
        }
        if (a.IsOpen)
        {
            OpenButton(b, 595, "btn", () => SetStatus(a, AppointmentStatus.Atendida));
            AddIcon(b, 599, "check");
            b.AddContent(601, " Atendida");
            b.CloseElement();
            b.AddMarkupContent(602, "\n");
            OpenButton(b, 603, "btn", () => SetStatus(a, AppointmentStatus.NoAsistio));
            AddIcon(b, 607, "x");
            b.AddMarkupContent(609, " No asistió");
            b.CloseElement();
        }
        else
        {
            OpenButton(b, 610, "btn", () => SetStatus(a, AppointmentStatus.Programada));
            b.AddMarkupContent(614, "Volver a «Programada»");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(615, "\n");

        b.OpenElement(616, "div");
        b.AddAttribute(617, "class", "ag-btns");
        // Reprogramar and Editar open the same editor; the flag only changes the sheet's kicker
        // text.
        OpenButton(b, 618, "btn ghost", () => Edit(a, reschedule: true));
        AddIcon(b, 622, "calendar");
        b.AddContent(624, " Reprogramar");
        b.CloseElement();
        b.AddMarkupContent(625, "\n");
        OpenButton(b, 626, "btn ghost", () => Edit(a, reschedule: false));
        AddIcon(b, 630, "pen");
        b.AddContent(632, " Editar");
        b.CloseElement();
        // Cancel is hidden once cancelled, but Borrar is always available. Each button only sets
        // `_confirm`, and the action runs from the inline confirmation below.
        if (a.Status != AppointmentStatus.Cancelada)
        {
            OpenButton(b, 633, "btn ghost danger", () => { _confirm = "cancel"; });
            AddIcon(b, 637, "x");
            b.AddContent(639, " Cancelar cita");
            b.CloseElement();
        }
        OpenButton(b, 640, "btn ghost danger", () => { _confirm = "delete"; });
        AddIcon(b, 644, "trash");
        b.AddContent(646, " Borrar");
        b.CloseElement();
        b.CloseElement();

        // Cancel keeps the appointment with status Cancelada. Delete removes it from the store.
        if (_confirm == "cancel")
        {
            b.OpenElement(647, "div");
            b.AddAttribute(648, "class", "alert note ag-confirm");
            AddIcon(b, 649, "alert");
            b.AddMarkupContent(651, "\n");
            b.OpenElement(652, "div");
            b.AddMarkupContent(653, "\n¿Cancelar la cita de ");
            b.AddContent(654, a.PatientName);
            b.AddMarkupContent(655, "? Queda en la agenda como «Cancelada» y luego puede avisarle.\n");
            b.OpenElement(656, "div");
            b.AddAttribute(657, "class", "row ag-confirm-row");
            OpenButton(b, 658, "btn small danger", () => Cancel(a));
            b.AddMarkupContent(662, "Sí, cancelar");
            b.CloseElement();
            b.AddMarkupContent(663, "\n");
            OpenButton(b, 664, "btn small ghost", () => { _confirm = null; });
            b.AddContent(668, "No");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        if (_confirm == "delete")
        {
            b.OpenElement(669, "div");
            b.AddAttribute(670, "class", "alert note ag-confirm");
            AddIcon(b, 671, "alert");
            b.AddMarkupContent(673, "\n");
            b.OpenElement(674, "div");
            b.AddMarkupContent(675, "\n¿Borrar la cita de ");
            b.AddContent(676, a.PatientName);
            b.AddMarkupContent(677, "? Se quita de la agenda de este equipo, con su consentimiento y sus mensajes, y no se puede deshacer. Si solo no vendrá, mejor use «Cancelar cita».\n");
            b.OpenElement(678, "div");
            b.AddAttribute(679, "class", "row ag-confirm-row");
            OpenButton(b, 680, "btn small danger", () => Delete(a));
            AddIcon(b, 684, "trash");
            b.AddMarkupContent(686, " Sí, borrar");
            b.CloseElement();
            b.AddMarkupContent(687, "\n");
            OpenButton(b, 688, "btn small ghost", () => { _confirm = null; });
            b.AddContent(692, "No");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderGate(RenderTreeBuilder b)
    {
        // `GateAppointment` is the same lookup as `Detail`, so the gate closes itself if the
        // appointment disappears.
        Appointment? g = GateAppointment;
        if (g == null)
        {
            return;
        }
        b.OpenElement(700, "p");
        b.AddContent(701, "La norma de telesalud (NTS 235-MINSA/DIGTEL/2025) pide el consentimiento escrito del paciente, para la teleconsulta y para el uso de sus datos, antes de atenderlo. Solo una emergencia lo exceptúa.");
        b.CloseElement();
        b.AddMarkupContent(702, "\n");
        b.OpenElement(703, "p");
        b.AddAttribute(704, "class", "small muted");
        b.AddContent(705, g.PatientName);
        b.AddMarkupContent(706, " · ");
        b.AddContent(707, AgendaUi.ConsentLine(g, Now));
        b.AddMarkupContent(708, ". Pídalo desde la cita (el paciente responde «ACEPTO ");
        // The consent code may be null, in which case nothing is written between the quotation
        // marks.
        b.AddContent(709, g.Consent?.Code);
        b.AddMarkupContent(710, "») o regístrelo si lo firmó en papel.");
        b.CloseElement();
        b.AddMarkupContent(711, "\n");
        b.OpenElement(712, "div");
        b.AddAttribute(713, "class", "ag-btns");
        // `Open` clears `_detailNote`, so the hint has to be set after it.
        OpenButton(b, 714, "btn primary glow", () =>
        {
            Open(g);
            _detailNote = "Pida o registre el consentimiento aquí abajo, en «Teleconsulta».";
        });
        AddIcon(b, 718, "check");
        b.AddContent(720, " Pedir o registrar el consentimiento");
        b.CloseElement();
        b.AddMarkupContent(721, "\n");
        OpenButton(b, 722, "btn ghost", () => Open(g));
        b.AddContent(726, "Volver");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(727, "\n");
        b.OpenElement(728, "div");
        b.AddAttribute(729, "class", "ag-gate-emergency");
        // The emergency path records the time and continues with the interrupted action.
        OpenButton(b, 730, "btn small ghost danger", GateEmergency);
        AddIcon(b, 734, "alert");
        b.AddContent(736, " Es una emergencia: continuar sin consentimiento");
        b.CloseElement();
        b.AddMarkupContent(737, "\n");
        b.AddMarkupContent(738, "<p class=\"small muted\">Queda anotado en la cita, con la hora.</p>");
        b.CloseElement();
    }

    private void RenderPending(RenderTreeBuilder b)
    {
        // Rows include just-handled appointments next to still-pending ones, so the list does not
        // shrink while the user works through it.
        List<Appointment> rows = PendingRows();
        b.OpenElement(747, "p");
        b.AddAttribute(748, "class", "small muted");
        b.AddMarkupContent(749, "Toque WhatsApp en cada paciente: se abre con el recordatorio listo y usted solo pulsa Enviar. Luego vuelva aquí para el siguiente. ");
        b.AddContent(750, "Le recomendamos usar WhatsApp Business (app gratuita) para escribir a sus pacientes.");
        b.CloseElement();
        if (_say != null && _sheet == Sheet.Pending)
        {
            AddSay(b, 751, "");
        }
        // An empty list shows the all-done state and returns early, skipping the list element.
        if (rows.Count == 0)
        {
            b.OpenElement(759, "div");
            b.AddAttribute(760, "class", "hist-empty small-empty");
            b.OpenComponent<DokiRobot>(761);
            b.AddComponentParameter(762, "Size", 72);
            b.CloseComponent();
            b.AddMarkupContent(763, "<p class=\"muted\">¡Listo! Todas las citas de hoy y mañana tienen su recordatorio.</p>");
            b.CloseElement();
            return;
        }
        b.OpenElement(764, "ul");
        b.AddAttribute(765, "class", "ag-plist");
        foreach (Appointment a in rows)
        {
            RenderPendingRow(b, a);
        }
        b.CloseElement();
    }

    private void RenderPendingRow(RenderTreeBuilder b, Appointment a)
    {
        // A row counts as done only if it was handled in this sheet and `AgendaLogic.Reminded`
        // also reports it. An attempt that was not recorded stays actionable.
        bool sent = _sentNow.Contains(a.Id) && AgendaLogic.Reminded(a);
        b.OpenElement(766, "li");
        b.AddAttribute(767, "class", sent ? "sent" : "");
        b.SetKey(a.Id);
        b.OpenElement(768, "span");
        b.AddAttribute(769, "class", "ag-time");
        b.OpenElement(770, "b");
        b.AddContent(771, a.Start.ToString("HH:mm"));
        b.CloseElement();
        b.OpenElement(772, "span");
        b.AddContent(773, AgendaLogic.DayLabel(DateOnly.FromDateTime(a.Start), Today));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(774, "\n");
        b.OpenElement(775, "span");
        b.AddAttribute(776, "class", "ag-main");
        b.OpenElement(777, "b");
        b.AddAttribute(778, "class", "ag-name");
        b.AddContent(779, a.PatientName);
        b.CloseElement();
        b.AddMarkupContent(780, "\n");
        b.OpenElement(781, "span");
        b.AddAttribute(782, "class", "ag-meta");
        string meta;
        // The meta text goes in this priority: the last reminder entry when done, then a call hint
        // without opt-in, then the email address or a missing-contact text without a phone, and
        // otherwise the formatted phone.
        if (sent)
        {
            meta = AgendaUi.LogLine(a.Reminders[a.Reminders.Count - 1]);
        }
        else if (!a.RemindersOptIn)
        {
            meta = "No aceptó mensajes: avísele por llamada";
        }
        else if (a.Phone == null)
        {
            meta = a.Email ?? "Sin celular ni correo";
        }
        else
        {
            meta = PhoneNumbers.Display(a.Phone);
        }
        b.AddContent(783, meta);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(784, "\n");
        b.OpenElement(785, "span");
        b.AddAttribute(786, "class", "ag-plist-btns");
        if (sent)
        {
            b.OpenElement(787, "span");
            b.AddAttribute(788, "class", "badge ok");
            AddIcon(b, 789, "check");
            b.AddContent(791, " Listo");
            b.CloseElement();
        }
        else
        {
            // A send button appears for each contact channel the patient has, and only with
            // opt-in. With opt-in but no contact, the row offers to edit the appointment instead.
            if (a.RemindersOptIn && a.Phone != null)
            {
                OpenButton(b, 792, "btn small primary", () => PendingSend(a, MessageChannel.WhatsApp));
                AddIcon(b, 796, "message");
                b.AddContent(798, " WhatsApp");
                b.CloseElement();
            }
            if (a.RemindersOptIn && a.Email != null)
            {
                OpenButton(b, 799, "btn small", () => PendingSend(a, MessageChannel.Email));
                AddIcon(b, 803, "mail");
                b.AddContent(805, " Correo");
                b.CloseElement();
            }
            if (a.RemindersOptIn && a.Phone == null && a.Email == null)
            {
                OpenButton(b, 806, "btn small", () => Edit(a, reschedule: false));
                AddIcon(b, 810, "pen");
                b.AddContent(812, " Agregar celular");
                b.CloseElement();
            }
            // "Ya le avisé" is always available for rows not yet done. It records the reminder as
            // given through another channel.
            b.OpenElement(813, "button");
            b.AddAttribute(814, "type", "button");
            b.AddAttribute(815, "class", "btn small ghost");
            b.AddAttribute(816, "title", "Le avisó por llamada o en persona");
            b.AddAttribute(817, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PendingSend(a, MessageChannel.Otro)));
            b.AddMarkupContent(818, "Ya le avisé");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    // ---------- textos ----------

    /// <summary>El título del envío de recordatorios cambia según falten uno o varios.</summary>
    private static string PendingTitle(int n)
        => n switch { 0 => "Recordatorios al día", 1 => "Falta 1 recordatorio", _ => $"Faltan {n} recordatorios" };

    /// <summary>Qué modalidad lleva una cita.</summary>
    private static string Modality(Appointment a)
    {
        // In-person appointments show the place, or "Presencial". Link teleconsults name the
        // platform taken from the link, or say the link is missing.
        if (!a.IsTeleconsult)
        {
            return a.Place ?? "Presencial";
        }
        if (a.IsWhatsAppCall)
        {
            return "Teleconsulta · WhatsApp";
        }
        if (a.IsRaldaRixCall)
        {
            return "Teleconsulta · video RaldaRix";
        }
        return a.VideoLink != null ? "Teleconsulta · " + VideoLinks.Platform(a.VideoLink) : "Teleconsulta · falta el enlace";
    }

    /// <summary>
    /// Los recordatorios pendientes: los de hoy y mañana que se pueden enviar y todavía
    /// no tienen su mensaje.
    /// </summary>
    private List<Appointment> PendingNow()
        => AgendaLogic.PendingReminders(Store.All(), Now);

    /// <summary>
    /// Lo que muestra la hoja: los pendientes y, <b>aparte</b>, los que se acaban de enviar.
    /// <para>
    /// Así el que se acaba de enviar no desaparece de la lista y queda marcado «Listo».
    /// </para>
    /// </summary>
    private List<Appointment> PendingRows()
        => PendingNow()
            .Concat(_sentNow.Select(Store.Find).OfType<Appointment>())
            .DistinctBy(a => a.Id)
            .OrderBy(a => a.Start)
            .ToList();

    // ---------- la semana ----------

    private void Say(string? text, bool ok = false)
    {
        _say = text;
        _sayOk = ok;
    }

    /// <summary>
    /// Moving the window clears any message because it referred to the old view.
    /// </summary>
    private void Move(int days)
    {
        _from = _from.AddDays(days);
        Say(null);
    }

    /// <summary>El botón «Volver a hoy» solo se muestra cuando lo que se ve no empieza hoy.</summary>
    private void GoToday()
    {
        _from = Today;
        Say(null);
    }

    /// <summary>Ir a cualquier día (el selector de fecha).</summary>
    private void OnPickDate(ChangeEventArgs e)
    {
        // Input that does not parse, including an emptied date field, is ignored and leaves the
        // window unchanged.
        if (DateOnly.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd", out DateOnly day))
        {
            _from = day;
            Say(null);
        }
    }

    // ---------- abrir y cerrar ----------

    private void CloseSheet()
    {
        _sheet = Sheet.None;
        _form = null;
        _editing = null;
        _detailId = null;
        _confirm = null;
        _detailNote = null;
        _changingLink = false;
        _sentNow.Clear();
        Say(null);
    }

    /// <summary>
    /// Switches to the detail sheet for one appointment, dropping any half-open confirmation or
    /// link edit. The message kind starts from `SuggestedKind`.
    /// </summary>
    private void Open(Appointment a)
    {
        Say(null);
        _detailId = a.Id;
        _detailNote = null;
        _confirm = null;
        _changingLink = false;
        _linkInput = "";
        _kind = AgendaLogic.SuggestedKind(a, Now);
        _sheet = Sheet.Detail;
    }

    /// <summary>
    /// Clears `_sentNow` so the list starts from what is currently pending.
    /// </summary>
    private void OpenPending()
    {
        Say(null);
        _sentNow.Clear();
        _sheet = Sheet.Pending;
    }

    private void OpenTemplates()
    {
        Say(null);
        _sheet = Sheet.Templates;
    }

    /// <summary>
    /// Worked examples: viewing today at 10:15 gives today at 10:30; at 10:40 it gives 11:00; at
    /// 20:40 the half hour lands on 21:00, which is not before 21, so the form is for tomorrow at
    /// 9:00. Before 8:00 the time stays 9:00, and a future window uses its first day at 9:00.
    /// </summary>
    private void NewAppointment()
    {
        Say(null);
        // El primer día que se ve (nunca antes de hoy) a las 9; si es hoy y ya pasaron
        // las 8, la próxima media hora, o mañana si ya es tarde.
        DateOnly day = _from > Today ? _from : Today;
        TimeOnly time = new(9, 0);
        if (day == Today && Now.Hour >= 8)
        {
            DateTime soon = Now.Date.AddHours(Now.Hour).AddMinutes(Now.Minute < 30 ? 30 : 60);
            if (soon.Date == Now.Date && soon.Hour < 21)
            {
                time = TimeOnly.FromDateTime(soon);
            }
            else
            {
                day = Today.AddDays(1);   // tarde: se anota para mañana
            }
        }
        _editing = null;
        _rescheduling = false;
        _tried = false;
        // The default place comes from the clinic service in the clinic view and from the
        // messenger otherwise. The clinic view also preselects the default professional.
        _form = RaldaRix.Shared.Services.AppointmentForm.New(day, time, Clinic ? HceAgenda.DefaultPlace() : Messenger.DefaultPlace());
        if (Clinic)
        {
            _form.Clinic = HceAgenda.SideFor(HceAgenda.DefaultProfessional(_professionals), null);
        }
        _sheet = Sheet.Edit;
    }

    private void Edit(Appointment a, bool reschedule)
    {
        Say(null);
        // Se edita la versión guardada, no la del tablero.
        _editing = Store.Find(a.Id) ?? a;
        _rescheduling = reschedule;
        _tried = false;
        _form = RaldaRix.Shared.Services.AppointmentForm.From(_editing);
        _sheet = Sheet.Edit;
    }

    /// <summary>
    /// Sets `_tried` before validating so the editor starts showing errors. Invalid forms keep the
    /// sheet open untouched.
    /// </summary>
    private void SaveForm()
    {
        if (_form == null)
        {
            return;
        }
        _tried = true;
        if (!_form.IsValid)
        {
            return;
        }
        // The original is re-read so `ToAppointment` builds on the latest stored version rather
        // than the one captured when editing began.
        Appointment? original = _editing == null ? null : (Store.Find(_editing.Id) ?? _editing);
        Appointment saved = _form.ToAppointment(original, Now);
        Store.Save(saved);

        DateOnly day = DateOnly.FromDateTime(saved.Start);
        // If the saved date falls outside the window, the window jumps to start on that date so
        // the appointment is visible.
        if (day < _from || day > To)
        {
            _from = day;   // que se vea donde cayó
        }
        _form = null;
        _editing = null;

        // Only a new in-person appointment without opt-in or without any contact closes the sheet
        // with a board message. Every other save opens its detail sheet.
        if (original == null && !saved.IsTeleconsult && (!saved.RemindersOptIn || (saved.Phone == null && saved.Email == null)))
        {
            // Cita presencial nueva sin contacto o sin permiso para mensajes: nada que
            // ofrecer. Una teleconsulta sí se abre, para pedir el consentimiento.
            _sheet = Sheet.None;
            Say($"Cita guardada: {saved.PatientName}, {MessageTemplates.DateText(saved.Start)} a las {MessageTemplates.TimeText(saved.Start)}.", ok: true);
            return;
        }
        // `Open` resets `_kind` and `_detailNote`, so the overrides below have to come after it.
        Open(saved);
        if (original == null)
        {
            _kind = MessageKind.Confirmacion;
            _detailNote = saved.IsTeleconsult
                ? "Cita guardada. Ahora pida el consentimiento del paciente para la teleconsulta."
                : "Cita guardada. ¿Le avisa al paciente?";
        }
        else if (saved.Revision != original.Revision)
        {
            _kind = MessageKind.Reprogramacion;
            _detailNote = "Nueva fecha guardada. Avísele al paciente.";
        }
        else
        {
            _detailNote = "Cambios guardados.";
        }
    }

    // ---------- estado ----------

    private void SetStatus(Appointment a, AppointmentStatus status)
    {
        Messenger.SetStatus(a, status);
        _detailNote = "Cita marcada como «" + Appointment.StatusLabel(status) + "».";
        _confirm = null;
    }

    /// <summary>
    /// Preselects the cancellation message so the patient can be told straight away.
    /// </summary>
    private void Cancel(Appointment a)
    {
        Messenger.SetStatus(a, AppointmentStatus.Cancelada);
        _confirm = null;
        _kind = MessageKind.Cancelacion;
        _detailNote = "Cita cancelada. Si quiere, avísele al paciente:";
    }

    /// <summary>Borrar la cita de la agenda para siempre.</summary>
    private void Delete(Appointment a)
    {
        Store.Delete(a.Id);
        CloseSheet();
        Say("Cita de " + a.PatientName + " borrada.", ok: true);
    }

    private void SetLink(Appointment a, string? link)
    {
        // Stores the normalized link (which may be null) on the latest stored version and switches
        // the call channel to a link.
        Appointment current = Store.Find(a.Id) ?? a;
        Store.Save(current with { VideoLink = link, Call = CallChannel.Link });
        _changingLink = false;
        _linkInput = "";
        _detailNote = "Enlace guardado. Va en los mensajes de esta cita.";
    }

    // ---------- la garantía de consentimiento ----------

    /// <summary>
    /// ¿Hay que parar en la garantía antes de atender esta cita?
    /// (Teleconsulta sin consentimiento del paciente y sin emergencia anotada, NTS 235.)
    /// </summary>
    private static bool NeedsGate(Appointment a)
        => a.NeedsConsent && a.EmergencyWithoutConsentAt == null;

    /// <summary>
    /// Points `_detailId` at the appointment because `GateAppointment` reads it, and records which
    /// action to resume.
    /// </summary>
    private void OpenGate(Appointment a, GateAction action)
    {
        Say(null);
        _detailId = a.Id;
        _gateAction = action;
        _confirm = null;
        _sheet = Sheet.Gate;
    }

    /// <summary>
    /// La única salida del bloqueo sin consentimiento registrado: una emergencia queda
    /// anotada con su hora en la cita, y se sigue con la acción que se iba a hacer.
    /// </summary>
    private async Task GateEmergency()
    {
        Appointment? a = GateAppointment;
        if (a == null)
        {
            return;
        }
        // After recording the emergency the appointment is re-read, so `NeedsGate` now sees the
        // timestamp and the resumed action is not stopped by the gate again.
        Messenger.EmergencyWithoutConsent(a);
        a = Store.Find(a.Id) ?? a;
        Open(a);
        switch (_gateAction)
        {
            case GateAction.Call:
                await StartCall(a);
                break;
            case GateAction.Prescription:
                MakeDocument(a, prescription: true);
                break;
            default:
                MakeDocument(a, prescription: false);
                break;
        }
    }

    /// <summary>
    /// The order of checks matters. Built-in video in the clinic view goes to the clinic flow,
    /// clinic appointments with built-in video are refused in the doctor view, and built-in video
    /// otherwise depends on the "telesalud" flag. The consent gate is checked only for WhatsApp or
    /// link calls.
    /// </summary>
    private async Task StartCall(Appointment a)
    {
        a = Store.Find(a.Id) ?? a;
        if (a.IsRaldaRixCall && Clinic)
        {
            await StartClinicCall(a);
            return;
        }
        if (a.IsRaldaRixCall && a.IsClinic)
        {
            Say("Esta cita es de la historia clínica (HCE): iníciela desde la agenda de la HCE, para que la teleconsulta quede en la historia del paciente.");
            return;
        }
        if (a.IsRaldaRixCall)
        {
            if (!Flags.IsVisible("telesalud"))
            {
                Say("La videollamada de RaldaRix todavía no está disponible. Use el enlace de Meet o Zoom, o WhatsApp.");
                return;
            }
            // The room page is opened only after the call service reports success. Otherwise its
            // error, or a generic text, is shown.
            if (await Tele.StartForAppointmentAsync(a))
            {
                Nav.NavigateTo("telesalud");   // la sala abre sola
            }
            else
            {
                Say(Tele.Error ?? "No se pudo iniciar la videollamada.");
            }
            return;
        }
        // Por WhatsApp o enlace también se pide el consentimiento antes de llamar.
        if (NeedsGate(a))
        {
            OpenGate(a, GateAction.Call);
            return;
        }
        // A successful link call shows no message. A successful WhatsApp call explains that the
        // patient must be called from the chat.
        if (await Messenger.OpenVideoCallAsync(a))
        {
            if (a.IsWhatsAppCall)   // el paciente se llama desde el chat
            {
                Say("Se abrió el chat de WhatsApp del paciente: toque el ícono de la cámara para llamarlo.", ok: true);
            }
        }
        else
        {
            Say(a.IsWhatsAppCall
                ? "No se pudo abrir WhatsApp en este equipo."
                : "No se pudo abrir la videollamada en este equipo. Copie el enlace y ábralo en su navegador.");
        }
    }

    private async Task StartClinicCall(Appointment a)
    {
        // In the clinic flow, a dev preview host bypasses the feature flag.
        if (!Flags.IsVisible("telesalud") && !Host.IsDevPreview)
        {
            Say("La videollamada de RaldaRix todavía no está disponible. Use el enlace de Meet o Zoom, o WhatsApp.");
            return;
        }
        // `_starting` blocks a second start while the first is awaited; the start buttons are also
        // rendered disabled while it is set.
        if (_starting)
        {
            return;   // ya se está iniciando
        }
        _starting = true;
        try
        {
            (_, string? error) = await HceAgenda.StartTeleconsultAsync(a);
            if (error == null)
            {
                Nav.NavigateTo("clinica/teleconsulta");   // la sala abre ya
                return;
            }
            Say(error);
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>Ir a la admisión: con la ficha del paciente si ya está en la historia.</summary>
    private async Task Admit(Appointment a)
    {
        // A failed patient lookup is swallowed, and admission opens without a patient record.
        PatientRecord? record = null;
        try
        {
            record = await HceAgenda.PatientOfAsync(a);
        }
        catch (ClinicException)
        {
            // Se pasa a la admisión igual.
        }
        Nav.NavigateTo(record == null
            ? "clinica/admision"
            : "clinica/admision/" + record.Id);
    }

    /// <summary>
    /// Unlike `Admit`, a lookup failure or a person with no record shows a message and stays on the
    /// agenda.
    /// </summary>
    private async Task OpenRecord(Appointment a)
    {
        PatientRecord? record;
        try
        {
            record = await HceAgenda.PatientOfAsync(a);
        }
        catch (ClinicException ex)
        {
            Say(ex.Message);
            return;
        }
        if (record == null)
        {
            Say(ClinicAgenda.NotRegistered);
            return;
        }
        Nav.NavigateTo("clinica/paciente/" + record.Id);
    }

    /// <summary>Abre WhatsApp con el mensaje sugerido, sin abrir la cita.</summary>
    private async Task QuickWhatsApp(Appointment a, MessageKind kind)
    {
        // Each `OpenResult` maps to its own text. Anything not listed, including a missing phone,
        // falls to the last arm.
        Say(await Messenger.WhatsAppAsync(a, kind) switch
        {
            OpenResult.Opened => "Se abrió WhatsApp con el mensaje para " + MessageTemplates.FirstName(a.PatientName) + ": pulse Enviar allí.",
            OpenResult.Failed => "No se pudo abrir WhatsApp en este equipo. Abra la cita y use «Copiar texto».",
            OpenResult.NoOptIn => "El paciente aún no aceptó recibir mensajes.",
            _ => "Falta el celular del paciente.",
        }, ok: true);
    }

    /// <summary>Envío rápido desde la hoja de pendientes.</summary>
    private async Task PendingSend(Appointment a, MessageChannel channel)
    {
        // The id is added before awaiting so the row stays in the list during the call. It is
        // removed again if nothing could be opened.
        _sentNow.Add(a.Id);
        // The "other channel" option does not open anything. It records the reminder through
        // `Messenger` and clears the message.
        if (channel == MessageChannel.Otro)
        {
            Messenger.MarkNotified(a, MessageKind.Recordatorio);
            Say(null);
            return;
        }
        OpenResult result = channel == MessageChannel.WhatsApp
            ? await Messenger.WhatsAppAsync(a, MessageKind.Recordatorio)
            : await Messenger.EmailAsync(a, MessageKind.Recordatorio);
        if (result == OpenResult.Opened)
        {
            Say(channel == MessageChannel.WhatsApp
                ? "Se abrió WhatsApp: pulse Enviar y vuelva para el siguiente."
                : "Se abrió su correo: pulse Enviar y vuelva para el siguiente.", ok: true);
        }
        else
        {
            _sentNow.Remove(a.Id);
            Say(channel == MessageChannel.WhatsApp
                ? "No se pudo abrir WhatsApp en este equipo."
                : "No hay una app de correo configurada en este equipo.");
        }
    }

    private void MakeDocument(Appointment a, bool prescription)
    {
        // Una teleconsulta sin el consentimiento del paciente se para primero en la
        // garantía de consentimiento.
        a = Store.Find(a.Id) ?? a;   // la versión guardada trae el consentimiento al día
        if (NeedsGate(a))
        {
            OpenGate(a, prescription ? GateAction.Prescription : GateAction.SickLeave);
            return;
        }
        // A draft counts as busy only if one is in progress for another appointment. A draft for
        // this same appointment is continued by navigating to it, and only when neither applies is
        // a fresh draft started.
        bool busyOther = prescription
            ? Drafts.RxInProgress && Drafts.Rx.AppointmentId != a.Id
            : Drafts.LeaveInProgress && Drafts.Leave.AppointmentId != a.Id;
        bool sameAppointment = prescription ? Drafts.Rx.AppointmentId == a.Id : Drafts.Leave.AppointmentId == a.Id;
        if (busyOther)
        {
            _confirm = prescription ? "rx" : "leave";   // pregunta antes de reemplazarlo
            return;
        }
        if (sameAppointment)
        {
            Nav.NavigateTo(prescription ? "receta" : "descanso");   // para seguirlo
            return;
        }
        StartDocument(a, prescription);
    }

    /// <summary>
    /// Starts the draft from the latest stored version, replacing whatever draft of that type
    /// existed, then opens the document page.
    /// </summary>
    private void StartDocument(Appointment a, bool prescription)
    {
        Appointment current = Store.Find(a.Id) ?? a;
        if (prescription)
        {
            Drafts.StartPrescription(current);
        }
        else
        {
            Drafts.StartSickLeave(current);
        }
        Nav.NavigateTo(prescription ? "receta" : "descanso");
    }

    private async Task CopyText(string text, string done)
    {
        try
        {
            // Uses the browser clipboard API through JS interop. Interop or cancellation failures
            // become a plain message instead of an unhandled error.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Say(done, ok: true);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            Say("No se pudo copiar en este equipo.");
        }
    }

    /// <summary>
    /// Store changes may arrive outside the renderer's context, so the re-render is dispatched
    /// through `InvokeAsync`.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler added in `OnInitializedAsync` so the store no longer calls into a
    /// disposed component.
    /// </summary>
    public void Dispose() => Store.Changed -= Refresh;
}
