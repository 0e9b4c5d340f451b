/*
 * Builds by hand the clinic-side Blazor page for starting video consultations and links each one
 * to the patient's clinical record where possible. The page first checks a feature flag and the
 * session type. It then shows one of three views: the current room while a call is active or has
 * ended, a notice when this user cannot start rooms, or a start screen. The start screen lists
 * today's booked teleconsultation appointments, today's teleconsultation queue entries and a
 * patient search. Start buttons call either Tele.StartAsync or HceAgenda.StartTeleconsultAsync,
 * and the shared _busy and _say fields carry progress and the outcome back into the next render.
 * The component subscribes to the Changed events of Call, Tele and Agenda when it initializes,
 * re-renders through Refresh, and unsubscribes in Dispose.
 */
using RaldaRix.Core;
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Layout;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages.Clinica;

/// <summary>
/// Videoconsulta desde el prestador (NTS 235): busca al paciente e inicia la
/// sala. La atención queda en la HCE bajo "Teleconsulta"; la llamada
/// no se graba (<c>Services/ClinicTeleconsult.cs</c>).
/// </summary>
[Microsoft.AspNetCore.Components.Layout(typeof(ClinicLayout))]
[Route("/clinica/teleconsulta")]
public class Teleconsulta : ComponentBase, IDisposable
{
    /// <summary>
    /// Text of the search box. It is written back as the input's value on every render and emptied
    /// after a room starts successfully.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Patients returned by the last search that finished. The search asks the store for at most
    /// 12.
    /// </summary>
    private IReadOnlyList<PatientSummary> _hits = [];
    /// <summary>
    /// Message for the top banner. Null hides the banner, and each start attempt resets it to null
    /// before calling the service.
    /// </summary>
    private string? _say;
    /// <summary>
    /// Chooses the banner's "ok" or "bad" class and its check or alert icon.
    /// </summary>
    private bool _sayOk;
    /// <summary>
    /// True only while a start request is awaited. It feeds Blocked so a second room cannot be
    /// started from another button meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Separates "searched and found nothing" from "not searched yet". It becomes true only after a
    /// search returns.
    /// </summary>
    private bool _searched;
    /// <summary>
    /// Source for the most recent keystroke's debounce delay. Each new keystroke cancels the
    /// previous one, and Dispose cancels it too.
    /// </summary>
    private CancellationTokenSource? _cts;
    // Teleconsultas de la lista de hoy que esperan o están en curso.
    private IReadOnlyList<QueueItem> _waiting = [];

    [Inject] private IAgendaStore Agenda { get; set; } = default!;
    [Inject] private ClinicAgenda HceAgenda { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;
    [Inject] private TelehealthCall Call { get; set; } = default!;
    [Inject] private ClinicTeleconsult Tele { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    // Los botones de inicio quedan inactivos mientras arranca una sala o si el plan llegó a su tope.
    private bool Blocked => _busy || (Call.Quota?.Exhausted ?? false);

    /// <summary>
    /// Every sequence number is a fixed literal tied to its position in this code, and the Blazor
    /// diff depends on them. They must stay unique and unchanged across renders. AddIcon uses two
    /// consecutive numbers, which is why numbering skips one after each icon (11 then 13).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Teleconsulta · HCE")));
        builder.CloseComponent();

        // The page is hidden when the "telesalud" route is not visible, unless the host is a dev
        // preview. Practice sessions are always hidden. The early return comes before the outer
        // div is opened, so nothing else renders.
        if ((!Flags.IsRouteVisible("telesalud") && !Host.IsDevPreview) || Clinic.IsPractice)
        {
            builder.OpenComponent<FeatureUnavailable>(3);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cz-page");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "cz-head");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "eyebrow");
        AddIcon(builder, 11, "video");
        builder.AddContent(13, " Teleconsulta");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");
        builder.AddMarkupContent(15, "<h1>Teleconsulta por video</h1>\n");
        builder.AddMarkupContent(16, "<p class=\"muted\">Busque al paciente, inicie la sala y envíele el enlace. La atención queda en su historia como teleconsulta, con el consentimiento que acepte.</p>");
        builder.CloseElement();
        builder.CloseElement();

        if (_say is not null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "alert " + (_sayOk ? "ok" : "bad"));
            builder.AddAttribute(19, "role", "status");
            AddIcon(builder, 20, _sayOk ? "check" : "alert");
            builder.AddContent(22, " ");
            builder.OpenElement(23, "div");
            builder.AddContent(24, _say);
            builder.CloseElement();
            builder.CloseElement();
        }

        // An ended call still counts as the current room, so the doctor can open the encounter or
        // clear it. This check comes before CanStart, so an active room is shown even to users who
        // could not start one.
        if (Call.IsActive || Call.Phase == CallPhase.Ended)
        {
            RenderCurrentRoom(builder);
        }
        else if (!Tele.CanStart)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "alert info");
            AddIcon(builder, 76, "info");
            builder.AddContent(78, " ");
            builder.AddMarkupContent(79, "<div>La teleconsulta la inicia el profesional que atiende. Su perfil puede admitir al paciente con tipo «Teleconsulta» para dejarlo en la lista.</div>");
            builder.CloseElement();
        }
        else
        {
            RenderStart(builder);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Call.Clinic being non-null means the room belongs to a record encounter, so the page offers
    /// a link to that encounter. Without it, the page only warns that nothing is saved. In both
    /// branches, "Nueva teleconsulta" appears only once the phase is Ended.
    /// </summary>
    private void RenderCurrentRoom(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "card cz-tele-now");
        builder.AddAttribute(27, "aria-label", "Sala actual");
        builder.OpenElement(28, "p");
        builder.OpenElement(29, "b");
        builder.AddContent(30, Call.Phase == CallPhase.Ended ? "La sala terminó." : "La sala está abierta.");
        builder.CloseElement();
        builder.AddContent(31, " ");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "muted");
        builder.AddContent(34, Call.StatusLine);
        builder.CloseElement();
        builder.CloseElement();

        var room = Call.Clinic;
        if (room is not null)
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "muted small");
            builder.AddContent(37, "Paciente: ");
            builder.OpenElement(38, "b");
            builder.AddContent(39, Call.AppointmentPatient ?? "Paciente");
            builder.CloseElement();
            builder.AddMarkupContent(40, ". Con «Recetar» o «Descanso» el video le acompaña al costado mientras escribe en la atención.");
            builder.CloseElement();

            // Tele.Mismatch is a text that, when present, is shown as a "bad" alert inside the
            // room card.
            var mismatch = Tele.Mismatch;
            if (mismatch is not null)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "alert bad");
                AddIcon(builder, 43, "alert");
                builder.AddContent(45, " ");
                builder.OpenElement(46, "div");
                builder.AddContent(47, mismatch);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The saved-files line is shown only once at least one file has been counted.
            if (Tele.FilesSaved > 0)
            {
                builder.OpenElement(48, "p");
                builder.AddAttribute(49, "class", "small");
                AddIcon(builder, 50, "paperclip");
                builder.AddContent(52, " ");
                builder.AddContent(53, Tele.FilesSaved);
                builder.AddContent(54, " archivo(s) del paciente guardado(s) en su historia.");
                builder.CloseElement();
            }

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "row");
            builder.OpenElement(57, "a");
            builder.AddAttribute(58, "class", "btn primary");
            // The link is relative, so it resolves against the app's base href, for example
            // "clinica/atencion/" plus the encounter id.
            builder.AddAttribute(59, "href", "clinica/atencion/" + room.EncounterId);
            AddIcon(builder, 60, "stethoscope");
            builder.AddMarkupContent(62, " Abrir la atención");
            builder.CloseElement();
            if (Call.Phase == CallPhase.Ended)
            {
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "type", "button");
                builder.AddAttribute(65, "class", "btn");
                // Call.Clear is passed straight in as the click handler. EventCallback re-renders
                // this component after it runs.
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Call.Clear));
                builder.AddContent(67, "Nueva teleconsulta");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(68, "<p class=\"muted small\">Esta sala se abrió sin un paciente de la historia (o desde RaldaRix): lo que pase en ella no se guarda en la HCE.</p>");
            if (Call.Phase == CallPhase.Ended)
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", "btn");
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Call.Clear));
                builder.AddContent(73, "Nueva teleconsulta");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The failure alert needs both conditions: the phase must be Failed and Call.Error must be
    /// non-null.
    /// </summary>
    private void RenderStart(RenderTreeBuilder builder)
    {
        if (Call.Phase == CallPhase.Failed)
        {
            var failure = Call.Error;
            if (failure is not null)
            {
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "alert bad");
                builder.AddAttribute(82, "role", "alert");
                AddIcon(builder, 83, "alert");
                builder.AddContent(85, " ");
                builder.OpenElement(86, "div");
                builder.AddContent(87, failure);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(88, "p");
        builder.AddAttribute(89, "class", "muted small");
        AddIcon(builder, 90, "activity");
        builder.AddContent(92, " ");
        // Quota stays null until RefreshQuotaAsync has run after the first render, so until then
        // the line reads as pending.
        builder.AddContent(93, Call.Quota?.Line ?? "Consultando su plan…");
        builder.CloseElement();

        // The booked list is read synchronously on every render for the date of AgendaTime.Now. An
        // empty result shows the "give an appointment" link instead of the card.
        var booked = HceAgenda.TeleconsultsOf(DateOnly.FromDateTime(AgendaTime.Now(TimeProvider.System)));
        if (booked.Count > 0)
        {
            builder.OpenElement(94, "section");
            builder.AddAttribute(95, "class", "card");
            builder.AddAttribute(96, "aria-label", "Citas de teleconsulta de hoy");
            builder.AddMarkupContent(97, "<h2>Citas de hoy</h2>\n");
            builder.OpenElement(98, "ul");
            builder.AddAttribute(99, "class", "cz-tele-hits");
            foreach (var appt in booked)
            {
                builder.OpenElement(100, "li");
                builder.OpenElement(101, "span");
                builder.OpenElement(102, "b");
                builder.AddContent(103, appt.Start.ToString("HH:mm"));
                builder.AddMarkupContent(104, " · ");
                builder.AddContent(105, appt.PatientName);
                builder.CloseElement();
                builder.OpenElement(106, "small");
                builder.AddAttribute(107, "class", "muted");
                builder.AddContent(108, appt.Clinic is { } clinic
                    ? "Con " + MessageTemplates.DoctorText(clinic.Professional)
                    : "Cita de la agenda");
                builder.AddMarkupContent(109, " · ");
                builder.AddContent(110, appt.DurationMinutes);
                builder.AddContent(111, " min");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n");
                builder.OpenElement(113, "button");
                builder.AddAttribute(114, "type", "button");
                builder.AddAttribute(115, "class", "btn primary");
                // Blocked disables every start button on the page at once, both while one start is
                // in flight and when the plan quota is exhausted.
                builder.AddAttribute(116, "disabled", Blocked);
                // The lambda captures this iteration's appointment, because a C# foreach variable
                // is fresh on each pass. Each button therefore starts its own appointment.
                builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartBooked(appt)));
                AddIcon(builder, 118, "video");
                builder.AddContent(120, " Iniciar teleconsulta");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n");
            builder.AddMarkupContent(122, "<p class=\"small muted\">Desde una cita, el enlace se envía con el mensaje de la agenda (WhatsApp o correo). <a href=\"clinica/agenda\">Ver la agenda</a></p>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(123, "p");
            builder.AddAttribute(124, "class", "small muted");
            AddIcon(builder, 125, "calendar");
            builder.AddContent(127, " Hoy no hay teleconsultas en la agenda. ");
            builder.AddMarkupContent(128, "<a href=\"clinica/agenda?nueva=1\">Dar una cita</a>");
            builder.CloseElement();
        }

        // _waiting is filled asynchronously by LoadWaiting, so this card can appear on a later
        // render than the rest of the screen.
        if (_waiting.Count > 0)
        {
            builder.OpenElement(129, "section");
            builder.AddAttribute(130, "class", "card");
            builder.AddAttribute(131, "aria-label", "Teleconsultas en la lista de hoy");
            builder.AddMarkupContent(132, "<h2>En la lista de hoy</h2>\n");
            builder.OpenElement(133, "ul");
            builder.AddAttribute(134, "class", "cz-tele-hits");
            foreach (var item in _waiting)
            {
                builder.OpenElement(135, "li");
                builder.OpenElement(136, "span");
                builder.OpenElement(137, "b");
                builder.AddContent(138, item.PatientName);
                builder.CloseElement();
                builder.OpenElement(139, "small");
                builder.AddAttribute(140, "class", "muted");
                builder.AddContent(141, item.PatientDocument);
                builder.AddMarkupContent(142, " · ");
                builder.AddContent(143, item.Number);
                builder.AddMarkupContent(144, " · ");
                builder.AddContent(145, Encounter.StatusLabel(item.Status));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(146, "\n");
                builder.OpenElement(147, "button");
                builder.AddAttribute(148, "type", "button");
                builder.AddAttribute(149, "class", "btn primary");
                builder.AddAttribute(150, "disabled", Blocked);
                // The queue item's existing EncounterId is passed along, so the start is tied to
                // that encounter rather than to a patient only.
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start(item.PatientId, item.EncounterId)));
                AddIcon(builder, 152, "video");
                builder.AddContent(154, " Iniciar teleconsulta");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(155, "section");
        builder.AddAttribute(156, "class", "card");
        builder.AddAttribute(157, "aria-label", "Buscar paciente");
        builder.AddMarkupContent(158, "<h2>Buscar al paciente</h2>\n");
        builder.OpenElement(159, "label");
        builder.AddAttribute(160, "class", "field");
        builder.AddMarkupContent(161, "DNI o apellidos y nombres\n");
        builder.OpenElement(162, "input");
        builder.AddAttribute(163, "value", _q);
        // The callback fires on every keystroke. OnSearch debounces it and decides whether to
        // query the store.
        builder.AddAttribute(164, "oninput", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnSearch));
        builder.AddAttribute(165, "placeholder", "Ej.: 00000001 o Prueba Rosa");
        builder.AddAttribute(166, "autocomplete", "off");
        builder.CloseElement();
        builder.CloseElement();

        if (_hits.Count > 0)
        {
            builder.OpenElement(167, "ul");
            builder.AddAttribute(168, "class", "cz-tele-hits");
            foreach (var hit in _hits)
            {
                builder.OpenElement(169, "li");
                builder.OpenElement(170, "span");
                builder.OpenElement(171, "b");
                builder.AddContent(172, hit.ListName);
                builder.CloseElement();
                builder.OpenElement(173, "small");
                builder.AddAttribute(174, "class", "muted");
                builder.AddContent(175, hit.DocumentType);
                builder.AddContent(176, " ");
                builder.AddContent(177, hit.DocumentNumber);
                builder.AddMarkupContent(178, " · H.C. ");
                builder.AddContent(179, hit.RecordNumber);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(180, "\n");
                builder.OpenElement(181, "button");
                builder.AddAttribute(182, "type", "button");
                builder.AddAttribute(183, "class", "btn primary");
                builder.AddAttribute(184, "disabled", Blocked);
                // A search hit passes a null encounterId. Start uses that null to word its failure
                // message differently.
                builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start(hit.Id, null)));
                AddIcon(builder, 186, "video");
                builder.AddContent(188, " Iniciar teleconsulta");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_q.Trim().Length >= 2 && _searched)
        {
            builder.AddMarkupContent(189, "<p class=\"muted small\">No hay un paciente con esos datos. <a href=\"clinica/admision\">Regístrelo en Admisión</a> y vuelva aquí.</p>");
        }

        // This mirrors the quota part of Blocked, explaining why the start buttons are disabled.
        if (Call.Quota?.Exhausted ?? false)
        {
            builder.OpenElement(190, "p");
            builder.AddAttribute(191, "class", "small muted");
            AddIcon(builder, 192, "info");
            builder.AddMarkupContent(194, " Llegó al tope de videollamadas de su plan por ahora.");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(195, "details");
        builder.AddAttribute(196, "class", "card");
        builder.OpenElement(197, "summary");
        AddIcon(builder, 198, "info");
        builder.AddMarkupContent(200, " Cómo funciona");
        builder.CloseElement();
        builder.AddMarkupContent(201, "\n");
        builder.OpenElement(202, "ol");
        builder.AddAttribute(203, "class", "cz-tele-steps");
        builder.AddMarkupContent(204, "<li><b>Sala y enlace.</b> Al iniciar se abre una atención de tipo Teleconsulta y un enlace para el paciente. Cópielo o tóquele al botón verde de WhatsApp: se abre su WhatsApp con el mensaje listo y usted pulsa Enviar. El enlace solo lleva un código al azar.</li>\n");
        builder.AddMarkupContent(205, "<li><b>Consentimiento antes de la imagen.</b> El paciente lo lee, marca las casillas y escribe su nombre y documento. La constancia se guarda en su historia.</li>\n");
        builder.OpenElement(206, "li");
        builder.AddMarkupContent(207, "<b>Atienda como siempre.</b> «Recetar» y «Descanso» abren la atención con el video al costado. La receta lleva la línea «");
        builder.AddContent(208, "Atención por teleconsulta");
        builder.AddMarkupContent(209, "».");
        builder.CloseElement();
        builder.AddMarkupContent(210, "\n");
        builder.AddMarkupContent(211, "<li><b>Lo que queda.</b> La constancia, los archivos que mande el paciente (PDF, JPG o PNG) y una nota con la duración, sus apuntes y el chat. La llamada no se graba.</li>\n");
        builder.AddMarkupContent(212, "<li><b>Privacidad.</b> Imagen, sonido y archivos van directo entre los dos equipos, cifrados. Si la red no lo permite, pasan cifrados por un servidor de apoyo.</li>");
        builder.CloseElement();
        builder.AddMarkupContent(213, "\n");
        builder.OpenElement(214, "p");
        builder.AddAttribute(215, "class", "small muted");
        builder.AddContent(216, "La NTS 235 (telesalud) pide firma digital (Ley 27269) en las recetas de telemedicina. RaldaRix todavía no la ofrece: su firma es electrónica, porque el motor aún no está acreditado ante INDECOPI.");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The icon component takes the given sequence and its parameter takes sequence + 1. Callers
    /// must leave that next number unused.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscriptions are made before the first queue load, so changes raised during the load still
    /// trigger a refresh. Dispose removes exactly these three handlers.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Call.Changed += Refresh;
        Tele.Changed += Refresh;
        Agenda.Changed += Refresh;
        await LoadWaiting();
    }

    /// <summary>
    /// The quota is queried only once, after the first render, and only when no call is active.
    /// While a call is active, the quota line is not part of the room view.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Consulta el consumo del plan de videollamadas.
        if (firstRender && !Call.IsActive)
        {
            await Call.RefreshQuotaAsync();
        }
    }

    /// <summary>
    /// Carga las teleconsultas de la lista de hoy que esperan o están en curso.
    /// </summary>
    private async Task LoadWaiting()
    {
        // Without a signed-in user, the store is not queried and _waiting keeps its previous
        // value, which is empty at first.
        if (Clinic.User is null) return;
        try
        {
            // Today's queue is read for the session's actor. Only teleconsultation encounters that
            // are waiting or in attention are kept.
            var q = await Clinic.Store.GetQueueAsync(Clinic.Actor, DateOnly.FromDateTime(DateTime.Now), CancellationToken.None);
            _waiting = q
                .Where(x => x.Kind == EncounterKind.Teleconsulta &&
                    x.Status is EncounterStatus.EnEspera or EncounterStatus.EnAtencion)
                .ToList();
        }
        catch (ClinicException) { _waiting = []; }
    }

    // Búsqueda con una breve espera tras teclear; desde 2 caracteres.
    private async Task OnSearch(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // Example: typing "Ro" and then "Ros" within 150 ms cancels the first delay, so that call
        // returns at the catch. Only the "Ros" call goes on to search.
        _q = e.Value?.ToString() ?? "";
        _cts?.Cancel();
        // The local copy keeps this call's own source. _cts may already point to a newer
        // keystroke's source when the search returns.
        var cts = _cts = new CancellationTokenSource();
        try { await Task.Delay(150, cts.Token); }
        catch (TaskCanceledException) { return; }
        // One non-blank character or fewer clears the hits and resets _searched, which hides the
        // "no patient" note.
        if (_q.Trim().Length < 2) { _hits = []; _searched = false; return; }
        IReadOnlyList<PatientSummary> hits;
        // The search itself runs with CancellationToken.None, so a newer keystroke does not abort
        // it. Its results are instead discarded by the cancellation check below.
        try { hits = await Clinic.Store.SearchPatientsAsync(Clinic.Actor, _q, 12, CancellationToken.None); }
        catch (ClinicException)
        {
            _hits = [];
            _searched = false;
            _sayOk = false;
            _say = "No se pudo buscar al paciente. Intente de nuevo.";
            return;
        }
        // Results from a search overtaken by a later keystroke are dropped, so older input cannot
        // overwrite newer hits.
        if (cts.IsCancellationRequested) return;
        _hits = hits;
        _searched = true;
    }

    private async Task Start(string patientId, string? encounterId)
    {
        // _busy disables all start buttons through Blocked for as long as the service call is
        // awaited. The banner is cleared so an old message does not stay next to the new attempt.
        _busy = true;
        _say = null;
        var (room, error) = await Tele.StartAsync(patientId, encounterId);
        _busy = false;
        if (error is not null)
        {
            _sayOk = false;
            // A returned room together with an error, when starting from a search hit, means the
            // encounter was still placed in today's list. The message then points the user there.
            _say = room is not null && encounterId is null
                ? error + " La atención quedó en la lista de hoy: puede iniciar la sala desde ahí."
                : error;
            // Una teleconsulta que sí quedó de atención refresca la lista de espera.
            await LoadWaiting();
            return;
        }
        // La sala quedó abierta: se limpia la búsqueda.
        _hits = [];
        _q = "";
        _searched = false;
    }

    // Cita de hoy tipo Teleconsulta: arranca su atención desde la agenda.
    private async Task StartBooked(Appointment a)
    {
        _busy = true;
        _say = null;
        var (_, error) = await HceAgenda.StartTeleconsultAsync(a);
        _busy = false;
        if (error is not null)
        {
            _sayOk = false;
            _say = error;
            // After a failure the queue is reloaded, because the appointment's encounter may now
            // be in today's list.
            await LoadWaiting();
        }
    }

    /// <summary>
    /// Service events may be raised outside the renderer's synchronization context, so the work is
    /// sent through InvokeAsync without being awaited. The queue is reloaded only when no call is
    /// active, because the active-room view does not show it.
    /// </summary>
    private void Refresh()
    {
        _ = InvokeAsync(async () =>
        {
            if (!Call.IsActive) await LoadWaiting();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops the services from calling Refresh on a disposed component. Cancelling
    /// _cts makes any pending debounce return early.
    /// </summary>
    public void Dispose()
    {
        Call.Changed -= Refresh;
        Tele.Changed -= Refresh;
        Agenda.Changed -= Refresh;
        _cts?.Cancel();
    }
}
