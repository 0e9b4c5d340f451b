/*
 * Holds the editable state of one clinical encounter screen and the actions that save, print or
 * reopen its documents. Flat mutable forms (EncForm, BgForm, RxRow) are filled from the stored
 * Encounter and PatientBackground records and turned back into new copies of them with `with`
 * expressions. The sheet and orders print actions run SaveNow first, and only after it succeeds do
 * they write a document, put it at the head of the listed documents and open it through the host.
 * Filed documents are opened or printed by looking up their stored path. Disposal writes pending
 * edits of an open encounter in the background, then unhooks call events and cancels this screen's
 * searches.
 */
using Microsoft.AspNetCore.Components;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages.Clinica;

public partial class Atencion : ComponentBase, IDisposable
{
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    [Inject] private ClinicTeleconsult TeleRecord { get; set; } = default!;
    [Inject] private TelehealthCall Video { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private RenewalService Renewal { get; set; } = default!;
    [Inject] private SigningSession Session { get; set; } = default!;
    [Inject] private ClinicalAssist Assist { get; set; } = default!;
    [Inject] private ClinicDocuments Docs { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;
    private readonly HashSet<string> _sentDocs = new();
    /// <summary>
    /// Route parameter naming the encounter; it stays an empty string when no value is bound.
    /// </summary>
    [Parameter] public string EncounterId { get; set; } = "";

    private PatientBackground _bg = new();
    private BgForm _bgf = new();
    private EncForm _f = new();
    private IReadOnlyList<PatientDocument> _docs = Array.Empty<PatientDocument>();
    private IReadOnlyList<ClinicTemplate> _templates = Array.Empty<ClinicTemplate>();
    /// <summary>
    /// The array lengths are fixed when the component is created, so any index used with them must
    /// stay within these sizes.
    /// </summary>
    private readonly bool[] _fill = new bool[8];
    private readonly string[] _notes = new string[8];
    private readonly bool[] _group = new bool[3];
    private readonly ElementReference[] _sec = new ElementReference[9];
    private string _dxQ = "", _rxQ = "";
    private IReadOnlyList<DiagnosisHit> _dxHits = Array.Empty<DiagnosisHit>();
    private IReadOnlyList<DiagnosisCount> _frequent = Array.Empty<DiagnosisCount>();
    private IReadOnlyList<DrugProduct> _rxHits = Array.Empty<DrugProduct>();
    /// <summary>
    /// Captured in local time once, when the component instance is constructed.
    /// </summary>
    private readonly DateTime _openedAt = DateTime.Now;

    /* Appends the text on a new line after whatever is already there. */
    internal static string AppendText(string? cur, string text)
    {
        // The new text itself is never trimmed. For example, cur "Fiebre  " with text "Tos" gives
        // "Fiebre\nTos". A null or whitespace-only cur is discarded and only text is returned.
        return string.IsNullOrWhiteSpace(cur) ? text : cur.TrimEnd() + "\n" + text;
    }

    /// <summary>
    /// One editable prescription line. Every field except Brand starts as an empty string, so bound
    /// inputs never receive null.
    /// </summary>
    private sealed class RxRow
    {
        public string Dci { get; set; } = "";
        public string Concentration { get; set; } = "";
        public string Form { get; set; } = "";
        public string Quantity { get; set; } = "";
        public string Dose { get; set; } = "";
        public string Frequency { get; set; } = "";
        public string Duration { get; set; } = "";
        /// <summary>
        /// This default applies only to rows created blank. From overwrites it with the item's
        /// Route, which may be null.
        /// </summary>
        public string Route { get; set; } = "Vía oral";
        public string? Brand { get; set; }

        /// <summary>
        /// Every field is trimmed. Route and Brand become null when blank, while the other fields
        /// stay as possibly empty strings.
        /// </summary>
        public PrescriptionItem ToItem() => new(
            Dci.Trim(), Concentration.Trim(), Form.Trim(), Quantity.Trim(), Dose.Trim(), Frequency.Trim(), Duration.Trim(),
            string.IsNullOrWhiteSpace(Route) ? null : Route.Trim(),
            string.IsNullOrWhiteSpace(Brand) ? null : Brand.Trim());
        /// <summary>
        /// Copies the item's values without trimming, mapping PharmaceuticalForm onto Form.
        /// </summary>
        public static RxRow From(PrescriptionItem i) => new()
        {
            Dci = i.Dci, Concentration = i.Concentration, Form = i.PharmaceuticalForm, Quantity = i.Quantity,
            Dose = i.Dose, Frequency = i.Frequency, Duration = i.Duration, Route = i.Route, Brand = i.Brand,
        };
    }

    /* Flat mutable form state; converted to immutable records on save. */
    private sealed class EncForm
    {
        public int? Systolic { get; set; }
        public int? Diastolic { get; set; }
        public int? HeartRate { get; set; }
        public int? RespiratoryRate { get; set; }
        public decimal? TemperatureC { get; set; }
        public int? SpO2 { get; set; }
        public decimal? WeightKg { get; set; }
        public decimal? HeightCm { get; set; }
        public int? GlucoseMgDl { get; set; }
        public int? Pain { get; set; }
        public string? VitalsNotes { get; set; }
        public string? Reason { get; set; }
        public string? IllnessTime { get; set; }
        public string? History { get; set; }
        public string? BiologicalFunctions { get; set; }
        public string? Referral { get; set; }
        public bool Sensitive { get; set; }
        public string? Exam { get; set; }
        public List<EncounterDiagnosis> Diagnoses { get; set; } = new();
        public string? Plan { get; set; }
        public string? Treatment { get; set; }
        public List<RxRow> Rx { get; set; } = new();
        public string? PrescriptionNotes { get; set; }
        public List<ClinicalOrder> Orders { get; set; } = new();
        public bool LeaveOn { get; set; }
        /// <summary>
        /// Today's local date, fixed when the form object is created.
        /// </summary>
        public DateOnly LeaveFrom { get; set; } = DateOnly.FromDateTime(DateTime.Now);
        /// <summary>
        /// An inclusive day count: 1 means the leave starts and ends on LeaveFrom.
        /// </summary>
        public int LeaveDays { get; set; } = 1;
        public string? LeaveNotes { get; set; }
        public DateOnly? NextVisit { get; set; }
        public string? Notes { get; set; }

        /// <summary>
        /// TakenAt and TakenBy are left unset here; Apply carries them over from the stored vitals.
        /// </summary>
        public Vitals ToVitals() => new()
        {
            Systolic = Systolic, Diastolic = Diastolic, HeartRate = HeartRate, RespiratoryRate = RespiratoryRate,
            TemperatureC = TemperatureC, SpO2 = SpO2, WeightKg = WeightKg, HeightCm = HeightCm,
            GlucoseMgDl = GlucoseMgDl, Pain = Pain,
            Notes = string.IsNullOrWhiteSpace(VitalsNotes) ? null : VitalsNotes,
        };

        /// <summary>
        /// Each vital is null when the encounter has no Vitals. Lists are copied so that editing
        /// the form never alters the encounter's own collections. LeaveDays is rebuilt inclusively,
        /// so a leave from the 10th to the 12th gives 12 - 10 + 1 = 3.
        /// </summary>
        public static EncForm From(Encounter e) => new()
        {
            Systolic = e.Vitals?.Systolic, Diastolic = e.Vitals?.Diastolic, HeartRate = e.Vitals?.HeartRate,
            RespiratoryRate = e.Vitals?.RespiratoryRate, TemperatureC = e.Vitals?.TemperatureC,
            SpO2 = e.Vitals?.SpO2, WeightKg = e.Vitals?.WeightKg, HeightCm = e.Vitals?.HeightCm,
            GlucoseMgDl = e.Vitals?.GlucoseMgDl, Pain = e.Vitals?.Pain, VitalsNotes = e.Vitals?.Notes,
            Reason = e.Reason, IllnessTime = e.IllnessTime, History = e.History,
            BiologicalFunctions = e.BiologicalFunctions, Referral = e.Referral, Sensitive = e.Sensitive,
            Exam = e.Exam, Diagnoses = e.Diagnoses.ToList(),
            Plan = e.Plan, Treatment = e.Treatment,
            Rx = e.Prescription.Select(RxRow.From).ToList(),
            PrescriptionNotes = e.PrescriptionNotes,
            Orders = e.Orders.ToList(),
            LeaveOn = e.Leave != null,
            LeaveFrom = e.Leave?.From ?? DateOnly.FromDateTime(DateTime.Now),
            LeaveDays = e.Leave is { } l ? l.To.DayNumber - l.From.DayNumber + 1 : 1,
            LeaveNotes = e.Leave?.Observations,
            NextVisit = e.NextVisit, Notes = e.Notes,
        };

        /// <summary>
        /// Returns a new encounter built from e, replacing only the fields this form edits;
        /// anything else on e is kept as it was.
        /// </summary>
        public Encounter Apply(Encounter e)
        {
            var v = ToVitals();
            // Vitals with no values become null. Prescription rows with a blank Dci are dropped.
            // The leave end is LeaveFrom plus the clamped day count minus one: 3 days from the
            // 10th ends on the 12th, and 0 or negative days still give a one-day leave ending on
            // LeaveFrom.
            return e with
            {
                /* TakenAt/TakenBy belong to whoever recorded them first; this
                 * screen must not erase that when the physician replays them. */
                Vitals = v is { IsEmpty: false } ? v with { TakenAt = e.Vitals?.TakenAt, TakenBy = e.Vitals?.TakenBy } : null,
                Reason = Reason, IllnessTime = IllnessTime, History = History, BiologicalFunctions = BiologicalFunctions,
                Referral = Referral, Sensitive = Sensitive, Exam = Exam,
                Diagnoses = Diagnoses.ToList(),
                Plan = Plan, Treatment = Treatment,
                Prescription = Rx.Where(r => !string.IsNullOrWhiteSpace(r.Dci)).Select(r => r.ToItem()).ToList(),
                PrescriptionNotes = PrescriptionNotes,
                Orders = Orders.ToList(),
                Leave = LeaveOn ? new LeaveIndication(LeaveFrom, LeaveFrom.AddDays(Math.Clamp(LeaveDays, 1, LeaveForm.MaxDays) - 1),
                    string.IsNullOrWhiteSpace(LeaveNotes) ? null : LeaveNotes) : null,
                NextVisit = NextVisit, Notes = Notes,
            };
        }
    }

    /// <summary>
    /// Editable copy of the patient's background text fields.
    /// </summary>
    private sealed class BgForm
    {
        public string? Allergies { get; set; }
        public string? Pathological { get; set; }
        public string? Surgical { get; set; }
        public string? Family { get; set; }
        public string? Medications { get; set; }
        public string? GynecoObstetric { get; set; }
        public string? Habits { get; set; }
        public string? Immunizations { get; set; }

        public static BgForm From(PatientBackground b) => new()
        {
            Allergies = b.Allergies, Pathological = b.Pathological, Surgical = b.Surgical, Family = b.Family,
            Medications = b.Medications, GynecoObstetric = b.GynecoObstetric, Habits = b.Habits,
            Immunizations = b.Immunizations,
        };
        /// <summary>
        /// Because it uses `with`, any PatientBackground fields not listed here keep the values
        /// they have in b.
        /// </summary>
        public PatientBackground Apply(PatientBackground b) => b with
        {
            Allergies = Allergies, Pathological = Pathological, Surgical = Surgical, Family = Family,
            Medications = Medications, GynecoObstetric = GynecoObstetric, Habits = Habits,
            Immunizations = Immunizations,
        };
    }

    /// <summary>
    /// Does nothing without a loaded encounter. _busy is cleared in finally on every path, and a
    /// ClinicException is shown through _error instead of escaping.
    /// </summary>
    private async Task AddAddendum()
    {
        if (_e is null)
            {
            return;
            }

        _busy = true;
        try
        {
            // A null addendum is sent as an empty string; whether that is accepted is left to the
            // store.
            await Clinic.Store.AddAddendumAsync(Clinic.Actor, _e.Id, _addendum ?? "");
            _addendum = null;
            // The input is cleared and the encounter reloaded only after the store call succeeds,
            // so a failed addendum keeps the typed text.
            await Load();
        }
        catch (ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /* The sheet goes through SaveNow first, so what you held is what you got. */
    private async Task PrintSheet()
    {
        if (_e is null || _p is null) { return; }
        _error = null;
        _busy = true;
        try
        {
            // If SaveNow fails, ??= keeps any error it already set and otherwise shows the retry
            // message; no sheet is produced.
            if (!await SaveNow())
            {
                _error ??= "Se están guardando los cambios. Pulse otra vez en un momento.";
                return;
            }
            var (doc, path) = await Docs.SaveSheetAsync(_p, _bg, _e);
            // Builds a new array with the new document first rather than mutating the existing
            // list.
            _docs = new[] { doc }.Concat(_docs).ToArray();
            // A null path still leaves the document listed; nothing is opened.
            if (path is not null) { await Host.OpenFileAsync(path); }
        }
        catch (ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /* Saves first; if that did not go through, the orders are not written. */
    private async Task PrintOrders()
    {
        if (_e is null || _p is null) { return; }
        _error = null;
        _busy = true;
        try
        {
            if (!await SaveNow())
            {
                _error ??= "Se están guardando los cambios. Pulse otra vez en un momento.";
                return;
            }
            // Unlike the sheet, the orders document is built from the patient and encounter only,
            // without the background.
            var (doc, path) = await Docs.SaveOrdersAsync(_p, _e);
            _docs = new[] { doc }.Concat(_docs).ToArray();
            if (path is not null) { await Host.OpenFileAsync(path); }
        }
        catch (ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /* Opens a filed document from where it is stored, so the paper that was
     * actually signed is what reopens. */
    private async Task Open(PatientDocument d)
    {
        // Only ClinicException is turned into _error; any other exception propagates to the
        // caller.
        try
        {
            // The path is resolved through the store on behalf of the current actor rather than
            // being taken from the document object.
            var path = await Clinic.Store.GetDocumentPathAsync(Clinic.Actor, d.Id);
            if (path is not null) { await Host.OpenFileAsync(path); }
            else { _error = "El archivo ya no está en la carpeta de la HCE."; }
        }
        catch (ClinicException ex) { _error = ex.Message; }
    }

    /* Logs the print in the access log, then sends the filed document to the printer. */
    private async Task Print(PatientDocument d)
    {
        try
        {
            // Unlike Open, a missing path returns without setting an error and without writing a
            // log entry.
            var path = await Clinic.Store.GetDocumentPathAsync(Clinic.Actor, d.Id);
            if (path is null) { return; }
            // The log entry is written before printing, so it remains even if sending the file to
            // the printer then throws.
            await Clinic.Store.LogAsync(Clinic.Actor, AccessKind.DocumentPrinted, d.PatientId, d.EncounterId,
                SqliteClinicStore.LogLabel(d));
            await Host.PrintFileAsync(path);
        }
        catch (ClinicException ex) { _error = ex.Message; }
    }

    /* Hooked to disposal because the physician can walk away mid-typing; this
     * row must never be lost just because nobody clicked Guardar. */
    private static async Task SaveQuietly(IClinicStore store, ClinicActor actor, Encounter e)
    {
        // Being static and taking all its inputs as arguments, it reads nothing from the component
        // while it runs after disposal.
        try { await store.SaveEncounterAsync(actor, e); }
        catch (ClinicException) { /* superseded, or no write permission */ }
        catch (ObjectDisposedException) { /* host is already gone */ }
    }

    /// <summary>
    /// Called by the framework when the component is torn down.
    /// </summary>
    public void Dispose()
    {
        /* Saved first, because the store outlives the circuit and the flush
         * happens from another thread. A row already written by another screen
         * refuses this one gracefully. */
        if (_dirty && _e is { IsOpen: true } e && CanWrite && Clinic.User != null)
        {
            // Apply runs synchronously here, so the saved encounter reflects the form as it stood
            // at disposal; the returned task is not awaited.
            _ = SaveQuietly(Clinic.Store, Clinic.Actor, _f.Apply(e));
        }
        // Disposed after the final save has been started.
        _autosave?.Dispose();
        // Unsubscribes only when the handlers were attached, matching the subscription exactly
        // once.
        if (_callHooked)
        {
            Video.Changed -= OnVideo;
            TeleRecord.Changed -= OnCall;
        }
        /* Only this screen's own searches: another open tab has its own. */
        _dxCts?.Cancel();
        _rxCts?.Cancel();
    }
}
