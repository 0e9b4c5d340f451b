/*
 * Blazor component that lets the clinician, during a video call, fill in a prescription or a
 * medical leave for one encounter, issue it with or without the doctor's certificate, and send the
 * PDF into the call room. OnParametersSetAsync loads the encounter, patient and documents once per
 * EncounterId. Every committed field edit goes through Touch and Save, which write the whole
 * encounter back and reload it on a conflict. Emit saves first, then has the document issuer build
 * the PDF from the stored encounter, prepends it to the list and sends it if the call accepts
 * documents. The markup is built by hand, with regions giving each helper its own sequence
 * numbers.
 */
using System.Globalization;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Hce;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>Prescribir y certificar médicamente en la videollamada, sin salir de la sala.</summary>
public class CallPrescribe : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled by the framework before any lifecycle method runs; the null! initializers only
    /// silence nullability warnings until then.
    /// </summary>
    [Inject] private ProfileStore Profiles { get; set; } = null!;
    [Inject] private TelehealthCall Video { get; set; } = null!;
    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private RenewalService Renewal { get; set; } = null!;
    [Inject] private SigningSession Session { get; set; } = null!;

    [Inject] private ClinicalAssist Assist { get; set; } = null!;
    [Inject] private ClinicDocuments Docs { get; set; } = null!;
    [Inject] private ClinicSession Clinic { get; set; } = null!;

    /// <summary>
    /// A change of this value is what triggers a fresh load in OnParametersSetAsync.
    /// </summary>
    [Parameter, EditorRequired] public string EncounterId { get; set; } = "";
    /// <summary>Si esta atención abre por Reposo o por Receta.</summary>
    [Parameter] public bool Leave { get; set; }
    /// <summary>
    /// Paired with Leave for two-way binding: SetKind changes Leave locally and then reports it, so
    /// the parent's copy matches.
    /// </summary>
    [Parameter] public EventCallback<bool> LeaveChanged { get; set; }

    /// <summary>
    /// Encounter as last read or saved; it is replaced after each save so the next `with` copy
    /// builds on the stored version.
    /// </summary>
    private Encounter? _e;
    private PatientRecord? _p;
    /// <summary>
    /// Documents of this patient and encounter, newest first once Emit has prepended to it.
    /// </summary>
    private IReadOnlyList<PatientDocument> _docs = Array.Empty<PatientDocument>();

    // La receta en edición. Se guarda al perder el foco de cada campo, igual que en los otros documentos: así
    // un corte no deja la prescripción a medio escribir y el PDF siempre coincide con lo anotado.
    private readonly List<Row> _rx = new();
    /// <summary>
    /// Free-text instructions of the prescription; blank is saved as null.
    /// </summary>
    private string? _notes;
    /// <summary>
    /// Local today as the default start; it only reaches the encounter once the leave has been
    /// touched.
    /// </summary>
    private DateOnly _leaveFrom = DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// Inclusive day count; it is clamped to 1..LeaveForm.MaxDays when saved and previewed, not
    /// when typed.
    /// </summary>
    private int _leaveDays = 1;
    private string? _leaveNotes;
    /// <summary>
    /// Until set, Save keeps the encounter's stored leave instead of writing the default start and
    /// day count.
    /// </summary>
    private bool _leaveTouched;

    /// <summary>
    /// Shown in the alert line; while _e is null it replaces the loading text.
    /// </summary>
    private string? _error;
    /// <summary>
    /// EncounterId already loaded, so repeated parameter sets with the same id do not discard
    /// screen edits.
    /// </summary>
    private string? _loaded;
    /// <summary>
    /// Blocks a second Emit and disables the action buttons while one runs.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When true, RenderActions shows the signing confirmation instead of the normal buttons.
    /// </summary>
    private bool _confirm;

    // Agregar medicamento: se busca en el catálogo como al prescribir, o se escribe libre.
    private string _q = "";
    /// <summary>
    /// At most six deduplicated catalog matches for the current query.
    /// </summary>
    private IReadOnlyList<DrugProduct> _hits = Array.Empty<DrugProduct>();
    /// <summary>
    /// Cancels the pending debounced search when a newer keystroke or Dispose arrives.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Editable, mutable prescription line bound to the inputs; rows with a blank Dci are dropped
    /// when saving.
    /// </summary>
    private sealed class Row
    {
        public string Dci { get; set; } = "";
        public string Concentration { get; set; } = "";
        public string Form { get; set; } = "";
        public string Quantity { get; set; } = "";
        public string Dose { get; set; } = "";
        public string Frequency { get; set; } = "";
        public string Duration { get; set; } = "";
        public string Route { get; set; } = "Vía oral";
        public string? Brand { get; set; }
        /// <summary>
        /// Trims every field; a blank route or brand becomes null rather than an empty string.
        /// </summary>
        public PrescriptionItem ToItem() => new(
            Dci.Trim(), Concentration.Trim(), Form.Trim(), Quantity.Trim(),
            Dose.Trim(), Frequency.Trim(), Duration.Trim(),
            string.IsNullOrWhiteSpace(Route) ? null : Route.Trim(),
            string.IsNullOrWhiteSpace(Brand) ? null : Brand.Trim());
    }

    /// <summary>Ya hay una receta/descanso emitido en esta atención.</summary>
    private bool Issued(PatientDocumentKind kind)
        => _docs.Any(d => d.Kind == kind && !d.Uploaded);

    /// <summary>Puede emitirse AHORA. Si ya se emitió, el botón desaparece y queda el documento Emitido abajo.</summary>
    private bool CanEmitNow
        => _e is { IsOpen: true }
           && (Leave ? !Issued(PatientDocumentKind.Descanso) : !Issued(PatientDocumentKind.Receta) && _rx.Any(r => !string.IsNullOrWhiteSpace(r.Dci)));

    /// <summary>
    /// Blazor calls this on every parameter set, including when the parent re-renders after
    /// LeaveChanged, so it only loads when the id is new.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_loaded == EncounterId) return;
        // Set before the await, so another parameter set arriving during the load does not start a
        // second one.
        _loaded = EncounterId;
        await Load();
    }

    /// <summary>Carga la atención, el paciente y sus documentos, y pasa a la pantalla lo ya anotado.</summary>
    private async Task Load()
    {
        try
        {
            // A null result is treated as a missing encounter and leaves _e null, so the render
            // shows the error.
            _e = await Clinic.Store.GetEncounterAsync(Clinic.Actor, EncounterId);
            if (_e is null)
            {
                _error = "No se encontró la atención de esta teleconsulta.";
                return;
            }
            _p = await Clinic.Store.GetPatientAsync(Clinic.Actor, _e.PatientId);
            _docs = await Clinic.Store.ListDocumentsAsync(Clinic.Actor, _e.PatientId, _e.Id);

            // Screen rows are rebuilt from the stored prescription, which is also how a conflict
            // reload replaces unsaved edits.
            _rx.Clear();
            foreach (var it in _e.Prescription)
                _rx.Add(new Row
                {
                    Dci = it.Dci, Concentration = it.Concentration, Form = it.PharmaceuticalForm,
                    Quantity = it.Quantity, Dose = it.Dose, Frequency = it.Frequency, Duration = it.Duration,
                    Route = it.Route, Brand = it.Brand
                });
            _notes = _e.PrescriptionNotes;
            if (_e.Leave is { } l)
            {
                _leaveFrom = l.From;
                // Inclusive count: a leave ending two days after its start gives 3 days.
                _leaveDays = l.To.DayNumber - l.From.DayNumber + 1;
                _leaveNotes = l.Observations;
                // Marked as touched, so later saves keep writing the leave back.
                _leaveTouched = true;
            }
        }
        catch (ClinicException ex)
        {
            // _e may still be null here, in which case the message replaces the loading text.
            _error = ex.Message;
        }
    }

    // Cambiar de documento no borra lo anotado: queda guardado y se recupera al volver.
    private async Task SetKind(bool leave)
    {
        // Leaving a pending confirmation open would let it sign the other document kind.
        _confirm = false;
        _error = null;
        Leave = leave;
        await LeaveChanged.InvokeAsync(leave);
    }

    /// <summary>
    /// Debounce of 150 ms: each keystroke cancels the previous token, so only the last pending call
    /// goes on to search.
    /// </summary>
    private async Task OnQuery(ChangeEventArgs e)
    {
        _q = e.Value?.ToString() ?? "";
        _cts?.Cancel();
        // Kept in a local, because _cts may already belong to a newer keystroke when this call
        // resumes.
        var cts = _cts = new CancellationTokenSource();
        try { await Task.Delay(150, cts.Token); }
        catch (TaskCanceledException) { return; }
        var search = Assist.Search;
        // Fewer than three trimmed characters, or no search service, clears the list without
        // querying.
        if (_q.Trim().Length < 3 || search is null) { _hits = Array.Empty<DrugProduct>(); return; }
        try
        {
            var r = await search.SearchDrugsAsync(_q.Trim(), 40, cts.Token);
            // Asks for 40 and keeps the first six distinct by case-insensitive Dci, concentration
            // and form, so package variants do not crowd the list.
            _hits = r.DistinctBy(d => (d.Dci.ToUpperInvariant(), d.Concentration.ToUpperInvariant(), d.Form.ToUpperInvariant())).Take(6).ToList();
        }
        catch (Exception) { _hits = Array.Empty<DrugProduct>(); }
    }

    /// <summary>
    /// Enter takes the first listed match; other keys, or Enter with no matches, do nothing.
    /// </summary>
    private Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key != "Enter" || _hits.Count == 0) return Task.CompletedTask;
        return Add(_hits[0]);
    }

    /// <summary>
    /// A null product adds a blank row for free entry; a blank row is not persisted until its Dci
    /// is filled in.
    /// </summary>
    private async Task Add(DrugProduct? d)
    {
        // Catalog names are lowercased and then passed to SpanishText.Capitalize; the
        // concentration is kept as the catalog gives it.
        _rx.Add(d is null ? new Row() : new Row
        {
            Dci = SpanishText.Capitalize(d.Dci.ToLowerInvariant()),
            Concentration = d.Concentration,
            Form = SpanishText.Capitalize(d.Form.ToLowerInvariant())
        });
        // Clearing _q also empties the search box, because its value attribute is rendered from
        // _q.
        _q = "";
        _hits = Array.Empty<DrugProduct>();
        await Touch();
    }

    private async Task Remove(Row r)
    {
        // Removed by reference, so only this row goes even if another has identical text.
        _rx.Remove(r);
        await Touch();
    }

    /// <summary>Algo se escribió en la receta o el descanso: se guarda.</summary>
    private async Task Touch()
    {
        // Only edits made on the leave tab mark the leave as touched.
        if (Leave) _leaveTouched = true;
        // Any edit drops a pending signing confirmation, so it never applies to content that
        // changed after it was asked.
        _confirm = false;
        await Save();
    }

    /// <summary>Guarda la atención con la prescripción y el descanso de la pantalla. Notifica si cambió otra pantalla.</summary>
    private async Task<bool> Save()
    {
        // A missing or closed encounter is never written; false tells Emit to stop.
        if (_e is not { IsOpen: true }) return false;
        try
        {
            // Example: a start of D with 5 days gives an end of D+4; 0 days clamps to 1, so the
            // end equals the start.
            var e = _e with
            {
            // Un documento ya emitido no se vuelve a leer de la pantalla: seguiría la receta anterior pese al aviso.
            Prescription = Issued(PatientDocumentKind.Receta) ? _e.Prescription
                : _rx.Where(r => !string.IsNullOrWhiteSpace(r.Dci)).Select(r => r.ToItem()).ToList(),
            PrescriptionNotes = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim(),
            // Si el reposo de esta atención ya está hecho, la grabación no lo alcanza.
            Leave = Issued(PatientDocumentKind.Descanso) || !_leaveTouched ? _e.Leave
                : new LeaveIndication(_leaveFrom, _leaveFrom.AddDays(Math.Clamp(_leaveDays, 1, LeaveForm.MaxDays) - 1),
                    string.IsNullOrWhiteSpace(_leaveNotes) ? null : _leaveNotes.Trim()),
            };

            // The store's returned encounter replaces _e, so the next save starts from the saved
            // version.
            _e = await Clinic.Store.SaveEncounterAsync(Clinic.Actor, e);
            _error = null;
            return true;
        }
        catch (ClinicException ex) when (ex.Error == ClinicError.Conflict)
        {
            // No se reintenta solo: volver a aplicar otra vez podría duplicar lo que se acaba de leer.
            _error = "La atención cambió en otra pantalla. Se cargó lo último: revise y vuelva a intentar.";
            // The message is set before Load, so it stays unless Load itself fails and replaces
            // it; the unsaved screen rows are replaced by the stored ones.
            await Load();
            return false;
        }
        catch (ClinicException ex)
        {
            _error = ex.Message;
            return false;
        }
    }

    /// <summary>Los de receta especial (estupefacientes y psicotrópicos) no se emiten por teleconsulta
    /// ni de forma electrónica. Se avisa antes de intentarlo.</summary>
    private string? SpecialBlock()
    {
        // The check only applies to teleconsultations and only when a catalog is available.
        var cat = Assist.Catalog;
        if (_e?.Kind != EncounterKind.Teleconsulta || cat is null) return null;
        // Returns the first row, in screen order, whose trimmed Dci carries the receta_especial
        // condition; blank rows are skipped.
        var dci = _rx.Select(r => r.Dci.Trim()).FirstOrDefault(d => d.Length > 0
            && cat.ConditionFor(d).Any(c => c.Condition == "receta_especial"));
        return dci is null ? null
            : $"{dci} es de receta especial (estupefacientes y psicotrópicos): no se emite por teleconsulta ni de forma electrónica. Quítelo de la receta.";
    }

    /// <param name="sign">Si se firma con el certificado del médico; si no, se emite sin firma.</param>
    private async Task Emit(bool sign)
    {
        // Ignored while another emission is running or before the encounter and patient are
        // loaded.
        if (_e is null || _p is null || _busy) return;
        _confirm = false;
        // Outside practice mode, signing needs the signature feature and unsigned issuing needs an
        // active licence; otherwise the renewal prompt opens and nothing is issued.
        if (!Clinic.IsPractice && !Renewal.IsEnabled(sign ? Feature.CaptureSignature : Feature.ActiveLicence)) { Renewal.RequestOpen(); return; }
        _busy = true;
        _error = null;
        _said = null;
        try
        {
            // Forces the leave to be written even when the defaults were accepted untouched,
            // because the issuer reads it from the encounter.
            if (Leave) _leaveTouched = true;
            // Issuing reads from the stored encounter, so the screen must be saved first; on
            // failure Save has already set the error.
            if (!await Save()) return;
            // Checked after saving, so the blocked prescription still stays stored for the
            // clinician to correct.
            if (!Leave) { var block = SpecialBlock(); if (block is not null) { _error = block; return; } }
            // Receta y descanso se toman de la atención: se emiten con lo que se escribió aquí.
            var r = await Docs!.EmitAsync(_p, _e, !Leave, sign);
            _docs = new[] { r.Document }.Concat(_docs).ToList();
            // Re-read after issuing; if that returns null, the previous snapshot is kept.
            _e = await Clinic.Store.GetEncounterAsync(Clinic.Actor, EncounterId) ?? _e;
            // When documents cannot be sent yet, the PDF stays in the record and can be sent later
            // from the list.
            if (Video.CanSendDocuments)
                await Send(r.Document);
            else
                _said = "«" + r.Document.Title + "» quedó emitido en la historia. Cuando el paciente esté en la llamada, envíelo con «Enviar».";
        }
        catch (SigningException ex)
        {
            // The finally block clears _busy on these paths and on every early return inside the
            // try.
            _error = ex.Message;
        }
        catch (ClinicException ex)
        {
            _error = ex.Message;
        }
        catch (Exception ex)
        {
            // Aquí se llama al EMISOR (identidad, firma, PDF), no al almacén: se nombra lo que de verdad falló,
            // para no afirmar "en el almacén" de un error que ocurrió en otra parte.
            _error = "No se pudo emitir: " + ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Id of the document being sent; while set, every Send button is disabled.
    /// </summary>
    private string? _sending;
    /// <summary>
    /// Status line shown under the panel, also written by DocShareButton through OnSaid.
    /// </summary>
    private string? _said;
    /// <summary>
    /// Only ids whose send reported success are added.
    /// </summary>
    private readonly HashSet<string> _sent = new();       // ya llegaron documentos al paciente en esta llamada
    /// <summary>
    /// Time this component was created, passed along with each sent document.
    /// </summary>
    private readonly DateTime _openedAt = DateTime.Now;

    /// <summary>Envía el PDF a la sala de la llamada; el paciente lo ve al abrir su celular.</summary>
    private async Task Send(PatientDocument d)
    {
        _sending = d.Id;
        _said = null;
        try
        {
            var bytes = await Clinic.Store.ReadDocumentAsync(Clinic.Actor, d.Id);
            // A null read is reported as the file no longer being in the folder.
            if (bytes is null) { _said = "El archivo ya no está en la carpeta de la HCE."; return; }
            // A verification link is only built for signed documents that have a verification id.
            var verify = d.Signed && d.VerificationId is { } vid ? VerificationIds.Url(Profiles.Current.VerificationBaseUrl, vid) : null;
            // The boolean argument marks whether the document is a prescription.
            var s = await Video!.SendDocumentAsync(bytes, d.FileName, d.Kind == PatientDocumentKind.Receta,
                verify, _openedAt, d.Signed, "hce");
            // On failure the call's error code is turned into text by CallRoomUi.SendError, and
            // the document is not marked as sent.
            _said = s.Ok ? "«" + d.Title + "» llegó al celular del paciente." : CallRoomUi.SendError(s.Error);
            if (s.Ok) _sent.Add(d.Id);
        }
        catch (ClinicException ex)
        {
            _said = ex.Message;
        }
        finally { _sending = null; }
    }

    /// <summary>Abre o imprime el archivo, como en la sección de documentos.</summary>
    private async Task Open(PatientDocument d)
    {
        try
        {
            var path = await Clinic.Store.GetDocumentPathAsync(Clinic.Actor, d.Id);
            if (path is not null) { await Host.OpenFileAsync(path); return; }
            _said = "El archivo ya no está en la carpeta de la HCE.";
        }
        catch (Exception) { _said = "No se pudo abrir el archivo."; }
    }

    /// <summary>
    /// Stops a pending debounced search from running after the component is gone.
    /// </summary>
    public void Dispose() => _cts?.Cancel();

    /// <summary>
    /// Renders three states: still loading or not found, encounter closed, or the open editor; the
    /// document list and status line follow in every state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (_e is null)
        {
            b.OpenElement(0, "p");
            b.AddAttribute(1, "class", "small muted");
            b.AddContent(2, _error ?? "Cargando la atención…");
            b.CloseElement();
        }
        else if (!_e.IsOpen)
        {
            b.AddMarkupContent(3, "<p class=\"small muted\">Esta atención ya está cerrada. Los documentos emitidos están abajo.</p>");
        }
        else
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "cp-kinds");
            b.AddAttribute(6, "role", "tablist");
            b.AddAttribute(7, "aria-label", "Qué va a emitir");
            KindTab(b, 8, false, "rx", " Receta");
            KindTab(b, 9, true, "bed", " Descanso");
            b.CloseElement();

            // The region gives both branches their own sequence space, so they can reuse numbers
            // starting at 0.
            b.OpenRegion(10);
            if (!Leave) RenderPrescription(b);
            else RenderLeave(b);
            b.CloseRegion();

            if (_error is not null)
            {
                b.OpenElement(11, "p");
                b.AddAttribute(12, "class", "small cd-error");
                b.AddAttribute(13, "role", "alert");
                IconAt(b, 14, "alert");
                b.AddContent(15, " " + _error);
                b.CloseElement();
            }

            // Once a document of the current kind is issued, the actions vanish and only the
            // issued document in the list remains.
            if (CanEmitNow)
            {
                b.OpenRegion(16);
                RenderActions(b);
                b.CloseRegion();
            }
        }

        // Only documents that DocShareButton.Offers accepts are listed, here and in
        // RenderDocuments.
        if (_docs.Any(DocShareButton.Offers))
        {
            b.OpenRegion(17);
            RenderDocuments(b);
            b.CloseRegion();
        }

        if (_said is not null)
        {
            b.OpenElement(18, "p");
            b.AddAttribute(19, "class", "small");
            b.AddAttribute(20, "role", "status");
            IconAt(b, 21, "info");
            b.AddContent(22, " " + _said);
            b.CloseElement();
        }
    }

    /// <summary>
    /// Shows a tab as selected when its leave flag matches the current Leave value.
    /// </summary>
    private void KindTab(RenderTreeBuilder b, int seq, bool leave, string icon, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "role", "tab");
        b.AddAttribute(3, "class", "cd-tab " + (Leave == leave ? "on" : ""));
        b.AddAttribute(4, "aria-selected", Leave == leave ? "true" : "false");
        b.AddAttribute(5, "onclick", Click(() => SetKind(leave)));
        IconAt(b, 6, icon);
        b.AddContent(7, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Once a prescription is issued, only a notice is shown, matching Save, which then keeps the
    /// stored prescription.
    /// </summary>
    private void RenderPrescription(RenderTreeBuilder b)
    {
        if (Issued(PatientDocumentKind.Receta))
        {
            b.OpenElement(0, "p");
            b.AddAttribute(1, "class", "small muted");
            IconAt(b, 2, "check");
            b.AddContent(3, " La receta de esta atención ya se emitió. Para cambiarla, ábrala en la atención.");
            b.CloseElement();
            return;
        }

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "cz-finder cp-finder");
        IconAt(b, 6, "rx");
        b.OpenElement(7, "input");
        b.AddAttribute(8, "placeholder", "Medicamento: paracetamol, amoxicilina 500…");
        b.AddAttribute(9, "value", _q);
        // Each keystroke runs OnQuery; the value is re-rendered from _q, not bound both ways.
        b.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQuery));
        b.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddAttribute(12, "aria-label", "Buscar medicamento");
        b.CloseElement();
        Button(b, 13, "btn small ghost", "plus", " Libre", Click(() => Add(null)));
        b.CloseElement();

        if (_hits.Count > 0)
        {
            b.OpenElement(14, "ul");
            b.AddAttribute(15, "class", "cz-pick");
            foreach (var hit in _hits)
            {
                b.OpenElement(16, "li");
                // The closure captures this iteration's hit, so each item adds its own product.
                b.AddAttribute(17, "onclick", Click(() => Add(hit)));
                b.OpenElement(18, "b");
                b.AddContent(19, hit.Dci);
                b.CloseElement();
                b.AddContent(20, " " + hit.Concentration + " · " + hit.Form);
                b.CloseElement();
            }
            b.CloseElement();
        }

        if (_rx.Count == 0)
            b.AddMarkupContent(21, "<p class=\"muted small\">Busque el medicamento o pulse «Libre» para escribirlo.</p>");

        // Each Field setter writes into the row object captured for that iteration.
        foreach (var row in _rx.ToList())
        {
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "cp-rx");
            Field(b, 24, "field cp-wide", "Medicamento (DCI) ", null, row.Dci, v => row.Dci = v);
            Field(b, 25, "field", "Concentración ", null, row.Concentration, v => row.Concentration = v);
            Field(b, 26, "field", "Forma ", null, row.Form, v => row.Form = v);
            Field(b, 27, "field", "Dosis ", "1 tableta", row.Dose, v => row.Dose = v);
            Field(b, 28, "field", "Frecuencia ", "cada 8 horas", row.Frequency, v => row.Frequency = v);
            Field(b, 29, "field", "Duración ", "3 días", row.Duration, v => row.Duration = v);
            Field(b, 30, "field", "Cantidad ", "9 tabletas", row.Quantity, v => row.Quantity = v);
            Field(b, 31, "field", "Vía ", null, row.Route, v => row.Route = v);
            Button(b, 32, "btn small ghost cp-del", "trash", " Quitar", Click(() => Remove(row)));
            b.CloseElement();
        }

        Field(b, 33, "field", "Indicaciones de la receta ", "Tomar después de los alimentos…", _notes, v => _notes = v);
    }

    /// <summary>
    /// After a leave is issued, only a notice is shown, matching Save, which then keeps the stored
    /// leave.
    /// </summary>
    private void RenderLeave(RenderTreeBuilder b)
    {
        if (Issued(PatientDocumentKind.Descanso))
        {
            b.OpenElement(0, "p");
            b.AddAttribute(1, "class", "small muted");
            IconAt(b, 2, "check");
            b.AddContent(3, " El descanso de esta atención ya se emitió. Para cambiarlo, ábralo en la atención.");
            b.CloseElement();
            return;
        }

        // Each committed change saves at once through Touch, as the text fields do.
        Func<DateOnly, Task> setFrom = async v => { _leaveFrom = v; await Touch(); };
        Func<int, Task> setDays = async v => { _leaveDays = v; await Touch(); };

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "cp-rx");

        b.OpenElement(6, "label");
        b.AddAttribute(7, "class", "field");
        b.AddContent(8, "Desde ");
        b.OpenElement(9, "input");
        b.AddAttribute(10, "type", "date");
        b.AddAttribute(11, "value", BindConverter.FormatValue(_leaveFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses the yyyy-MM-dd text the browser date input returns, using the
        // invariant culture.
        b.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, setFrom, _leaveFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(13, "label");
        b.AddAttribute(14, "class", "field");
        b.AddContent(15, "Días ");
        b.OpenElement(16, "input");
        b.AddAttribute(17, "inputmode", "numeric");
        b.AddAttribute(18, "autocomplete", "off");
        b.AddAttribute(19, "value", BindConverter.FormatValue(_leaveDays));
        // Text that does not parse as an integer is rejected by the binder and the handler does
        // not run.
        b.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, setDays, _leaveDays));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(21, "p");
        b.AddAttribute(22, "class", "small muted cp-wide");
        // Uses the same clamp as Save, so the preview matches the end date that is stored; 3 days
        // shows an end two days after the start.
        b.AddContent(23, "Hasta el " + _leaveFrom.AddDays(Math.Clamp(_leaveDays, 1, LeaveForm.MaxDays) - 1).ToString("dd/MM/yyyy"));
        b.CloseElement();

        Field(b, 24, "field cp-wide", "Observaciones ", null, _leaveNotes, v => _leaveNotes = v);

        b.CloseElement();
    }

    /// <summary>
    /// Order of the branches: a pending confirmation first, then practice mode, then full local
    /// signing, and otherwise unsigned issuing with a link to open the signature.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "cp-actions");
        if (_confirm)
        {
            b.OpenElement(2, "p");
            b.AddAttribute(3, "class", "small");
            b.OpenElement(4, "b");
            b.AddContent(5, "¿Firmar " + (Leave ? "el descanso" : "la receta") + " de " + (_p?.ListName ?? "este paciente") + " con su certificado?");
            b.CloseElement();
            b.AddContent(6, " Se enviará a su celular por la videollamada.");
            b.CloseElement();
            // Only this button signs; it is reached after the user confirms the step raised by the
            // primary button below.
            Button(b, 7, "btn primary", "pen", " " + (_busy ? "Firmando…" : "Firmar 1"), Click(() => Emit(true)), _busy);
            Button(b, 8, "btn ghost", null, "Cancelar", Click(() => _confirm = false), _busy);
        }
        else if (Clinic.IsPractice)
        {
            Button(b, 9, "btn primary", "pen", " Emitir de práctica", Click(() => Emit(false)), _busy);
        }
        else if (Host.CanSignLocally && Session.IsOpen && Clinic.SignatureIsMine)
        {
            Button(b, 10, "btn primary", "pen", " Firmar y enviar al paciente", Click(() => _confirm = true), _busy);
            Button(b, 11, "btn ghost small", "printer", " Sin certificado", Click(() => Emit(false)), _busy);
        }
        else
        {
            if (Host.CanSignLocally)
            {
                b.OpenElement(12, "a");
                b.AddAttribute(13, "class", "btn primary");
                b.AddAttribute(14, "href", "mi-firma?volver=/clinica/teleconsulta");
                IconAt(b, 15, "key");
                b.AddContent(16, " Abrir mi firma para firmar");
                b.CloseElement();
            }
            Button(b, 17, "btn ghost small", "printer", " Emitir sin certificado y enviar", Click(() => Emit(false)), _busy);
        }
        b.CloseElement();
    }

    /// <summary>
    /// Each listed document shows its time, signed state and whether it reached the patient in this
    /// call.
    /// </summary>
    private void RenderDocuments(RenderTreeBuilder b)
    {
        b.OpenElement(0, "ul");
        b.AddAttribute(1, "class", "cd-file-list cp-docs");
        foreach (var doc in _docs.Where(DocShareButton.Offers))
        {
            b.OpenElement(2, "li");
            b.AddAttribute(3, "class", "cd-file");

            b.OpenElement(4, "span");
            b.AddAttribute(5, "class", "cd-file-ico pdf");
            IconAt(b, 6, doc.Kind == PatientDocumentKind.Receta ? "rx" : "bed");
            b.CloseElement();

            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "cd-file-text");
            b.OpenElement(9, "b");
            b.AddContent(10, doc.Title);
            b.CloseElement();
            b.OpenElement(11, "small");
            b.AddContent(12, doc.CreatedAt.ToString("HH:mm") + " · " + (doc.Signed ? "firmado" : "sin firma")
                + (_sent.Contains(doc.Id) ? " · enviado al paciente" : ""));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(13, "span");
            b.AddAttribute(14, "class", "cd-file-btns");
            if (Video.CanSendDocuments)
            {
                var label = _sending == doc.Id ? "Enviando…" : _sent.Contains(doc.Id) ? "Enviar otra vez" : "Enviar";
                // Disabled while any send is in flight, not only this document's.
                Button(b, 15, "btn small", "video", " " + label, Click(() => Send(doc)), _sending != null);
            }
            b.OpenComponent<DocShareButton>(16);
            b.AddComponentParameter(17, "Document", doc);
            b.AddComponentParameter(18, "IconOnly", true);
            // Messages from the share button are routed into the same status line.
            b.AddComponentParameter(19, "OnSaid", EventCallback.Factory.Create<string>(this, (string t) => _said = t));
            b.CloseComponent();
            Button(b, 20, "btn small", "file", " Abrir", Click(() => Open(doc)));
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>Campo de texto que guarda la atención al perder el foco.</summary>
    private void Field(RenderTreeBuilder b, int seq, string cls, string label, string? placeholder, string? value, Action<string> set)
    {
        Func<string, Task> setter = async v => { set(v); await Touch(); };
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", cls);
        b.AddContent(2, label);
        b.OpenElement(3, "input");
        if (placeholder is not null) b.AddAttribute(4, "placeholder", placeholder);
        b.AddAttribute(5, "value", BindConverter.FormatValue(value));
        b.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The disabled attribute is only emitted when a value is passed; null leaves it off entirely.
    /// </summary>
    private static void Button(RenderTreeBuilder b, int seq, string cls, string? icon, string text,
        EventCallback<MouseEventArgs> onclick, bool? disabled = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", cls);
        if (disabled is { } off) b.AddAttribute(3, "disabled", off);
        b.AddAttribute(4, "onclick", onclick);
        if (icon is not null) IconAt(b, 5, icon);
        b.AddContent(6, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps the Icon component in its own region, so callers can place it at any sequence number.
    /// </summary>
    private static void IconAt(RenderTreeBuilder b, int seq, string name)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Icon>(0);
        b.AddComponentParameter(1, "Name", name);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// With this component as receiver, Blazor re-renders it after the handler finishes, so state
    /// changes made in the handler appear on screen.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> handler)
        => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    private EventCallback<MouseEventArgs> Click(Action handler)
        => EventCallback.Factory.Create<MouseEventArgs>(this, handler);
}
