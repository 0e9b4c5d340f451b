/*
 * Runs patient admission: a debounced search finds a patient, an inline form registers or edits
 * one, and the chosen patient is then put in today's queue or sent straight to the attention
 * screen. Which view shows depends only on `_form` and `_patient`. Both null gives the search
 * view, a non-null `_form` gives the form, and a patient with a non-empty Id plus no form gives
 * the admission card. `OnParametersSetAsync` loads doctors and the patient count, and opens the
 * patient named in the route. Event handlers only change fields and set focus flags, which
 * `OnAfterRenderAsync` consumes once the target element has been drawn.
 */
using System.Globalization;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages.Clinica;

/// <summary>
/// Admisión: el arranque del día. Se busca al paciente por DNI, apellidos o
/// nombres; si no existe se le registra en el momento; y de ahí se le pone en
/// la cola o se le atiende ahora. El DNI buscado entra solo en la ficha nueva.
/// </summary>
[Route("/clinica/admision")]
[Route("/clinica/admision/{PatientId}")]
[Layout(typeof(Layout.ClinicLayout))]
public class Admision : ComponentBase, IDisposable
{
    /// <summary>
    /// Set only by the `/clinica/admision/{PatientId}` route. When non-empty,
    /// `OnParametersSetAsync` opens that patient and `Cancel` navigates back to the plain route.
    /// </summary>
    [Parameter] public string? PatientId { get; set; }
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    /// <summary>
    /// Recomputed from the local clock on every read. It serves as the date picker's max, the
    /// reference for age labels and the cut-off for `IsMinor`.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    private string _q = "";
    private IReadOnlyList<PatientSummary> _hits = [];
    /// <summary>
    /// Index of the highlighted hit. It is reset to 0 for each new result set, and `OnSearchKey`
    /// clamps it to the range 0 to Count-1.
    /// </summary>
    private int _sel;
    /// <summary>
    /// Set only after a search for a non-empty query has returned. It keeps the "no results"
    /// messages hidden until a search has actually been answered.
    /// </summary>
    private bool _searched;
    /// <summary>
    /// -1 means the count has not loaded yet, so the empty-database hint (shown only at exactly 0)
    /// stays hidden until the store has answered.
    /// </summary>
    private int _total = -1;

    /// <summary>
    /// Disables the save and queue buttons while a store call runs. `Queue` also returns early when
    /// it is set, so an Enter press during a pending call cannot open a second encounter.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Selected patient. It is also left null when `GetPatientAsync` finds nothing.
    /// </summary>
    private PatientRecord? _patient;

    /// <summary>Ficha en edición o nueva; null = no se está editando.</summary>
    private PatientForm? _form;
    /// <summary>
    /// `AddError` renders this only inside the form and admission sections, and each store call
    /// clears it before running.
    /// </summary>
    private string? _error;

    // Atención.
    private string? _service;
    /// <summary>
    /// Null or empty means no specific doctor; `Queue` turns an empty value into null before
    /// opening the encounter.
    /// </summary>
    private string? _assignee;
    private string? _reason;
    /// <summary>
    /// Starts at the enum's default value until the Tipo select changes it.
    /// </summary>
    private EncounterKind _kind;
    /// <summary>
    /// Active users whose roles include `Medico`. The list is reloaded on every parameter set.
    /// </summary>
    private List<ClinicUser> _doctors = [];

    /// <summary>
    /// Foco en la búsqueda al entrar y al limpiar. Enfocar en OnAfterRender
    /// es legítimo: el campo se acaba de pintar.
    /// </summary>
    private bool _focusSearch = true;
    /// <summary>
    /// Captured while rendering; it is valid only after the search input has been drawn.
    /// </summary>
    private ElementReference _box;
    /// <summary>
    /// Captured by `AddInput` for the field marked `first` (Nombres), so focus lands there when a
    /// form opens.
    /// </summary>
    private ElementReference _firstBox;
    private bool _focusFirst;

    /// <summary>
    /// Runs on every parameter change, including a move from the plain route to one with an id. It
    /// does nothing until a clinic user exists. The `??=` keeps a service the user already chose
    /// instead of resetting it to the first configured one.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Clinic.User is null) return;
        _service ??= Clinic.Settings.Services.FirstOrDefault();
        // `HasFlag` matches users holding several roles as long as `Medico` is among them.
        _doctors = (await Clinic.Store.ListUsersAsync()).Where(u => u.Active && u.Roles.HasFlag(ClinicRole.Medico)).ToList();
        // Any successful load makes `_total` non-negative, which lets the empty-database hint
        // appear when the count is 0.
        _total = await Clinic.Store.CountPatientsAsync();
        // Llegó con /admision/{id}: abre su ficha y lista para la cola.
        if (!string.IsNullOrEmpty(PatientId)) await Pick(PatientId);
    }

    /// <summary>
    /// Each flag is cleared before the focus call, so focus is requested only once per request.
    /// Search focus needs both `_form` and `_patient` null, because only then is `_box` rendered.
    /// First-field focus needs a form on screen.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (_focusSearch && _form is null && _patient is null) { _focusSearch = false; await _box.FocusAsync(); }
            if (_focusFirst && _form is not null) { _focusFirst = false; await _firstBox.FocusAsync(); }
        }
        catch (Exception) { /* a veces el elemento no está; el foco es cortesía */ }
    }

    // ------------------------------------------------------------------ vista

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the framework's `PageTitle` component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Admisión · HCE")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cz-page");

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "cz-head");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "eyebrow");
        AddIcon(builder, 10, "plus");
        builder.AddContent(11, " Admisión");
        builder.CloseElement();
        // The heading shows the patient's name whenever a saved patient is selected. Because
        // `Edit` keeps `_patient`, the name also stays while editing, and "Nuevo paciente" appears
        // only for a form with no selected patient.
        builder.OpenElement(12, "h1");
        builder.AddContent(13, _patient is { Id.Length: > 0 } ? _patient.ListName
            : _form is null ? "¿A quién atendemos?" : "Nuevo paciente");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Búsqueda.
        if (_form is null && _patient is null)
        {
            // Search box and results, drawn only when neither a form nor a patient is active.
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "cz-search");
            AddIcon(builder, 22, "search");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "placeholder", "DNI, apellidos o nombres");
            builder.AddAttribute(25, "value", _q);
            // Fires on every keystroke; `OnQuery` debounces these and discards stale answers.
            builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQuery));
            builder.AddAttribute(27, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKey));
            builder.AddAttribute(28, "autocomplete", "off");
            builder.AddAttribute(29, "aria-label", "Buscar paciente");
            builder.AddElementReferenceCapture(30, r => _box = r);
            builder.CloseElement();
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "btn");
            // Opens an empty registration form with no document number.
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NewPatient(null)));
            AddIcon(builder, 34, "plus");
            builder.AddContent(35, " Paciente nuevo");
            builder.CloseElement();
            builder.CloseElement();

            // The branches are tried in order. First come hits; then an 8-digit query with no
            // hits, which offers registration with that number; then any other searched query with
            // no hits; then the first-patient hint, which needs a loaded count of 0 and no query.
            if (_hits.Count > 0)
            {
                builder.OpenElement(36, "ul");
                builder.AddAttribute(37, "class", "cz-hits");
                for (var i = 0; i < _hits.Count; i++)
                {
                    // `h` is declared inside the loop body, so each row's click lambda captures
                    // its own hit rather than the last one.
                    var h = _hits[i];
                    var index = i;
                    builder.OpenElement(38, "li");
                    // Marks the row that arrow keys and Enter act on.
                    builder.AddAttribute(39, "class", index == _sel ? "sel" : "");
                    builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(h.Id)));
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "cz-avatar");
                    // The avatar uses the name's first character, or '?' when the name is empty.
                    builder.AddContent(43, h.ListName.Length > 0 ? h.ListName[0] : '?');
                    builder.CloseElement();
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "cz-hit-text");
                    builder.OpenElement(46, "b");
                    builder.AddContent(47, h.ListName);
                    builder.CloseElement();
                    builder.OpenElement(48, "small");
                    // Patients of type "SD" have no document, so their record number is shown in
                    // its place.
                    builder.AddContent(49, h.DocumentType == "SD" ? h.RecordNumber : h.DocumentType + " " + h.DocumentNumber);
                    // Builds a throwaway `PatientRecord` holding only the birth date, so the
                    // summary can reuse `AgeLabel` for its age text.
                    builder.AddContent(50, h.BirthDate is { } born
                        ? " · " + new PatientRecord { Id = "", BirthDate = born }.AgeLabel(Today) : "");
                    builder.AddContent(51, h.LastEncounterAt is { } last
                        ? " · última atención " + last.ToString("dd/MM/yyyy") : "");
                    builder.CloseElement();
                    builder.CloseElement();
                    // A plain span, not a button; the click handler sits on the whole `li`.
                    builder.AddMarkupContent(52, "<span class=\"btn small primary\">Elegir</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_searched && IsDni(_q))
            {
                // Reached only when the searched query is exactly 8 ASCII digits and nothing
                // matched.
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "cz-empty card");
                AddIcon(builder, 55, "user");
                builder.OpenElement(56, "b");
                builder.AddContent(57, "No hay paciente con DNI ");
                builder.AddContent(58, _q);
                builder.CloseElement();
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "class", "btn primary");
                // Passes the searched digits as the document number. The form's document type
                // defaults to "DNI", so the pair matches.
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NewPatient(_q)));
                AddIcon(builder, 62, "plus");
                builder.AddContent(63, " Registrar con este DNI");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_searched && _q.Length > 0)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "empty");
                builder.AddContent(66, "Sin resultados. Revise lo escrito o registre un ");
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "class", "link-btn");
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NewPatient(null)));
                builder.AddContent(70, "paciente nuevo");
                builder.CloseElement();
                builder.AddContent(71, ".");
                builder.CloseElement();
            }
            else if (_total == 0)
            {
                // Static markup; no handler is attached.
                builder.AddMarkupContent(72, "<p class=\"muted small\">Todavía no hay pacientes. El primero se registra en segundos con su DNI.</p>");
            }
        }

        // Ficha.
        if (_form is not null)
        {
            // Shared by registration and editing. Editing differs only in that `PatientForm.From`
            // pre-filled the fields and kept the original record.
            builder.OpenElement(80, "section");
            builder.AddAttribute(81, "class", "card cz-form fade-in");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "grid grid-4 cols-1-mobile");

            builder.OpenElement(84, "label");
            builder.AddAttribute(85, "class", "field");
            builder.AddContent(86, "Documento ");
            builder.OpenElement(87, "select");
            // `BindConverter` plus `CreateBinder` plus `SetUpdatesAttributeName("value")` is the
            // two-way binding pattern that `@bind` normally produces. It tells the diff that the
            // change event already updated `value`.
            builder.AddAttribute(88, "value", BindConverter.FormatValue(_form.DocumentType));
            builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder<string>(this, v => _form!.DocumentType = v, _form.DocumentType));
            builder.SetUpdatesAttributeName("value");
            AddOption(builder, 90, "DNI", "DNI");
            AddOption(builder, 91, "CE", "Carné de extranjería");
            AddOption(builder, 92, "PAS", "Pasaporte");
            AddOption(builder, 93, "SD", "Sin documento");
            builder.CloseElement();
            builder.CloseElement();

            // The number input is hidden for "SD" but not cleared. A number typed before switching
            // is still written by `ToRecord`. DNI gets a numeric keyboard hint; the other types
            // get text.
            if (_form.DocumentType != "SD")
                AddInput(builder, 100, "Número ", _form.DocumentNumber, v => _form!.DocumentNumber = v,
                    inputMode: _form.DocumentType == "DNI" ? "numeric" : "text", maxLength: "15");
            // Only this field is marked `first`, so it receives the focus requested by
            // `NewPatient` and `Edit`.
            AddInput(builder, 101, "Nombres ", _form.FirstNames, v => _form!.FirstNames = v, first: true);
            AddInput(builder, 102, "Apellido paterno ", _form.LastName1, v => _form!.LastName1 = v);
            AddInput(builder, 103, "Apellido materno ", _form.LastName2, v => _form!.LastName2 = v);

            builder.OpenElement(110, "label");
            builder.AddAttribute(111, "class", "field");
            builder.AddContent(112, "Fecha de nacimiento ");
            builder.OpenElement(113, "input");
            builder.AddAttribute(114, "type", "date");
            // Limits the browser's picker to dates up to today.
            builder.AddAttribute(115, "max", Today.ToString("yyyy-MM-dd"));
            // The invariant `yyyy-MM-dd` format is the value format of an HTML date input, for
            // both display and parsing back.
            builder.AddAttribute(116, "value", BindConverter.FormatValue(_form.BirthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly? v) => _form!.BirthDate = v,
                _form.BirthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(120, "label");
            builder.AddAttribute(121, "class", "field");
            builder.AddContent(122, "Sexo ");
            builder.OpenElement(123, "select");
            builder.AddAttribute(124, "value", BindConverter.FormatValue(_form.Sex));
            builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _form!.Sex = v, _form.Sex));
            builder.SetUpdatesAttributeName("value");
            // Blank option. Whatever blank value comes back, `ToRecord` maps it to null via `N`.
            AddOption(builder, 126, "", "—");
            AddOption(builder, 127, "F", "Femenino");
            AddOption(builder, 128, "M", "Masculino");
            builder.CloseElement();
            builder.CloseElement();

            AddInput(builder, 130, "Celular ", _form.Phone, v => _form!.Phone = v, inputMode: "tel", maxLength: "15");
            AddSelect(builder, 131, "Seguro ", _form.Insurance, v => _form!.Insurance = v,
                "SIS", "EsSalud", "EPS / privado", "Ninguno");
            AddInput(builder, 132, "Dirección ", _form.Address, v => _form!.Address = v, wide: true);
            AddInput(builder, 133, "Distrito ", _form.District, v => _form!.District = v);
            // Guardian fields appear only while the birth date makes the patient under 18. An
            // unknown birth date hides them.
            if (IsMinor)
            {
                AddInput(builder, 134, "Apoderado (padre, madre o tutor) ", _form.GuardianName, v => _form!.GuardianName = v, wide: true);
                AddInput(builder, 135, "DNI del apoderado ", _form.GuardianDocument, v => _form!.GuardianDocument = v,
                    inputMode: "numeric", maxLength: "12");
            }
            builder.CloseElement();

            // Optional fields live in a collapsible `details` element. Its values are still bound
            // and saved even when it is collapsed.
            builder.OpenElement(140, "details");
            builder.AddAttribute(141, "class", "cz-more");
            builder.AddMarkupContent(142, "<summary>Más datos (opcional)</summary>");
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "grid grid-4 cols-1-mobile");
            AddInput(builder, 145, "Ocupación ", _form.Occupation, v => _form!.Occupation = v);
            AddSelect(builder, 146, "Estado civil ", _form.MaritalStatus, v => _form!.MaritalStatus = v,
                "Soltero(a)", "Casado(a)", "Conviviente", "Divorciado(a)", "Viudo(a)");
            AddSelect(builder, 147, "Grado de instrucción ", _form.EducationLevel, v => _form!.EducationLevel = v,
                "Sin instrucción", "Primaria", "Secundaria", "Técnico", "Superior");
            AddSelect(builder, 148, "Grupo sanguíneo ", _form.BloodType, v => _form!.BloodType = v,
                "O+", "O-", "A+", "A-", "B+", "B-", "AB+", "AB-");
            AddInput(builder, 149, "Lugar de nacimiento ", _form.BirthPlace, v => _form!.BirthPlace = v);
            AddInput(builder, 150, "Correo ", _form.Email, v => _form!.Email = v, type: "email");
            AddInput(builder, 151, "Contacto de emergencia ", _form.EmergencyContact, v => _form!.EmergencyContact = v);
            AddInput(builder, 152, "Teléfono de emergencia ", _form.EmergencyPhone, v => _form!.EmergencyPhone = v, inputMode: "tel");
            builder.CloseElement();
            builder.CloseElement();

            // Save errors appear just above the action buttons.
            AddError(builder, 160);

            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "row");
            builder.AddAttribute(163, "style", "margin-top:14px");
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "class", "btn primary");
            // Prevents a second save click while `SavePatient` is running.
            builder.AddAttribute(166, "disabled", _busy);
            builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePatient));
            AddIcon(builder, 168, "save");
            builder.AddContent(169, " Guardar paciente");
            builder.CloseElement();
            builder.OpenElement(170, "button");
            builder.AddAttribute(171, "class", "btn ghost");
            // Cancelling also clears `_patient`, so cancelling an edit returns to the search view
            // rather than the admission card.
            builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(173, "Cancelar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Paciente elegido: a la cola.
        if (_patient is { Id.Length: > 0 } p && _form is null)
        {
            // Shown after a pick, and also after a successful save, because `SavePatient` puts the
            // saved record into `_patient`.
            builder.OpenElement(200, "section");
            builder.AddAttribute(201, "class", "card cz-admit fade-in");
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "cz-admit-who");
            builder.OpenElement(204, "span");
            builder.AddAttribute(205, "class", "cz-avatar big");
            // This avatar uses the first names, while the search list uses `ListName`.
            builder.AddContent(206, p.FirstNames.Length > 0 ? p.FirstNames[0] : '?');
            builder.CloseElement();
            builder.OpenElement(207, "div");
            builder.OpenElement(208, "b");
            builder.AddContent(209, p.ListName);
            builder.CloseElement();
            builder.OpenElement(210, "span");
            builder.AddAttribute(211, "class", "muted small");
            builder.AddContent(212, p.DocumentLabel);
            builder.AddContent(213, " · H.C. ");
            builder.AddContent(214, p.RecordNumber);
            // Age and phone are appended only when non-null, so there are no dangling separators.
            builder.AddContent(215, p.AgeLabel(Today) is { } age ? " · " + age : "");
            builder.AddContent(216, p.Phone is { } phone ? " · " + phone : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(217, "<span class=\"spacer\"></span>");
            builder.OpenElement(218, "button");
            builder.AddAttribute(219, "class", "btn ghost small");
            builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Edit));
            AddIcon(builder, 221, "pen");
            builder.AddContent(222, " Editar datos");
            builder.CloseElement();
            builder.OpenElement(223, "a");
            builder.AddAttribute(224, "class", "btn ghost small");
            // A relative href, resolved against the app's base address.
            builder.AddAttribute(225, "href", "clinica/paciente/" + p.Id);
            AddIcon(builder, 226, "user");
            builder.AddContent(227, " Ficha");
            builder.CloseElement();
            builder.OpenElement(228, "button");
            builder.AddAttribute(229, "class", "btn ghost small");
            builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            AddIcon(builder, 231, "x");
            builder.AddContent(232, " Otro paciente");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(240, "<h2 class=\"cz-h2\">Poner en la cola de hoy</h2>");
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "grid grid-4 cols-1-mobile");

            builder.OpenElement(243, "label");
            builder.AddAttribute(244, "class", "field");
            builder.AddContent(245, "Tipo ");
            builder.OpenElement(246, "select");
            // Both the value and the text of each option are the enum member's name, and the
            // binder parses the name back into `EncounterKind`.
            builder.AddAttribute(247, "value", BindConverter.FormatValue(_kind));
            builder.AddAttribute(248, "onchange", EventCallback.Factory.CreateBinder<EncounterKind>(this, v => _kind = v, _kind));
            builder.SetUpdatesAttributeName("value");
            foreach (var kind in Enum.GetValues<EncounterKind>())
            {
                builder.OpenElement(249, "option");
                builder.AddAttribute(250, "value", kind);
                builder.AddContent(251, kind);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(252, "label");
            builder.AddAttribute(253, "class", "field");
            builder.AddContent(254, "Servicio ");
            builder.OpenElement(255, "select");
            builder.AddAttribute(256, "value", BindConverter.FormatValue(_service));
            builder.AddAttribute(257, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _service = v, _service));
            builder.SetUpdatesAttributeName("value");
            // These options carry no value attribute, so the browser uses the service text as the
            // selected value.
            foreach (var s in Clinic.Settings.Services)
            {
                builder.OpenElement(258, "option");
                builder.AddContent(259, s);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(260, "label");
            builder.AddAttribute(261, "class", "field");
            builder.AddContent(262, "Profesional ");
            builder.OpenElement(263, "select");
            builder.AddAttribute(264, "value", BindConverter.FormatValue(_assignee));
            builder.AddAttribute(265, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _assignee = v, _assignee));
            builder.SetUpdatesAttributeName("value");
            // The empty value leaves the encounter unassigned; `Queue` sends null for it.
            AddOption(builder, 266, "", "El primero que atienda");
            foreach (var u in _doctors)
                AddOption(builder, 267, u.Id, u.DisplayName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(270, "label");
            builder.AddAttribute(271, "class", "field");
            builder.AddContent(272, "Motivo (breve) ");
            builder.OpenElement(273, "input");
            // Enter in the reason field queues without attending.
            builder.AddAttribute(274, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnQueueKey));
            builder.AddAttribute(275, "placeholder", "Fiebre, control, curación…");
            builder.AddAttribute(276, "value", BindConverter.FormatValue(_reason));
            // Bound on input rather than change, so `_reason` already holds the typed text when
            // the Enter keydown triggers `Queue`. A change event would fire only after that.
            builder.AddAttribute(277, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _reason = v, _reason));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            AddError(builder, 280);

            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "class", "row");
            builder.AddAttribute(283, "style", "margin-top:14px");
            builder.OpenElement(284, "button");
            builder.AddAttribute(285, "class", "btn primary big glow");
            builder.AddAttribute(286, "disabled", _busy);
            // Queues with the chosen professional and returns to the clinic page.
            builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Queue(false)));
            AddIcon(builder, 288, "clipboard");
            builder.AddContent(289, " Poner en cola");
            builder.CloseElement();
            // Both direct-attention buttons need permission to write encounters. They assign the
            // encounter to the current user, and the quick variant adds `rapida=1` to the URL.
            if (Clinic.Can(ClinicAction.WriteEncounter))
            {
                builder.OpenElement(290, "button");
                builder.AddAttribute(291, "class", "btn big");
                builder.AddAttribute(292, "disabled", _busy);
                builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Queue(true)));
                AddIcon(builder, 294, "stethoscope");
                builder.AddContent(295, " Atender ahora");
                builder.CloseElement();
                builder.OpenElement(296, "button");
                builder.AddAttribute(297, "class", "btn big");
                builder.AddAttribute(298, "disabled", _busy);
                builder.AddAttribute(299, "title", "Sin triaje: directo a la consulta");
                builder.AddAttribute(300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Queue(true, true)));
                AddIcon(builder, 301, "zap");
                builder.AddContent(302, " Atención rápida");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the helper its own sequence space, so each call can number its frames from
    /// 0 while the caller's `seq` marks the call site.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Icon>(0);
        b.AddComponentParameter(1, "Name", name);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>Opción con valor propio; valor vacío = opción en blanco.</summary>
    private static void AddOption(RenderTreeBuilder b, int seq, string value, string text)
    {
        // Region-scoped like `AddIcon`, so repeated calls inside one loop can share a sequence
        // number.
        b.OpenRegion(seq);
        b.OpenElement(0, "option");
        b.AddAttribute(1, "value", value);
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>Campo de texto de la ficha, enlazado al cambiar.</summary>
    private void AddInput(RenderTreeBuilder b, int seq, string label, string? value, Action<string?> set,
        string? inputMode = null, string? maxLength = null, string? type = null, bool wide = false, bool first = false)
    {
        // Optional attributes keep fixed sequence numbers whether or not they are emitted, which
        // keeps diffs stable. The value is written back through `set` on change, so on commit or
        // blur, not per keystroke.
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "field");
        if (wide) b.AddAttribute(2, "style", "grid-column:span 2");
        b.AddContent(3, label);
        b.OpenElement(4, "input");
        if (type is not null) b.AddAttribute(5, "type", type);
        if (inputMode is not null) b.AddAttribute(6, "inputmode", inputMode);
        if (maxLength is not null) b.AddAttribute(7, "maxlength", maxLength);
        b.AddAttribute(8, "value", BindConverter.FormatValue(value));
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        // Captures the reference only for the field marked `first`.
        if (first) b.AddElementReferenceCapture(10, r => _firstBox = r);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>Lista de la ficha: opción en blanco y luego las dadas, con su texto como valor.</summary>
    private void AddSelect(RenderTreeBuilder b, int seq, string label, string? value, Action<string?> set, params string[] options)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "field");
        b.AddContent(2, label);
        b.OpenElement(3, "select");
        b.AddAttribute(4, "value", BindConverter.FormatValue(value));
        // Same binding pattern as the hand-written selects. Listed options have no value
        // attribute, so their text is what gets stored.
        b.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(6, "option");
        b.AddAttribute(7, "value");
        b.AddContent(8, "—");
        b.CloseElement();
        foreach (var option in options)
        {
            b.OpenElement(9, "option");
            b.AddContent(10, option);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void AddError(RenderTreeBuilder b, int seq)
    {
        // Returns before opening the region, so nothing is added to the tree when there is no
        // error.
        if (_error is null) return;
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "alert bad");
        b.AddAttribute(2, "style", "margin-top:12px");
        AddIcon(b, 3, "alert");
        b.AddContent(4, " ");
        b.OpenElement(5, "div");
        b.AddContent(6, _error);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    // ---------------------------------------------------------------- search

    private static bool IsDni(string q) => q.Length == 8 && q.All(char.IsAsciiDigit);

    /// <summary>
    /// Token source of the latest pending search. The next keystroke or `Dispose` cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Each call cancels the previous one and waits 120 ms. When typing "4" then "45" within that
    /// window, the first delay is cancelled and only "45" is searched. The store call gets no
    /// token, so a check after it discards results that arrived after a newer keystroke. Store
    /// errors go to `_error`.
    /// </summary>
    private async Task OnQuery(ChangeEventArgs e)
    {
        _q = (e.Value?.ToString() ?? "").Trim();
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        try { await Task.Delay(120, cts.Token); } catch (TaskCanceledException) { return; }
        // A blank query clears the results without calling the store, and hides the no-result
        // messages.
        if (_q.Length == 0) { _hits = []; _searched = false; return; }
        try
        {
            var hits = await Clinic.Store.SearchPatientsAsync(Clinic.Actor, _q);
            if (cts.IsCancellationRequested) return;
            _hits = hits;
            // A new result set highlights its first row.
            _sel = 0;
            _searched = true;
        }
        catch (ClinicException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Arrow keys move the highlight within the bounds of the list. Enter picks the highlighted
    /// hit, or, when a searched 8-digit query found nothing, opens registration with that number.
    /// </summary>
    private async Task OnSearchKey(KeyboardEventArgs e)
    {
        if (e.Key == "ArrowDown" && _hits.Count > 0) _sel = Math.Min(_sel + 1, _hits.Count - 1);
        else if (e.Key == "ArrowUp" && _hits.Count > 0) _sel = Math.Max(_sel - 1, 0);
        else if (e.Key == "Enter")
        {
            if (_hits.Count > 0) await Pick(_hits[_sel].Id);
            else if (_searched && IsDni(_q)) NewPatient(_q);
        }
    }

    /// <summary>
    /// On success the search view gives way to the admission card. A missing patient leaves
    /// `_patient` null and sets a message.
    /// </summary>
    private async Task Pick(string id)
    {
        _error = null;
        try
        {
            _patient = await Clinic.Store.GetPatientAsync(Clinic.Actor, id);
            if (_patient is null) _error = "Ese paciente ya no existe.";
        }
        catch (ClinicException ex) { _error = ex.Message; }
    }

    // ------------------------------------------------------------------ form

    private void NewPatient(string? dni)
    {
        // Clearing `_patient` makes the form a new registration rather than an edit, since
        // `Original` stays null.
        _error = null;
        _patient = null;
        _form = new PatientForm { DocumentNumber = dni };
        // Prueba: todo precargado; el clic se queda para *revisarlo*, no es invisible.
        if (Clinic.IsPractice)
        {
            // In practice mode, `??=` keeps a DNI passed from the search and fills a placeholder
            // only when none was given. The other fields are overwritten with sample values.
            _form.DocumentNumber ??= "00000000";
            _form.FirstNames = "Paciente"; _form.LastName1 = "Prueba";
            _form.BirthDate = new DateOnly(1990, 5, 1); _form.Sex = "F";
        }
        // The focus moves to Nombres after the next render.
        _focusFirst = true;
    }

    /// <summary>
    /// `_patient` stays set, so saving goes through `Original` and the heading keeps the name. A
    /// cancel, however, clears both.
    /// </summary>
    private void Edit()
    {
        if (_patient is null) return;
        _form = PatientForm.From(_patient);
        _focusFirst = true;
    }

    /// <summary>
    /// Returns every view field to its starting state and asks for search focus. `_total` and
    /// `_doctors` are kept.
    /// </summary>
    private void Cancel()
    {
        _form = null;
        _patient = null;
        _error = null;
        _q = "";
        _hits = [];
        _searched = false;
        _focusSearch = true;
        // Si se había llegado por /admision/{id}, se sale de ahí.
        if (!string.IsNullOrEmpty(PatientId)) Nav.NavigateTo("clinica/admision");
    }

    /// <summary>
    /// On success the saved record replaces `_patient` and the form closes, which shows the
    /// admission card. On a `ClinicException` the form stays open with its inputs and the message.
    /// </summary>
    private async Task SavePatient()
    {
        if (_form is null) return;
        _busy = true;
        _error = null;
        try
        {
            _patient = await Clinic.Store.SavePatientAsync(Clinic.Actor, _form.ToRecord());
            _form = null;
            // Runs after every successful save, including edits. Once above 0, it hides the
            // first-patient hint.
            _total++;
        }
        catch (ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// A strict comparison: a birthday exactly 18 years before today is not a minor, and a day
    /// later is.
    /// </summary>
    private bool IsMinor => _form?.BirthDate is { } d && d > Today.AddYears(-18);

    /// <summary>Formulario editable de un paciente: los mismos campos que la ficha.</summary>
    private sealed class PatientForm
    {
        /// <summary>
        /// Empty for a new patient. `From` copies the Id and `Rev` from the record, and `ToRecord`
        /// writes them back unchanged.
        /// </summary>
        public string Id = "";
        public int Rev;
        /// <summary>
        /// When set, `ToRecord` starts from this record, so properties that the form lacks survive
        /// a save.
        /// </summary>
        public PatientRecord? Original;
        public string DocumentType { get; set; } = "DNI";
        public string? DocumentNumber { get; set; }
        public string? FirstNames { get; set; }
        public string? LastName1 { get; set; }
        public string? LastName2 { get; set; }
        public DateOnly? BirthDate { get; set; }
        public string? Sex { get; set; }
        public string? Phone { get; set; }
        public string? Insurance { get; set; }
        public string? Address { get; set; }
        public string? District { get; set; }
        public string? GuardianName { get; set; }
        public string? GuardianDocument { get; set; }

        public string? Occupation { get; set; }
        public string? MaritalStatus { get; set; }
        public string? EducationLevel { get; set; }
        public string? BloodType { get; set; }
        public string? BirthPlace { get; set; }
        public string? Email { get; set; }
        public string? EmergencyContact { get; set; }
        public string? EmergencyPhone { get; set; }

        /// <summary>
        /// Copies every form field from the record, plus its Id, `Rev` and the record itself as
        /// `Original`.
        /// </summary>
        public static PatientForm From(PatientRecord p) => new()
        {
            Id = p.Id, Rev = p.Rev, Original = p,
            DocumentType = p.DocumentType, DocumentNumber = p.DocumentNumber, FirstNames = p.FirstNames,
            LastName1 = p.LastName1, LastName2 = p.LastName2, BirthDate = p.BirthDate, Sex = p.Sex,
            Phone = p.Phone, Insurance = p.Insurance, Address = p.Address, District = p.District,
            GuardianName = p.GuardianName, GuardianDocument = p.GuardianDocument,
            Occupation = p.Occupation, MaritalStatus = p.MaritalStatus, EducationLevel = p.EducationLevel,
            BloodType = p.BloodType, BirthPlace = p.BirthPlace, Email = p.Email,
            EmergencyContact = p.EmergencyContact, EmergencyPhone = p.EmergencyPhone,
        };

        /// <summary>
        /// Document number, first names and first surname become "" when null but are not trimmed.
        /// Every other text field goes through `N`: "  " becomes null and " Pérez " becomes
        /// "Pérez".
        /// </summary>
        public PatientRecord ToRecord() => (Original ?? new PatientRecord { Id = "" }) with
        {
            // Se parte del original para no perder los campos que el formulario no toca.
            Id = Id, Rev = Rev, DocumentType = DocumentType,
            DocumentNumber = DocumentNumber ?? "", FirstNames = FirstNames ?? "", LastName1 = LastName1 ?? "",
            LastName2 = N(LastName2), BirthDate = BirthDate, Sex = N(Sex), Phone = N(Phone), Insurance = N(Insurance),
            Address = N(Address), District = N(District), GuardianName = N(GuardianName), GuardianDocument = N(GuardianDocument),
            Occupation = N(Occupation), MaritalStatus = N(MaritalStatus), EducationLevel = N(EducationLevel),
            BloodType = N(BloodType), BirthPlace = N(BirthPlace), Email = N(Email),
            EmergencyContact = N(EmergencyContact), EmergencyPhone = N(EmergencyPhone),
        };

        /// <summary>
        /// Null, empty or whitespace-only text becomes null; anything else is trimmed.
        /// </summary>
        private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    // ------------------------------------------------------------------- cola

    private async Task OnQueueKey(KeyboardEventArgs e) { if (e.Key == "Enter") await Queue(); }

    /// <summary>
    /// Does nothing without a patient or while busy. Attending now assigns the current user;
    /// otherwise the selected doctor or null is used. Navigation happens only after the encounter
    /// opens. A quick attention goes to `clinica/atencion/{id}?rapida=1`, a plain queue to
    /// `clinica`, and a failure leaves the card on screen with the message.
    /// </summary>
    private async Task Queue(bool attendNow = false, bool quick = false)
    {
        if (_patient is null || _busy) return;
        _busy = true;
        _error = null;
        try
        {
            var assignee = attendNow ? Clinic.User!.Id : string.IsNullOrEmpty(_assignee) ? null : _assignee;
            var e = await Clinic.Store.OpenEncounterAsync(Clinic.Actor, _patient.Id,
                _kind, _service, assignee, reason: _reason);
            Nav.NavigateTo(attendNow ? $"clinica/atencion/{e.Id}{(quick ? "?rapida=1" : "")}" : "clinica");
        }
        catch (ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Cancels a pending debounce, so a delayed search does not start after the component is gone.
    /// </summary>
    public void Dispose() { _cts?.Cancel(); }
}
