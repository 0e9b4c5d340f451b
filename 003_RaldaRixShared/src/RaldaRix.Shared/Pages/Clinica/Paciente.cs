/*
 * Renders one patient's chart page and loads its data through the clinic session's store.
 * OnParametersSetAsync fills the fields _p, _bg, _encs and _docs, and BuildRenderTree draws only
 * from those fields. The page shows an identity header first. Then, depending on the
 * ViewClinicalRecord permission, it shows either a lock note or an allergy bar and three tabs:
 * encounters, background and documents. The handlers Upload, ExportRecord and Open call the store
 * or document services, reload the document list where needed, and report failures through the
 * shared _error field. Because the handlers run as EventCallbacks on this component, the page
 * re-renders after each one finishes.
 */
using RaldaRix.Core.Hce;using RaldaRix.Shared.Components;using RaldaRix.Shared.Layout;using RaldaRix.Shared.Services;using Microsoft.AspNetCore.Components;using Microsoft.AspNetCore.Components.Forms;using Microsoft.AspNetCore.Components.Rendering;using Microsoft.AspNetCore.Components.Web;
namespace RaldaRix.Shared.Pages.Clinica;

[Layout(typeof(ClinicLayout))]
[Route("/clinica/paciente/{PatientId}")]
public class Paciente : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private ClinicDocuments Docs { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;
    /// <summary>
    /// Route value from the URL, passed unchanged as the patient id to every store and export call;
    /// it stays empty until the router binds it.
    /// </summary>
    [Parameter] public string PatientId { get; set; } = "";

    /// <summary>
    /// Null while loading, when no user is signed in, or when the lookup failed or found nothing;
    /// BuildRenderTree then shows only _error or the loading text.
    /// </summary>
    private PatientRecord? _p;
    /// <summary>
    /// Starts as an empty background and is reset on each load, so the allergy check and
    /// BackgroundRows always have an object to read even when the clinical data is not fetched.
    /// </summary>
    private PatientBackground _bg = new();
    private IReadOnlyList<Encounter> _encs = [];
    private IReadOnlyList<PatientDocument> _docs = [];
    /// <summary>
    /// Message reported by a DocShareButton through its OnSaid callback; only that callback sets
    /// it.
    /// </summary>
    private string? _shareSaid;
    private int _tab;        // 0 atenciones, 1 antecedentes, 2 documentos
    /// <summary>
    /// True only while ExportRecord runs; it disables the export button and swaps its label.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// One error slot shared by loading and every handler; shown instead of the page when _p is
    /// null, otherwise as an alert under the header.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Local calendar date, passed to AgeLabel so the age shown matches the day the page is
    /// rendered.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Builds the markup by hand; each sequence number is a fixed constant per call site, so the
    /// same number repeats on every loop iteration, which is what the diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Ficha del paciente · HCE")));
        b.CloseComponent();

        // Nothing but the message is drawn until a patient is loaded, so all later code can use _p
        // without null checks.
        if (_p is null)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "empty");
            b.AddContent(5, _error ?? "Cargando…");
            b.CloseElement();
            return;
        }

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "cz-page");

        b.OpenElement(8, "header");
        b.AddAttribute(9, "class", "cz-patient");
        b.OpenElement(10, "span");
        b.AddAttribute(11, "class", "cz-avatar big");
        // Avatar letter is the first character of FirstNames; an empty string gives "?".
        b.AddContent(12, _p.FirstNames.Length > 0 ? _p.FirstNames[0].ToString() : "?");
        b.CloseElement();
        b.AddMarkupContent(13, "\n");
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "cz-patient-main");
        b.OpenElement(16, "h1");
        b.AddContent(17, _p.ListName);
        b.CloseElement();
        b.AddMarkupContent(18, "\n");
        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "muted");
        b.AddContent(21, _p.DocumentLabel);
        b.AddMarkupContent(22, " · H.C. ");
        b.AddContent(23, _p.RecordNumber);
        // AgeLabel may return null, in which case no age segment is appended.
        var age = _p.AgeLabel(Today);
        b.AddContent(24, age is not null ? " · " + age : "");
        b.AddContent(25, _p.BirthDate is { } born ? " · nac. " + born.ToString("dd/MM/yyyy") : "");
        // Only the codes "F" and "M" produce a label; any other value adds nothing.
        b.AddContent(26, _p.Sex == "F" ? " · Femenino" : _p.Sex == "M" ? " · Masculino" : "");
        b.CloseElement();
        b.AddMarkupContent(27, "\n");
        b.OpenElement(28, "span");
        b.AddAttribute(29, "class", "cz-enc-meta");
        // Blank or null contact fields are dropped before joining, so no empty separators appear;
        // for example Phone "p", Insurance null, Address "a" and District " " give "p · a".
        b.AddContent(30, string.Join(" · ", new[] { _p.Phone, _p.Insurance, _p.Address, _p.District }.Where(s => !string.IsNullOrWhiteSpace(s))));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(31, "\n<span class=\"spacer\"></span>");

        // The PDF export is offered only to profiles that may see the clinical record.
        if (Clinic.Can(ClinicAction.ViewClinicalRecord))
        {
            b.OpenElement(32, "button");
            b.AddAttribute(33, "class", "btn ghost small");
            // Disabling while _busy prevents a second export from starting before the first
            // completes.
            b.AddAttribute(34, "disabled", _busy);
            b.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportRecord));
            b.AddAttribute(36, "title", "Filiación, antecedentes, todas las atenciones y la lista de documentos, para imprimir");
            b.OpenComponent<Icon>(37);
            b.AddAttribute(38, "Name", "printer");
            b.CloseComponent();
            b.AddContent(39, " ");
            b.AddContent(40, _busy ? "Preparando…" : "Historia clínica completa (PDF)");
            b.CloseElement();
        }

        // Both this link and "Nueva atención" point to the same admission route for this patient
        // id.
        b.OpenElement(41, "a");
        b.AddAttribute(42, "class", "btn ghost small");
        b.AddAttribute(43, "href", "clinica/admision/" + _p.Id);
        b.OpenComponent<Icon>(44);
        b.AddAttribute(45, "Name", "pen");
        b.CloseComponent();
        b.AddContent(46, " Datos");
        b.CloseElement();
        b.AddMarkupContent(47, "\n");
        b.OpenElement(48, "a");
        b.AddAttribute(49, "class", "btn primary small");
        b.AddAttribute(50, "href", "clinica/admision/" + _p.Id);
        b.OpenComponent<Icon>(51);
        b.AddAttribute(52, "Name", "clipboard");
        b.CloseComponent();
        b.AddMarkupContent(53, " Nueva atención");
        b.CloseElement();
        b.CloseElement();

        if (_error is not null)
        {
            b.OpenElement(54, "div");
            b.AddAttribute(55, "class", "alert bad");
            b.OpenComponent<Icon>(56);
            b.AddAttribute(57, "Name", "alert");
            b.CloseComponent();
            b.AddContent(58, " ");
            b.OpenElement(59, "div");
            b.AddContent(60, _error);
            b.CloseElement();
            b.CloseElement();
        }

        // Without this permission OnParametersSetAsync never loads background, encounters or
        // documents, so the note replaces all clinical content.
        if (!Clinic.Can(ClinicAction.ViewClinicalRecord))
        {
            b.OpenElement(61, "div");
            b.AddAttribute(62, "class", "alert note");
            b.OpenComponent<Icon>(63);
            b.AddAttribute(64, "Name", "lock");
            b.CloseComponent();
            b.AddContent(65, " ");
            b.AddMarkupContent(66, "<div>Su perfil (Admisión) ve los datos de identificación. La historia clínica la ven los profesionales.</div>");
            b.CloseElement();
        }
        else
        {
            // The bar appears only when HasRealAllergy accepts the allergy text; the raw text is
            // shown as stored.
            if (SqliteClinicStore.HasRealAllergy(_bg.Allergies))
            {
                b.OpenElement(67, "div");
                b.AddAttribute(68, "class", "cz-allergy-bar");
                b.OpenComponent<Icon>(69);
                b.AddAttribute(70, "Name", "alert");
                b.CloseComponent();
                b.AddContent(71, " ");
                b.AddMarkupContent(72, "<b>ALERGIAS:</b> ");
                b.AddContent(73, _bg.Allergies);
                b.CloseElement();
            }

            b.OpenElement(74, "div");
            b.AddAttribute(75, "class", "cz-tabs");
            b.AddAttribute(76, "role", "tablist");
            b.OpenElement(77, "button");
            b.AddAttribute(78, "role", "tab");
            b.AddAttribute(79, "class", _tab == 0 ? "on" : "");
            // Tab buttons only change _tab; the EventCallback bound to this component triggers the
            // re-render that switches the panel.
            b.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = 0; }));
            b.AddContent(81, "Atenciones (");
            b.AddContent(82, _encs.Count);
            b.AddContent(83, ")");
            b.CloseElement();
            b.AddMarkupContent(84, "\n");
            b.OpenElement(85, "button");
            b.AddAttribute(86, "role", "tab");
            b.AddAttribute(87, "class", _tab == 1 ? "on" : "");
            b.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = 1; }));
            b.AddContent(89, "Antecedentes");
            b.CloseElement();
            b.AddMarkupContent(90, "\n");
            b.OpenElement(91, "button");
            b.AddAttribute(92, "role", "tab");
            b.AddAttribute(93, "class", _tab == 2 ? "on" : "");
            b.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = 2; }));
            b.AddContent(95, "Documentos (");
            b.AddContent(96, _docs.Count);
            b.AddContent(97, ")");
            b.CloseElement();
            b.CloseElement();

            if (_tab == 0)
            {
                // The empty message is added, but the list element is still rendered, with no
                // items.
                if (_encs.Count == 0)
                    b.AddMarkupContent(98, "<div class=\"empty\">Todavía no tiene atenciones.</div>");

                b.OpenElement(99, "ol");
                b.AddAttribute(100, "class", "cz-timeline");
                foreach (var enc in _encs)
                {
                    b.OpenElement(101, "li");
                    // Voided encounters get the "void" class; other statuses get no class.
                    b.AddAttribute(102, "class", enc.Status == EncounterStatus.Anulada ? "void" : "");
                    b.OpenElement(103, "a");
                    b.AddAttribute(104, "href", "clinica/atencion/" + enc.Id);

                    b.OpenElement(105, "span");
                    b.AddAttribute(106, "class", "cz-tl-date");
                    b.OpenElement(107, "b");
                    b.AddContent(108, enc.OpenedAt.ToString("dd/MM/yyyy"));
                    b.CloseElement();
                    b.OpenElement(109, "small");
                    b.AddContent(110, enc.Number);
                    b.CloseElement();
                    b.CloseElement();
                    b.AddMarkupContent(111, "\n");

                    b.OpenElement(112, "span");
                    b.AddAttribute(113, "class", "cz-tl-body");
                    b.OpenElement(114, "b");
                    // The headline uses the first diagnosis as code plus text; without a diagnosis
                    // it falls back to the reason, and without a reason to the kind name.
                    var dx = enc.Diagnoses.FirstOrDefault();
                    b.AddContent(115, dx is not null ? dx.Code + " " + dx.Text : enc.Reason ?? enc.Kind.ToString());
                    b.CloseElement();
                    b.AddMarkupContent(116, "\n");
                    b.OpenElement(117, "small");
                    b.AddAttribute(118, "class", "muted");
                    b.AddContent(119, enc.Kind);
                    b.AddContent(120, enc.Service is not null ? " · " + enc.Service : "");
                    b.AddContent(121, enc.AssignedName is not null ? " · " + enc.AssignedName : "");
                    b.AddContent(122, enc.Prescription.Count > 0 ? $" · {enc.Prescription.Count} medicamento(s)" : "");
                    b.AddContent(123, enc.Leave is not null ? " · descanso" : "");
                    b.CloseElement();
                    // Vitals are shown only when present and not empty, and each missing measure
                    // is left out; for example BloodPressure "120/80", no temperature and WeightKg
                    // 70 give "PA 120/80 · 70 kg".
                    if (enc.Vitals is { IsEmpty: false } v)
                    {
                        b.OpenElement(124, "small");
                        b.AddAttribute(125, "class", "muted");
                        var parts = new[]
                        {
                            v.BloodPressure is { } bp ? "PA " + bp : null,
                            v.TemperatureC is { } temp ? $"T° {temp}" : null,
                            v.WeightKg is { } kg ? $"{kg} kg" : null,
                        };
                        b.AddContent(126, string.Join(" · ", parts.Where(x => x is not null)));
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.AddMarkupContent(127, "\n");

                    b.OpenElement(128, "span");
                    // Closed maps to ok, voided to bad and in-progress to brand; every other
                    // status falls to warn.
                    var tone = enc.Status switch
                    {
                        EncounterStatus.Cerrada => "ok",
                        EncounterStatus.Anulada => "bad",
                        EncounterStatus.EnAtencion => "brand",
                        _ => "warn",
                    };
                    b.AddAttribute(129, "class", "badge " + tone);
                    b.AddContent(130, Encounter.StatusLabel(enc.Status));
                    b.CloseElement();

                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }
            else if (_tab == 1)
            {
                b.OpenElement(131, "div");
                b.AddAttribute(132, "class", "card cz-bg");
                // Rows come in the fixed order of BackgroundRows, and blank values show a dash.
                foreach (var (label, value) in BackgroundRows())
                {
                    b.OpenElement(133, "div");
                    b.OpenElement(134, "span");
                    b.AddAttribute(135, "class", "muted small");
                    b.AddContent(136, label);
                    b.CloseElement();
                    b.OpenElement(137, "p");
                    b.AddContent(138, string.IsNullOrWhiteSpace(value) ? "—" : value);
                    b.CloseElement();
                    b.CloseElement();
                }
                b.OpenElement(139, "p");
                b.AddAttribute(140, "class", "small muted");
                b.AddAttribute(141, "style", "grid-column:1/-1");
                b.AddMarkupContent(142, "Se editan dentro de una atención (sección Antecedentes).");
                // The last-edit line appears only when UpdatedBy is set; UpdatedAt is formatted to
                // the minute.
                b.AddContent(143, _bg.UpdatedBy is { } who ? $" Última vez: {who}, {_bg.UpdatedAt:dd/MM/yyyy HH:mm}." : "");
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                // The upload area is shown only with the AttachDocument permission, while the
                // document list below is shown to anyone who reached this tab.
                if (Clinic.Can(ClinicAction.AttachDocument))
                {
                    b.OpenElement(144, "div");
                    b.AddAttribute(145, "class", "drop small");
                    b.AddAttribute(146, "style", "margin-bottom:12px");
                    b.OpenComponent<InputFile>(147);
                    b.AddAttribute(148, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Upload));
                    // accept filters the browser's file picker; the size limit is enforced
                    // separately in Upload.
                    b.AddAttribute(149, "accept", "application/pdf,image/png,image/jpeg");
                    b.AddAttribute(150, "aria-label", "Agregar resultado o documento");
                    b.CloseComponent();
                    b.AddMarkupContent(151, "\n");
                    b.OpenElement(152, "div");
                    b.AddAttribute(153, "class", "drop-ico");
                    b.OpenComponent<Icon>(154);
                    b.AddAttribute(155, "Name", "upload");
                    b.AddAttribute(156, "Class", "icon");
                    b.CloseComponent();
                    b.CloseElement();
                    b.AddMarkupContent(157, "\n");
                    b.AddMarkupContent(158, "<strong>Agregar resultado o documento</strong>\n");
                    b.AddMarkupContent(159, "<span class=\"muted small\">PDF o foto · hasta 20 MB · queda en la historia con su huella</span>");
                    b.CloseElement();
                }

                if (_docs.Count == 0)
                    b.AddMarkupContent(160, "<div class=\"empty\">Sin documentos.</div>");

                if (_shareSaid is not null)
                {
                    b.OpenElement(161, "div");
                    b.AddAttribute(162, "class", "alert info");
                    b.AddAttribute(163, "role", "status");
                    b.OpenComponent<Icon>(164);
                    b.AddAttribute(165, "Name", "info");
                    b.CloseComponent();
                    b.AddContent(166, " ");
                    b.OpenElement(167, "div");
                    b.AddContent(168, _shareSaid);
                    b.CloseElement();
                    b.CloseElement();
                }

                b.OpenElement(169, "ul");
                b.AddAttribute(170, "class", "cz-docs");
                foreach (var d in _docs)
                {
                    b.OpenElement(171, "li");
                    b.OpenElement(172, "span");
                    b.AddAttribute(173, "class", "chip-ico");
                    b.OpenComponent<Icon>(174);
                    var icon = d.Kind switch
                    {
                        PatientDocumentKind.Receta => "rx",
                        PatientDocumentKind.Descanso => "bed",
                        PatientDocumentKind.Resultado => "activity",
                        _ => "file",
                    };
                    b.AddAttribute(175, "Name", icon);
                    b.CloseComponent();
                    b.CloseElement();
                    b.AddMarkupContent(176, "\n");

                    b.OpenElement(177, "span");
                    b.AddAttribute(178, "class", "cz-grow-text");
                    b.OpenElement(179, "b");
                    b.AddContent(180, d.Title);
                    b.CloseElement();
                    b.OpenElement(181, "small");
                    b.AddAttribute(182, "class", "muted");
                    b.AddContent(183, d.Kind);
                    b.AddMarkupContent(184, " · ");
                    b.AddContent(185, d.CreatedAt.ToString("dd/MM/yyyy HH:mm"));
                    b.AddMarkupContent(186, " · ");
                    b.AddContent(187, d.CreatedBy);
                    b.AddContent(188, d.Signed ? " · firmado" : "");
                    b.AddContent(189, d.VerificationId is not null ? " · " + d.VerificationId : "");
                    b.CloseElement();
                    b.CloseElement();

                    // The share button is added only for documents that DocShareButton.Offers
                    // accepts, and its result message is stored in _shareSaid for the alert above
                    // the list.
                    if (DocShareButton.Offers(d))
                    {
                        b.OpenComponent<DocShareButton>(190);
                        b.AddAttribute(191, "Document", d);
                        b.AddAttribute(192, "OnSaid", EventCallback.Factory.Create<string>(this, said => { _shareSaid = said; }));
                        b.CloseComponent();
                    }

                    b.OpenElement(193, "button");
                    b.AddAttribute(194, "class", "btn small");
                    // C# foreach gives each iteration its own d, so every button opens its own
                    // document.
                    b.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(d)));
                    b.OpenComponent<Icon>(196);
                    b.AddAttribute(197, "Name", "file");
                    b.CloseComponent();
                    b.AddContent(198, " Abrir");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }
        }

        b.CloseElement();
    }

    /// <summary>
    /// Runs on first render and whenever the route parameters are set again; with no signed-in user
    /// it returns early and leaves the page on the loading text.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Clinic.User is null)
        {
            return;
        }

        // Clearing everything first keeps a previous patient's data from showing while the new one
        // loads.
        _p = null; _bg = new(); _encs = []; _docs = []; _error = null;
        try
        {
            // The three clinical lists are fetched one after another and only with the permission.
            // A ClinicException at any step leaves the fields loaded so far in place, so the
            // header can still appear with the error alert.
            _p = await Clinic.Store.GetPatientAsync(Clinic.Actor, PatientId);
            // The lookup returning null is treated as a deleted patient, and the page shows only
            // this message.
            if (_p is null) { _error = "Ese paciente ya no existe."; return; }
            if (Clinic.Can(ClinicAction.ViewClinicalRecord))
            {
                _bg = await Clinic.Store.GetBackgroundAsync(Clinic.Actor, PatientId);
                _encs = await Clinic.Store.ListEncountersAsync(Clinic.Actor, PatientId);
                _docs = await Clinic.Store.ListDocumentsAsync(Clinic.Actor, PatientId);
            }
        }
        catch (ClinicException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Eight label and value pairs read from _bg at call time, so they always show the current
    /// background.
    /// </summary>
    private IEnumerable<(string Label, string Value)> BackgroundRows() => new (string, string)[]
    {
        ("Alergias", _bg.Allergies), ("Patológicos", _bg.Pathological), ("Quirúrgicos", _bg.Surgical),
        ("Medicación habitual", _bg.Medications), ("Familiares", _bg.Family),
        ("Gineco-obstétricos", _bg.GynecoObstetric), ("Hábitos", _bg.Habits), ("Inmunizaciones", _bg.Immunizations),
    };

    /// <summary>
    /// Checks the file size, buffers the whole file in memory, stores it as a Resultado document
    /// with its original name, then reloads the document list so the tab count updates.
    /// </summary>
    private async Task Upload(InputFileChangeEventArgs e)
    {
        _error = null;
        try
        {
            var file = e.File;
            // The size is checked before reading, so an oversized file is rejected with a message
            // and never copied.
            if (file.Size > ClinicUploads.MaxBytes) { _error = "El archivo pasa de 20 MB."; return; }
            using var ms = new MemoryStream();
            // OpenReadStream defaults to a much smaller limit, so passing MaxBytes is required for
            // large files; a stream longer than the limit throws IOException, which is caught
            // below.
            await file.OpenReadStream(ClinicUploads.MaxBytes).CopyToAsync(ms);
            await ClinicUploads.AddAsync(Clinic.Store, Clinic.Actor, PatientId, null,
                PatientDocumentKind.Resultado, file.Name, ms.ToArray());
            _docs = await Clinic.Store.ListDocumentsAsync(Clinic.Actor, PatientId);
        }
        catch (ClinicException ex) { _error = ex.Message; }
        catch (IOException ex) { _error = "No se pudo leer el archivo: " + ex.Message; }
    }

    /// <summary>
    /// Builds the full-record PDF, reloads the document list so it reflects whatever the export
    /// stored, and opens the file through the host when a path comes back.
    /// </summary>
    private async Task ExportRecord()
    {
        _error = null; _busy = true;
        try
        {
            // Only the path from the returned pair is used; a null path skips opening the file.
            var (_, path) = await Docs.SaveFullRecordAsync(PatientId);
            _docs = await Clinic.Store.ListDocumentsAsync(Clinic.Actor, PatientId);
            if (path is not null) await Host.OpenFileAsync(path);
        }
        catch (ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Resolves the stored file path for the document and hands it to the host to open; a null path
    /// means the file is missing, and the page reports it.
    /// </summary>
    private async Task Open(PatientDocument d)
    {
        try
        {
            var path = await Clinic.Store.GetDocumentPathAsync(Clinic.Actor, d.Id);
            if (path is not null) await Host.OpenFileAsync(path);
            else _error = "El archivo ya no está en la carpeta de la HCE.";
        }
        catch (ClinicException ex) { _error = ex.Message; }
    }
}
