/*
 * Renders an appointment form as a hand-built Blazor render tree over an AppointmentForm that the
 * parent passes in, and writes every input straight back into that object through binders.
 * BuildRenderTree lays out the sections in a fixed order: an optional clinic patient picker,
 * contact fields, schedule, then either the place or the telehealth section depending on
 * Form.Mode, then identity, note and opt-ins, and finally notices and buttons outside the form
 * div. The picker searches patients through the injected clinic session with a short debounce, and
 * picking a patient hands the full record to the clinic agenda to fill the form. Overlap warnings
 * compare the form against every appointment in the agenda store on each render. Saving and
 * cancelling are left to the parent through OnSave and OnCancel, and Tried decides when some
 * errors become visible.
 */
using System.Globalization;
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Formulario de cita: paciente, contacto de WhatsApp, fecha, hora, nota.
/// </summary>
public class AppointmentEditor : ComponentBase
{
    /// <summary>
    /// Shared, mutable form state: the component never replaces this object, it only sets its
    /// properties from binders, pills and the clinic agenda calls, and reads its computed errors
    /// and warnings on every render.
    /// </summary>
    [Parameter, EditorRequired] public AppointmentForm Form { get; set; } = null!;
    /// <summary>
    /// Null means a new appointment: only then is the past-time notice shown, and its Id (or an
    /// empty string when null) is copied into the probe appointment built by Overlaps.
    /// </summary>
    [Parameter] public Appointment? Existing { get; set; }
    /// <summary>
    /// Gates only the patient-name error and the "review the red fields" banner; phone and email
    /// errors appear as soon as those fields are non-blank, and DNI and link errors appear
    /// regardless of this flag.
    /// </summary>
    [Parameter] public bool Tried { get; set; }
    /// <summary>
    /// Both callbacks are raised unchanged by the two nav buttons; this component neither validates
    /// nor saves, so the parent decides what a click does.
    /// </summary>
    [Parameter] public EventCallback OnSave { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Paciente de la base de datos: en vez de capturar sus datos de cero,
    /// se elige de la historia y quedan unidos. Lo usa el modo médico,
    /// donde la cita y la consulta son cosas de la misma clínica.
    /// </summary>
    [Parameter] public bool ClinicMode { get; set; }

    /// <summary>
    /// Médicos a los que se les puede poner esta cita, para quien la agenda
    /// para varios. Vacía o de uno no se muestra nada: con un solo médico
    /// pedirle que elija sería poner una pantalla por nada.
    /// </summary>
    [Parameter] public IReadOnlyList<ClinicUser> Professionals { get; set; } = Array.Empty<ClinicUser>();

    /// <summary>
    /// Read only for IsDevPreview, which together with ClinicMode can reveal the built-in video
    /// pill.
    /// </summary>
    [Inject] private IPlatformHost Host { get; set; } = null!;

    /// <summary>
    /// Performs the clinic-specific mutations of the form: filling it from a patient record,
    /// unlinking it and setting the professional.
    /// </summary>
    [Inject] private ClinicAgenda HceAgenda { get; set; } = null!;
    /// <summary>
    /// Supplies the patient store and the Actor passed to every search and fetch.
    /// </summary>
    [Inject] private ClinicSession Hce { get; set; } = null!;
    /// <summary>
    /// Used only for Now, the reference time for the past-time notice.
    /// </summary>
    [Inject] private AgendaMessenger Messenger { get; set; } = null!;
    /// <summary>
    /// Its All() feeds the overlap check, which runs on every render.
    /// </summary>
    [Inject] private IAgendaStore Store { get; set; } = null!;
    /// <summary>
    /// Consulted for the "telesalud" flag when deciding whether to offer the built-in video
    /// channel.
    /// </summary>
    [Inject] private FeatureFlags Flags { get; set; } = null!;

    /// <summary>
    /// Current search text, echoed back as the search input's value; Pick clears it after a
    /// successful choice.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// True only after a search of at least two characters has completed without error; it picks
    /// the "not in the record" help over the default help when there are no hits.
    /// </summary>
    private bool _searched;
    private IReadOnlyList<PatientSummary> _hits = Array.Empty<PatientSummary>();
    /// <summary>
    /// Set by a failed search or a failed pick, cleared at the start of each keystroke in OnSearch,
    /// and shown below the picker regardless of which help text is visible.
    /// </summary>
    private string? _searchError;
    /// <summary>
    /// Token of the most recent debounce; each keystroke cancels the previous one so that only the
    /// last waiting search goes on to query the store.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Each Build method uses its own fixed range of sequence numbers, constant per call site, so
    /// the renderer can match frames between renders; loops reuse the same numbers on every
    /// iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only the form sections sit inside this div; notices and the nav buttons are added after
        // it is closed.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ag-form");

        if (ClinicMode)
            BuildClinicPicker(builder);

        BuildContact(builder);
        BuildSchedule(builder);

        // Presencial shows the place field; any other mode shows the telehealth section instead,
        // so the place input disappears from the page while a teleconsultation is chosen.
        if (Form.Mode == AppointmentMode.Consultorio)
            BuildPlace(builder);
        else
            BuildTelehealth(builder);

        BuildIdentityAndNote(builder);
        BuildOptIns(builder);
        builder.CloseElement();

        BuildNotices(builder);
        BuildNav(builder);
    }

    /// <summary>
    /// Renders either the linked-patient summary with a change button or the search box with its
    /// results, followed by the professional selector when there are at least two professionals.
    /// </summary>
    private void BuildClinicPicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "field ag-full ag-clinic");
        builder.AddMarkupContent(4, "<span>Paciente de la historia clínica</span>");

        // A null Clinic or a null PatientId both count as unlinked and lead to the search box.
        if (Form.Clinic?.PatientId != null)
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "ag-linked");
            AddIcon(builder, 7, "check");
            builder.AddContent(9, " ");
            builder.OpenElement(10, "span");
            builder.AddContent(11, "Cita unida a la historia de ");
            builder.OpenElement(12, "b");
            builder.AddContent(13, Form.Patient);
            builder.CloseElement();
            builder.AddContent(14, ".");
            builder.CloseElement();
            builder.AddContent(15, " ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "btn small ghost");
            // Unlinking is delegated to the clinic agenda through Unlink; the picker shows again
            // once the form's link is gone.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Unlink));
            builder.AddContent(20, "Cambiar");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, "input");
            // One-way value from _q; typing is handled by OnSearch on every input event rather
            // than through a binder.
            builder.AddAttribute(22, "value", _q);
            builder.AddAttribute(23, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
            builder.AddAttribute(24, "placeholder", "Busque por DNI o apellidos");
            builder.AddAttribute(25, "autocomplete", "off");
            builder.AddAttribute(26, "aria-label", "Buscar al paciente en la historia clínica");
            builder.CloseElement();

            // Three exclusive states: a list of hits, a "not found" help after a completed empty
            // search, or the default help before any search.
            if (_hits.Count > 0)
            {
                builder.OpenElement(27, "ul");
                builder.AddAttribute(28, "class", "cz-tele-hits");
                foreach (var hit in _hits)
                {
                    builder.OpenElement(29, "li");
                    builder.OpenElement(30, "span");
                    builder.OpenElement(31, "b");
                    builder.AddContent(32, hit.ListName);
                    builder.CloseElement();
                    builder.OpenElement(33, "small");
                    builder.AddAttribute(34, "class", "muted");
                    builder.AddContent(35, hit.DocumentType);
                    builder.AddContent(36, " ");
                    builder.AddContent(37, hit.DocumentNumber);
                    builder.AddContent(38, " · H.C. ");
                    builder.AddContent(39, hit.RecordNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddContent(40, " ");
                    builder.OpenElement(41, "button");
                    builder.AddAttribute(42, "type", "button");
                    builder.AddAttribute(43, "class", "btn small primary");
                    // The lambda captures the foreach variable, which C# gives a fresh copy per
                    // iteration, so each button picks its own row.
                    builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(hit)));
                    AddIcon(builder, 45, "check");
                    builder.AddContent(47, " Elegir");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_searched)
            {
                builder.AddMarkupContent(48, "<span class=\"ag-help\">No está en la historia. Escriba sus datos abajo: el día de la cita se registra en Admisión con su documento.</span>");
            }
            else
            {
                builder.AddMarkupContent(49, "<span class=\"ag-help\">Al elegirlo se llenan su nombre, documento, celular y correo. Si es nuevo, escriba sus datos abajo.</span>");
            }

            if (_searchError != null)
            {
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "ag-err");
                builder.AddContent(52, _searchError);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // With zero or one professional no selector is shown, so the form's professional only
        // changes through Pick or elsewhere.
        if (Professionals.Count > 1)
        {
            builder.OpenElement(53, "label");
            builder.AddAttribute(54, "class", "field ag-full");
            builder.AddContent(55, "Cita con ");
            builder.OpenElement(56, "select");
            // Bound one-way to the linked user id, which may be null; changes go through
            // OnProfessional, not a binder.
            builder.AddAttribute(57, "value", Form.Clinic?.UserId);
            builder.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProfessional));
            foreach (var doc in Professionals)
            {
                builder.OpenElement(59, "option");
                builder.AddAttribute(60, "value", doc.Id);
                builder.AddContent(61, doc.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddContent(62, " ");
            builder.AddMarkupContent(63, "<span class=\"ag-help\">Su nombre sale en los mensajes al paciente.</span>");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Patient name, WhatsApp phone and email, all bound on input so the form's errors are
    /// recomputed while the user types.
    /// </summary>
    private void BuildContact(RenderTreeBuilder builder)
    {
        builder.OpenElement(64, "label");
        builder.AddAttribute(65, "class", "field ag-full");
        builder.AddContent(66, "Paciente * ");
        builder.OpenElement(67, "input");
        builder.AddAttribute(68, "placeholder", "Nombres y apellidos");
        builder.AddAttribute(69, "autocomplete", "off");
        builder.AddAttribute(70, "value", BindConverter.FormatValue(Form.Patient));
        // The binder assigns the typed text to Form.Patient, and SetUpdatesAttributeName on the
        // next line tells the renderer that this event updates the "value" attribute, keeping its
        // copy in step with the browser.
        builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, value => Form.Patient = value, Form.Patient));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The name error is held back until the parent sets Tried, so an empty new form does not
        // open already marked in red.
        if (Tried && Form.PatientError is { } patientError)
        {
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "ag-err");
            builder.AddContent(74, patientError);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddContent(75, " ");
        builder.OpenElement(76, "label");
        builder.AddAttribute(77, "class", "field");
        builder.AddContent(78, "Celular para WhatsApp ");
        builder.OpenElement(79, "input");
        builder.AddAttribute(80, "type", "tel");
        builder.AddAttribute(81, "inputmode", "tel");
        builder.AddAttribute(82, "placeholder", "987 654 321");
        builder.AddAttribute(83, "autocomplete", "off");
        builder.AddAttribute(84, "value", BindConverter.FormatValue(Form.Phone));
        builder.AddAttribute(85, "oninput", EventCallback.Factory.CreateBinder(this, value => Form.Phone = value, Form.Phone));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // Phone is optional: a blank or whitespace-only value shows the help text instead of any
        // error, and an error only shows once something has been typed.
        if (Form.Phone.Trim().Length > 0 && Form.PhoneError is { } phoneError)
        {
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "ag-err");
            builder.AddContent(88, phoneError);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(89, "<span class=\"ag-help\">Opcional. De otro país: con + y su código.</span>");
        }
        builder.CloseElement();

        builder.AddContent(90, " ");
        builder.OpenElement(91, "label");
        builder.AddAttribute(92, "class", "field");
        builder.AddContent(93, "Correo ");
        builder.OpenElement(94, "input");
        builder.AddAttribute(95, "type", "email");
        builder.AddAttribute(96, "inputmode", "email");
        builder.AddAttribute(97, "placeholder", "nombre@gmail.com");
        builder.AddAttribute(98, "autocomplete", "off");
        builder.AddAttribute(99, "value", BindConverter.FormatValue(Form.Email));
        builder.AddAttribute(100, "oninput", EventCallback.Factory.CreateBinder(this, value => Form.Email = value, Form.Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // Same rule as the phone: an error appears only for non-blank input, otherwise the
        // optional-field help is shown.
        if (Form.Email.Trim().Length > 0 && Form.EmailError is { } emailError)
        {
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "ag-err");
            builder.AddContent(103, emailError);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(104, "<span class=\"ag-help\">Opcional. Para el aviso por correo y el calendario.</span>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Date, time, duration pills and modality pills; date and time commit on change, the pills on
    /// click.
    /// </summary>
    private void BuildSchedule(RenderTreeBuilder builder)
    {
        builder.AddContent(105, " ");
        builder.OpenElement(106, "label");
        builder.AddAttribute(107, "class", "field");
        builder.AddContent(108, "Fecha * ");
        builder.OpenElement(109, "input");
        builder.AddAttribute(110, "type", "date");
        // HTML date inputs exchange values as yyyy-MM-dd, so both formatting and parsing use that
        // pattern with the invariant culture, independent of the user's locale.
        builder.AddAttribute(111, "value", BindConverter.FormatValue(Form.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, value => Form.Date = value, Form.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(113, " ");
        builder.OpenElement(114, "label");
        builder.AddAttribute(115, "class", "field");
        builder.AddContent(116, "Hora * ");
        builder.OpenElement(117, "input");
        builder.AddAttribute(118, "type", "time");
        // A step of 300 seconds limits the time picker to five-minute increments.
        builder.AddAttribute(119, "step", "300");
        builder.AddAttribute(120, "value", BindConverter.FormatValue(Form.Time, "HH:mm", CultureInfo.InvariantCulture));
        builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, value => Form.Time = value, Form.Time, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(122, " ");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "field ag-full");
        builder.AddMarkupContent(125, "<span>Duración</span> ");
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "pills small ag-pills");
        builder.AddAttribute(128, "role", "radiogroup");
        builder.AddAttribute(129, "aria-label", "Duración");
        // Each allowed duration becomes a radio-like pill; if Form.Duration is not one of them, no
        // pill is on and Overlaps skips the check.
        foreach (var minutes in Appointment.Durations)
        {
            var on = Form.Duration == minutes;
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "type", "button");
            builder.AddAttribute(132, "class", "pill " + (on ? "on" : ""));
            builder.AddAttribute(133, "role", "radio");
            builder.AddAttribute(134, "aria-checked", on ? "true" : "false");
            builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Form.Duration = minutes));
            builder.AddContent(136, minutes);
            builder.AddContent(137, " min");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(138, " ");
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "field ag-full");
        builder.AddMarkupContent(141, "<span>Modalidad</span> ");
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "pills ag-pills");
        builder.AddAttribute(144, "role", "radiogroup");
        builder.AddAttribute(145, "aria-label", "Modalidad");
        // AddPill consumes nine sequence numbers, so this pill takes 146 to 154 and the next
        // starts at 156 after the separator at 155; the second ends at 164, which is why
        // BuildPlace starts at 165.
        AddPill(builder, 146, Form.Mode == AppointmentMode.Consultorio,
                () => Form.Mode = AppointmentMode.Consultorio, "user", " Presencial");
        builder.AddContent(155, " ");
        AddPill(builder, 156, Form.Mode == AppointmentMode.Teleconsulta,
                () => Form.Mode = AppointmentMode.Teleconsulta, "video", " Teleconsulta");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The place input commits on change, so Form.Place is updated when the field loses focus
    /// rather than on each keystroke.
    /// </summary>
    private void BuildPlace(RenderTreeBuilder builder)
    {
        builder.OpenElement(165, "label");
        builder.AddAttribute(166, "class", "field ag-full");
        builder.AddContent(167, "Lugar ");
        builder.OpenElement(168, "input");
        builder.AddAttribute(169, "placeholder", "Consultorio y dirección");
        builder.AddAttribute(170, "autocomplete", "off");
        builder.AddAttribute(171, "value", BindConverter.FormatValue(Form.Place));
        builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, value => Form.Place = value, Form.Place));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddContent(173, " ");
        builder.AddMarkupContent(174, "<span class=\"ag-help\">Sale en el mensaje al paciente.</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Channel pills, the channel-specific input or help, and a collapsible list of
    /// teleconsultation notes.
    /// </summary>
    private void BuildTelehealth(RenderTreeBuilder builder)
    {
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "field ag-full");
        builder.AddMarkupContent(177, "<span>Videollamada</span> ");
        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "pills small ag-pills");
        builder.AddAttribute(180, "role", "radiogroup");
        builder.AddAttribute(181, "aria-label", "Videollamada");
        // Pill ranges follow the nine-per-pill rule: 182 to 190, 192 to 200 and 201 to 209,
        // leaving 210 for the link label.
        AddPill(builder, 182, Form.Call == CallChannel.Link,
                () => Form.Call = CallChannel.Link, "link", " Enlace (Meet, Zoom…)");
        builder.AddContent(191, " ");
        AddPill(builder, 192, Form.Call == CallChannel.WhatsApp,
                () => Form.Call = CallChannel.WhatsApp, "message", " Videollamada por WhatsApp");
        // && binds tighter than ||, so the built-in video pill shows when the flag is visible,
        // when the form already uses that channel (so a saved choice stays visible), or when
        // ClinicMode and dev preview are both on.
        if (Flags.IsVisible("telesalud") || Form.Call == CallChannel.RaldaRix || ClinicMode && Host.IsDevPreview)
        {
            AddPill(builder, 201, Form.Call == CallChannel.RaldaRix,
                    () => Form.Call = CallChannel.RaldaRix, "video", " Video en RaldaRix");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Link shows a URL input; the built-in channel shows only an explanation; any other
        // channel (WhatsApp) shows its explanation plus an optional warning.
        if (Form.Call == CallChannel.Link)
        {
            builder.OpenElement(210, "label");
            builder.AddAttribute(211, "class", "field ag-full");
            builder.AddContent(212, "Enlace de la videollamada ");
            builder.OpenElement(213, "input");
            builder.AddAttribute(214, "placeholder", "https://meet.google.com/…");
            builder.AddAttribute(215, "autocomplete", "off");
            builder.AddAttribute(216, "inputmode", "url");
            builder.AddAttribute(217, "value", BindConverter.FormatValue(Form.VideoLink));
            builder.AddAttribute(218, "oninput", EventCallback.Factory.CreateBinder(this, value => Form.VideoLink = value, Form.VideoLink));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The link error is shown regardless of Tried, and replaces the Meet help while
            // present.
            if (Form.LinkError is { } linkError)
            {
                builder.OpenElement(219, "span");
                builder.AddAttribute(220, "class", "ag-err");
                builder.AddContent(221, linkError);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(222, "span");
                builder.AddAttribute(223, "class", "ag-help");
                builder.AddContent(224, "Puede usar Google Meet gratis: en meet.google.com cree una reunión y pegue aquí el enlace.");
                builder.AddContent(225, " Puede pegarlo también después.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (Form.Call == CallChannel.RaldaRix)
        {
            builder.AddMarkupContent(226, "<p class=\"ag-help ag-full\">El paciente entra con un enlace, sin instalar nada ni crear cuenta, y acepta el consentimiento en la misma página. Cree la sala desde la cita: el enlace va en la confirmación y en el recordatorio.</p>");
        }
        else
        {
            builder.AddMarkupContent(227, "<p class=\"ag-help ag-full\">El mensaje al paciente dirá que usted lo llamará por videollamada de WhatsApp a la hora de la cita.</p>");
            if (Form.CallWarning is { } callWarning)
            {
                builder.OpenElement(228, "span");
                builder.AddAttribute(229, "class", "ag-warn ag-full");
                AddIcon(builder, 230, "info");
                builder.AddContent(232, " ");
                builder.AddContent(233, callWarning);
                builder.CloseElement();
            }
        }

        // Static guidance in a collapsed details element; it renders for every teleconsultation
        // whatever channel is chosen.
        builder.OpenElement(234, "details");
        builder.AddAttribute(235, "class", "ag-notes ag-full");
        builder.OpenElement(236, "summary");
        AddIcon(builder, 237, "info");
        builder.AddContent(239, " Antes de una teleconsulta");
        builder.CloseElement();
        builder.AddContent(240, " ");
        builder.OpenElement(241, "ul");
        builder.OpenElement(242, "li");
        builder.AddContent(243, "Su establecimiento debe tener la telesalud registrada en RENIPRESS (SUSALUD).");
        builder.CloseElement();
        builder.AddContent(244, " ");
        builder.OpenElement(245, "li");
        builder.AddContent(246, "El Código de Ética del CMP desaconseja la teleconsulta si no tiene acceso a la historia clínica del paciente (por ejemplo, la primera vez con un paciente que no conoce), salvo emergencia.");
        builder.CloseElement();
        builder.AddContent(247, " ");
        builder.AddMarkupContent(248, "<li>Se necesita el consentimiento escrito del paciente: lo pide desde la cita, después de guardarla.</li>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// DNI with its error, warning or help, then the free-text note.
    /// </summary>
    private void BuildIdentityAndNote(RenderTreeBuilder builder)
    {
        builder.OpenElement(249, "label");
        builder.AddAttribute(250, "class", "field");
        builder.AddContent(251, "DNI o carné");
        // The asterisk is added only for Teleconsulta, so the required marker follows the modality
        // chosen above.
        builder.AddContent(252, Form.Mode == AppointmentMode.Teleconsulta ? " *" : "");
        builder.AddContent(253, " ");
        builder.OpenElement(254, "input");
        builder.AddAttribute(255, "inputmode", "numeric");
        builder.AddAttribute(256, "placeholder", "Para la receta y el descanso");
        builder.AddAttribute(257, "autocomplete", "off");
        builder.AddAttribute(258, "value", BindConverter.FormatValue(Form.Dni));
        builder.AddAttribute(259, "oninput", EventCallback.Factory.CreateBinder(this, value => Form.Dni = value, Form.Dni));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // Error wins over warning, and warning wins over the default help; only one of the three
        // is shown.
        if (Form.DniError is { } dniError)
        {
            builder.OpenElement(260, "span");
            builder.AddAttribute(261, "class", "ag-err");
            builder.AddContent(262, dniError);
            builder.CloseElement();
        }
        else if (Form.DniWarning is { } dniWarning)
        {
            builder.OpenElement(263, "span");
            builder.AddAttribute(264, "class", "ag-warn");
            builder.AddContent(265, dniWarning);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(266, "<span class=\"ag-help\">Nunca va en los mensajes al paciente.</span>");
        }
        builder.CloseElement();

        builder.AddContent(267, " ");
        builder.OpenElement(268, "label");
        builder.AddAttribute(269, "class", "field ag-full");
        // Clinic mode relabels the note and its placeholder as visible to everyone using the
        // agenda, instead of private to the user.
        builder.AddContent(270, ClinicMode ? "Nota interna" : "Nota privada");
        builder.AddContent(271, " ");
        builder.OpenElement(272, "textarea");
        builder.AddAttribute(273, "rows", "2");
        builder.AddAttribute(274, "placeholder", ClinicMode
            ? "La ve quien usa la agenda. Nunca se envía al paciente."
            : "Solo usted la ve. Nunca se envía al paciente.");
        builder.AddAttribute(275, "value", BindConverter.FormatValue(Form.Note));
        // Committed on change, like the place field, so Form.Note updates when the textarea loses
        // focus.
        builder.AddAttribute(276, "onchange", EventCallback.Factory.CreateBinder(this, value => Form.Note = value, Form.Note));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Two consent checkboxes bound to the form's opt-in flags, followed by the explanatory help.
    /// </summary>
    private void BuildOptIns(RenderTreeBuilder builder)
    {
        builder.AddContent(277, " ");
        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "class", "field ag-full ag-optins");
        builder.AddMarkupContent(280, "<span>Lo que el paciente aceptó</span> ");

        builder.OpenElement(281, "label");
        builder.AddAttribute(282, "class", "check");
        builder.OpenElement(283, "input");
        builder.AddAttribute(284, "type", "checkbox");
        // Checkbox binders use the "checked" attribute instead of "value", which is why
        // SetUpdatesAttributeName names "checked" here.
        builder.AddAttribute(285, "checked", BindConverter.FormatValue(Form.RemindersOptIn));
        builder.AddAttribute(286, "onchange", EventCallback.Factory.CreateBinder(this, value => Form.RemindersOptIn = value, Form.RemindersOptIn));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(287, " ");
        builder.AddContent(288, "Aceptó recibir recordatorios de sus citas por WhatsApp o correo");
        builder.CloseElement();

        builder.AddContent(289, " ");
        builder.OpenElement(290, "label");
        builder.AddAttribute(291, "class", "check");
        builder.OpenElement(292, "input");
        builder.AddAttribute(293, "type", "checkbox");
        builder.AddAttribute(294, "checked", BindConverter.FormatValue(Form.DocumentsOptIn));
        builder.AddAttribute(295, "onchange", EventCallback.Factory.CreateBinder(this, value => Form.DocumentsOptIn = value, Form.DocumentsOptIn));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(296, " ");
        builder.AddContent(297, "Aceptó recibir sus documentos (receta, descanso) por WhatsApp o correo");
        builder.CloseElement();

        builder.AddContent(298, " ");
        builder.AddMarkupContent(299, "<span class=\"ag-help\">Pregúnteselo al darle la cita. Sin su «sí», RaldaRix no abre mensajes para él. Si luego pide no recibirlos (responde BAJA), desmarque aquí.</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Up to three advisory blocks: overlaps, a past start time, and the invalid-form banner; none
    /// of them stops saving.
    /// </summary>
    private void BuildNotices(RenderTreeBuilder builder)
    {
        // Recomputed on every render from the whole store, so the warning follows edits to date,
        // time and duration immediately.
        var overlaps = Overlaps();
        if (overlaps.Count > 0)
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "alert note");
            AddIcon(builder, 302, "alert");
            builder.AddContent(304, " ");
            builder.OpenElement(305, "div");
            builder.AddContent(306, "A esa hora ya tiene ");
            // Each overlap is written as the patient name followed by its start and end in 24-hour
            // HH:mm, joined with commas.
            builder.AddContent(307, string.Join(", ",
                overlaps.Select(o => $"{o.PatientName} ({o.Start:HH:mm}–{o.End:HH:mm})")));
            builder.AddContent(308, ". Puede guardar igual.");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Only new appointments get this notice; editing an old one already in the past does not
        // show it.
        if (Existing is null && Form.Start < Messenger.Now)
        {
            builder.OpenElement(309, "p");
            builder.AddAttribute(310, "class", "small muted ag-past");
            AddIcon(builder, 311, "info");
            builder.AddContent(313, " Esa hora ya pasó. Puede guardarla igual, por ejemplo para anotar una cita que ya atendió.");
            builder.CloseElement();
        }

        // Shown only after the parent has set Tried, matching the delayed patient-name error.
        if (Tried && !Form.IsValid)
        {
            builder.OpenElement(314, "div");
            builder.AddAttribute(315, "class", "alert bad");
            AddIcon(builder, 316, "alert");
            builder.AddContent(318, " ");
            builder.AddMarkupContent(319, "<div>Revise lo marcado en rojo.</div>");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The save and cancel buttons, which forward their clicks to the parent's callbacks.
    /// </summary>
    private void BuildNav(RenderTreeBuilder builder)
    {
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "ag-form-nav");
        builder.OpenElement(322, "button");
        builder.AddAttribute(323, "type", "button");
        builder.AddAttribute(324, "class", "btn primary big glow");
        builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
        AddIcon(builder, 326, "check");
        builder.AddContent(328, " Guardar cita");
        builder.CloseElement();
        builder.AddContent(329, " ");
        builder.OpenElement(330, "button");
        builder.AddAttribute(331, "type", "button");
        builder.AddAttribute(332, "class", "btn ghost");
        builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(334, "Cancelar");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses two sequence numbers, sequence and sequence + 1, which is why callers skip one after
    /// every icon (for example 7, then content at 9).
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Reserves nine sequence numbers: the button takes sequence to sequence + 5, the icon sequence
    /// + 6 and + 7, and the text sequence + 8.
    /// </summary>
    private void AddPill(RenderTreeBuilder builder, int sequence, bool on, Action select, string icon, string text)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "class", "pill " + (on ? "on" : ""));
        builder.AddAttribute(sequence + 3, "role", "radio");
        builder.AddAttribute(sequence + 4, "aria-checked", on ? "true" : "false");
        builder.AddAttribute(sequence + 5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, select));
        AddIcon(builder, sequence + 6, icon);
        builder.AddContent(sequence + 8, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Debounced search: each keystroke cancels the previous wait, and only a query still current
    /// after 150 ms and at least two non-blank characters long reaches the store.
    /// </summary>
    private async Task OnSearch(ChangeEventArgs e)
    {
        _q = e.Value?.ToString() ?? "";
        _searchError = null;

        // Cancelling the prior source makes its pending Task.Delay throw, so the older call
        // returns quietly.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        // If another keystroke arrives within 150 ms, this call ends here without touching the
        // hits.
        try { await Task.Delay(150, cts.Token); }
        catch (TaskCanceledException) { return; }

        // Too short a query, for example a single letter, clears the list and returns to the
        // default help without a store call.
        if (_q.Trim().Length < 2)
        {
            _hits = Array.Empty<PatientSummary>();
            _searched = false;
            return;
        }

        try
        {
            // Asks for at most six matches; the store call gets no cancellation token, so
            // staleness is checked after it returns instead.
            var hits = await Hce.Store.SearchPatientsAsync(Hce.Actor, _q, 6, default);
            // A newer keystroke may have cancelled this source during the await; dropping the
            // result then keeps older results from overwriting newer ones.
            if (cts.IsCancellationRequested) return;
            _hits = hits;
        }
        catch (ClinicException)
        {
            _hits = Array.Empty<PatientSummary>();
            _searched = false;
            _searchError = "No se pudo buscar al paciente. Intente de nuevo.";
            return;
        }
        // Reached only after a successful current search, so an empty result now shows the "not in
        // the record" help.
        _searched = true;
    }

    /// <summary>
    /// Loads the full record for the chosen hit, lets the clinic agenda fill the form from it, then
    /// resets the picker.
    /// </summary>
    private async Task Pick(PatientSummary hit)
    {
        try
        {
            var record = await Hce.Store.GetPatientAsync(Hce.Actor, hit.Id, false, default);
            // A hit that no longer resolves shows an error and keeps the current list so another
            // row can be picked.
            if (record is null) { _searchError = "Ese paciente ya no existe."; return; }

            // The professional passed along is the one currently selected in the form, or null
            // when none of the list matches or the list is empty.
            HceAgenda.Fill(Form, record,
                           Professionals.FirstOrDefault(u => u.Id == Form.Clinic?.UserId));
            // Resetting hits, query and flag returns the picker to its initial state for the next
            // time it shows.
            _hits = Array.Empty<PatientSummary>();
            _q = "";
            _searched = false;
        }
        catch (ClinicException ex)
        {
            _searchError = ex.Message;
        }
    }

    /// <summary>
    /// The clinic agenda clears the link on the form; the next render shows the search box again
    /// once no patient id remains.
    /// </summary>
    private void Unlink() => HceAgenda.Unlink(Form);

    private void OnProfessional(ChangeEventArgs e)
    {
        // A value that matches no professional's Id is ignored and leaves the form unchanged.
        var doc = Professionals.FirstOrDefault(u => u.Id == e.Value?.ToString());
        if (doc is not null) HceAgenda.SetProfessional(Form, doc);
    }

    /// <summary>Las citas que se pisan con la que se va a guardar.</summary>
    private List<Appointment> Overlaps()
    {
        // A duration outside the allowed list skips the check entirely and reports no overlaps.
        if (!Appointment.Durations.Contains(Form.Duration))
            return new List<Appointment>();
        // A throwaway appointment built from the form's current values; for a new form its Id is
        // an empty string.
        var other = new Appointment
        {
            Id = Existing?.Id ?? "",
            PatientName = Form.Patient,
            Start = Form.Start,
            DurationMinutes = Form.Duration,
        };
        // The overlap rule itself lives in AgendaLogic.Overlaps, which gets every stored
        // appointment and this probe.
        return AgendaLogic.Overlaps(Store.All(), other);
    }
}
