/*
 * Fills and emits a prescription form: it loads a dictated draft, a template or the last
 * prescription into the form F, strips special-prescription drugs during teleconsultations,
 * validates, and sends emission either to unsigned PDF generation or to signed emission. The route
 * depends on whether the host can sign locally, which paid features are enabled and whether a
 * signing session is open. Done stores the outcome and resets the draft, and NewRx clears the
 * result state for another prescription. Dispose detaches Refresh from the session, catalog and
 * call events and cancels any running search. Q holds one step of the guided question flow.
 */
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Professions;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace RaldaRix.Shared.Pages;

public partial class Receta : ComponentBase, IDisposable
{
    /// <summary>
    /// True while the emission-mode dialog is shown; AskMode sets it only after validation passes,
    /// and every path that starts emission clears it first.
    /// </summary>
    private bool _askMode;
    private string? _error;
    private string? _modeNote;          // por qué firma-al-emitir en navegador solo genera
    /// <summary>
    /// Set only by Done; while it is null no emitted prescription is shown.
    /// </summary>
    private (string Id, string Folder, long Ms)? _result;
    private RegistryEntry? _regEntry;   // su constancia del registro en la nube, si la hay
    private TimeSpan? _elapsed;         // tiempo del pedido; se muestra al cerrar la receta
    private bool _resultSigned;
    private string? _webPdf;            // PDF generado, para bajarlo
    private string? _fromAppointment;   // la cita desde la que se llenó esta receta
    private bool _sendToPatient;        // mandar al paciente en cuanto el PDF esté listo
    private bool _tplOpen;              // formulario de «guardar como plantilla»
    private string? _tplMsg;            // confirmación o error al guardarla
    /// <summary>
    /// Cancelled in Dispose so a search still running cannot answer after the page is gone.
    /// </summary>
    private CancellationTokenSource? _searchCts; // busca sobre escrito: solo la consulta vigente responde
    private bool _tableOpen;

    // Nombre amistoso: solo el primer nombre, sin apellidos.
    private static string FirstName(string name) =>
        RaldaRix.Core.Agenda.MessageTemplates.FirstName(name);

    private readonly PdfSignEngine _engine = new();
    /// <summary>
    /// Cleared in NewRx, so a new prescription starts with no delivery recorded.
    /// </summary>
    private readonly CallDelivery _delivery = new();  // cuál receta ya se mandó al paciente
    private string _tplName = "";

    // El buscador de medicamentos y su lista de abajo: lo que dicta buscan en el mismo
    // catálogo y llenan el mismo renglón.
    private string _medQuery = "";
    /// <summary>
    /// Start as empty arrays rather than null, so the lists can be enumerated before any search
    /// runs.
    /// </summary>
    private IReadOnlyList<DrugChoice> _hits = Array.Empty<DrugChoice>();
    private IReadOnlyList<BrandChoice> _brandHits = Array.Empty<BrandChoice>();

    // En los renglones de la tabla, la concentración se escribe a mano cuando el doctor
    // la conoce o cuando el catálogo no la trae. Este conjunto son los renglones donde
    // él la escribió y no tiene que cambiar mientras el medicamento sea el mismo.
    private readonly HashSet<RxItem> _customConc = new();

    // TODOS los checks de condición del catálogo clínico.
    private readonly Dictionary<string, IReadOnlyList<DrugCondition>> _conditions =
        new(StringComparer.OrdinalIgnoreCase);

    // Un medicamento puede tener VARIAS entradas en el catálogo (distintas
    // concentraciones). Se consultan TODAS: la de esa concentración, o si no la hay
    // una advertencia genérica — nunca la de otra dosis.
    private readonly Dictionary<string, IReadOnlyList<DrugProduct>> _byDci =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] Sections =
        { "Médico", "Paciente", "Diagnóstico", "Medicamentos", "Indicaciones", "Revisar" };

    /// <summary>
    /// Injected services are assigned by the component framework; default! only silences the
    /// nullability warning until then.
    /// </summary>
    [Inject] private RxMemory Memory { get; set; } = default!;
    [Inject] private RxTemplateStore Templates { get; set; } = default!;
    [Inject] private TelehealthCall Tele { get; set; } = default!;
    [Inject] private PdfHandoff Handoff { get; set; } = default!;
    [Inject] private RenewalService Renewal { get; set; } = default!;
    [Inject] private DraftStore Drafts { get; set; } = default!;
    [Inject] private ClinicalAssist Assist { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private IHistoryStore History { get; set; } = default!;
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    [Inject] private SigningSession Session { get; set; } = default!;

    /// <summary>
    /// The start time is reset only when neither dictation nor a call is already running, so the
    /// elapsed time counts from the first dictation. Each patient field is overwritten only when
    /// the draft value is non-empty, so a draft carrying just a name keeps the existing document,
    /// diagnosis and medicines.
    /// </summary>
    private void ApplyDraft(RxDraft d)
    {
        if (!F.Dictated && !F.InCall)
            F.StartedAt = DateTime.Now;
        // Recomputed on every draft, so an empty draft sets it back to false.
        F.Dictated = d.Items.Count > 0 || d.PatientName.Length > 0;
        // Only the manual method is switched to dictation; any other method is left as is.
        if (F.Dictated && F.Method == "manual")
            F.Method = "dictado";
        if (d.PatientName.Length > 0) F.Patient = d.PatientName;
        if (d.DocumentNumber.Length > 0) F.Doc = d.DocumentNumber;
        if (d.Age is int age) F.Age = age;
        if (d.Sex.Length > 0) F.Sex = d.Sex;
        if (d.Cie10.Length > 0) F.Cie = d.Cie10;
        if (d.DiagnosisText.Length > 0) F.Dx = d.DiagnosisText;
        if (d.Instructions.Length > 0) F.Instructions = d.Instructions;
        // Without dictated items the current medicine rows stay untouched.
        if (d.Items.Count == 0) return;

        F.Items.Clear();
        foreach (var e in d.Items)
        {
            F.Items.Add(new RxItem
            {
                Dci = e.Dci,
                Brand = e.Brand,
                Category = e.Category,
                Concentration = e.Concentration,
                Form = e.Form,
                Quantity = e.Quantity,
                Dose = e.Dose,
                Frequency = e.Frequency,
                Duration = e.Duration,
                Route = e.Route.Length > 0 ? e.Route : RxChoices.DefaultRoute(e.Form),
                QuantityAuto = e.QuantityComputed || e.QuantitySuggested,
            });
        }
        // Runs after the rows are loaded so dictated special-prescription drugs are removed in a
        // teleconsultation.
        DropSpecial();
    }

    private void ApplyTemplate(RxTemplate t)
    {
        // The timer restarts only when there is no call, no question in progress (Question below
        // 0) and no dictation.
        if (!F.InCall && F.Question < 0 && !F.Dictated)
            F.StartedAt = DateTime.Now;
        Templates.Apply(t, F, DateTime.Now);
        DropSpecial();
        // Moves to the first missing field only when no error is set, for example when DropSpecial
        // removed nothing, so its message stays visible.
        if (_error == null) GoFirstMissing();
    }

    private void RepeatLast()
    {
        if (!F.InCall && F.Question < 0 && !F.Dictated)
            F.StartedAt = DateTime.Now;
        // A false result leaves the form unchanged and skips the later steps.
        if (!Memory.Apply(F)) return;
        DropSpecial();
        if (_error == null) GoFirstMissing();
    }

    private void OpenSaveTemplate()
    {
        _tplOpen = true;
        _tplMsg = null;
        // Suggests the trimmed diagnosis as the template name, or an empty name when there is
        // none.
        _tplName = F.Dx.Trim().Length > 0 ? F.Dx.Trim() : "";
    }

    private void SaveTemplate()
    {
        // Save returns an error text, or null on success; on error the form stays open to show it.
        var err = Templates.Save(_tplName, F, DateTime.Now);
        if (err != null)
        {
            _tplMsg = err;
            return;
        }
        _tplOpen = false;
        _tplMsg = "Guardada como «" + _tplName.Trim() + "». Sin datos del paciente.";
    }

    /// <summary>
    /// True when any catalog condition for the drug is "receta_especial".
    /// </summary>
    private bool IsSpecial(string dci) =>
        Conditions(dci).Any(c => c.Condition == "receta_especial");

    private string? SpecialBlock(string dci)
    {
        // Blocks only during a teleconsultation; in person the same drug passes.
        if (!F.Teleconsult || !IsSpecial(dci)) return null;
        return dci + " es de receta especial (estupefacientes y psicotrópicos): no se emite por teleconsulta ni de forma electrónica. Use el recetario especial oficial en una consulta presencial.";
    }

    private void DropSpecial()
    {
        if (!F.Teleconsult) return;
        // Copied to a list first so rows can be removed without changing the sequence being read.
        // The message names only the first drug; with two removed it ends " (se quitaron 2
        // medicamentos).".
        var special = F.Items.Where(i => IsSpecial(i.Dci)).ToList();
        if (special.Count == 0) return;
        foreach (var item in special)
            F.Items.Remove(item);
        _error = SpecialBlock(special[0].Dci)
                 + (special.Count > 1 ? $" (se quitaron {special.Count} medicamentos)." : " Se quitó de la receta.");
    }

    /// <summary>
    /// One warning line per row flagged "receta_retenida"; unlike special drugs, these rows are
    /// kept.
    /// </summary>
    private IEnumerable<string> RetainedWarnings() =>
        F.Items
            .Where(i => Conditions(i.Dci).Any(c => c.Condition == "receta_retenida"))
            .Select(i => i.Dci + ": la botica retiene la receta (receta retenida).");

    private void AskMode()
    {
        _error = Validate();
        if (_error == null)
        {
            _modeNote = null;
            _askMode = true;
        }
    }

    private void CloseAsk()
    {
        _askMode = false;
        // Clears the flag that asks for emission to resume after the signing page.
        F.PendingSign = false;
    }

    /// <summary>
    /// Emits and marks the PDF to be sent to the patient. A host that cannot sign locally generates
    /// an unsigned PDF if that feature is on. Otherwise the signed feature and an open signing
    /// session are required. Without a session it sets PendingSign and opens the signing page with
    /// volver=/ to come back. When a feature is off, only the renewal prompt opens and the dialog
    /// stays.
    /// </summary>
    private async Task SignAndSend()
    {
        F.PendingSign = false;
        _error = Validate();
        if (_error != null)
        {
            _askMode = false;
            return;
        }
        _sendToPatient = true;
        if (!Host.CanSignLocally)
        {
            if (!Renewal.IsEnabled(Feature.UnsignedPdf))
            {
                Renewal.RequestOpen();
                return;
            }
            _askMode = false;
            await Generate();
            return;
        }
        if (!Renewal.IsEnabled(Feature.SignedPdf))
        {
            Renewal.RequestOpen();
            return;
        }
        if (!Session.IsOpen)
        {
            F.PendingSign = true;
            Nav.NavigateTo("mi-firma?volver=/");
            return;
        }
        _askMode = false;
        await Emit();
    }

    /// <summary>
    /// Same checks as SignAndSend, but driven by the user's choice and without sending to the
    /// patient. The feature matching the choice is checked first. Choosing digital on a host that
    /// cannot sign locally only sets _modeNote and keeps the dialog open.
    /// </summary>
    private async Task ChooseAndEmit(bool digital)
    {
        F.PendingSign = false;
        _sendToPatient = false;
        if (!Renewal.IsEnabled(digital ? Feature.SignedPdf : Feature.UnsignedPdf))
        {
            Renewal.RequestOpen();
            return;
        }
        if (!digital)
        {
            _askMode = false;
            await Generate();
            return;
        }
        if (!Host.CanSignLocally)
        {
            _modeNote = "Con certificado digital se emite desde la app de Windows, porque su firma nunca sale de su equipo. Aquí puede generar el PDF sin certificado digital.";
            return;
        }
        if (!Session.IsOpen)
        {
            F.PendingSign = true;
            Nav.NavigateTo("mi-firma?volver=/");
            return;
        }
        _askMode = false;
        await Emit();
    }

    /// <summary>
    /// Under a minute shows rounded seconds: 45.4 s gives "45 s", and 59.6 s rounds to "60 s".
    /// Otherwise whole minutes plus two-digit seconds: 125 s gives "2 min 05 s".
    /// </summary>
    private static string FormatElapsed(TimeSpan t) =>
        t.TotalSeconds < 60
            ? $"{t.TotalSeconds:0} s"
            : $"{(int)t.TotalMinutes} min {t.Seconds:00} s";

    /// <summary>
    /// Maps the form and profile onto a Prescription; a blank profile city becomes a null place.
    /// </summary>
    private Prescription BuildPrescription(string id, Profile p)
    {
        var rx = new Prescription
        {
            VerificationId = id,
            Prescriber = p.ToPrescriber(),
            Establishment = p.ToEstablishment(),
            Place = string.IsNullOrWhiteSpace(p.City) ? null : p.City,
        };
        // The name is trimmed and upper-cased; a trimmed document of exactly 8 characters is typed
        // DNI, any other length CE.
        rx.Patient = new Patient(
            F.Patient.Trim().ToUpperInvariant(),
            F.Doc.Trim().Length == 8 ? "DNI" : "CE",
            F.Doc.Trim(),
            F.Age,
            NullIfEmpty(F.Sex),
            null);
        // Each row's text is trimmed; a blank route or brand becomes null.
        rx.Items = F.Items
            .Select(i => new PrescriptionItem(
                i.Dci.Trim(), i.Concentration.Trim(), i.Form.Trim(), i.Quantity.Trim(),
                i.Dose.Trim(), i.Frequency.Trim(), i.Duration.Trim(),
                NullIfEmpty(i.Route), NullIfEmpty(i.Brand)))
            .ToList();
        // The CIE-10 code is trimmed and upper-cased, or null when blank.
        rx.DiagnosisCie10 = NullIfEmpty(F.Cie)?.ToUpperInvariant();
        rx.DiagnosisText = NullIfEmpty(F.Dx);
        rx.Instructions = NullIfEmpty(F.Instructions);
        rx.ValidDays = F.ValidDays;
        // Marked as teleconsultation only when F.Teleconsult is set, otherwise null.
        rx.Attention = F.Teleconsult ? AttentionMode.Teleconsulta : null;
        return rx;
    }

    /// <summary>
    /// Adds a history entry together with _webPdf; any exception is swallowed, so a failed history
    /// write never reaches the caller.
    /// </summary>
    private async Task Record(HistoryDocKind kind, bool signed, string patient, string doc, string id, string path)
    {
        try
        {
            await History.AddAsync(
                HistoryLogic.Emitted(kind, signed, patient, doc, id, path,
                    Profiles.Current.PdfStyle.ToString(), DateTime.Now),
                _webPdf);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Elapsed time and appointment are taken from F before the draft is replaced with a fresh
    /// form.
    /// </summary>
    private void Done((string, string, long) result, bool signed, RegistryEntry? reg)
    {
        _result = result;
        _resultSigned = signed;
        _regEntry = reg;
        _elapsed = DateTime.Now - F.StartedAt;
        _fromAppointment = F.AppointmentId;
        Drafts.Rx = new RxForm();
    }

    /// <summary>
    /// Checks run in order and the first failure's message is returned; null means ready to emit.
    /// Validity must be 1 to 180 days inclusive, so 0 or 181 fail.
    /// </summary>
    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(F.Patient))
            return "Falta el nombre del paciente.";
        if (!DocValid)
            return "El documento del paciente no es válido (DNI de 8 dígitos o CE).";
        if (F.Items.Count == 0)
            return "Agregue al menos un medicamento.";
        if (F.Items.Any(i => RxChoices.Missing(i).Count > 0))
            return "Complete los datos de cada medicamento.";
        if (F.ValidDays is < 1 or > 180)
            return "La vigencia debe estar entre 1 y 180 días.";
        if (!Prof.CanPrescribe)
            return ProfessionCatalog.Notice(Prof, true);
        // The first special-prescription block among the rows, which can be non-null only in a
        // teleconsultation.
        var block = F.Items.Select(i => SpecialBlock(i.Dci)).FirstOrDefault(b => b != null);
        if (block != null)
            return block;
        return null;
    }

    /// <summary>
    /// Clears result, error, PDF, appointment link, delivery record and send flag, then replaces
    /// the draft with an empty form.
    /// </summary>
    private void NewRx()
    {
        _result = null;
        _elapsed = null;
        _error = null;
        _webPdf = null;
        _tableOpen = false;
        _fromAppointment = null;
        _delivery.Clear();
        _sendToPatient = false;
        _tplMsg = null;
        Drafts.Rx = new RxForm();
    }

    /// <summary>
    /// Whitespace-only or null gives null; otherwise trimmed, so "  a " becomes "a".
    /// </summary>
    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Returns void so it fits the event handlers it is attached to; the redraw is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Session.Changed -= Refresh;
        Assist.CatalogLoaded -= Refresh;
        Tele.Changed -= Refresh;
        _searchCts?.Cancel();
    }

    private Task RedrawAsync() => InvokeAsync(StateHasChanged);

    private Task RedrawAgainAsync() => InvokeAsync(StateHasChanged);

    private sealed partial record Q
    {
        /// <summary>
        /// Only id through set are mandatory; required defaults to true, hint is stored as
        /// Placeholder and slot as List.
        /// </summary>
        public Q(string id, string kicker, string icon, string prompt, QKind kind, Func<string> get, Action<string> set,
            bool required = true, string? hint = null, string[]? options = null, string? slot = null, string? mode = null,
            Func<string>? help = null, Func<string>? error = null, Action? onLeave = null, Func<bool>? done = null)
        {
            Id = id; Kicker = kicker; Icon = icon; Prompt = prompt; Kind = kind; Get = get; Set = set;
            Required = required; Placeholder = hint; Options = options; List = slot; Mode = mode;
            Help = help; Error = error; OnLeave = onLeave; Done = done;
        }

        public string Id { get; }
        public string Kicker { get; }
        public string Icon { get; }
        public string Prompt { get; }
        public QKind Kind { get; }
        public Func<string> Get { get; }
        public Action<string> Set { get; }
        public bool Required { get; }
        public string? Placeholder { get; }
        public string[]? Options { get; }
        public string? List { get; }
        public string? Mode { get; }
        public Func<string>? Help { get; }
        public Func<string>? Error { get; }
        public Action? OnLeave { get; }
        public Func<bool>? Done { get; }
    }
}
