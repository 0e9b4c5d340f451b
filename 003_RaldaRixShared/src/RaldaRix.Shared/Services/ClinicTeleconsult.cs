using System.Text;
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Hce;
using RaldaRix.Core.Telehealth;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Teleconsulta en contexto de historia clínica: documenta en la historia lo que pasa en la
/// llamada. Al consentir el paciente queda el CONSENTIMIENTO como PDF. Los archivos que el
/// paciente envía se guardan en su historia. Al terminar queda la NOTA de la atención, hecha
/// con lo que se vio: duración, lo enviado, los archivos, los apuntes, el CHAT y la bitácora.
/// <para>La llamada no se graba. El consentimiento se documenta antes que lo demás: los
/// trabajos de documentación van en fila, en el orden en que ocurrieron.</para>
/// </summary>
public sealed class ClinicTeleconsult : IDisposable
{
    /// <summary>El título que llevan estos documentos en la historia.</summary>
    public const string ConsentTitle = "Consentimiento de teleconsulta";
    public const string NoteTitle = "Teleconsulta por video · registro";

    private readonly TelehealthCall _call;
    private readonly ClinicSession _clinic;
    private readonly ClinicDocuments _docs;
    private readonly ProfileStore _profiles;
    private readonly TimeProvider _clock;
    /// <summary>La sesión en la que el profesional está HOY, frente a la pantalla.</summary>
    private Session? _current;
    /// <summary>La sesión preparada para la próxima llamada. Pasa a <see cref="_current"/> cuando la
    /// transmisión arranca de verdad — y solo si su atención es la de la sala del evento.</summary>
    private Session? _next;
    /// <summary>Del consentimiento a la nota van varias llamadas, y cualquiera puede tardar.
    /// Tareas en paralelo podían CRUZARSE y la nota salir antes que el consentimiento en la
    /// lista de documentos; en cambio irán siempre detrás de la anterior, en un hilo aparte
    /// de la pantalla.</summary>
    private readonly object _gate = new();
    /// <summary>
    /// The tail of the job chain. Each new job waits for it.
    /// </summary>
    private Task _work = Task.CompletedTask;

    public ClinicTeleconsult(TelehealthCall call, ClinicSession clinic, ClinicDocuments docs,
        ProfileStore profiles, TimeProvider clock)
    {
        _call = call; _clinic = clinic; _docs = docs; _profiles = profiles; _clock = clock;
        // Suscripción AQUÍ, no en la pantalla: la documentación se hace igual con la página
        // en otro lado.
        _call.Activity += OnActivity;
    }

    /// <summary>Que la pantalla se redibuje con la documentación al día.</summary>
    public event Action? Changed;
    /// <summary>El documento que escribió el paciente en el consentimiento y el de la historia
    /// abierta son distintos. Null cuando coinciden.</summary>
    public string? Mismatch { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>Archivos que el paciente adjuntó en la llamada — para avisar al cerrarla.</summary>
    public int FilesSaved { get; private set; }
    public string? LinkPhone { get; private set; }
    public string? LinkPatientName { get; private set; }

    public void EnsureListening()
    {
    }
    /// <summary>El fondo en curso — el cierre tiene que esperarlo: si el usuario apaga la
    /// clínica justo al terminar, los documentos se perderían con ella.</summary>
    public Task Idle { get { lock (_gate) return _work; } }
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        // Safe to call twice. OnActivity also checks _disposed, so events already in flight after
        // unsubscribing are ignored.
        _disposed = true;
        _call.Activity -= OnActivity;
    }

    /// <summary>Declarada aquí para que la página y su guardia digan EXACTAMENTE lo mismo
    /// sobre quién puede abrir una sala.</summary>
    public bool CanStart
        => _clinic.User is { } && !_clinic.IsPractice && _clinic.Can(ClinicAction.WriteEncounter);

    /// <summary>
    /// Abre la sala de la teleconsulta de un paciente: en su atención, o en una nueva de tipo
    /// Teleconsulta si no se da; desde una cita, con la sala de la cita. Devuelve la atención de la
    /// sala (también cuando la sala no se pudo abrir y la atención ya quedó abierta) y el error.
    /// </summary>
    public async Task<(string? Room, string? Error)> StartAsync(string patientId, string? encounterId, Appointment? booking = null)
    {
        // CanStart already requires a user; the pattern only binds it.
        if (!CanStart || _clinic.User is not { } user) return (null, "La teleconsulta la inicia el profesional que atiende.");
        var store = _clinic.Store;
        var actor = _clinic.Actor;
        try
        {
            if (await store.GetPatientAsync(actor, patientId) is not { } p) return (null, "Ese paciente ya no existe.");
            // A new encounter is assigned to the user only if they have the Medico role.
            encounterId ??= (await store.OpenEncounterAsync(actor, patientId, EncounterKind.Teleconsulta,
                assignedTo: user.Roles.HasFlag(ClinicRole.Medico) ? user.Id : null)).Id;
            var prescriber = _docs.PrescriberFor(user);
            var establishment = _docs.EstablishmentFor(_clinic.Settings);
            var office = string.Join(", ", new[] { establishment.Name, establishment.Address }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            // Prepared before the call starts. It becomes the current session only on "started"
            // for this same encounter.
            _next = new Session(encounterId, patientId, actor, store, p.DocumentType, p.DocumentNumber, prescriber, establishment, _docs.PlaceFor(_clinic.Settings));
            var name = string.Join(' ', new[] { p.FirstNames, p.LastName1, p.LastName2 }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            LinkPhone = PhoneNumbers.Normalize(p.Phone).E164;
            LinkPatientName = name;
            // A blank college number gives null instead of the acronym alone.
            var call = new ClinicCallRef(encounterId, patientId, prescriber.FullName,
                prescriber.Cmp.Trim().Length > 0 ? $"{prescriber.College} {prescriber.Cmp.Trim()}".Trim() : null,
                office.Length > 0 ? office : null, p.DocumentType, p.DocumentNumber);
            var ok = booking is not null
                ? await _call.StartForAppointmentAsync(booking, call)
                : await _call.StartForClinicAsync(call, name);
            if (ok) return (encounterId, null);
            // Dropping the prepared session keeps a later "started" from attaching to it. The
            // encounter id is still returned because the encounter stays open.
            _next = null;
            return (encounterId, _call.Error ?? "No se pudo abrir la sala.");
        }
        catch (ClinicException e) { return (encounterId, e.Message); }
    }

    // --- El fondo: documentación de lo que pasó, en orden y en lugar propio ----

    /// <summary>Nada de la documentación le pone la pantalla en pausa a nadie.</summary>
    private void OnActivity(CallActivity a)
    {
        if (_disposed) return;
        switch (a.Kind)
        {
            // La transmisión arrancó: la sesión preparada pasa a ser la de hoy solo si es
            // la de la sala; si no, no hay sesión en curso.
            case "started":
                // With no room or a different encounter there is no current session, so every
                // later event is ignored until the next start.
                _current = _call.Clinic is { } r && _next is { } n && n.EncounterId == r.EncounterId ? n : null;
                _next = null;
                break;

            // El consentimiento llegó: constancia — el acta — ANTES que todo lo demás.
            case "consent" when _current is { } s && _call.Clinic is not null
                             && _call.Consent is { } evidence:
                s.ConsentAtUtc ??= a.AtUtc;
                // ConsentAtUtc keeps the first consent time if consent arrives again. Mismatch is
                // recomputed each time.
                Mismatch = MismatchOf(s.DocumentType, s.DocumentNumber, evidence);
                // Stays null when the documents match, and NoteText then omits the identity line.
                s.TypedDocument = Mismatch is null ? null : $"{evidence.DocumentType} {evidence.DocumentNumber.Trim().ToUpperInvariant()}";
                // Queued before any later event, so the consent PDF is saved ahead of files and
                // the note.
                Enqueue(() => SaveConsentAsync(s, evidence));
                Changed?.Invoke();
                break;

            case "file-received" when _current is { } s && _call.Clinic is not null && a.File is { Bytes: not null } file:
                // Documentos y análisis del paciente se guardan como tal en su historia.
                Enqueue(() => SaveFileAsync(s, file));
                break;

            // Lo que el profesional le mandó: la constancia de la nota.
            case "document-sent" when _current is { } s && _call.Clinic is not null:
                // Any text other than "descanso" is recorded as a prescription.
                s.Sent.Add(a.Text == "descanso" ? "descanso médico" : "receta"); break;

            // La bitácora escribe SOLA aunque nadie mire: es la historia de la sala.
            case "event" when _current is { } s && _call.Clinic is not null && !string.IsNullOrEmpty(a.Text):
                s.Events.Add($"[{Lima(a.AtUtc):HH:mm:ss}] {a.Text}"); break;

            // El chat se documenta en la nota.
            case "chat" when _current is { } s && _call.Clinic is not null && !string.IsNullOrEmpty(a.Text):
                var last = _call.Chat.Count > 0 ? _call.Chat[^1] : null;
                // "Paciente" only when the newest chat entry has the same text and came from the
                // patient; otherwise "Profesional". Line breaks are flattened so each message
                // takes one line.
                var same = last is not null && last.Text == a.Text && last.FromPatient;
                s.Chat.Add($"[{Lima(a.AtUtc):HH:mm}] {(same ? "Paciente" : "Profesional")}: {a.Text.Replace("\r\n", "\n").Replace('\n', ' ')}");
                break;

            case "ended" when _current is { } s:
                // Cleared at once so nothing after "ended" feeds this session. The notes and start
                // time are captured now because the job runs later.
                _current = null;
                {
                    var notes = _call.Notes;
                    // La duración se mide desde que la pareja entró a la llamada, no desde el turno.
                    var since = _call.InCallSinceUtc;
                    Enqueue(() => SaveNoteAsync(s, a.AtUtc, since, notes));
                }
                break;
        }
    }

    /// <summary>El documento del paciente frente al documento de la historia. SD no lleva
    /// cotejo: no tiene un número al que corresponder.</summary>
    public static string? MismatchOf(string? recordType, string? recordNumber, VideoConsentEvidence evidence)
    {
        var recorded = (recordNumber ?? "").Trim().ToUpperInvariant();
        // An empty recorded number or the type "SD" gives no warning. Both sides are trimmed and
        // uppercased, so " ab12 " matches "AB12".
        if (recorded.Length == 0 || recordType == "SD") return null;
        var typed = evidence.DocumentNumber.Trim().ToUpperInvariant();
        return recorded == typed
            ? null
            : $"Ojo: en el consentimiento el paciente escribió {evidence.DocumentType} {typed}, y la historia abierta es de {recordType} {recorded}. Confirme con quién habla antes de seguir.";
    }

    /// <summary>El acta, como los demás documentos del expediente: se redacta con el perfil
    /// del profesional conectado y se guarda en la historia.</summary>
    private async Task SaveConsentAsync(Session s, VideoConsentEvidence evidence)
    {
        var record = ConsentPdf.RecordOf(
            evidence, s.Prescriber, s.Establishment, s.City, Lima(_clock.GetUtcNow()));
        var design = await _profiles.CurrentPdfDesignAsync().ConfigureAwait(false);
        var pdf = ConsentPdf.Render(record, design);
        await s.Store.AddDocumentAsync(s.Actor, new NewDocument(
            s.PatientId, s.EncounterId, PatientDocumentKind.Consentimiento, ConsentTitle,
            $"Consentimiento_teleconsulta_{evidence.Id}.pdf", "application/pdf", false), pdf).ConfigureAwait(false);
        s.ConsentSaved = true;
        Changed?.Invoke();
    }

    private async Task SaveFileAsync(Session s, CallFile file)
    {
        // Rejected files are counted, not saved, and the note reports the count.
        if (ClinicUploads.Reject(file.Bytes) is not null) { s.FilesSkipped++; return; }
        await ClinicUploads.AddAsync(s.Store, s.Actor, s.PatientId, s.EncounterId,
            PatientDocumentKind.Resultado, file.Name, file.Bytes).ConfigureAwait(false);
        s.FilesSaved++;
        // The public count mirrors the latest session.
        FilesSaved = s.FilesSaved;
        Changed?.Invoke();
    }

    /// <summary>La nota de la atención: qué pasó en ella, en lugar propio; el consentimiento,
    /// si se dio, va como documento aparte. Sin consentimiento no hay nota.</summary>
    private async Task SaveNoteAsync(Session s, DateTimeOffset endedAt, DateTimeOffset? inCallSince, string? notes)
    {
        // Without consent the job returns and no note is saved.
        if (s.ConsentAtUtc is null) return;
        var start = inCallSince ?? s.ConsentAtUtc.Value;
        // Rounded to the nearest minute and floored at zero: 100 seconds gives 2, and an end
        // before the start gives 0.
        var minutes = Math.Max(0, (int)Math.Round((endedAt - start).TotalMinutes));

        var text = NoteText(
            Lima(start), Lima(endedAt), minutes,
            s.ConsentSaved, s.Sent, s.FilesSaved, s.FilesSkipped, notes, s.Chat, s.TypedDocument, s.Events);
        await s.Store.AddDocumentAsync(s.Actor, new NewDocument(
            s.PatientId, s.EncounterId, PatientDocumentKind.Otro,
            NoteTitle, $"Teleconsulta_{Lima(endedAt):yyyyMMdd_HHmm}.txt", "text/plain", false),
            Encoding.UTF8.GetBytes(text)).ConfigureAwait(false);

        Changed?.Invoke();
    }

    /// <summary>El cuerpo de la nota.</summary>
    public static string NoteText(DateTime start, DateTime end, int minutes, bool consentSaved,
        IReadOnlyList<string> sent, int filesSaved, int filesSkipped, string? notes,
        IReadOnlyList<string> chat, string? typedDocument = null, IReadOnlyList<string>? events = null)
    {
        var b = new StringBuilder();
        b.Append("TELECONSULTA POR VIDEO\n");
        b.Append($"Fecha: {start:dd/MM/yyyy} · de {start:HH:mm} a {end:HH:mm} (hora del Perú) · {minutes} min\n");
        b.Append(consentSaved
            ? "Consentimiento: el paciente lo aceptó antes de la imagen; la constancia está en los documentos de esta atención.\n"
            : "Consentimiento: el paciente lo aceptó antes de la imagen.\n");
        if (typedDocument is not null)
            b.Append($"Identidad: en el consentimiento el paciente escribió {typedDocument}, distinto del documento de esta historia. Se le pidió revisarlo y lo confirmó; el profesional fue avisado.\n");
        b.Append("La llamada no se grabó.\n");
        if (sent.Count > 0) b.Append($"Enviado al paciente en la llamada: {string.Join(", ", sent)}.\n");
        if (filesSaved > 0) b.Append($"Archivos del paciente guardados en la historia: {filesSaved}.\n");
        if (filesSkipped > 0) b.Append($"Archivos del paciente que no se guardaron (solo se aceptan PDF, JPG y PNG): {filesSkipped}.\n");
        if (!string.IsNullOrWhiteSpace(notes)) b.Append("\nAPUNTES DEL PROFESIONAL\n").Append(notes.Trim()).Append('\n');
        if (chat.Count > 0)
        {
            b.Append("\nCHAT\n");
            foreach (var line in chat) b.Append(line).Append('\n');
        }
        if (events is { Count: > 0 })
        {
            // La bitácora también al pie: es para leer el paso a paso de la sala.
            b.Append("\nBITÁCORA DE LA LLAMADA (hora del Perú)\n");
            foreach (var line in events) b.Append(line).Append('\n');
        }
        return b.ToString();
    }

    /// <summary>Un solo hilo de trabajo: la documentación se guarda en el orden en que
    /// ocurrió.</summary>
    private void Enqueue(Func<Task> work)
    {
        lock (_gate)
        {
            var previous = _work;
            // Each job waits for the previous one and ignores its failure, so one failed step
            // never stops the rest of the chain.
            _work = Task.Run(async () =>
            {
                try { await previous.ConfigureAwait(false); } catch { /* el paso anterior ya le contó */ }
                try { await work().ConfigureAwait(false); }
                catch
                {
                    // A failure is reported through LastError, not thrown, since nothing awaits
                    // the job except Idle.
                    LastError = "Algo de esta teleconsulta no se pudo guardar en la historia. Revise los documentos de la atención al terminar.";
                    Changed?.Invoke();
                }
            });
        }
    }

    /// <summary>
    /// A fixed Peru offset, not the machine's time zone.
    /// </summary>
    private static DateTime Lima(DateTimeOffset utc) => utc.ToOffset(AgendaTime.PeruOffset).DateTime;

    /// <summary>Lo que se va juntando de una llamada para documentarla.</summary>
    private sealed class Session
    {
        /// <summary>
        /// Everything is captured at StartAsync, so the documents go to this encounter and patient
        /// even if the clinic user or settings change during the call. Counters and lists are
        /// filled by the event handler and read by the queued jobs.
        /// </summary>
        public Session(string encounterId, string patientId, ClinicActor actor, IClinicStore store,
            string? documentType, string? documentNumber, Prescriber prescriber, Establishment establishment, string? city)
        {
            EncounterId = encounterId;
            PatientId = patientId;
            Actor = actor;
            Store = store;
            DocumentType = documentType;
            DocumentNumber = documentNumber;
            Prescriber = prescriber;
            Establishment = establishment;
            City = city;
        }

        public string EncounterId { get; }
        public string PatientId { get; }
        public ClinicActor Actor { get; }
        public IClinicStore Store { get; }
        public string? DocumentType { get; }
        public string? DocumentNumber { get; }
        public Prescriber Prescriber { get; }
        public Establishment Establishment { get; }
        public string? City { get; }
        public DateTimeOffset? ConsentAtUtc { get; set; }
        public bool ConsentSaved { get; set; }
        public string? TypedDocument { get; set; }
        public int FilesSaved { get; set; }
        public int FilesSkipped { get; set; }
        public List<string> Sent { get; } = new();
        public List<string> Chat { get; } = new();
        public List<string> Events { get; } = new();
    }
}

/// <summary>Una opción del menú de subida: el tipo de la historia y su etiqueta editable.</summary>
public sealed record UploadOption(PatientDocumentKind Kind, string Label);
