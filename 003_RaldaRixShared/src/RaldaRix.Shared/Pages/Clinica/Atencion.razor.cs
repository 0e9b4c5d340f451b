/*
 * Drives the screen for a single clinical encounter. Load reads the encounter, patient background,
 * documents and patient, and rebuilds the edit forms _f and _bgf from them. Edits go through
 * Changed, which arms a single-shot timer; when it fires, AutoSave and SaveNow write _f back to
 * the store. Uploads, emission, closing and annulment share the _busy flag and the _error message.
 * Emit and Close first force a successful SaveNow, so nothing is issued or closed over unsaved
 * text. Diagnosis and drug searches each debounce on their own CancellationTokenSource, so only
 * the latest keystroke reaches the search.
 */
#pragma warning disable BL0005, BL0006
using System.Text.RegularExpressions;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Hce;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages.Clinica;

public partial class Atencion
{
    /// <summary>Suma uno o varios archivos a una sección.</summary>
    private async Task Upload(int section, PatientDocumentKind kind, InputFileChangeEventArgs e)
    {
        // Needs a loaded encounter and patient. _busy keeps a second upload or an emission from
        // overlapping this one.
        if (_e is null || _p is null || _busy) return;
        _error = null; _notes[section] = null;
        // An empty selection returns here, before _busy is set.
        if (e.FileCount == 0) return;
        // Too many files rejects the whole batch; none of the files are taken.
        if (e.FileCount > ClinicUploads.MaxFiles)
        {
            _notes[section] = $"Son {e.FileCount} archivos: suba hasta {ClinicUploads.MaxFiles} por vez.";
            return;
        }
        _busy = true;
        var added = new List<PatientDocument>();
        var problems = new List<string>();
        try
        {
            // Each file succeeds or fails on its own. A failure is recorded in problems and the
            // loop moves on, so earlier saved files stay saved.
            foreach (var file in e.GetMultipleFiles(ClinicUploads.MaxFiles))
            {
                // Oversized files are skipped without being opened.
                if (file.Size > ClinicUploads.MaxBytes)
                {
                    problems.Add(file.Name + ": pasa de 20 MB.");
                    continue;
                }
                try
                {
                    // The whole file is buffered in memory and handed to AddAsync as a byte array.
                    // The read stream is capped at the same byte limit.
                    using var ms = new MemoryStream();
                    await using var s = file.OpenReadStream(ClinicUploads.MaxBytes);
                    await s.CopyToAsync(ms);
                    added.Add(await ClinicUploads.AddAsync(Clinic.Store, Clinic.Actor, _p.Id, _e.Id,
                        kind, file.Name, ms.ToArray(), section));
                }
                catch (ClinicException x) { problems.Add(file.Name + ": " + x.Message); }
                catch (IOException x) { problems.Add(file.Name + ": no se pudo leer (" + x.Message + ")."); }
            }
        }
        catch (InvalidOperationException x) { problems.Add(x.Message); }
        finally
        {
            // Los nuevos delante: se ven sin tener que bajar a la tira completa.
            added.Reverse();
            // This runs in finally, so documents already stored are still shown even if the loop
            // threw, and _busy is always cleared. Saving A, B and C gives C, B, A ahead of the old
            // list.
            _docs = added.Concat(_docs).ToList();
            _busy = false;
        }
        // Zero saved gives an empty string, one gives the singular phrase, and three gives "Se
        // guardaron 3 documentos. ".
        var head = added.Count == 0 ? "" : added.Count == 1 ? "Se guardó 1 documento. "
                                                            : $"Se guardaron {added.Count} documentos. ";
        // With no problems, the note is the trimmed count, or null if nothing was added. Otherwise
        // the problems follow the count, e.g. "Se guardó 1 documento. No entraron: x.pdf: pasa de
        // 20 MB."
        _notes[section] = problems.Count == 0
            ? (added.Count == 0 ? null : head.TrimEnd())
            : head + "No entraron: " + string.Join(" ", problems);
    }

    /// <summary>Si los antecedentes anotan una alergia de verdad.</summary>
    private bool HasAllergy => SqliteClinicStore.HasRealAllergy(_bg.Allergies);

    /// <summary>El CTA de una sección (aviso de Identificación, «llenar», «Revisar y cerrar»):
    /// se abre su grupo y se lleva hasta ella. Sin esto, un grupo plegado escondía el banner y el
    /// botón se sentía muerto.</summary>
    private void GoTo(int section)
    {
        // The section's group is opened before focus and the active section are set, so the target
        // is actually rendered.
        _group[ClinicUploads.GroupOf(section)] = true;
        _focusSection = section; SetActive(section);
    }

    /// <summary>
    /// Saving takes priority over unsaved changes, which take priority over the last save time.
    /// Before any save the label is empty.
    /// </summary>
    private string SaveLabel => _saving ? "Guardando…"
        : _dirty ? "Cambios sin guardar"
        : _savedAt is { } at ? $"Guardado {at:HH:mm:ss}" : "";

    /// <summary>
    /// Runs on every parameter set, so a new EncounterId reloads everything. If frequent diagnoses
    /// fail to load, the list is left empty, which only loses the ranking in OnDxQuery.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Clinic.User is null) return;
        await Load();
        _templates = await Clinic.Store.ListTemplatesAsync();
        try { _frequent = await Clinic.Store.GetFrequentDiagnosesAsync(Clinic.Actor, 30); }
        catch (ClinicException) { _frequent = []; }
        // Created only once and disarmed, since both times are Infinite; Changed arms it. The
        // callback runs off the UI context, so it goes through InvokeAsync.
        _autosave ??= new System.Threading.Timer(
            _ => _ = InvokeAsync(AutoSave),
            null, Timeout.Infinite, Timeout.Infinite);
        // The flag keeps the Video and TeleRecord handlers from being added again on later
        // parameter sets.
        if (!_callHooked)
        {
            _callHooked = true;
            Video.Changed += OnVideo;
            TeleRecord.Changed += OnCall;
        }
    }

    private async Task Load()
    {
        try
        {
            // Permission is checked before any clinical read. Without it, only the error is set
            // and nothing is loaded.
            if (Clinic.Can(ClinicAction.ViewClinicalRecord))
            {
                _e = await Clinic.Store.GetEncounterAsync(Clinic.Actor, EncounterId);
                if (_e is null) { _error = "Esa atención ya no existe."; return; }
                _bg = await Clinic.Store.GetBackgroundAsync(Clinic.Actor, _e.PatientId);
                _docs = await Clinic.Store.ListDocumentsAsync(Clinic.Actor, _e.PatientId, _e.Id);
            }
            else
            {
                _error = "Su perfil no permite abrir la atención."; return;
            }
            // The patient is read after the encounter because its id comes from _e.
            _p = await Clinic.Store.GetPatientAsync(Clinic.Actor, _e.PatientId, true);
            // The forms are rebuilt from stored data, dropping any unsaved edits, so both dirty
            // flags are reset just below.
            _f = EncForm.From(_e);
            _bgf = BgForm.From(_bg);
            _dirty = _bgDirty = false;
            // Per-encounter UI state (notes, filled sections, groups, quick mode) is reset only
            // when the encounter id changes. A reload of the same encounter, after annulment or a
            // rejected save, keeps what the user had open.
            if (_stateFor != _e.Id)
            {
                _stateFor = _e.Id;
                Array.Clear(_notes);
                // Sección completa: ya trae datos o no admite archivos.
                for (var i = 0; i < _fill.Length; i++)
                    _fill[i] = ClinicUploads.SectionHasData(_e, _bg, i) || !CanUploadIn(i);
                // Los grupos abiertos al entrar.
                ClinicUploads.InitialGroups(_e, _bg, _docs, CanWrite).CopyTo(_group, 0);
                // The active group prefers consult, then patient, otherwise none.
                _quick = false; _activeSec = null;
                _activeGroup = _group[ClinicUploads.GroupConsult] ? ClinicUploads.GroupConsult : _group[ClinicUploads.GroupPatient] ? ClinicUploads.GroupPatient : null;
                // Quick mode starts only for an open, writable encounter whose consult group
                // starts closed, and only when the URI contains rapida=1.
                if (_e.IsOpen && CanWrite && !_group[ClinicUploads.GroupConsult]
                    && Nav.Uri.Contains("rapida=1", StringComparison.Ordinal))
                    StartQuick();
            }
            else if (!_e.IsOpen)
            {   // Atención cerrada: todo a la vista.
                // Reloading the same encounter once it is closed opens every section and group,
                // whatever was open before.
                Array.Fill(_fill, true);
                Array.Fill(_group, true);
                _quick = false;
            }
            FollowCallLink();
        }
        catch (ClinicException x) { _error = x.Message; }
    }

    /// <summary>Doki precargado con lo que esta atención ya tiene: los escritos.</summary>
    private ConsultContext DokiContext() => new()
    {
        Age = _p?.AgeLabel(Today), Sex = _p?.Sex,
        WeightKg = _f.WeightKg, HeightCm = _f.HeightCm,
        Systolic = _f.Systolic, Diastolic = _f.Diastolic, HeartRate = _f.HeartRate,
        RespiratoryRate = _f.RespiratoryRate, TemperatureC = _f.TemperatureC, SpO2 = _f.SpO2,
        GlucoseMgDl = _f.GlucoseMgDl,
        Allergies = _bgf.Allergies, Pathological = _bgf.Pathological, Medications = _bgf.Medications,
        Reason = _f.Reason, IllnessTime = _f.IllnessTime, History = _f.History, Exam = _f.Exam,
        Diagnoses = _f.Diagnoses
            .Select(d => string.IsNullOrWhiteSpace(d.Code) ? d.Text : d.Code + " " + d.Text).ToList(),
    };

    /// <summary>Suma al plan de tratamiento lo que explicó Doki, con la procedencia escrita.</summary>
    private void AddDokiToPlan(string text)
    {
        // Text is added only to an open encounter the user may write, and only if it is non-blank.
        if (_e is not { IsOpen: true } || !CanWrite || string.IsNullOrWhiteSpace(text)) return;
        // The provenance header goes in front of the text. An existing treatment such as "A  "
        // becomes "A", a blank line, then the block.
        var block = "Explicado por Doki (IA), revisado por el profesional:\n" + text.Trim();
        _f.Treatment = string.IsNullOrWhiteSpace(_f.Treatment)
            ? block
            : _f.Treatment.TrimEnd() + "\n\n" + block;
        // Se abren la sección de tratamiento y su grupo.
        _fill[ClinicUploads.Plan] = true;
        // The consult group is opened so the appended text is visible.
        _group[ClinicUploads.GroupConsult] = true;
        Changed();
    }

    /// <summary>Programa el autoguardado: tras 1.2 s quieto. Solo con la atención abierta y
    /// permiso de escribir.</summary>
    private void Changed()
    {
        // Edits to a closed or read-only encounter never mark the form dirty or schedule a save.
        if (_e is not { IsOpen: true } || !CanWrite) return;
        _dirty = true;
        // Each call pushes the due time back to 1200 ms and leaves the period infinite. Steady
        // typing keeps postponing the save, which runs once 1.2 s after the last change.
        _autosave?.Change(1200, Timeout.Infinite);
    }

    private async Task AutoSave()
    {
        await SaveNow();
        // The save was started by the timer, not a UI event, so a render must be requested.
        StateHasChanged();
    }

    private async Task<bool> SaveNow()
    {
        // When skipped, this returns !_dirty: true if there is nothing to save, false if edits
        // remain unsaved (already saving, closed or read-only). Emit and Close stop on false.
        if (_e is null || !_dirty || _saving || !CanWrite || !_e.IsOpen) return !_dirty;
        _saving = true;
        try
        {
            // The stored encounter returned by the store replaces _e.
            _e = await Clinic.Store.SaveEncounterAsync(Clinic.Actor, _f.Apply(_e));
            _dirty = false; _savedAt = DateTime.Now; _error = null;
            return true;
        }
        catch (ClinicException x) when (x.Error == ClinicError.Invalid)
        {
            // La atención ya se cerró: volver a leer lo guardado.
            _error = x.Message;
            // Load rebuilds _f from storage, so the unsaved edits are discarded. The store's
            // message, set just above, stays shown unless Load fails too.
            await Load();
            return false;
        }
        catch (ClinicException x) { _error = x.Message; return false; }
        finally { _saving = false; }
    }

    // ---- Signos vitales (triaje) ----

    private async Task SaveTriage()
    {
        if (_e is null) return;
        _busy = true;
        try
        {
            // On success the page leaves for the schedule, so no success state is kept.
            _e = await Clinic.Store.SaveTriageAsync(Clinic.Actor, _e.Id, _f.ToVitals());
            _error = null;
            // Los signos listos: vuelve a la agenda.
            Nav.NavigateTo("clinica");
        }
        catch (ClinicException x) { _error = x.Message; }
        finally { _busy = false; }
    }

    // ---- Antecedentes ----

    private void BgChanged() => _bgDirty = true;

    private async Task SaveBackground()
    {
        if (_p is null) return;
        try
        {
            // The background uses its own dirty flag and is saved only on demand, not by the
            // autosave timer.
            _bg = await Clinic.Store.SaveBackgroundAsync(Clinic.Actor, _p.Id, _bgf.Apply(_bg));
            _bgDirty = false; _error = null;
        }
        catch (ClinicException x) { _error = x.Message; }
    }

    /// <summary>
    /// Example bands: 18.4 gives bajo peso, 18.5 normal, 25 sobrepeso, 30 obesidad.
    /// </summary>
    private static string BmiLabel(decimal? bmi) => bmi switch
    {
        null => "",
        < 18.5m => "bajo peso", < 25m => "normal", < 30m => "sobrepeso", _ => "obesidad",
    };

    // ---- Expediente ----

    /// <summary>De «Mis plantillas»: agrega el texto a ese campo.</summary>
    private void UseTemplate(ClinicTemplate t)
    {
        // An unknown field adds nothing, but Changed still runs.
        switch (t.Field)
        {
            case "exam": _f.Exam = AppendLine(_f.Exam, t.Text); break;
            case "plan": _f.Plan = AppendLine(_f.Plan, t.Text); break;
            case "treatment": _f.Treatment = AppendLine(_f.Treatment, t.Text); break;
            case "history": _f.History = AppendLine(_f.History, t.Text); break;
        }
        Changed();
    }

    private async Task OnDxQuery(ChangeEventArgs e)
    {
        _dxQ = e.Value?.ToString() ?? "";
        // The previous query's token is cancelled, so of several keystrokes within 150 ms only the
        // last survives the delay. The same token also cancels an older search already in flight.
        _dxCts?.Cancel();
        var cts = _dxCts = new CancellationTokenSource();
        try { await Task.Delay(150, cts.Token); } catch (TaskCanceledException) { return; }
        // Fewer than two non-blank characters clears the results.
        if (_dxQ.Trim().Length < 2 || Assist.Search is null)
        { _dxHits = []; _dxSearched = false; return; }
        try
        {
            // Lo frecuente primero: los códigos que ya registró, ordenados por uso; los demás
            // detrás, en el orden del catálogo.
            var rank = _frequent.Select((d, i) => (d.Code, i)).ToDictionary(x => x.Code, x => x.i);
            var res = await Assist.Search.SearchDiagnosesAsync(_dxQ.Trim(), 20, cts.Token);
            // Rare-disease hits are kept only if they carry CIE-10 codes. Frequent codes come
            // first, then catalogue order; if Z is at frequent index 0, the results X, Y, Z become
            // Z, X, Y. Eight of up to twenty are kept.
            _dxHits = res
                .Where(h => !h.IsRareDisease || h.Cie10Codes is { Count: > 0 })
                .Select((h, i) => (h, i))
                .OrderBy(x => rank.TryGetValue(x.h.Code, out var r) ? r : int.MaxValue)
                .ThenBy(x => x.i)
                .Select(x => x.h)
                .Take(8).ToList();
            _dxSearched = true;
        }
        catch (Exception) { _dxHits = []; }
    }

    private void OnDxKey(KeyboardEventArgs e)
    {
        // Enter takes the first, best-ranked hit.
        if (e.Key == "Enter" && _dxHits.Count > 0)
            AddDx(_dxHits[0].Code, _dxHits[0].Description);
    }

    private void AddDx(string code, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Sin duplicados por código.
        if (_f.Diagnoses.Any(d => d.Code.Length > 0 && d.Code == code)) return;
        // Entries with an empty code never count as duplicates, so free-text diagnoses can repeat.
        // The stored code is trimmed and upper-cased.
        _f.Diagnoses.Add(new EncounterDiagnosis(code.Trim().ToUpperInvariant(), text.Trim(),
            _f.Diagnoses.Count == 0 ? DiagnosisType.Presuntivo : DiagnosisType.Presuntivo));
        // Clears the search box and results after adding.
        _dxQ = ""; _dxHits = []; _dxSearched = false;
        Changed();
    }

    private void AddFreeDx()
    {
        var q = _dxQ.Trim();
        // Only a letter, two digits and an optional one or two decimals becomes a code. "j06.9"
        // gives code "J06.9" with text "j06.9"; "gripe" gives an empty code.
        var code = Regex.IsMatch(q, @"^[A-Za-z]\d{2}(\.\d{1,2})?$") ? q.ToUpperInvariant() : "";
        AddDx(code, q);
    }

    private void SetDxType(EncounterDiagnosis d, ChangeEventArgs e)
    {
        var i = _f.Diagnoses.IndexOf(d);
        // A diagnosis no longer in the list, or a value that is not a DiagnosisType, is ignored.
        if (i < 0 || !Enum.TryParse<DiagnosisType>(e.Value?.ToString(), out var t)) return;
        // The record is copied with the new type and replaced at the same position.
        _f.Diagnoses[i] = d with { Type = t };
        Changed();
    }

    private async Task OnRxQuery(ChangeEventArgs e)
    {
        _rxQ = e.Value?.ToString() ?? "";
        _rxCts?.Cancel();
        var cts = _rxCts = new CancellationTokenSource();
        try { await Task.Delay(150, cts.Token); } catch (TaskCanceledException) { return; }
        // Drug search needs three characters, one more than diagnoses.
        if (_rxQ.Trim().Length < 3 || Assist.Search is null) { _rxHits = []; return; }
        try
        {
            var res = await Assist.Search.SearchDrugsAsync(_rxQ.Trim(), 40, cts.Token);
            // Asks for 40 results, drops repeats of the same DCI, concentration and form ignoring
            // case (the first one is kept), then keeps 8.
            _rxHits = res.DistinctBy(d => (d.Dci.ToUpperInvariant(), d.Concentration.ToUpperInvariant(),
                d.Form.ToUpperInvariant())).Take(8).ToList();
        }
        catch (Exception) { _rxHits = []; }
    }

    private void OnRxKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && _rxHits.Count > 0) AddRx(_rxHits[0]);
    }

    /// <summary>Suma una fila de receta, llena con el producto elegido o en blanco.</summary>
    private void AddRx(DrugProduct? d)
    {
        // A null product adds a blank row. DCI and form are lower-cased, then capitalised.
        _f.Rx.Add(d is null
            ? new RxRow()
            : new RxRow
            {
                Dci = SpanishText.Capitalize(d.Dci.ToLowerInvariant()),
                Concentration = d.Concentration,
                Form = SpanishText.Capitalize(d.Form.ToLowerInvariant()),
            });
        // En práctica, la fila llega con la indicación cerrada —cantidad, dosis, frecuencia,
        // días—: el doctor de práctica firma y descarga una receta llena, no una fila libre.
        if (Clinic.IsPractice && d is not null)
        {
            // ^1 is the row just added.
            var last = _f.Rx[^1];
            if (last is not null)
            {
                last.Quantity = "9 tabletas"; last.Dose = "1 tableta";
                last.Frequency = "cada 8 horas"; last.Duration = "3 días";
            }
        }
        _rxQ = ""; _rxHits = [];
        Changed();
    }

    private void AddOrder()
    {
        // Blank text adds nothing; after adding, the input is cleared.
        if (string.IsNullOrWhiteSpace(_orderText)) return;
        _f.Orders.Add(new ClinicalOrder(_orderKind, _orderText.Trim(), null));
        _orderText = null;
        Changed();
    }

    private void OnOrderKey(KeyboardEventArgs e) { if (e.Key == "Enter") AddOrder(); }

    private void ToggleLeave(ChangeEventArgs e)
    {
        // Only a boxed true turns leave on; any other value turns it off.
        _f.LeaveOn = e.Value is true;
        Changed();
    }

    /// <summary>Lo que falta emitir y aún no lo está.</summary>
    private List<string> Pending()
    {
        // A prescription counts as pending while some row has a DCI and no non-uploaded Receta
        // document exists. Uploaded documents never count as emitted. Leave works the same way
        // with Descanso.
        var p = new List<string>();
        if (_f.Rx.Any(r => !string.IsNullOrWhiteSpace(r.Dci))
            && !_docs.Any(d => d.Kind == PatientDocumentKind.Receta && !d.Uploaded))
            p.Add("receta");
        if (_f.LeaveOn && !_docs.Any(d => d.Kind == PatientDocumentKind.Descanso && !d.Uploaded))
            p.Add("descanso");
        return p;
    }

    private async Task Emit(bool sign)
    {
        if (_e is null || _p is null) return;
        _confirm = false;
        // Fuera de práctica, emitir (firmado o no) lo tiene que habilitar el plan.
        if (!Clinic.IsPractice)
        {
            // A disabled feature opens the renewal prompt instead of emitting.
            if (!Renewal.IsEnabled(sign ? Feature.EmitSigned : Feature.EmitPlain))
            {
                Renewal.RequestOpen();
                return;
            }
        }
        _busy = true; _error = null;
        try
        {
            // Forcing dirty makes SaveNow actually write, so documents are built from stored data.
            // A failed save emits nothing.
            _dirty = true;
            if (!await SaveNow()) return;
            var pending = Pending();
            if (pending.Contains("receta"))
            {
                // A message here blocks the whole emission, leave included.
                var special = SpecialBlock();
                if (special is not null) { _error = special; return; }
            }
            // The prescription comes before the leave. Each document is shown and opened as soon
            // as it is made, so if the second fails, the first stays emitted.
            foreach (var kind in pending)
            {
                var emitted = await Docs.EmitAsync(_p, _e, kind == "receta", sign);
                _docs = new[] { emitted.Document }.Concat(_docs).ToList();
                await OpenEmitted(emitted.Document);
            }
        }
        catch (SigningException x) { _error = x.Message; }
        catch (ClinicException x) { _error = x.Message; }
        catch (Exception x) { _error = "No se pudo emitir: " + x.Message; }
        finally { _busy = false; }
    }

    /// <summary>Abre al instante lo que se acaba de emitir: la receta o descanso ya van para
    /// entregarle al paciente.</summary>
    private async Task OpenEmitted(PatientDocument d)
    {
        try
        {
            // A null path opens nothing and shows no error.
            var p = await Clinic.Store.GetDocumentPathAsync(Clinic.Actor, d.Id);
            if (p is not null) await Host.OpenFileAsync(p);
        }
        catch (Exception)
        {
            // A failure to open does not undo the emission.
            _error = "«" + d.Title + "» ya está emitido y guardado, pero no se pudo abrir solo. "
                   + "Ábralo con el botón «Abrir».";
        }
    }

    private async Task Close()
    {
        if (_e is null) return;
        _confirmClose = false;
        _busy = true; _error = null;
        try
        {
            // An encounter with only uploads and no reason or diagnoses gets the default reason,
            // and is marked dirty so it is saved before closing.
            if (string.IsNullOrWhiteSpace(_f.Reason)
                && _f.Diagnoses.Count == 0 && _docs.Any(d => d.Uploaded))
            {
                _f.Reason = ClinicUploads.DefaultReason;
                _dirty = true;
            }
            // The encounter is closed only after a successful save.
            if (!await SaveNow()) return;
            _e = await Clinic.Store.CloseEncounterAsync(Clinic.Actor, _e.Id);
            Nav.NavigateTo("clinica");
        }
        catch (ClinicException x) { _error = x.Message; }
        finally { _busy = false; }
    }

    /// <summary>Anula la atención con el motivo escrito y la vuelve a leer.</summary>
    private async Task Annul()
    {
        if (_e is null) return;
        _busy = true; _error = null;
        try
        {
            // A missing reason is sent as an empty string.
            _e = await Clinic.Store.AnnulEncounterAsync(Clinic.Actor, _e.Id, _annulReason ?? "");
            _annul = false;
            // Same id, so Load keeps the section state, unless the encounter is now closed, in
            // which case everything opens.
            await Load();
        }
        catch (ClinicException x) { _error = x.Message; }
        finally { _busy = false; }
    }
}
