/*
 * Listens to a telehealth call's activity and, when a call with no clinic and with consent ends,
 * writes a folder under the host's data directory holding the files the patient sent, the consent
 * as JSON and a summary JSON, then adds an entry to the history store. EnsureListening subscribes
 * once and Dispose unsubscribes. Between "started" and "ended" the documents sent are collected in
 * _sent, and "started" clears them. The save runs without being awaited, and disk or permission
 * errors inside it are swallowed.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La constancia de una teleconsulta fuera de la historia clínica: al terminar una llamada con
/// consentimiento, guarda en el equipo una carpeta con el resumen, los archivos y el consentimiento,
/// y la anota en el historial. Las llamadas de la clínica las documenta <see cref="ClinicTeleconsult"/>.
/// </summary>
public sealed class TeleconsultRecorder(TelehealthCall call, IHistoryStore history, IPlatformHost host, TimeProvider clock) : IDisposable
{
    public const string Folder = "teleconsultas";
    public const string SummaryFile = "resumen.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private bool _listening;
    private DateTimeOffset? _started;
    /// <summary>
    /// Documents sent during the current call, in arrival order; they feed both the summary and the
    /// history counts.
    /// </summary>
    private readonly List<(string Kind, string? VerificationId, CallFile? File, DateTimeOffset At)> _sent = [];

    /// <summary>Empieza a escuchar la llamada; una sola vez.</summary>
    public void EnsureListening()
    {
        if (_listening) return;
        _listening = true;
        call.Activity += OnActivity;
    }

    public void Dispose()
    {
        if (_listening) call.Activity -= OnActivity;
        _listening = false;
    }

    private void OnActivity(CallActivity a)
    {
        if (call.Clinic is not null) return;
        switch (a.Kind)
        {
            case "started":
                _started = a.AtUtc;
                _sent.Clear();
                break;
            case "document-sent":
                _sent.Add((a.Text ?? "", a.VerificationId, a.File, a.AtUtc));
                break;
            // Clearing _started before saving means a second "ended" without a new "started" does
            // not save again.
            case "ended" when _started is { } started && call.Consent is not null:
                _started = null;
                // The handler returns at once; SaveAsync catches its own disk errors.
                _ = SaveAsync(started, a.AtUtc);
                break;
        }
    }

    private async Task SaveAsync(DateTimeOffset started, DateTimeOffset ended)
    {
        // Consent is read again here because the event handler does not pass it along.
        if (!host.CanSignLocally || call.Consent is not { } consent) return;
        try
        {
            var at = clock.GetLocalNow().DateTime;
            var dir = Path.Combine(host.DataDirectory, Folder, $"{at:yyyyMMdd-HHmmss}_{call.RoomId}");
            Directory.CreateDirectory(dir);
            // The duration counts from joining the call, or from consent when that time is
            // unknown.
            var since = call.InCallSinceUtc ?? consent.ReceivedAtUtc;
            // Rounding is to whole minutes and never goes below zero; Math.Round rounds halves to
            // even, so 12.5 minutes gives 12 and 12.6 gives 13.
            var minutes = Math.Max(0, (int)Math.Round((ended - since).TotalMinutes));
            var received = call.Files.Where(f => f.FromPatient && f.Bytes is not null).ToList();
            var consentFile = "consentimiento.json";
            var stored = new List<string>();
            // The names are reserved case-insensitively, so a patient file cannot overwrite the
            // consent or summary file.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { consentFile, SummaryFile };
            foreach (var f in received)
            {
                var name = Path.GetFileName(f.Name);
                // On a clash, _1, _2 and so on go before the extension: two "foto.jpg" files are
                // stored as "foto.jpg" and "foto_1.jpg", and a file named "Resumen.json" is stored
                // as "Resumen_1.json".
                for (var n = 1; !taken.Add(name); n++) name = $"{Path.GetFileNameWithoutExtension(f.Name)}_{n}{Path.GetExtension(f.Name)}";
                // stored keeps the order of received, so stored[i] below pairs each original name
                // with its saved name.
                stored.Add(name);
                await File.WriteAllBytesAsync(Path.Combine(dir, name), f.Bytes!);
            }
            await File.WriteAllTextAsync(Path.Combine(dir, consentFile), JsonSerializer.Serialize(consent, Json));
            var summary = new TeleconsultSummary
            {
                RoomId = call.RoomId, AppointmentId = call.AppointmentId,
                StartedAtUtc = started, ConsentAtUtc = consent.ReceivedAtUtc, EndedAtUtc = ended, DurationMinutes = minutes,
                Reason = call.PatientReason, PatientName = consent.PatientName,
                DocumentType = consent.DocumentType, DocumentNumber = consent.DocumentNumber,
                Consent = new TeleconsultConsent(consent.Id, consent.TextVersion, consent.TextSha256,
                    consent.Teleconsultation, consent.PersonalData, consent.Documents, consent.Reminders, consentFile),
                Documents = _sent.Select(s => new TeleconsultDocument(s.Kind, s.VerificationId ?? "", s.File?.Name ?? "", s.At, s.File?.Size ?? 0)).ToList(),
                FilesReceived = received.Select((f, i) => new TeleconsultFile(f.Name, f.Mime, f.Size, f.AtUtc, stored[i])).ToList(),
                ChatMessages = call.Chat.Count,
                Notes = call.Notes.Trim().Length > 0,
                Relay = call.Relay,
                Quality = call.Quality?.Level,
            };
            await File.WriteAllTextAsync(Path.Combine(dir, SummaryFile), JsonSerializer.Serialize(summary, Json));
            // Prescriptions and sick-leave notes are counted by the Kind text recorded from each
            // "document-sent" event.
            var detail = HistoryLogic.TeleconsultDetail(minutes, _sent.Count(s => s.Kind == "receta"), _sent.Count(s => s.Kind == "descanso"),
                received.Count, 0, consent: true);
            // The history entry points at the folder and lists every verification id, using an
            // empty string where a document had none.
            await history.AddAsync(HistoryLogic.Teleconsult(consent.PatientName, consent.DocumentNumber, dir, detail,
                _sent.Select(s => s.VerificationId ?? ""), at));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // La constancia es del equipo: sin disco, la llamada ya terminó igual.
        }
    }
}
