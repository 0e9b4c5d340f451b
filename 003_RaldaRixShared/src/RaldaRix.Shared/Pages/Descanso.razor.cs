/*
 * A Blazor page at /descanso that collects a sick-leave certificate one question at a time and
 * then issues it as a PDF. The PDF is either unsigned or signed with the open session key, and it
 * can be passed to the patient during a video call. The answers are kept in the injected draft
 * store and read through F; each Q built by Questions() reads and writes F through its own
 * lambdas. Emission runs from the review card through AskMode or SignAndSend to ChooseAndEmit,
 * then Generate or Emit, then Done, Record and the optional call delivery. BuildRenderTree chooses
 * one view per render: profile form, not-allowed notice, result card, or wizard with the optional
 * mode modal.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Professions;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// El descanso médico como un CHAT: una pregunta a la vez. Al ser un asistente de una sola página su lógica vive aquí.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/descanso")]
public class Descanso : ComponentBase, IDisposable
{
    /// <summary>
    /// The session and the call service both raise Changed, which this page handles in Refresh; the
    /// remaining services are used only when a certificate is built, stored or offered.
    /// </summary>
    [Inject] private SigningSession Session { get; set; } = null!;
    [Inject] private ProfileStore Profiles { get; set; } = null!;
    [Inject] private IHistoryStore History { get; set; } = null!;
    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ClinicalAssist Assist { get; set; } = null!;
    [Inject] private PdfHandoff Handoff { get; set; } = null!;
    [Inject] private DraftStore Drafts { get; set; } = null!;
    [Inject] private RenewalService Renewal { get; set; } = null!;
    [Inject] private TelehealthCall Tele { get; set; } = null!;

    /// <summary>
    /// _focusPending starts true so the first render focuses the first input. _askMode shows the
    /// emission modal over the wizard and also blocks autofocus while it is open.
    /// </summary>
    private bool _busy, _editProfile, _focusPending = true, _askMode;
    /// <summary>
    /// Evaluated on every access, so once Done or NewLeave replaces Drafts.Leave, every question
    /// immediately reads and writes the new, empty form.
    /// </summary>
    private LeaveForm F => Drafts.Leave;
    private string? _error, _modeNote;
    /// <summary>
    /// Holds the verification id, the saved path (only the bare file name when the host cannot save
    /// locally) and the milliseconds spent rendering and signing. A non-null value switches the
    /// page to the result view.
    /// </summary>
    private (string Id, string Path, long Ms)? _result;
    /// <summary>
    /// Built in Done from the form before it is reset, because the reset form no longer holds the
    /// days or dates.
    /// </summary>
    private string _resultRange = "";
    private RegistryEntry? _regEntry;
    private TimeSpan? _elapsed;
    private bool _resultSigned;
    private ElementReference _input;
    private readonly PdfSignEngine _engine = new();
    private readonly CallDelivery _delivery = new();
    /// <summary>
    /// True when the host cannot sign locally or is a dev preview. In that case the finished PDF is
    /// also registered with Handoff, and the returned token is used for preview and history.
    /// </summary>
    private bool InBrowser => !Host.CanSignLocally || Host.IsDevPreview;
    private Profession Prof => Profiles.Current.ProfessionInfo;

    /// <summary>En videollamada, lo que se firma puede pasar al paciente sin que él vuelva a entrar.</summary>
    private bool SendInCall => F.InCall && Tele.CanSendDocuments;
    /// <summary>
    /// Set to true only by SignAndSend and to false by ChooseAndEmit and NewLeave. Together with
    /// F.InCall it decides whether Generate or Emit prepare and send the call delivery.
    /// </summary>
    private bool _sendToPatient;
    /// <summary>
    /// Token returned by Handoff.Offer. It stays null when not in the browser and is cleared by
    /// NewLeave, so Record and PdfPreview get a token only for the current document.
    /// </summary>
    private string? _webPdf;
    /// <summary>
    /// Copy of F.AppointmentId taken in Done, because the form that held it is replaced right
    /// after.
    /// </summary>
    private string? _fromAppointment;

    /// <summary>
    /// Subscribes Refresh to both Changed events; Dispose removes the same two handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        Session.Changed += Refresh;
        Tele.Changed += Refresh;
        if (F.PendingSign) _askMode = true;   // volvió de /mi-firma
    }

    /// <summary>
    /// Focuses the captured input after a render that requested it, unless the modal is open. The
    /// flag is cleared before awaiting, so later renders do not steal focus again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusPending && !_askMode)
        {
            _focusPending = false;
            // Focus failures are swallowed, so a step that captured no input never breaks the
            // render cycle.
            try { await _input.FocusAsync(); }
            catch (InvalidOperationException) { }
            catch (JSException) { }
            catch (ArgumentException) { }
        }
    }

    /// <summary>
    /// Read from the local clock on every access, so the "Hoy/Ayer" labels and date checks follow
    /// the current day.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Used only as the min attribute of the date picker. Whether a start date is accepted is
    /// decided by F.FromProblem and F.DatesProblem.
    /// </summary>
    private static DateOnly MinFrom => Today.AddDays(-30);
    /// <summary>
    /// Used only to print the weekday under the start-date options, for example "lunes 03/03".
    /// </summary>
    private static readonly CultureInfo Pe = CultureInfo.GetCultureInfo("es-PE");
    /// <summary>
    /// These exact strings are compared in PickFrom and FromChoice, so renaming one here means
    /// renaming it there too.
    /// </summary>
    private static readonly string[] FromOptions = { "Hoy", "Ayer", "Otra fecha" };
    /// <summary>
    /// Quick-pick buttons on the days question. Any other count can still be typed into the number
    /// input.
    /// </summary>
    private static readonly int[] DayOptions = { 1, 2, 3, 5, 7, 14 };

    // ---------------------------------------------------------------- preguntas --

    private List<Q> Questions() => new()
    {
        new Q("name", "Paciente", "¿Cómo se llama el paciente?", QKind.Text,
            () => F.Patient,
            v => F.Patient = v,
            Placeholder: "Nombres y apellidos",
            Error: () => F.Patient.Trim().Length is > 0 and < 3 ? "Escriba el nombre completo." : null),

        new Q("doc", "Paciente", "¿Su DNI o carné de extranjería?", QKind.Text,
            () => F.Doc,
            v => F.Doc = v.Trim(),
            Placeholder: "8 dígitos", Mode: "numeric",
            Error: () => F.Doc.Length is 0 || DocValid ? null : "El DNI tiene 8 dígitos; el carné de extranjería, 9 a 12."),

        new Q("age", "Paciente", "¿Qué edad tiene?", QKind.Number,
            () => F.Age?.ToString() ?? "",
            v => F.Age = int.TryParse(v, out var n) && n is >= 0 and <= 120 ? n : null,
            Required: false, Placeholder: "Años", RecapText: () => F.Age is { } n ? $"{n} años" : ""),

        new Q("sex", "Paciente", "¿Sexo?", QKind.Choice,
            () => F.Sex == "F" ? "Femenino" : F.Sex == "M" ? "Masculino" : "",
            v => F.Sex = v.StartsWith('F') ? "F" : v.StartsWith('M') ? "M" : "",
            Required: false, Options: new[] { "Femenino", "Masculino" }),

        new Q("dx", "Diagnóstico", "¿Cuál es el diagnóstico?", QKind.Text,
            () => F.Dx,
            v => { F.Dx = v; F.Cie = ""; },   // cambiar el texto invalida el código que había
            Required: false, Placeholder: "Ej. lumbalgia", List: "dx", OnLeave: LookupCie,
            Help: () => F.Cie.Length > 0 ? "CIE-10: " + F.Cie
                : F.Dx.Trim().Length >= 3 ? "El código CIE-10 se busca al continuar." : null),

        // la fecha de inicio se elige acá (hoy, ayer u otra)
        new Q("from", "Fechas", "¿Desde cuándo?", QKind.Date,
            () => F.From.ToString("dd/MM/yyyy"),
            _ => { },
            Error: () => F.FromProblem(Today), RecapText: () => $"Desde {F.From:dd/MM}"),

        new Q("days", "Fechas", "¿Cuántos días?", QKind.Number,
            () => F.Days?.ToString() ?? "",
            v => F.Days = int.TryParse(v, out var n) ? n : null,
            Help: () => F.DaysProblem(), RecapText: () => F.Days is { } d ? DaysLabel(d) : ""),

        new Q("obs", "Observaciones", "¿Alguna observación?", QKind.Text,
            () => F.Obs,
            v => F.Obs = v,
            Required: false, Placeholder: "Ej. Reposo relativo. Control al término del descanso."),

        new Q("review", "", "", QKind.Review, () => "", _ => { }),
    };

    /// <summary>
    /// Trims, then accepts 8 to 12 characters that are all letters or digits. "12345678" and
    /// "AB123456789" pass; "1234567" and "1234-5678" fail.
    /// </summary>
    private bool DocValid
    {
        get
        {
            var d = F.Doc.Trim();
            // Empty input fails here, which is why ValidateLeave rejects a missing document even
            // though the doc question's own Error returns null when the field is empty.
            return d.Length is >= 8 and <= 12 && d.All(char.IsLetterOrDigit);
        }
    }

    /// <summary>
    /// Length alone picks the label: exactly 8 trimmed characters print as DNI, and any other
    /// length as CE.
    /// </summary>
    private string DocLabel => F.Doc.Trim().Length == 8 ? "DNI" : "CE";

    /// <summary>
    /// A question passes when its Error returns null and, if required, its displayed value is
    /// non-blank. Optional questions such as age and sex pass when empty.
    /// </summary>
    private bool Valid(Q q) => q.Error?.Invoke() is null && (!q.Required || q.Get().Trim().Length > 0);

    /// <summary>
    /// An unknown id gives FindIndex -1, which is raised to 0, so a review row with a bad id jumps
    /// to the first question instead of throwing.
    /// </summary>
    private static int IndexOf(List<Q> qs, string id) => Math.Max(0, qs.FindIndex(x => x.Id == id));

    /// <summary>
    /// Gives each step a colour hue from 190 to 269. For example, step 0 gives 190, step 3 gives
    /// 190+57=247, and step 5 gives 190+(95%80)=205.
    /// </summary>
    private static int Hue(int question) => 190 + (question * 19) % 80;

    /// <summary>
    /// Trims, then cuts to max characters and appends an ellipsis. With max 28, a 35-character name
    /// shows its first 28 characters followed by "…".
    /// </summary>
    private static string Short(string s, int max) => s.Trim().Length <= max ? s.Trim() : s.Trim()[..max] + "…";

    /// <summary>
    /// The singular is used only for exactly 1: 1 gives "1 día", 3 gives "3 días", 0 gives "0
    /// días".
    /// </summary>
    private static string DaysLabel(int d) => $"{d} día{(d == 1 ? "" : "s")}";
    /// <summary>
    /// Empty unless at least one day is set. One day reads "el 05/03"; several days read "del" the
    /// start date "al" F.To, with the end date taken from the form.
    /// </summary>
    private string RangeLabel => F.Days is { } d && d >= 1
        ? d == 1 ? $"el {F.From:dd/MM}" : $"del {F.From:dd/MM} al {F.To:dd/MM}" : "";

    /// <summary>«Hoy», «Ayer» u «Otra fecha» — no la fecha de la ventanita del calendario.</summary>
    private string FromChoice => F.CustomFrom ? "Otra fecha" : F.From == Today ? "Hoy" : F.From == Today.AddDays(-1) ? "Ayer" : "Otra fecha";

    // ---------------------------------------------------------------- navegación --

    private void GoTo(int index)
    {
        // Only the lower bound is clamped here; every reader clamps F.Question to the list length.
        // Moving also clears the shown error and asks for focus on the new step.
        F.Question = Math.Max(0, index);
        _error = null;
        _focusPending = true;
    }

    /// <summary>
    /// Rebuilds the question list and compares ids, so input events raised by a card that has
    /// already been left are recognised as stale.
    /// </summary>
    private bool IsCurrent(Q q)
    {
        var qs = Questions();
        return qs[Math.Clamp(F.Question, 0, qs.Count - 1)].Id == q.Id;
    }

    /// <summary>Guarda lo escrito solo si la pregunta sigue siendo la actual.</summary>
    private void Set(Q q, object? value)
    {
        // Late oninput events from a previous card are dropped instead of overwriting another
        // answer, and a null event value is stored as "".
        if (!IsCurrent(q)) return;
        q.Set(value?.ToString() ?? "");
    }

    private void Pick(Q q, string option)
    {
        // A one-tap choice stores the value and then goes through Next, so validation and OnLeave
        // still apply.
        if (!IsCurrent(q)) return;
        q.Set(option);
        Next(q);
    }

    /// <summary>Elegir de un toque. Para «Otra fecha» no avanza: el calendario aparece acá.</summary>
    private void PickFrom(Q q, string option)
    {
        // Choosing "Otra fecha" shows the date input on the same card and asks for focus on it;
        // the user then confirms with Enter or "Siguiente".
        if (option == "Otra fecha") { F.CustomFrom = true; _focusPending = true; return; }
        F.CustomFrom = false;
        // Any option other than "Ayer" sets today. The date stays valid for the step's Error check
        // through F.FromProblem.
        F.From = option == "Ayer" ? Today.AddDays(-1) : Today;
        Next(q);
    }

    /// <summary>
    /// Date inputs report ISO "yyyy-MM-dd". A value that does not parse, such as an empty string
    /// after clearing the field, leaves F.From unchanged.
    /// </summary>
    private void OnFromPicked(ChangeEventArgs e)
    {
        if (DateOnly.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd", out var d)) F.From = d;
    }

    private void Next(Q q)
    {
        // Does nothing for a stale or invalid question. Otherwise it runs OnLeave first; for the
        // diagnosis this is LookupCie, so the CIE code is filled before the next card renders.
        if (!IsCurrent(q) || !Valid(q)) return;
        q.OnLeave?.Invoke();
        // The start time is stamped only once per form. Going back to the first question and
        // forward again keeps the original time used for the elapsed badge and the call delivery.
        if (F.Question == 0 && !F.Started) { F.Started = true; F.StartedAt = DateTime.Now; }
        GoTo(F.Question + 1);
    }

    private void Back() => GoTo(F.Question - 1);

    /// <summary>
    /// Both the main and the numeric-keypad Enter key advance, with the same checks as the
    /// "Siguiente" button.
    /// </summary>
    private void OnKey(KeyboardEventArgs e, Q q)
    {
        if (e.Key is "Enter" or "NumpadEnter") Next(q);
    }

    // -------------------------------------------------------------- diagnóstico --

    private IEnumerable<Diagnosis> DxSuggestions =>
        F.Dx.Trim().Length < 3 ? Array.Empty<Diagnosis>() : Assist.Parser.Diagnoses.Search(F.Dx, 8);

    /// <summary>
    /// Skips blank text and keeps a code that is already set; editing the diagnosis text clears Cie
    /// through the question setter. It prefers a case-insensitive exact description match among the
    /// first 8 search results and otherwise falls back to Find. With no match, Cie stays empty.
    /// </summary>
    private void LookupCie()
    {
        if (F.Dx.Trim().Length == 0 || F.Cie.Length > 0) return;
        var exact = Assist.Parser.Diagnoses.Search(F.Dx, 8).FirstOrDefault(d => string.Equals(d.Description, F.Dx.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? Assist.Parser.Diagnoses.Find(F.Dx);
        if (exact is not null) F.Cie = exact.Code;
    }

    /// <summary>
    /// Writes F.Dx directly instead of through the question setter, so the chosen code is not
    /// cleared along with the text change.
    /// </summary>
    private void PickCie(Diagnosis d)
    {
        F.Dx = d.Description;
        F.Cie = d.Code;
        // Asks to refocus the input after picking from the CIE help, which took the focus away.
        _focusPending = true;
    }

    // ---------------------------------------------------------------- emisión --

    private void AskMode()
    {
        // The whole form is validated before the modal opens. A failure leaves the modal closed
        // and shows the message in the review card.
        _error = ValidateLeave();
        if (_error is null)
        {
            _modeNote = null;
            _askMode = true;
        }
    }

    /// <summary>
    /// Clearing PendingSign as well stops a later return to the page from reopening the modal.
    /// </summary>
    private void CloseAsk()
    {
        _askMode = false;
        F.PendingSign = false;
    }

    /// <summary>
    /// The in-call path: it validates, marks the document for delivery, and then depends on the
    /// host. Without local signing it issues an unsigned PDF if that feature is enabled. Otherwise
    /// it requires the signed feature and an open session before calling Emit.
    /// </summary>
    private async Task SignAndSend()
    {
        // Cleared first so a stale return flag never survives this attempt; it is set again below
        // only when a detour to mi-firma is needed.
        F.PendingSign = false;
        _error = ValidateLeave();
        if (_error is not null)
        {
            _askMode = false;
            return;
        }
        _sendToPatient = true;
        if (!Host.CanSignLocally)
        {
            // When the feature is not enabled, the renewal prompt is opened and the modal stays as
            // it was, so nothing is issued.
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
            // The flag makes OnInitialized reopen the modal when the user comes back from mi-firma
            // with the volver parameter.
            F.PendingSign = true;
            Nav.NavigateTo("mi-firma?volver=/descanso");
            return;
        }
        _askMode = false;
        await Emit();
    }

    /// <summary>
    /// Called by ModeChooser with digital true for a signed PDF and false for an unsigned one. It
    /// never sends to the patient, and each mode is checked against its own feature before anything
    /// is issued.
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
            // Digital signing without local signing leaves the modal open with this note, so the
            // user can choose the unsigned mode instead.
            _modeNote = "Con certificado digital se emite desde la app de Windows, porque su firma nunca sale de su equipo. Aquí puede generar el PDF sin certificado digital.";
            return;
        }
        if (!Session.IsOpen)
        {
            F.PendingSign = true;
            Nav.NavigateTo("mi-firma?volver=/descanso");
            return;
        }
        _askMode = false;
        await Emit();
    }

    /// <summary>
    /// Whole seconds below a minute, then minutes and zero-padded seconds: 42.4 s gives "42 s" and
    /// 125 s gives "2 min 05 s".
    /// </summary>
    private static string FormatElapsed(TimeSpan t) =>
        t.TotalSeconds < 60 ? $"{t.TotalSeconds:0} s" : $"{(int)t.TotalMinutes} min {t.Seconds:00} s";

    /// <summary>
    /// Returns the first failing message in a fixed order: patient name, document, whether the
    /// profession may issue leave, then the dates through F.DatesProblem. Null means the form can
    /// be issued.
    /// </summary>
    private string? ValidateLeave()
    {
        if (string.IsNullOrWhiteSpace(F.Patient)) return "Falta el nombre del paciente.";
        if (!DocValid) return "El documento del paciente no es válido (DNI de 8 dígitos o CE).";
        if (!Prof.CanIssueSickLeave) return ProfessionCatalog.Notice(Prof, false);
        return F.DatesProblem(Today);
    }

    /// <summary>
    /// Copies the form into the document model. The patient name is trimmed and upper-cased, the
    /// CIE code is upper-cased, blank optional fields become null, and a teleconsultation sets the
    /// attention mode.
    /// </summary>
    private SickLeave BuildLeave(string id, Profile p) => new()
    {
        VerificationId = id,
        Prescriber = p.ToPrescriber(),
        Establishment = p.ToEstablishment(),
        Place = string.IsNullOrWhiteSpace(p.City) ? null : p.City,
        Patient = new Patient(F.Patient.Trim().ToUpperInvariant(), DocLabel, F.Doc.Trim(), F.Age,
            string.IsNullOrWhiteSpace(F.Sex) ? null : F.Sex, null),
        From = F.From,
        To = F.To,
        DiagnosisCie10 = string.IsNullOrWhiteSpace(F.Cie) ? null : F.Cie.Trim().ToUpperInvariant(),
        DiagnosisText = string.IsNullOrWhiteSpace(F.Dx) ? null : F.Dx.Trim(),
        Observations = string.IsNullOrWhiteSpace(F.Obs) ? null : F.Obs.Trim(),
        Attention = F.Teleconsult ? AttentionMode.Teleconsulta : null,
    };

    // ---------------------------------------------------------------- archivo --

    /// <summary><c>Descanso_DNI_Fecha_número.pdf</c>.</summary>
    private string FileName(string id) => $"Descanso_{F.Doc.Trim()}_{F.From:yyyyMMdd}_{id}.pdf";

    private async Task Generate()
    {
        // Validates again, because Generate can be reached from the modal after the form was
        // edited.
        _error = ValidateLeave();
        if (_error is not null) return;
        _busy = true;
        try
        {
            var p = Profiles.Current;
            var id = VerificationIds.New();
            var sw = Stopwatch.StartNew();
            var leave = BuildLeave(id, p);
            var name = FileName(id);
            // The stored design is copied with DigitalSignature set to false, so the unsigned
            // layout is rendered without changing the saved profile design.
            var design = (await Profiles.CurrentPdfDesignAsync()) with { DigitalSignature = false };
            // Rendering runs on a worker thread so the page stays responsive while the PDF is
            // built.
            var pdf = await Task.Run(() => ClinicalPdf.Render(leave, p.VerificationBaseUrl, design));
            // Only a host that saves locally produces a real path; otherwise the file name stands
            // in for the path in the result and history.
            var path = Host.CanSignLocally ? await Host.SaveOutputAsync(name, pdf) : name;
            if (InBrowser) _webPdf = Handoff.Offer(name, pdf);
            // Patient and document are copied before Done, because Done replaces the form and F
            // would then read the new, empty draft.
            var patient = F.Patient;
            var doc = F.Doc;
            // Delivery needs both the in-call button path and an active call. The send happens
            // after the result and history, so the result screen appears first.
            var send = _sendToPatient && F.InCall;
            if (send) _delivery.Prepare(pdf, name, false, null, F.StartedAt, false, "manual");
            // Done runs before Record, so the result is shown even if writing to history fails.
            Done((id, path, sw.ElapsedMilliseconds), false, null);
            await Record(HistoryDocKind.Descanso, false, patient, doc, id, path);
            if (send) await _delivery.SendAsync(Tele, () => InvokeAsync(StateHasChanged));
        }
        catch (Exception ex)
        {
            _error = "No se pudo generar el descanso: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The signed path. It takes the session key, then renders, signs, builds the registry entry
    /// and saves on a worker thread, and finally shows the result, records history and optionally
    /// sends the signed file in the call.
    /// </summary>
    private async Task Emit()
    {
        _error = ValidateLeave();
        if (_error is not null) return;
        _busy = true;
        try
        {
            // The key is fetched before any rendering, so signing problems surface before work is
            // done.
            var key = Session.RequireKey();
            var p = Profiles.Current;
            var id = VerificationIds.New();
            var sw = Stopwatch.StartNew();
            RegistryEntry? reg = null;
            var leave = BuildLeave(id, p);
            var name = FileName(id);
            // Same design as the profile, but with DigitalSignature set to true for the signed
            // layout.
            var design = (await Profiles.CurrentPdfDesignAsync()) with { DigitalSignature = true };
            byte[]? signedPdf = null;
            // The registry entry, signed bytes and web token are written from inside the worker
            // lambda through captured locals; the saved path is its return value.
            var path = await Task.Run(async () =>
            {
                var pdf = ClinicalPdf.Render(leave, p.VerificationBaseUrl, design);
                // Adds a visible stamp on page 1, placed in the rectangle the PDF layout reserves
                // for the signature and subtitled with the college acronym and number.
                var signed = _engine.Sign(pdf, key, p.ToSignOptions("Certificado médico de descanso", null) with
                {
                    Stamp = new VisibleStamp
                    {
                        Position = StampPosition.Custom,
                        Page = 1,
                        Rect = ClinicalPdf.SignatureRect(false, design),
                        Subtitle = p.CollegeAcronym + " " + p.Cmp,
                    },
                });
                reg = RegistryEntry.ForSigned(id, "descanso", signed, key.Certificate, p);
                signedPdf = signed;
                if (InBrowser) _webPdf = Handoff.Offer(name, signed);
                return await Host.SaveOutputAsync(name, signed);
            });
            var patient = F.Patient;
            var doc = F.Doc;
            // Sending also needs the signed bytes. The delivery gets the verification URL and is
            // marked as signed, unlike the unsigned path.
            var send = _sendToPatient && F.InCall && signedPdf is not null;
            if (send)
                _delivery.Prepare(signedPdf!, name, false, VerificationIds.Url(p.VerificationBaseUrl, id), F.StartedAt, true, "manual");
            Done((id, path, sw.ElapsedMilliseconds), true, reg);
            await Record(HistoryDocKind.Descanso, true, patient, doc, id, path);
            if (send) await _delivery.SendAsync(Tele, () => InvokeAsync(StateHasChanged));
        }
        catch (SigningException ex)
        {
            _error = ex.Message;
        }
        catch (Exception ex)
        {
            _error = "No se pudo emitir el descanso: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Writes the issued document to history together with the web token, if any. Any failure is
    /// swallowed, so a document that was already saved and shown is never reported as failed.
    /// </summary>
    private async Task Record(HistoryDocKind kind, bool signed, string patient, string doc, string id, string path)
    {
        try
        {
            await History.AddAsync(HistoryLogic.Emitted(kind, signed, patient, doc, id, path, Profiles.Current.PdfStyle.ToString(), DateTime.Now), _webPdf);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Moves the page to the result view. The range text, elapsed time and appointment id are taken
    /// from the form before it is replaced; a missing day count is shown as 1 day.
    /// </summary>
    private void Done((string Id, string Path, long Ms) result, bool signed, RegistryEntry? reg)
    {
        _result = result;
        _resultSigned = signed;
        _regEntry = reg;
        _resultRange = DaysLabel(F.Days ?? 1) + " · " + RangeLabel;
        _elapsed = DateTime.Now - F.StartedAt;
        _fromAppointment = F.AppointmentId;
        // A fresh draft means returning to the wizard, or to this page, starts from the first
        // question with empty answers.
        Drafts.Leave = new LeaveForm();
    }

    /// <summary>
    /// Clears every result-view field, the call delivery and the send flag, then starts a new
    /// draft, so the next certificate shares nothing with the previous one.
    /// </summary>
    private void NewLeave()
    {
        _result = null;
        _elapsed = null;
        _error = null;
        _regEntry = null;
        _focusPending = true;
        _fromAppointment = null;
        _webPdf = null;
        _delivery.Clear();
        _sendToPatient = false;
        Drafts.Leave = new LeaveForm();
    }

    /// <summary>
    /// Events from the session and the call can arrive off the renderer's context, so the re-render
    /// is dispatched through InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Session.Changed -= Refresh;
        Tele.Changed -= Refresh;
    }

    // ---------------------------------------------------------------- vista --

    private static RenderFragment IconOf(string name, string? cls = null) => b =>
    {
        // The Class parameter is passed only when given, so icons without a class keep the
        // component's default.
        b.OpenComponent<Icon>(0);
        b.AddComponentParameter(1, "Name", name);
        if (cls is not null) b.AddComponentParameter(2, "Class", cls);
        b.CloseComponent();
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each Render method uses its own block of sequence numbers: 0–2 here, then 10s, 30s, 60s,
        // 120s, 200s, 330s, 470s and 480s. New markup must keep these literals fixed and unique
        // within its method so Blazor's diffing stays correct.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Descanso médico · RaldaRix")));
        builder.CloseComponent();

        // Since && binds tighter than ||, the profile form shows either when a local-signing host
        // has an incomplete profile, or whenever the user asked to edit it.
        if (Host.CanSignLocally && !Profiles.Current.IsComplete || _editProfile)
        {
            RenderProfile(builder);
            return;
        }
        // Checking _result keeps a finished certificate visible even if the profession shown after
        // it no longer allows issuing leave.
        if (!Prof.CanIssueSickLeave && _result is null)
        {
            RenderNotAllowed(builder);
            return;
        }
        if (_result is { } result)
        {
            RenderResult(builder, result);
            return;
        }
        RenderWizard(builder);
        if (_askMode) RenderAsk(builder);
    }

    private void RenderProfile(RenderTreeBuilder b)
    {
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "page-head");
        b.OpenElement(12, "div");
        b.OpenElement(13, "span");
        b.AddAttribute(14, "class", "eyebrow");
        b.AddContent(15, IconOf("user"));
        b.AddContent(16, " Una sola vez");
        b.CloseElement();
        b.AddMarkupContent(17, "<h1>Sus datos profesionales</h1>");
        b.CloseElement();
        b.CloseElement();
        b.OpenComponent<ProfileForm>(18);
        b.AddComponentParameter(19, "OnSaved", EventCallback.Factory.Create(this, () => { _editProfile = false; }));
        // A cancel callback is passed only once the profile is complete; an incomplete profile
        // gets no cancel callback.
        b.AddComponentParameter(20, "OnCancel", Profiles.Current.IsComplete
            ? EventCallback.Factory.Create(this, () => { _editProfile = false; })
            : default(EventCallback));
        b.CloseComponent();
    }

    private void RenderNotAllowed(RenderTreeBuilder b)
    {
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "wizard");
        b.AddAttribute(32, "style", "--h:200");
        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "wz-card fade-in");
        b.OpenElement(35, "span");
        b.AddAttribute(36, "class", "wz-kicker");
        b.AddContent(37, IconOf("info"));
        b.AddContent(38, " Descanso médico");
        b.CloseElement();
        b.AddMarkupContent(39, "<h1 class=\"wz-q\">Su profesión no emite descansos médicos</h1>");
        b.OpenElement(40, "p");
        b.AddContent(41, ProfessionCatalog.Notice(Prof, false));
        b.CloseElement();
        b.AddMarkupContent(42, "<p class=\"small muted\">Si su profesión no es la correcta, cámbiela en sus datos.</p>");
        b.OpenElement(43, "div");
        b.AddAttribute(44, "class", "wz-nav");
        b.OpenElement(45, "button");
        b.AddAttribute(46, "class", "btn");
        // Setting _editProfile sends the next render to the profile form, where the profession can
        // be changed.
        b.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editProfile = true; }));
        b.AddContent(48, IconOf("pen"));
        b.AddContent(49, " Cambiar mis datos");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderResult(RenderTreeBuilder b, (string Id, string Path, long Ms) result)
    {
        // Path.GetFileName also works when the result path is only the bare file name from a host
        // that cannot save.
        var fileName = Path.GetFileName(result.Path);
        b.OpenElement(60, "div");
        b.AddAttribute(61, "class", "wizard done-wz");
        b.AddAttribute(62, "style", "--h:200");
        b.OpenElement(63, "div");
        b.AddAttribute(64, "class", "wz-card result-card fade-in");
        b.OpenElement(65, "span");
        b.AddAttribute(66, "class", "result-ico");
        b.AddContent(67, IconOf("check"));
        b.CloseElement();
        b.OpenElement(68, "h1");
        b.AddAttribute(69, "class", "wz-q");
        b.AddContent(70, _resultSigned ? "¡Descanso firmado!" : "¡Descanso listo!");
        b.CloseElement();
        b.OpenElement(71, "p");
        b.AddAttribute(72, "class", "lv-range big");
        b.AddContent(73, _resultRange);
        b.CloseElement();
        b.OpenElement(74, "p");
        b.AddAttribute(75, "class", "muted");
        b.AddContent(76, "N.° ");
        b.OpenElement(77, "span");
        b.AddAttribute(78, "class", "mono");
        b.OpenElement(79, "b");
        b.AddContent(80, result.Id);
        b.CloseElement();
        b.CloseElement();
        // The time in milliseconds is shown only for signed documents; unsigned ones tell the user
        // to sign by hand.
        b.AddContent(81, _resultSigned ? $" · firmado en {result.Ms} ms" : " · imprímalo y fírmelo a mano");
        b.CloseElement();
        // The speed badge disappears once the call delivery has any non-default status, leaving
        // the send card as the main message.
        if (_elapsed is { } elapsed && _delivery.Status == default)
        {
            b.OpenElement(82, "p");
            b.AddAttribute(83, "class", "speed-badge");
            b.AddContent(84, IconOf("zap"));
            b.AddContent(85, " Listo en ");
            b.AddContent(86, FormatElapsed(elapsed));
            b.CloseElement();
        }
        b.OpenComponent<CallSendCard>(87);
        b.AddComponentParameter(88, "Delivery", _delivery);
        // The saved path and the appointment link are passed only to a host that saves locally,
        // because otherwise the path is just a name.
        b.AddComponentParameter(89, "SavedPath", Host.CanSignLocally ? result.Path : null);
        b.AddComponentParameter(90, "HasAppointment", _fromAppointment != null && Host.CanSignLocally);
        b.CloseComponent();
        b.OpenElement(91, "p");
        b.AddAttribute(92, "class", "small muted");
        b.AddAttribute(93, "title", result.Path);
        b.AddContent(94, fileName);
        b.CloseElement();
        // The registry badge appears only after Emit, the only place that creates a registry
        // entry.
        if (_regEntry is not null)
        {
            b.OpenElement(95, "p");
            b.AddAttribute(96, "style", "margin-top:6px");
            b.OpenComponent<RegistryBadge>(97);
            b.AddComponentParameter(98, "Entry", _regEntry);
            b.CloseComponent();
            b.CloseElement();
        }
        if (_fromAppointment is { } appointment && Host.CanSignLocally)
        {
            b.OpenComponent<AppointmentFollowUp>(99);
            b.AddComponentParameter(100, "AppointmentId", appointment);
            b.AddComponentParameter(101, "SavedPath", result.Path);
            b.AddComponentParameter(102, "Signed", _resultSigned);
            b.AddComponentParameter(103, "Prescription", false);
            b.CloseComponent();
        }
        b.OpenComponent<PdfPreview>(104);
        b.AddComponentParameter(105, "LocalPath", Host.CanSignLocally ? result.Path : null);
        b.AddComponentParameter(106, "WebToken", _webPdf);
        b.AddComponentParameter(107, "FileName", fileName);
        b.AddComponentParameter(108, "ShareTitle", "Descanso médico");
        b.AddComponentParameter(109, "NewLabel", "Nuevo descanso");
        b.AddComponentParameter(110, "OnNew", EventCallback.Factory.Create(this, NewLeave));
        // Keying by verification id makes Blazor create a new preview for each new document
        // instead of reusing the previous one.
        b.SetKey(result.Id);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderWizard(RenderTreeBuilder b)
    {
        var questions = Questions();
        // Clamping keeps an out-of-range stored step on the last card, which is the review.
        var q = questions[Math.Clamp(F.Question, 0, questions.Count - 1)];

        b.OpenElement(120, "div");
        b.AddAttribute(121, "class", "wizard");
        b.AddAttribute(122, "style", $"--h:{Hue(F.Question)}");

        b.OpenElement(123, "div");
        b.AddAttribute(124, "class", "wz-top");
        b.OpenElement(125, "span");
        b.AddAttribute(126, "class", "eyebrow");
        b.AddContent(127, IconOf("bed"));
        b.AddContent(128, " Descanso médico");
        b.CloseElement();
        if (F.AppointmentId != null)
        {
            b.OpenElement(129, "span");
            b.AddAttribute(130, "class", "badge brand");
            b.AddContent(131, IconOf("calendar"));
            b.AddContent(132, " De la agenda");
            b.AddContent(133, F.Teleconsult ? " · teleconsulta" : "");
            b.CloseElement();
        }
        if (F.InCall)
        {
            b.OpenElement(134, "span");
            b.AddAttribute(135, "class", "badge ok");
            b.AddContent(136, IconOf("video"));
            b.AddContent(137, " Telesalud");
            b.CloseElement();
            b.AddContent(138, " ");
            b.OpenComponent<ElapsedChip>(139);
            b.AddComponentParameter(140, "Since", F.StartedAt);
            b.CloseComponent();
        }
        if (Host.CanSignLocally && Profiles.Current.IsComplete)
        {
            b.OpenElement(141, "button");
            b.AddAttribute(142, "class", "link-btn small");
            b.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editProfile = true; }));
            b.AddContent(144, Profiles.Current.DoctorName);
            b.AddContent(145, " · ");
            b.AddContent(146, Profiles.Current.CollegeAcronym);
            b.AddContent(147, " ");
            b.AddContent(148, Profiles.Current.Cmp);
            b.CloseElement();
        }
        b.AddMarkupContent(149, "<span class=\"spacer\"></span>");
        b.OpenElement(150, "span");
        b.AddAttribute(151, "class", "small muted wz-count");
        // The counter and progress bar include the review step, so with the nine questions built
        // here, step 2 shows "3 / 9" and a bar of 3*100/9 = 33%.
        b.AddContent(152, F.Question + 1);
        b.AddContent(153, " / ");
        b.AddContent(154, questions.Count);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(155, "div");
        b.AddAttribute(156, "class", "wz-bar");
        b.OpenElement(157, "div");
        b.AddAttribute(158, "style", $"width:{(F.Question + 1) * 100 / questions.Count}%");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(159, "div");
        b.AddAttribute(160, "class", "wz-recap");
        // One chip for each question already passed whose recap text is not empty. Clicking a chip
        // jumps back to that question.
        for (var i = 0; i < questions.Count && i < F.Question; i++)
        {
            // A C# for-loop variable is shared across iterations, so each click handler must
            // capture its own copy of the index.
            var idx = i;
            var recap = questions[i].Recap();
            if (recap.Length > 0)
            {
                b.OpenElement(161, "button");
                b.AddAttribute(162, "class", "wz-chip");
                b.AddAttribute(163, "title", "Cambiar");
                b.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(idx)));
                b.AddContent(165, Short(recap, 28));
                b.CloseElement();
            }
        }
        b.CloseElement();

        if (q.Kind == QKind.Review) RenderReview(b, questions, q);
        else RenderQuestion(b, q);

        // Fills the "dx" datalist named by the diagnosis question's List attribute, with
        // suggestions only once at least three characters have been typed.
        b.OpenElement(470, "datalist");
        b.AddAttribute(471, "id", "dx");
        foreach (var dx in DxSuggestions)
        {
            b.OpenElement(472, "option");
            b.AddAttribute(473, "value", dx.Description);
            b.AddContent(474, dx.Code);
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderReview(RenderTreeBuilder b, List<Q> questions, Q q)
    {
        b.OpenElement(200, "div");
        b.AddAttribute(201, "class", "wz-card wz-slide");
        // Keyed by question id so the review card is rebuilt, not patched, when it replaces a
        // question card.
        b.SetKey(q.Id);
        b.AddMarkupContent(202, "<span class=\"wz-kicker\">Último paso</span>");
        b.AddMarkupContent(203, "<h1 class=\"wz-q\">¿Todo bien?</h1>");

        b.OpenElement(204, "div");
        b.AddAttribute(205, "class", "review");

        b.OpenElement(206, "div");
        b.AddAttribute(207, "class", "review-row");
        // Each review row jumps back to the question that edits it; the patient row goes to the
        // first question.
        b.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(0)));
        b.AddContent(209, IconOf("user"));
        b.AddContent(210, " ");
        b.OpenElement(211, "div");
        b.OpenElement(212, "b");
        b.AddContent(213, F.Patient.Trim());
        b.CloseElement();
        b.OpenElement(214, "span");
        b.AddAttribute(215, "class", "muted small");
        b.AddContent(216, DocLabel);
        b.AddContent(217, " ");
        b.AddContent(218, F.Doc.Trim());
        b.AddContent(219, F.Age is { } age ? $" · {age} años" : "");
        // The stored sex code, F or M, is shown as it is.
        b.AddContent(220, F.Sex.Length > 0 ? " · " + F.Sex : "");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (F.Dx.Trim().Length > 0)
        {
            b.OpenElement(221, "div");
            b.AddAttribute(222, "class", "review-row");
            b.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(IndexOf(questions, "dx"))));
            b.AddContent(224, IconOf("activity"));
            b.AddContent(225, " ");
            b.OpenElement(226, "div");
            b.OpenElement(227, "b");
            b.AddContent(228, F.Dx.Trim());
            b.CloseElement();
            b.OpenElement(229, "span");
            b.AddAttribute(230, "class", "muted small");
            b.AddContent(231, F.Cie.Length > 0 ? "CIE-10 " + F.Cie : "Sin código CIE-10");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(232, "div");
        b.AddAttribute(233, "class", "review-row lv-days-row");
        b.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(IndexOf(questions, "days"))));
        b.AddContent(235, IconOf("clock"));
        b.AddContent(236, " ");
        b.OpenElement(237, "div");
        b.OpenElement(238, "b");
        // A missing day count is shown as "0 días" here, while ValidateLeave still blocks emission
        // through F.DatesProblem.
        b.AddContent(239, DaysLabel(F.Days ?? 0));
        b.CloseElement();
        b.OpenElement(240, "span");
        b.AddAttribute(241, "class", "muted small");
        b.AddContent(242, RangeLabel);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (F.Obs.Trim().Length > 0)
        {
            b.OpenElement(243, "div");
            b.AddAttribute(244, "class", "review-row");
            b.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(IndexOf(questions, "obs"))));
            b.AddContent(246, IconOf("file"));
            b.AddContent(247, " ");
            b.OpenElement(248, "div");
            b.OpenElement(249, "span");
            b.AddContent(250, F.Obs.Trim());
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        if (F.Teleconsult)
        {
            b.OpenElement(251, "div");
            b.AddAttribute(252, "class", "review-row");
            b.AddContent(253, IconOf("video"));
            b.AddContent(254, " ");
            b.OpenElement(255, "div");
            b.OpenElement(256, "b");
            b.AddContent(257, "Atención por teleconsulta");
            b.CloseElement();
            b.OpenElement(258, "span");
            b.AddAttribute(259, "class", "muted small");
            b.AddContent(260, "Sale en el PDF, debajo de la fecha. ");
            b.OpenElement(261, "button");
            b.AddAttribute(262, "type", "button");
            b.AddAttribute(263, "class", "link-btn small");
            // Click propagation is stopped so "Quitar" only turns off the teleconsultation flag.
            b.AddEventStopPropagationAttribute(264, "onclick", true);
            b.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { F.Teleconsult = false; }));
            b.AddContent(266, "Quitar");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(267, "<p class=\"small muted lv-note\">Asegurado de EsSalud: puede requerir canje por CITT.</p>");
        if (F.Teleconsult)
        {
            b.OpenElement(268, "p");
            b.AddAttribute(269, "class", "small muted ag-docnote");
            b.AddContent(270, IconOf("info"));
            b.AddContent(271, " ");
            b.AddContent(272, "Si para certificar la incapacidad necesita examinar al paciente, el Código de Ética del CMP indica atenderlo en persona.");
            b.AddContent(273, " ");
            b.AddContent(274, "La NTS 235 (telesalud) pide firma digital (Ley 27269) en las recetas de telemedicina. RaldaRix todavía no la ofrece: su firma es electrónica, porque el motor aún no está acreditado ante INDECOPI.");
            b.CloseElement();
        }
        // The profession notice is shown only when the catalog returns text for this profession.
        var notice = ProfessionCatalog.Notice(Prof, false);
        if (notice != null)
        {
            b.OpenElement(275, "p");
            b.AddAttribute(276, "class", "small muted");
            b.AddContent(277, IconOf("info"));
            b.AddContent(278, " ");
            b.AddContent(279, notice);
            b.CloseElement();
        }
        if (_error != null)
        {
            b.OpenElement(280, "div");
            b.AddAttribute(281, "class", "alert bad");
            b.AddAttribute(282, "style", "margin-top:12px");
            b.AddContent(283, IconOf("alert"));
            b.AddContent(284, " ");
            b.OpenElement(285, "div");
            b.AddContent(286, _error);
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(287, "div");
        b.AddAttribute(288, "class", "wz-nav");
        b.OpenElement(289, "button");
        b.AddAttribute(290, "class", "btn ghost");
        b.AddAttribute(291, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        b.AddContent(292, IconOf("arrow", "flip"));
        b.AddContent(293, " Atrás");
        b.CloseElement();
        // During a call with document sending available, one button goes straight to SignAndSend.
        // Otherwise the button opens the modal through AskMode.
        if (SendInCall)
        {
            b.OpenElement(294, "button");
            b.AddAttribute(295, "class", "btn primary big glow pulse");
            // Disabled while busy so a second click cannot issue the document twice.
            b.AddAttribute(296, "disabled", _busy);
            b.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignAndSend));
            b.AddContent(298, IconOf("zap"));
            b.AddContent(299, " ");
            b.AddContent(300, _busy ? "Enviando…" : Host.CanSignLocally ? "Firmar y enviar" : "Enviar al paciente (sin firma)");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(301, "button");
            b.AddAttribute(302, "class", "btn primary big glow pulse");
            b.AddAttribute(303, "disabled", _busy);
            b.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskMode));
            b.AddContent(305, IconOf("pen"));
            b.AddContent(306, " ");
            b.AddContent(307, _busy ? "Emitiendo…" : "Emitir descanso");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderQuestion(RenderTreeBuilder b, Q q)
    {
        // The error is evaluated once and reused for the message below, so the question's Error
        // lambda runs only once per render here.
        var error = q.Error?.Invoke();
        var typed = q.Kind is QKind.Text or QKind.Number;

        b.OpenElement(330, "div");
        b.AddAttribute(331, "class", "wz-card wz-slide");
        b.SetKey(q.Id);
        b.OpenElement(332, "span");
        b.AddAttribute(333, "class", "wz-kicker");
        b.AddContent(334, q.Kicker);
        b.CloseElement();
        b.OpenElement(335, "h1");
        b.AddAttribute(336, "class", "wz-q");
        b.AddContent(337, q.Prompt);
        b.CloseElement();

        if (q.Id == "from")
        {
            // The date input is shown only after "Otra fecha" is chosen; Hoy and Ayer advance
            // immediately.
            if (F.CustomFrom)
            {
                b.OpenElement(338, "input");
                b.AddAttribute(339, "class", "wz-input");
                b.AddAttribute(340, "type", "date");
                b.AddAttribute(341, "value", F.From.ToString("yyyy-MM-dd"));
                b.AddAttribute(342, "min", MinFrom.ToString("yyyy-MM-dd"));
                b.AddAttribute(343, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFromPicked));
                b.AddAttribute(344, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnKey(e, q)));
                b.AddAttribute(345, "aria-label", "Fecha de inicio");
                b.AddElementReferenceCapture(346, r => _input = r);
                b.CloseElement();
            }
            b.OpenElement(347, "div");
            b.AddAttribute(348, "class", "wz-options");
            foreach (var option in FromOptions)
            {
                b.OpenElement(349, "button");
                b.AddAttribute(350, "class", "wz-opt " + (FromChoice == option ? "on" : ""));
                b.AddAttribute(351, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickFrom(q, option)));
                b.AddContent(352, option);
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(353, "p");
            b.AddAttribute(354, "class", "lv-range");
            // The label is derived from the date itself, so a custom date that equals today or
            // yesterday still reads "Hoy" or "Ayer".
            b.AddContent(355, F.From == Today ? "Hoy" : F.From == Today.AddDays(-1) ? "Ayer" : "");
            b.AddContent(356, " ");
            b.AddContent(357, F.From.ToString("dddd dd/MM", Pe));
            b.CloseElement();
        }
        else if (q.Id == "days")
        {
            b.OpenElement(358, "input");
            b.AddAttribute(359, "class", "wz-input lv-days-input");
            b.AddAttribute(360, "type", "number");
            b.AddAttribute(361, "inputmode", "numeric");
            b.AddAttribute(362, "min", "1");
            // The browser limits the input to 1..MaxDays; the typed value is still stored as is
            // and checked by F.DaysProblem.
            b.AddAttribute(363, "max", LeaveForm.MaxDays);
            b.AddAttribute(364, "value", F.Days?.ToString() ?? "");
            b.AddAttribute(365, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(q, e.Value)));
            b.AddAttribute(366, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnKey(e, q)));
            b.AddAttribute(367, "placeholder", "Días");
            b.AddAttribute(368, "autocomplete", "off");
            b.AddElementReferenceCapture(369, r => _input = r);
            b.CloseElement();
            b.OpenElement(370, "div");
            b.AddAttribute(371, "class", "wz-options");
            foreach (var d in DayOptions)
            {
                b.OpenElement(372, "button");
                b.AddAttribute(373, "class", "wz-opt lv-day " + (F.Days == d ? "on" : ""));
                b.AddAttribute(374, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(q, d.ToString())));
                b.AddContent(375, d);
                b.CloseElement();
            }
            b.CloseElement();
            // The date range preview appears only for a count inside 1..MaxDays. It is keyed by
            // the count, so it is rebuilt each time the count changes.
            if (F.Days is >= 1 and <= LeaveForm.MaxDays)
            {
                b.OpenElement(376, "p");
                b.AddAttribute(377, "class", "lv-range big");
                b.SetKey(F.Days);
                b.AddContent(378, RangeLabel);
                b.CloseElement();
            }
        }
        else if (q.Id == "obs")
        {
            // The observations textarea has no Enter handler, so Enter adds a new line instead of
            // advancing.
            b.OpenElement(379, "textarea");
            b.AddAttribute(380, "class", "wz-input");
            b.AddAttribute(381, "rows", "3");
            b.AddAttribute(382, "value", q.Get());
            b.AddAttribute(383, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(q, e.Value)));
            b.AddAttribute(384, "placeholder", q.Placeholder);
            b.AddElementReferenceCapture(385, r => _input = r);
            b.CloseElement();
        }
        else if (typed)
        {
            b.OpenElement(386, "input");
            b.AddAttribute(387, "class", "wz-input");
            b.AddAttribute(388, "value", q.Get());
            b.AddAttribute(389, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(q, e.Value)));
            b.AddAttribute(390, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnKey(e, q)));
            b.AddAttribute(391, "placeholder", q.Placeholder);
            // Only the diagnosis question names a datalist; the other questions pass null here.
            b.AddAttribute(392, "list", q.List);
            b.AddAttribute(393, "inputmode", q.Mode ?? "text");
            b.AddAttribute(394, "type", q.Kind == QKind.Number ? "number" : "text");
            b.AddAttribute(395, "autocomplete", "off");
            b.AddElementReferenceCapture(396, r => _input = r);
            b.CloseElement();
        }

        // Only the sex question defines Options. Each button marks itself selected when it matches
        // the displayed value, ignoring case.
        if (q.Options is { Length: > 0 } options)
        {
            b.OpenElement(397, "div");
            b.AddAttribute(398, "class", "wz-options");
            foreach (var option in options)
            {
                b.OpenElement(399, "button");
                b.AddAttribute(400, "class", "wz-opt " + (string.Equals(q.Get(), option, StringComparison.OrdinalIgnoreCase) ? "on" : ""));
                b.AddAttribute(401, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(q, option)));
                b.AddContent(402, option);
                b.CloseElement();
            }
            b.CloseElement();
        }

        var help = q.Help?.Invoke();
        if (!string.IsNullOrEmpty(help))
        {
            b.OpenElement(403, "p");
            b.AddAttribute(404, "class", "wz-help");
            b.AddContent(405, IconOf("sparkle"));
            b.AddContent(406, " ");
            b.AddContent(407, help);
            b.CloseElement();
        }

        if (q.Id == "dx")
        {
            b.OpenComponent<CieHelp>(408);
            b.AddComponentParameter(409, "OnPick", EventCallback.Factory.Create<Diagnosis>(this, PickCie));
            b.CloseComponent();
        }

        if (error != null)
        {
            b.OpenElement(410, "p");
            b.AddAttribute(411, "class", "wz-error");
            b.AddContent(412, IconOf("alert"));
            b.AddContent(413, " ");
            b.AddContent(414, error);
            b.CloseElement();
        }

        b.OpenElement(415, "div");
        b.AddAttribute(416, "class", "wz-nav");
        if (F.Question > 0)
        {
            b.OpenElement(417, "button");
            b.AddAttribute(418, "class", "btn ghost");
            b.AddAttribute(419, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            b.AddContent(420, IconOf("arrow", "flip"));
            b.AddContent(421, " Atrás");
            b.CloseElement();
        }
        // An optional question that is still empty offers "Omitir" instead of a disabled
        // "Siguiente"; both go through Next.
        if (!q.Required && q.Get().Trim().Length == 0)
        {
            b.OpenElement(422, "button");
            b.AddAttribute(423, "class", "btn");
            b.AddAttribute(424, "style", "margin-left:auto");
            b.AddAttribute(425, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Next(q)));
            b.AddContent(426, "Omitir");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(427, "button");
            b.AddAttribute(428, "class", "btn primary glow");
            b.AddAttribute(429, "disabled", !Valid(q));
            b.AddAttribute(430, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Next(q)));
            b.AddContent(431, "Siguiente ");
            b.AddContent(432, IconOf("arrow"));
            b.CloseElement();
        }
        b.CloseElement();

        // The Enter hint appears for single-line text and number inputs and for the custom date
        // input; && binds tighter than ||.
        if (typed && q.Id != "obs" || q.Kind == QKind.Date && F.CustomFrom)
            b.AddMarkupContent(433, "<p class=\"wz-hint small muted\">Enter ↵ para continuar</p>");

        b.CloseElement();
    }

    /// <summary>
    /// Clicking the backdrop closes the modal. The card stops click propagation, so clicks inside
    /// it do not close it.
    /// </summary>
    private void RenderAsk(RenderTreeBuilder b)
    {
        b.OpenElement(480, "div");
        b.AddAttribute(481, "class", "modal-backdrop fade-in");
        b.AddAttribute(482, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsk));
        b.OpenElement(483, "div");
        b.AddAttribute(484, "class", "modal-card wz-slide");
        b.AddEventStopPropagationAttribute(485, "onclick", true);
        b.OpenElement(486, "button");
        b.AddAttribute(487, "class", "btn ghost modal-x");
        b.AddAttribute(488, "title", "Cerrar");
        b.AddAttribute(489, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsk));
        b.AddContent(490, IconOf("x"));
        b.CloseElement();
        // A quick confirmation appears only when the user is in a call, can sign locally and
        // already has an open session. Otherwise ModeChooser offers the signed or unsigned choice.
        if (SendInCall && Host.CanSignLocally && Session.IsOpen)
        {
            b.AddMarkupContent(491, "<h2>Su firma está abierta</h2>");
            b.OpenElement(492, "p");
            b.AddAttribute(493, "class", "muted");
            b.AddContent(494, "Firmar el descanso de ");
            b.AddContent(495, F.Patient.Trim());
            b.AddContent(496, " y enviarlo a su celular por la videollamada.");
            b.CloseElement();
            b.OpenElement(497, "button");
            b.AddAttribute(498, "class", "btn primary big glow");
            b.AddAttribute(499, "disabled", _busy);
            b.AddAttribute(500, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignAndSend));
            b.AddContent(501, IconOf("zap"));
            b.AddContent(502, " Firmar y enviar");
            b.CloseElement();
        }
        else
        {
            b.OpenComponent<ModeChooser>(503);
            b.AddComponentParameter(504, "What", "el descanso");
            b.AddComponentParameter(505, "OnChoose", EventCallback.Factory.Create<bool>(this, ChooseAndEmit));
            b.CloseComponent();
        }
        // Shows the note ChooseAndEmit sets when digital signing is not available on this host.
        if (_modeNote != null)
        {
            b.OpenElement(506, "div");
            b.AddAttribute(507, "class", "alert info");
            b.AddAttribute(508, "style", "margin-top:12px");
            b.AddContent(509, IconOf("key"));
            b.AddContent(510, " ");
            b.OpenElement(511, "div");
            b.AddContent(512, _modeNote);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    // ---------------------------------------------------------------- tipos --

    private sealed record Q(
        string Id,
        string Kicker,
        string Prompt,
        QKind Kind,
        Func<string> Get,
        Action<string> Set,
        bool Required = true,
        string? Placeholder = null,
        string[]? Options = null,
        string? List = null,
        string? Mode = null,
        Func<string?>? Help = null,
        Func<string?>? Error = null,
        Action? OnLeave = null,
        Func<string>? RecapText = null)
    {
        /// <summary>
        /// Chips show RecapText when a question defines it, otherwise the raw answer. For example,
        /// age 40 shows "40 años", while the patient name is shown as typed.
        /// </summary>
        public string Recap() => RecapText?.Invoke() ?? Get();
    }

    /// <summary>
    /// Review renders the summary card instead of an input. Date is used only by the start-date
    /// question and Choice only by the option buttons.
    /// </summary>
    private enum QKind
    {
        Text,
        Number,
        Choice,
        Date,
        Review,
    }
}
