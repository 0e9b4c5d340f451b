using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.Sqlite;
using Microsoft.JSInterop;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Professions;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// La receta, paso a paso: una pregunta a la vez, con lo que corresponde —el médico, el DNI, el CIE-10, la
/// presentación con su concentración—, y la firma al final. Lo que el médico dicta llena los campos solo y
/// va saltando a lo que falta.
/// </summary>
public partial class Receta : ComponentBase, IDisposable
{
    private bool _editProfile;
    private bool _focusPending;
    private string? _desktopOnly;
    private DictationPanel? _dictation;
    private ElementReference _input;
    private bool _tolerant;
    private bool _tableTried;
    private const string MedsId = "meds";

    private RxForm F => Drafts.Rx;
    // En el navegador (o en la vista previa) no se firma en este equipo.
    private bool InBrowser => !Host.CanSignLocally || Host.IsDevPreview;
    private Profession Prof => Profiles.Current.ProfessionInfo;

    private bool SendInCall => F.InCall && Tele.CanSendDocuments;

    protected override void OnInitialized()
    {
        Session.Changed += Refresh;
        Assist.CatalogLoaded += Refresh;
        Tele.Changed += Refresh;
        if (F.PendingSign) _askMode = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // El foco se da solo cuando cambia la pregunta, y no con la tabla abierta.
        if (!_focusPending || _tableOpen) return;
        // The flag is cleared before the await so a render that happens during the await does not
        // focus a second time.
        _focusPending = false;
        // Focus is best effort: if the element or the JS runtime is not available yet, the
        // question still shows without focus.
        try { await _input.FocusAsync(); } catch (InvalidOperationException) { } catch (JSException) { }
    }

    private List<Q> Questions() => new()
    {
        new("doctor", "Médico", "user", "Esta receta sale a nombre de", QKind.Doctor,
            () => Drafts.DoctorConfirmed && Profiles.Current.DoctorName.Trim().Length > 0 ? "Médico: " + Profiles.Current.DoctorName.Trim() : "",
            _ => { }, required: true, done: () => Drafts.DoctorConfirmed),
        new("name", "Paciente", "user", "¿Cómo se llama el paciente?", QKind.Text, () => F.Patient,
            v => F.Patient = v, required: true, hint: "Nombres y apellidos",
            error: () => { var n = F.Patient.Trim().Length; return n is > 0 and < 3 ? "Escriba el nombre completo." : null; }),
        new("doc", "Paciente", "user", "¿Su DNI o carné de extranjería?", QKind.Text, () => F.Doc,
            v => F.Doc = v.Trim(), required: true, hint: "8 dígitos", mode: "numeric",
            error: () => F.Doc.Length > 0 && !DocValid ? "El DNI tiene 8 dígitos; el carné de extranjería, 9 a 12." : null),
        new("age", "Paciente", "user", "¿Qué edad tiene?", QKind.Number,
            () => F.Age?.ToString() ?? "",
            v => F.Age = int.TryParse(v, out var n) && n is >= 0 and <= 120 ? n : null, hint: "Años"),
        new("sex", "Paciente", "user", "¿Sexo?", QKind.Choice,
            () => F.Sex == "F" ? "Femenino" : F.Sex == "M" ? "Masculino" : "",
            v => F.Sex = v.StartsWith('F') ? "F" : v.StartsWith('M') ? "M" : "",
            options: new[] { "Femenino", "Masculino" }),
        new("dx", "Diagnóstico", "activity", "¿Cuál es el diagnóstico?", QKind.Text, () => F.Dx,
            v => { F.Dx = v; F.Cie = ""; }, required: false, hint: "Ej. faringitis aguda", options: null, slot: "dx", mode: null,
            // Da el código al salir del campo, no por cada letra.
            () => F.Cie.Length > 0 ? "Código CIE-10: " + F.Cie
                : F.Dx.Trim().Length >= 3 ? "El código CIE-10 se pone solo al continuar." : null,
            onLeave: LookupCie),
        new(MedsId, "Medicamentos", "rx", "¿Qué medicamentos receta?", QKind.Meds,
            () => F.Items.Count switch { 0 => "", 1 => "1 medicamento", var n => n + " medicamentos" },
            _ => { }, required: true,
            done: () => F.Items.Count > 0 && F.Items.All(i => RxChoices.Missing(i).Count == 0)),
        new("ins", "Indicaciones", "file", "¿Alguna indicación para el paciente?", QKind.Text, () => F.Instructions,
            v => F.Instructions = v, hint: "Ej. Tomar abundante líquido. Control en 7 días."),
        new("review", "Revisar", "check", "", QKind.Review, () => "", _ => { }, required: true),
    };

    /// <summary>
    /// This allows 8 to 12 letters or digits after trimming: 8 matches the DNI and 9–12 the carné,
    /// as the error message says.
    /// </summary>
    private bool DocValid => F.Doc.Trim().Length is >= 8 and <= 12 && F.Doc.Trim().All(char.IsLetterOrDigit);

    /// <summary>
    /// `??` binds looser than `&amp;&amp;`, so this reads `Done ?? (no error &amp;&amp; (not
    /// required || non-empty))`. When a question has `Done`, that result alone decides, and `Error`
    /// and `Required` are ignored.
    /// </summary>
    private bool Valid(Q q) => q.Done?.Invoke() ?? q.Error?.Invoke() is null && (!q.Required || q.Get().Trim().Length > 0);

    /// <summary>
    /// An unknown id gives 0, never -1, so callers always get a valid index.
    /// </summary>
    private static int IndexOf(List<Q> qs, string id) => Math.Max(0, qs.FindIndex(x => x.Id == id));

    /// <summary>
    /// `*` and `%` bind alike and run left to right, so this is `(question * 23) % 70`, which keeps
    /// the hue in 160..229. For example, question 3 gives 69 → 229 and question 4 gives 92 % 70 =
    /// 22 → 182; the screen before the first question (-1) gets 180.
    /// </summary>
    private static int Hue(int question) => question < 0 ? 180 : 160 + question * 23 % 70;

    private static string Short(string s, int max) => s.Trim().Length <= max ? s.Trim() : s.Trim().Substring(0, max) + "…";

    private static string Initials(string name)
    {
        var words = name.Replace("Dr.", "", StringComparison.OrdinalIgnoreCase).Replace("Dra.", "", StringComparison.OrdinalIgnoreCase)
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length == 0 ? "?" : string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
    }

    private static string DoctorLine(Profile p)
    {
        var parts = new List<string>();
        if (p.Cmp.Trim().Length > 0) parts.Add(p.CollegeAcronym + " " + p.Cmp.Trim());
        if (!string.IsNullOrWhiteSpace(p.Rne)) parts.Add("RNE " + p.Rne.Trim());
        if (!string.IsNullOrWhiteSpace(p.Specialty)) parts.Add(p.Specialty.Trim());
        if (p.EstablishmentName.Trim().Length > 0) parts.Add(p.EstablishmentName.Trim());
        return parts.Count > 0 ? string.Join(" · ", parts) : "Faltan su CMP y establecimiento";
    }

    private void GoTo(int index)
    {
        F.Question = index;
        _error = null;
        _focusPending = true;            // el foco se da al renderizar la pregunta nueva, no a ciegas
        _medQuery = ""; _hits = System.Array.Empty<DrugChoice>(); _brandHits = System.Array.Empty<BrandChoice>();
        // Cancels any pending search so its results cannot land on the new question.
        _searchCts?.Cancel();
    }

    /// <summary>
    /// ¿Esta pregunta sigue siendo la actual? Una búsqueda de medicamento o de CIE-10 puede terminar
    /// DESPUÉS de que el médico avanzó y ya está en otra pregunta; si agrega su resultado igual, mete un
    /// medicamento en el Paciente o un CIE-10 en el Diagnóstico.
    /// </summary>
    private bool IsCurrent(Q q)
    {
        var qs = Questions();
        return F.Question >= 0 && F.Question < qs.Count && qs[F.Question].Id == q.Id;
    }

    /// <summary>
    /// Escribe en una pregunta solo si sigue siendo la actual: un dictado, una opción de lista o una
    /// selección de búsqueda que llega a destiempo no escribe sobre otra pregunta.
    /// </summary>
    private void Set(Q q, object value) { if (IsCurrent(q)) q.Set(value?.ToString() ?? ""); }

    private void Pick(Q q, string option)
    {
        if (!IsCurrent(q)) return;
        q.Set(option);
        Next(q);
    }

    private void Next(Q q)
    {
        if (!IsCurrent(q) || !Valid(q)) return;
        q.OnLeave?.Invoke();
        // `OnLeave` runs only when moving forward through `Next`; going back does not trigger the
        // CIE-10 lookup.
        Advance(F.Question + 1);
    }

    // Lo dictado llena solo lo que alcanza; al hablar se salta a lo que falta.
    private void Advance(int from)
    {
        // Without dictation this moves one step, even onto an optional or already-filled question.
        // With dictation it jumps to the next missing answer.
        if (!F.Dictated) { GoTo(from); return; }
        var qs = Questions();
        var target = NextMissing(from);
        GoTo(target);
        // "poner paracetamol 500 oral" llena MEDICAMENTOS: entonces se abre DE UNA VEZ la tabla con el
        // renglón, para que conteste lo que falta en vez de tener que encontrar el botón.
        if (qs[target].Id == MedsId && F.Items.Count > 0) { _tableOpen = true; _tableTried = false; }
    }

    /// <summary>
    /// -1 is the screen before the first question; going back never goes lower.
    /// </summary>
    private void Back() => GoTo(Math.Max(-1, F.Question - 1));

    private void OnKey(KeyboardEventArgs e, Q q) { if (e.Key is "Enter" or "NumpadEnter") Next(q); }

    private void StartStepByStep()
    {
        if (!F.InCall) F.StartedAt = System.DateTime.Now;
        // Once the doctor is confirmed, the doctor question is skipped.
        GoTo(Drafts.DoctorConfirmed ? 1 : 0);
    }

    private void ConfirmDoctor()
    {
        if (F.Question != 0) return;
        Drafts.DoctorConfirmed = true;
        Advance(1);
    }

    // Guardar el perfil no cierra la receta: vuelve a lo que se estaba escribiendo.
    private void ProfileSaved() => _editProfile = false;

    private void GoFirstMissing() => Advance(0);

    // El siguiente dato que falta llenar; lo que sigue, si ya está todo.
    private int NextMissing(int from)
    {
        var qs = Questions();
        for (var i = from; i < qs.Count; i++)
            if (qs[i].Kind == QKind.Review || ((qs[i].Required || qs[i].Done != null) && !Valid(qs[i]))) return i;
        return qs.Count - 1;
    }

    // El medicamento: mientras escribe, aparece una lista de presentaciones; Enter escoge la de arriba.
    private async Task OnMedInput(Q q, ChangeEventArgs e)
    {
        // Una búsqueda de un campo anterior no debe escribir sobre la pregunta actual.
        if (!IsCurrent(q)) return;
        _medQuery = e.Value?.ToString() ?? "";
        _searchCts?.Cancel();
        // The token is kept in a local so the check after the delay looks at this search's token,
        // not at a newer one that a later keystroke stored in `_searchCts`.
        var cts = _searchCts = new System.Threading.CancellationTokenSource();
        // Escribir se agrupa 180 ms y se CANCELA la búsqueda anterior: así no se encolan búsquedas que
        // siguen corriendo al vaciar el campo.
        try { await Task.Delay(180, cts.Token); } catch (TaskCanceledException) { return; }
        // The question may have changed during the wait. `GoTo` cancels the token, and the
        // `IsCurrent` check also covers a change that did not go through it.
        if (cts.IsCancellationRequested || !IsCurrent(q)) return;
        RunSearch();
    }

    private void RunSearch()
    {
        var term = _medQuery.Trim();
        // Under 2 characters, all results and the tolerant flag are cleared and no search runs.
        if (term.Length < 2) { _hits = System.Array.Empty<DrugChoice>(); _brandHits = System.Array.Empty<BrandChoice>(); _tolerant = false; return; }
        // "NIMESULIDA 100MG": el núcleo se busca aparte de la concentración.
        var (core, conc) = RxChoices.SplitQuery(term);
        // Non-medicine matches, at most 4, are searched by the core when it has 3 or more
        // characters, otherwise by the whole term.
        var others = RxChoices.NonMedicines(Assist.Parser.Drugs, core.Length >= 3 ? core : term, 4);
        if (Assist.Catalog is { } cat)
        {
            try
            {
                // Up to 240 hits feed 8 brand lines and 40 groups. The top 12 groups are ordered
                // first by strength (the catalog's, else the typed one) and then by form.
                // Non-medicines are appended only when their DCI key is not already among the
                // groups.
                var found = cat.FindDrugs(term, 240);
                _tolerant = found.Tolerant;
                _brandHits = RxChoices.BrandLines(found.Hits, 8);
                var groups = RxChoices.Group(found.Products, 40);
                _hits = RxChoices.PreferForm(RxChoices.PreferStrength(groups, found.Strength ?? conc), found.Form).Take(12)
                                 .Select(h => RxChoices.WithGenericFrom(h, SameDci(h.Dci)))
                                 .Concat(others.Where(o => !groups.Any(g => DrugLexicon.Key(g.Dci) == DrugLexicon.Key(o.Dci)))).ToList();
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
            {
                // When the catalog query fails, only the non-medicine matches are offered.
                _hits = others;
                _brandHits = System.Array.Empty<BrandChoice>();
            }
        }
        else
        {
            _brandHits = System.Array.Empty<BrandChoice>(); _tolerant = false;
            // `DistinctBy` keeps the first of each DCI, so a parser result wins over a
            // non-medicine with the same DCI.
            _hits = Assist.Parser.Drugs.Search(core.Length >= 2 ? core : term, 12)
                          .Select(d => new DrugChoice(d.Dci, "", d.DefaultForm, 0, false, System.Array.Empty<string>(), d.Category))
                          .Concat(others).DistinctBy(c => c.Dci).ToList();
        }
    }

    // Los productos del catálogo con este DCI, guardados para no consultarlos otra vez.
    private IReadOnlyList<DrugProduct> SameDci(string dci)
    {
        if (Assist.Catalog is not { } cat || string.IsNullOrWhiteSpace(dci)) return System.Array.Empty<DrugProduct>();
        // Results are kept per DCI for the life of the component, and an empty list is kept too.
        if (!_byDci.TryGetValue(dci, out var products)) _byDci[dci] = products = cat.ProductsOfDci(dci);
        return products;
    }

    private IReadOnlyList<DrugProduct> BrandProducts(RxItem it)
        => it.Brand.Length > 0 && Assist.Catalog is { } cat && cat.Index.Brand(it.Brand) is { } b ? b.Products : System.Array.Empty<DrugProduct>();

    // Las concentraciones salen primero de los productos de la marca; si no dan ninguna, de los del mismo DCI.
    private IReadOnlyList<string> ConcOptions(RxItem it)
    {
        IReadOnlyList<DrugProduct> products = BrandProducts(it);
        if (products.Count > 0 && RxChoices.ConcentrationOptions(products, it.Form, false) is { Count: > 0 } same) return same;
        return RxChoices.ConcentrationOptions(SameDci(it.Dci), it.Form, true);
    }

    /// <summary>
    /// Las formas del medicamento: las de los productos de su DCI en el catálogo.
    /// </summary>
    private IReadOnlyList<string> FormOptions(RxItem it)
        => RxChoices.FormOptions(SameDci(it.Dci), it.Form);

    private void ChangeForm(RxItem it, string form)
    {
        RxChoices.ChangeForm(it, form, SameDci(it.Dci), BrandProducts(it));
        _customConc.Remove(it);
    }

    private void SetConcentration(RxItem it, string concentration)
    {
        RxChoices.SetConcentration(it, concentration, BrandProducts(it));
        _customConc.Remove(it);
    }

    private IReadOnlyList<DrugCondition> Conditions(string dci)
    {
        if (Assist.Catalog is not { } cat) return System.Array.Empty<DrugCondition>();
        if (!_conditions.TryGetValue(dci, out var conditions)) _conditions[dci] = conditions = cat.ConditionFor(dci);
        return conditions;
    }

    // Enter escoge lo de arriba: una marca, si no un principio activo, y si no hay nada, el texto tal cual.
    private void OnMedKey(KeyboardEventArgs e, Q q)
    {
        if (!IsCurrent(q) || e.Key is not ("Enter" or "NumpadEnter")) return;
        if (_medQuery.Trim().Length == 0)
        {
            if (F.Items.Count > 0) OpenTable();
            return;
        }
        // Enter can arrive before the 180 ms delay has run the search. The search then runs here
        // at once, so Enter picks from fresh results instead of falling through to free text.
        if (_medQuery.Trim().Length >= 2 && _hits.Count + _brandHits.Count == 0) RunSearch();
        // Brands and drugs already on the list are skipped. If every hit is already added, nothing
        // is added, because free text is used only when there are no hits at all.
        var brand = _brandHits.FirstOrDefault(b => !F.Items.Any(i => RxChoices.SameBrand(i, b)));
        if (brand is not null) { AddBrand(q, brand); return; }
        var choice = _hits.FirstOrDefault(h => !F.Items.Any(i => i.Brand.Length == 0 && RxChoices.SameDrug(i, h)));
        if (choice is not null) { AddChoice(q, choice); return; }
        if (_hits.Count + _brandHits.Count == 0) AddFreeText(q);
    }

    private void AddChoice(Q q, DrugChoice c)
    {
        // Only an unbranded item counts as a duplicate. The same drug added under a brand does not
        // block the generic.
        if (!IsCurrent(q) || F.Items.Any(i => i.Brand.Length == 0 && RxChoices.SameDrug(i, c))) return;
        // A blocked drug is not added and the search is kept, so the message shows next to what
        // was typed.
        if (SpecialBlock(c.Dci) is { } blocked) { _error = blocked; return; }
        F.Items.Add(RxChoices.FromChoice(c));
        ClearSearch();
    }

    private void AddBrand(Q q, BrandChoice b)
    {
        if (!IsCurrent(q) || F.Items.Any(i => RxChoices.SameBrand(i, b))) return;
        if (SpecialBlock(b.Dci) is { } blocked) { _error = blocked; return; }
        F.Items.Add(RxChoices.FromBrand(b));
        ClearSearch();
    }

    private void AddFreeText(Q q)
    {
        if (!IsCurrent(q) || _medQuery.Trim().Length == 0) return;
        var item = RxChoices.FromText(_medQuery, Assist.Parser);
        if (SpecialBlock(item.Dci) is { } blocked) { _error = blocked; return; }
        F.Items.Add(item);
        ClearSearch();
    }

    private void ClearSearch()
    {
        _searchCts?.Cancel();
        _medQuery = ""; _hits = System.Array.Empty<DrugChoice>(); _brandHits = System.Array.Empty<BrandChoice>();
        _tolerant = false; _error = null; _focusPending = true;
    }

    private void RemoveItem(RxItem it)
    {
        F.Items.Remove(it);
        _customConc.Remove(it);
        // Removing the last item closes the table, which has nothing left to show.
        if (F.Items.Count == 0) _tableOpen = false;
    }

    private static string Text(object? value) => (value?.ToString() ?? "").Trim();

    // La cantidad escrita a mano deja de calcularse sola.
    private static void SetQuantity(RxItem it, object? value)
    { it.Quantity = Text(value); it.QuantityAuto = false; }

    // ----- la tabla de medicamentos -----

    private void OpenTable()
    {
        if (F.Items.Count == 0) return;
        // Every row is recalculated before it is displayed.
        foreach (var it in F.Items) RxChoices.Recalc(it);     // cada renglón se recalcula antes de mostrarlo
        _tableTried = false; _tableOpen = true;
    }

    private void CloseTable()
    {
        _tableOpen = false; _focusPending = true;
        // Desde el repaso se entra a la tabla a CORREGIR, no siguiendo el flujo: al cerrar hay que volver al
        // repaso —si falta algo se pone en rojo y se vuelve a abrir la tabla— o la receta se queda sin revisar.
        if (_tableFromReview && F.Items.Count > 0 && F.Items.All(i => RxChoices.Missing(i).Count == 0)) GoTo(IndexOf(Questions(), "review"));
        _tableFromReview = false;
    }

    private bool _tableFromReview;
    private void EditMedsFromReview()
    {
        GoTo(IndexOf(Questions(), MedsId));
        _tableFromReview = true;
        OpenTable();
    }

    private void AddAnother() { _tableOpen = false; _tableFromReview = false; ClearSearch(); }

    /// <summary>
    /// Acepta los medicamentos: si la tabla se abrió desde el repaso (o no se está en la pregunta de
    /// MEDICAMENTOS), vuelve al repaso; si no, sigue con la pregunta siguiente.
    /// </summary>
    private void TableDone()
    {
        // An incomplete row keeps the table open and sets `_tableTried` so its fields are shown.
        if (F.Items.Any(i => RxChoices.Missing(i).Count > 0)) { _tableTried = true; return; }   // abre las casillas del que falta
        _tableOpen = false; _tableTried = false;
        var qs = Questions();
        // Returns to review when the table was opened from review or when the current question is
        // not the medications one.
        if (_tableFromReview || qs[F.Question].Id != MedsId) GoTo(IndexOf(qs, "review"));
        else Advance(F.Question + 1);
        _tableFromReview = false;
    }

    // ----- el diagnóstico: el CIE-10 se reconoce solo -----
    private IEnumerable<RaldaRix.Core.Clinical.Diagnosis> DxSuggestions =>
        F.Dx.Trim().Length >= 3 && F.Question >= 0
            ? Assist.Parser.Diagnoses.Search(F.Dx, 8)
            : System.Array.Empty<RaldaRix.Core.Clinical.Diagnosis>();

    /// <summary>
    /// Both fields are set together so that `LookupCie` leaves the chosen code in place.
    /// </summary>
    private void PickCie(RaldaRix.Core.Clinical.Diagnosis d) { F.Dx = d.Description; F.Cie = d.Code; _focusPending = true; }

    private async Task WriteInstead()
    {
        // La marca se limpia antes de la espera: el aviso no puede volver a aparecer durante el await.
        var wasVoice = _desktopOnly == "voz";
        _desktopOnly = null;
        if (_dictation is not null) await _dictation.WriteInsteadAsync(wasVoice);
    }

    /// <summary>
    /// CIE-10: se pone solo, al salir del diagnóstico, si aún no tiene código.
    /// </summary>
    private void LookupCie()
    {
        // There is no lookup when the diagnosis is empty or already has a code, including one
        // chosen in `PickCie`.
        if (F.Dx.Trim().Length == 0 || F.Cie.Length > 0) return;
        // Entre los resultados se prefiere el que coincide con lo escrito; si no hay, el que da la búsqueda.
        var d = Assist.Parser.Diagnoses.Search(F.Dx, 8)
                      .FirstOrDefault(d => string.Equals(d.Description, F.Dx.Trim(), System.StringComparison.OrdinalIgnoreCase))
                ?? Assist.Parser.Diagnoses.Find(F.Dx);
        if (d is not null) F.Cie = d.Code;
    }
}
