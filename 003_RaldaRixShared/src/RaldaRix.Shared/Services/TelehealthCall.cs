using System.Security.Cryptography;
using System.Text.Json;
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Telehealth;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La videollamada del profesional: abre la sala, muestra el enlace al paciente, comparte
/// el texto de consentimiento y, si el paciente lo acepta, entra en llamada. Lleva el chat,
/// los archivos y los documentos con el paciente, y avisa lo que va pasando. El trabajo de
/// audio y video lo hace el transporte de cada plataforma.
/// </summary>
public sealed class TelehealthCall
{
    readonly IPlatformHost host;
    readonly ProfileStore profiles;
    readonly IAgendaStore agenda;
    readonly TelehealthIdentity identity;
    readonly IConsentEvidenceStore consentEvidence;
    readonly CallTimingLog timings;
    readonly System.TimeProvider clock;

    ICallTransport? _transport;
    ConsentOffer? _offer;           // el texto que se compartió con el paciente

    public TelehealthCall(IPlatformHost host, ProfileStore profiles, IAgendaStore agenda, TelehealthIdentity identity,
        IConsentEvidenceStore evidence, CallTimingLog timings, System.TimeProvider clock)
    {
        this.host = host;
        this.profiles = profiles;
        this.agenda = agenda;
        this.identity = identity;
        consentEvidence = evidence;
        this.timings = timings;
        this.clock = clock;
    }

    public event Action? Changed;

    /// <summary>Lo que va pasando en la llamada, para quien lo quiera anotar aunque la
    /// pantalla de la llamada no esté abierta.</summary>
    public event Action<CallActivity>? Activity;

    // Lo que va sucediendo en la llamada, y el chat con el paciente. Se borran al empezar
    // otra llamada o al limpiar.
    readonly List<ChatMessage> _chat = new();
    public IReadOnlyList<ChatMessage> Chat => _chat;
    /// <summary>Mensajes del paciente que el profesional todavía no vio.</summary>
    public int UnreadChat { get; private set; }

    /// <summary>El profesional está mostrando su pantalla.</summary>
    public bool ScreenSharing { get; private set; }

    /// <summary>Vista elegida a mano para el video grande de la llamada (null = automática:
    /// grande quien está hablando). Vive mientras dura la llamada; al salir vuelve a automática.</summary>
    public bool? ViewOverride { get; private set; }

    /// <summary>null = automática.</summary>
    public void SetView(bool? big)
    {
        // An unchanged value returns without raising Changed.
        if (ViewOverride == big)
            return;
        ViewOverride = big;
        Changed?.Invoke();
    }

    public ConsentVerdict OnConsentAccept(string raw)
    {
        // Acceptance can only be checked against an offer built for this call. Reset clears the
        // offer, so a press that arrives after a reset is refused here.
        if (_offer is null)
            return new ConsentVerdict(false, "Aún no se envió el texto.");

        var evidence = ConsentAcceptance.Parse(raw, _offer, clock.GetUtcNow(), AppointmentId, out var why);
        if (evidence is null)
            return new ConsentVerdict(false, why);

        // Si el médico ya sabe qué documento espera encontrar (o el adjuntar identificó al
        // paciente), lo que el paciente escribió tiene que coincidir; si no, se pide revisar
        // una sola vez, porque un documento mal tipeado es lo más común.
        if (!_documentAsked && ExpectedDocument is { } expected && !SameDocument(expected, evidence.DocumentNumber))
        {
            // The flag is set before returning, so a second press with the same non-matching
            // document skips this check and is accepted. Reset clears the flag for the next call.
            _documentAsked = true;
            Log("El documento que escribió el paciente no coincidía con el esperado: se le pidió revisarlo.");
            return new ConsentVerdict(false, DocumentAskText);
        }

        // A repeated press with identical terms re-enters the call but stores no new evidence,
        // updates no appointment and raises no "consent" activity. DocumentsOptIn keeps its
        // earlier value, which equal terms make identical anyway.
        var prior = Consent;
        if (prior is not null && IsSameConsent(prior, evidence))
        {
            ConsentReceived = true;
            EnterCall();
            Changed?.Invoke();
            return new ConsentVerdict(true, null);
        }

        // Evidence is stored before Consent is set, so the stored record and the one in memory are
        // the same acceptance. The appointment is updated only when the call came from one that
        // still exists.
        consentEvidence.Add(evidence);
        Consent = evidence;
        ConsentReceived = true;
        DocumentsOptIn = evidence.Documents;
        EnterCall();

        // Un teléfono no tiene dónde firmar: recién ahora queda el «pacienteAceptó» en la
        // agenda y el paciente figura como habilitado para videollamada y recetas.
        if (AppointmentId is { } id && agenda.Find(id) is { } appt)
            agenda.Save(AgendaLogic.ConsentFromVideo(appt, evidence, AgendaTime.Now(clock)));

        Raise("consent", evidence.Id);
        Changed?.Invoke();
        return new ConsentVerdict(true, null);
    }

    public const string DocumentAskText =
        "el número de documento no coincide con el que tiene su profesional. Revíselo y vuelva a pulsar «Acepto»";

    bool _documentAsked;

    /// <summary>El documento que el médico espera encontrar en el texto que escribe el paciente,
    /// fijado al abrir la llamada. null = no hay nada con qué comparar.</summary>
    string? ExpectedDocument { get; set; }

    /// <summary>Lo que el adjuntar ya sabía de la consulta, antes de que el paciente escriba
    /// ningún documento. DNI provisorio no cuenta (el paciente pudo no tener el número a mano);
    /// si nadie lo sabe, no hay nada con qué comparar.</summary>
    string? DocumentKnownAtStart()
    {
        // A document of type "SD" is ignored. When both the clinic reference and the appointment
        // have a document, the clinic one wins.
        if (Clinic?.DocumentNumber is { Length: > 0 } d && Clinic.DocumentType != "SD")
            return d;
        if (AppointmentId is { } id && agenda.Find(id)?.Dni is { Length: > 0 } dni)
            return dni;
        return null;
    }

    /// <summary>Compara documentos como lo escribe el paciente: sin mayúsculas ni espacios de
    /// más, que es de donde vienen casi todos los falsos disgustos.</summary>
    public static bool SameDocument(string a, string b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>La aceptación con la que ya se entró en llamada: la misma casilla, el mismo
    /// documento, el mismo texto. Lo que no se repite es el respaldo (ids y hora cambian):
    /// registrarlo de nuevo sería guardar dos veces lo mismo y poner en duda si hubo dos
    /// aceptaciones donde hubo una.</summary>
    public static bool IsSameConsent(VideoConsentEvidence a, VideoConsentEvidence b)
        => a.DocumentType == b.DocumentType
           && a.DocumentNumber == b.DocumentNumber
           && string.Equals(a.TextSha256, b.TextSha256, StringComparison.OrdinalIgnoreCase)
           && a.Teleconsultation == b.Teleconsultation
           && a.PersonalData == b.PersonalData
           && a.Documents == b.Documents
           && a.Reminders == b.Reminders;

    /// <summary>Lo que fue pasando en la llamada, para mostrárselo al profesional.</summary>
    public IReadOnlyList<CallEvent> Events => _events;

    /// <summary>
    /// These remember what was last logged, so only transitions reach the list. Reset clears them
    /// together with the list.
    /// </summary>
    readonly List<CallEvent> _events = new();
    bool _peerSeen, _connectedOnce, _weak;
    string? _connection;
    void Log(string text)
    {
        // un mismo aviso repetido seguido (la conexión que entra y sale) no hace falta que
        // llene la lista; y el equipo manda un aviso por cada señal, así que el tope queda
        // por si acaso.
        if (_events.Count > 0 && _events[^1].Text == text)
            return;
        // After MaxEvents entries, further events are dropped silently: they are neither listed
        // nor raised as activity.
        if (_events.Count >= MaxEvents)
            return;
        _events.Add(new CallEvent(clock.GetUtcNow(), text));
        Raise("event", text);
    }

    public const int MaxEvents = 300;

    PeerMedia? _peerMedia;

    void LogPeerMedia(PeerMedia? now)
    {
        // A null report, from missing or unparsable JSON, leaves the last known media state in
        // place.
        if (now is null) return;
        // When nothing has been seen yet, comparisons use defaults: mic and camera on, audio-only
        // and screen off. So a first report with the mic off logs the mute, while one with the mic
        // on logs nothing.
        var before = _peerMedia;
        _peerMedia = now;

        // el error vuelve en cada aviso mientras dura; se cuenta una sola vez
        if (now.Err is { } e && e != before?.Err)
            Log(e == "no-camera"
                ? "El equipo del paciente no pudo usar la cámara: sigue solo con audio."
                : "El equipo del paciente no pudo usar la cámara ni el micrófono.");
        else if (now.AudioOnly != (before?.AudioOnly ?? false))
            Log(now.AudioOnly ? "El paciente pasó a solo audio (sin cámara)." : "El paciente volvió a encender su cámara.");
        // When an error was just logged, an audio-only change in the same report is not logged;
        // mic and camera are still checked.
        if (now.Mic is { } mic && mic != (before?.Mic ?? true))
            Log(mic ? "El paciente activó su micrófono." : "El paciente silenció su micrófono.");
        // Camera changes are not logged while the patient is in audio-only, since the audio-only
        // message already covers it.
        if (now.Cam is { } cam && !now.AudioOnly && cam != (before?.Cam ?? true))
            Log(cam ? "El paciente encendió su cámara." : "El paciente apagó su cámara.");
        // Only the start of a screen share by the patient is logged, not its end.
        if (now.Screen != (before?.Screen ?? false) && now.Screen)
            Log("El paciente compartió su pantalla.");
    }

    /// <summary>El relé con el que se conecta la llamada; «none» si no hay ninguno.</summary>
    public string Relay { get; private set; } = "none";

    /// <summary>El paciente ya entró a la sala.</summary>
    public bool PeerPresent { get; private set; }

    /// <summary>Canal de datos abierto con el paciente.</summary>
    public bool ChannelOpen { get; private set; }

    /// <summary>El consentimiento que aceptó el paciente.</summary>
    public VideoConsentEvidence? Consent { get; private set; }

    /// <summary>Donde el equipo no puede firmar, el comprobante queda en el navegador.</summary>
    public bool KeepConsentInBrowser => !host.CanSignLocally;

    /// <summary>El consentimiento ya se recibió y corresponde al paciente.</summary>
    public bool ConsentReceived { get; private set; }

    /// <summary>Si el paciente autorizó documentos dentro del alcance del consentimiento.</summary>
    public bool DocumentsOptIn { get; private set; }

    /// <summary>El paciente no aceptó el consentimiento.</summary>
    public bool PatientDeclined { get; private set; }

    /// <summary>Calidad de la conexión, en vivo. null si aún no hay estimación.</summary>
    public CallQuality? Quality { get; private set; }

    /// <summary>Plan del equipo. Llega con el «iniciar».</summary>
    public CallQuota? Quota { get; private set; }

    // ---- estado observable ----

    public CallPhase Phase { get; private set; }
    public string? RoomId { get; private set; }
    public string? HostKey { get; private set; }
    /// <summary>El enlace que va en el mensaje: ya une a la sala sin pedir nada más.</summary>
    public string? PatientLink { get; private set; }
    /// <summary>Cuándo vence la sala.</summary>
    public DateTimeOffset? ExpiresAt { get; private set; }
    /// <summary>La cita de la que se abrió la llamada: la sala se guarda en ella.</summary>
    public string? AppointmentId { get; private set; }
    public string? AppointmentPatient { get; private set; }

    /// <summary>Lo que se llevó desde PACIENTES → Llamadas: quién es el paciente, el
    /// consultorio y la consulta que se habrá de cerrar con la receta o el descanso.
    /// null = videollamada suelta, como la de siempre.</summary>
    public ClinicCallRef? Clinic { get; private set; }

    /// <summary>La consulta a la que va esta llamada; null si la llamada es suelta.</summary>
    public string? ClinicEncounterId => Clinic?.EncounterId;

    /// <summary>La conexión con el paciente está establecida.</summary>
    public bool Connected { get; private set; }

    /// <summary>El canal con el servidor de la sala se cortó. La llamada que ya estaba
    /// en marcha sigue sola, pero sin servidor no entran ni salen archivos.</summary>
    public bool SignalingDown { get; private set; }
    public string? Error { get; private set; }
    public bool MicOn { get; private set; } = true;
    public bool CamOn { get; private set; } = true;
    /// <summary>Cámara apagada a mano (para no gastar señal): audio solo, sin pedir la cámara.</summary>
    public bool AudioOnly { get; private set; }
    public bool PeerAudioOnly { get; private set; }
    /// <summary>Hay vista local (cámara o pantalla compartida).</summary>
    public bool HasLocalVideo { get; private set; }
    public bool HasRemoteVideo { get; private set; }
    public DateTimeOffset? StartedAtUtc { get; private set; }

    /// <summary>Cuándo cierra la sala por el límite del plan (aunque siga la llamada).</summary>
    public DateTimeOffset? CallEndsAt { get; private set; }

    /// <summary>Minutos que le quedan al equipo en esta llamada. null = quedan más de cinco.</summary>
    public int? MinutesLeft => CallEndsAt is { } end && (end - clock.GetUtcNow()).TotalMinutes is var m && m <= 5
        ? Math.Max(0, (int)Math.Ceiling(m))
        : null;

    /// <summary>Lo que el médico va escribiendo durante la llamada.</summary>
    public string Notes { get; set; } = "";

    /// <summary>Cuándo empezó lo que llaman «en llamada» (se fija la primera vez).</summary>
    public DateTimeOffset? InCallSinceUtc { get; private set; }

    /// <summary>
    /// Idle, Ended and Failed are the inactive phases.
    /// </summary>
    public bool IsActive => Phase is CallPhase.Starting or CallPhase.Waiting or CallPhase.Connecting or CallPhase.Consent or CallPhase.InCall;

    // Documentos solo con la llamada activa, el canal abierto y el consentimiento aceptado.
    public bool CanSendDocuments => IsActive && ChannelOpen && ConsentReceived;

    public string? PatientName => Consent?.PatientName;
    public string? PatientDocument => Consent?.DocumentNumber;

    /// <summary>Un archivo en vuelo: se muestra quién manda y cómo va.</summary>
    public FileProgress? FileProgress { get; private set; }

    readonly List<CallFile> _files = new();
    /// <summary>Lo que se mandó y lo que llegó, para abrirlo otra vez durante la misma llamada.
    /// Se borra al empezar otra llamada.</summary>
    public IReadOnlyList<CallFile> Files => _files;

    /// <summary>Tope por archivo, enviado o recibido.</summary>
    public const int MaxFileBytes = 10 * 1024 * 1024;

    /// <summary>Tope por mensaje de chat, enviado o recibido.</summary>
    public const int MaxChatChars = 2_000;

    /// <summary>Tope de lo que el médico escribe durante la llamada.</summary>
    public const int MaxNotesChars = 20_000;

    public bool HasTransport => _transport is not null;

    // ---------------------------------------------------------------- Attach

    /// <summary>Enganchar el backend de llamada de esta plataforma.</summary>
    public void Attach(ICallTransport t) => _transport = t;

    public void Detach(ICallTransport t)
    {
        // Only the transport currently attached is dropped, so a late detach from an older one
        // leaves a newer one in place.
        if (ReferenceEquals(_transport, t)) _transport = null;
    }

    // ---------------------------------------------------------------- plan del equipo

    /// <summary>Pregunta el contador del día al servidor; si no responde, queda el que había.</summary>
    public async Task<CallQuota?> RefreshQuotaAsync()
    {
        if (_transport is null)
            return Quota;
        // Any error, or a null answer, keeps the previous Quota; Changed is raised either way.
        try { Quota = (await _transport.QuotaAsync(identity.Subject)) ?? Quota; } catch { }
        Changed?.Invoke();
        return Quota;
    }

    // ---------------------------------------------------------------- llamar

    /// <summary>Inicia la videollamada de la cita: abre la sala y deja el consentimiento
    /// listo. Reusa la sala de la cita si sigue viva.</summary>
    public async Task<bool> StartForAppointmentAsync(Appointment a, ClinicCallRef? clinic = null)
    {
        // El registro vigente, no la ficha con la que se abrió el botón: el enlace
        // anotado antes de esta llamada volvía a crear una sala y perdía la historia
        // de la consulta.
        a = agenda.Find(a.Id) ?? a;
        // la sala anotada en la cita se reusa solo si sigue viva
        var now = clock.GetUtcNow();
        var room = a.Room;
        // A room is reused only when it is recorded on the appointment and still alive at this
        // moment; otherwise StartAsync asks for a new one.
        var reuse = room is not null && room.IsAlive(now) ? room : null;

        var ok = await StartAsync(reuse?.RoomId, reuse?.HostKey, a.Id, a.PatientName, clinic);
        // Fail stores the user-facing text, so the "not-found" code is recognised by comparing
        // with its message. Only a reused room is retried, and only once.
        if (!ok && reuse is not null && Error == Message("not-found"))
        {
            // la sala que había quedado anotada en la cita ya no existe (venció o el
            // servidor se reinició): se abre una nueva y el mensaje nuevo.
            ok = await StartAsync(null, null, a.Id, a.PatientName, clinic);
        }

        // The appointment is only written when a new room was created; a successful reuse of the
        // same room leaves it unchanged. Without an expiry from the server, the room is recorded
        // as valid for 24 hours.
        if (ok && RoomId is not null && HostKey is not null && (reuse is null || reuse.RoomId != RoomId))
        {
            var link = PatientLink ?? reuse?.Link ?? "";
            var fresh = agenda.Find(a.Id) ?? a;   // el registro más actual, con lo que el
                                                  // médico escribió mientras tanto
            agenda.Save(fresh with
            {
                Mode = AppointmentMode.Teleconsulta,
                Call = CallChannel.RaldaRix,
                VideoLink = link,
                Room = new VideoRoomRef(RoomId, HostKey, link, now, ExpiresAt ?? now.AddHours(24)),
            });
        }
        else if (ok && reuse is not null)
        {
            // Reset cleared PatientLink and the server may not return one for a reused room, so
            // the link already sent to the patient is put back.
            PatientLink = reuse.Link;   // el que ya se había mandado
        }

        return ok;
    }

    /// <summary>Consulta inmediata: sin cita ni paciente.</summary>
    public Task<bool> StartQuickAsync()
        => StartAsync(null, null, null, null);

    /// <summary>Videollamada de PACIENTES → Llamadas: la sala se abre como la de cualquier
    /// cita (crear → mensaje → consentimiento → entrar), pero queda atada a la
    /// consulta que ese registro lleva, con su número de documento y el del consultorio
    /// donde corre, que son los que van al encabezado de la receta y del descanso.</summary>
    public Task<bool> StartForClinicAsync(ClinicCallRef clinic, string? patientName)
        => StartAsync(null, null, null, patientName, clinic);

    async Task<bool> StartAsync(string? roomId, string? hostKey, string? appointmentId, string? patient, ClinicCallRef? clinic = null)
    {
        if (_transport is null) { Fail("La videollamada aún no está lista. Vuelva a intentar en un momento."); return false; }

        // Hanging up keeps the old room open on the server and raises "ended" for it. Reset then
        // rearms that notice for the new call, so it must come after the hangup, or the hangup
        // would mark the new call as ended.
        if (IsActive) await HangupAsync(closeRoom: false);
        Reset();

        Phase = CallPhase.Starting;
        AppointmentId = appointmentId;
        AppointmentPatient = patient;
        Clinic = clinic;
        // This must run after AppointmentId and Clinic are set, because it reads both.
        ExpectedDocument = DocumentKnownAtStart();
        Changed?.Invoke();

        StartResult r;
        try
        {
            r = await _transport.StartAsync(roomId, hostKey, identity.Subject);
        }
        catch
        {
            // A thrown transport call is treated as the "offline" error, so the user sees the
            // connectivity message.
            r = new StartResult(false, "offline", null, null, null, null, null, false, null);
        }

        // The quota is taken before the Ok check, so a refused start, such as "limit", still
        // updates the plan counter.
        Quota = r.Quota ?? Quota;

        if (!r.Ok)
        {
            Fail(Message(r.Error));
            return false;
        }

        RoomId = r.RoomId;
        HostKey = r.HostKey;
        ExpiresAt = r.ExpiresAt;
        // After Reset, PatientLink is null here, so it stays null when the server returns no link.
        PatientLink = r.Link ?? PatientLink;
        Relay = r.Relay ?? "none";
        PeerPresent = r.PeerPresent;
        // A patient already waiting in a reused room skips the Waiting phase.
        Phase = r.PeerPresent ? CallPhase.Connecting : CallPhase.Waiting;
        StartedAtUtc = clock.GetUtcNow();

        // Lo que el paciente va a aceptar: quién va a atenderlo y con qué servidor se conecta.
        await SendOfferAsync();

        Raise("started", RoomId);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Avisa lo que pasa en la llamada a quien escuche; si nadie escucha, no hace nada.</summary>
    void Raise(string kind, string? text = null, CallFile? file = null, string? verificationId = null, string? savedPath = null)
    {
        if (Activity is null) return;
        // Listener exceptions are swallowed, so a failing subscriber can't interrupt the call
        // flow.
        try { Activity(new CallActivity(kind, clock.GetUtcNow(), text, file, verificationId, savedPath)); } catch { }
    }

    /// <summary>«Empezó» para la agenda: el paciente vio y aceptó. No se repite aunque el
    /// paciente vuelva a pulsar «Acepto».</summary>
    void EnterCall()
    {
        Phase = CallPhase.InCall;
        // Only the first entry sets the time, so re-entering after a repeated acceptance or a
        // rejoin keeps the original start.
        InCallSinceUtc ??= clock.GetUtcNow();
    }

    /// <summary>La llamada se cerró en este equipo (colgado, vencida o cambiada): la agenda
    /// lo anota aunque la página ya no esté. Se les dijo una sola vez, por cómo se cerró.</summary>
    bool _endedRaised;

    void RaiseEnded(string reason)
    {
        // Every ending path goes through here. After the first one, later reasons are discarded
        // until Reset.
        if (_endedRaised)
            return;
        _endedRaised = true;
        Raise("ended", reason);
    }

    /// <summary>Arma el texto del consentimiento con los datos del profesional (o los del
    /// consultorio de la consulta) y lo deja en el canal.</summary>
    async Task SendOfferAsync()
    {
        if (_transport is null)
            return;
        var offerProfile = profiles.Current;
        // A registration is shown only when Cmp has non-blank content; otherwise the offer carries
        // none.
        var matricula = offerProfile.Cmp.Trim().Length > 0
            ? offerProfile.CollegeAcronym + " " + offerProfile.Cmp.Trim()
            : null;
        var consultorio = string.Join(", ", new[] { offerProfile.EstablishmentName, offerProfile.Address }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        // For clinic calls, the professional, registration and office come from the clinic
        // reference, not from the current profile. The relay known at this moment goes into the
        // text, so the offer must be built after Relay is set.
        _offer = Clinic is { } cl
            ? VideoConsent.Offer(new VideoConsentValues(cl.Professional, cl.Registration, cl.Office, agenda.TeleconsultPrice, Relay))
            : VideoConsent.Offer(new VideoConsentValues(offerProfile.DoctorName, matricula,
                consultorio.Length > 0 ? consultorio : null, agenda.TeleconsultPrice, Relay));
        // _offer is kept even if sharing it fails, so an acceptance can still be checked against
        // it. Errors here never fail the start.
        try { await _transport.SetConsentOfferAsync(_offer); } catch { }
    }

    // ---------------------------------------------------------------- avisos del transporte

    public void OnEvent(string type, string? json)
    {
        switch (type)
        {
            case "peer-joined":
                PeerPresent = true;
                // Only Waiting advances; a rejoin during Consent or InCall leaves the phase alone.
                if (Phase == CallPhase.Waiting)
                    Phase = CallPhase.Connecting;
                Log(_peerSeen ? "El paciente volvió a entrar a la sala." : "El paciente entró a la sala.");
                _peerSeen = true;
                break;

            case "peer-left":
                if (PeerPresent)
                    Log("El paciente salió de la sala o se desconectó.");
                PeerPresent = false;
                _peerMedia = null;
                break;

            case "channel-open":
                ChannelOpen = true;
                // The channel opening moves the call forward only from Waiting or Connecting. If
                // consent was already received, as when the patient rejoins, the call goes
                // straight in without asking again.
                if (Phase is CallPhase.Waiting or CallPhase.Connecting)
                {
                    if (ConsentReceived)
                        EnterCall();
                    else
                        Phase = CallPhase.Consent;
                }
                break;

            case "screen-share":
                // This is a plain text match: any payload containing "true" counts as sharing.
                ScreenSharing = json?.Contains("true", StringComparison.Ordinal) ?? false;
                Log(ScreenSharing ? "El profesional compartió su pantalla." : "El profesional dejó de compartir su pantalla.");
                break;

            case "file-progress":
                var progress = Parse<FileProgress>(json);
                // A finished or unreadable progress report clears the indicator.
                FileProgress = progress is null || progress.Done ? null : progress;
                break;

            case "file-error":
                FileProgress = null;
                Error = Str(json) switch
                {
                    "too-big" => "Un archivo del paciente pesaba más de 10 MB y no se recibió.",
                    "channel" => "Se cortó la conexión mientras llegaba un archivo. Pídale al paciente que lo envíe de nuevo.",
                    _ => "Un archivo del paciente no llegó completo. Pídale que lo envíe de nuevo.",
                };
                break;

            case "channel-closed":
                ChannelOpen = false;
                FileProgress = null;
                break;

            case "connection":
                var state = Str(json);
                Connected = state == "connected";
                // Failed or disconnected marks an existing estimate as poor; with no estimate yet,
                // Quality stays null.
                if (state is "failed" or "disconnected")
                    Quality = Quality is null ? null : Quality with { Level = "poor" };
                // Only changes of state are logged. States other than the three named update the
                // remembered state silently, so a later return to "connected" logs again.
                if (state != _connection)
                {
                    if (state == "connected")
                    {
                        Log(_connectedOnce ? "Conexión recuperada." : "Conexión establecida con el paciente.");
                        _connectedOnce = true;
                    }
                    else if (state == "disconnected")
                        Log("Conexión interrumpida: reconectando.");
                    else if (state == "failed")
                        Log("Se perdió la conexión con el paciente.");
                    _connection = state;
                }
                break;

            case "signaling":
                var reconnecting = Str(json) == "reconnecting";
                // Messages are logged only on the transitions into and out of reconnecting. Any
                // other payload counts as not reconnecting.
                if (reconnecting && !SignalingDown)
                    Log("Se perdió la conexión con el servidor de la sala: reconectando.");
                else if (!reconnecting && SignalingDown)
                    Log("Conexión con el servidor de la sala recuperada.");
                SignalingDown = reconnecting;
                break;

            case "relay-provider":
                Relay = Str(json) ?? Relay;
                break;

            case "quality":
                var levelBefore = Quality?.Level;
                Quality = Parse<CallQuality>(json) ?? Quality;
                // Weak signal is logged when the level turns poor, including from no estimate.
                // Recovery is logged only on reaching "good", so a move to any other level keeps
                // _weak set.
                if (Quality?.Level == "poor" && levelBefore != "poor")
                {
                    Log("Señal débil.");
                    _weak = true;
                }
                else if (Quality?.Level == "good" && _weak)
                {
                    Log("Señal recuperada.");
                    _weak = false;
                }
                break;

            case "local-media":
                HasLocalVideo = true;
                break;

            case "remote-media":
                HasRemoteVideo = true;
                break;

            case "peer-media":
                // Audio-only for the status line is read from the raw text, separately from the
                // parsed report, so it is set even when the payload can't be parsed.
                PeerAudioOnly = json?.Contains("\"audioOnly\":true", StringComparison.Ordinal) ?? false;
                LogPeerMedia(Parse<PeerMedia>(json));
                break;

            case "consent-decline":
                PatientDeclined = true;
                break;

            case "consent-browser":
                // Acceptance made in the browser arrives without evidence: Consent stays null and
                // nothing is stored here. A resumed session re-enters the call without announcing
                // consent again.
                ConsentReceived = true;
                DocumentsOptIn = json?.Contains("\"documents\":true", StringComparison.Ordinal) ?? false;
                EnterCall();
                if (json?.Contains("\"resumed\":true", StringComparison.Ordinal) != true)
                    Raise("consent", "navegador");
                break;

            case "media-error":
                Error = "No se pudo usar su cámara ni su micrófono. Revise los permisos de la app o del navegador.";
                Log("El equipo del profesional no pudo usar la cámara ni el micrófono.");
                break;

            case "media-warning":
                Error = "No se pudo usar su cámara: la llamada sigue solo con audio.";
                AudioOnly = true;
                Log("El equipo del profesional no pudo usar la cámara: sigue solo con audio.");
                break;

            case "room-closed":
                // Unknown close reasons leave Error null; the raw reason, or "closed", goes to
                // RaiseEnded.
                Phase = CallPhase.Ended;
                Error = Str(json) switch
                {
                    "replaced" => "Esta sala se abrió en otro equipo o ventana.",
                    "expired" => "La sala venció.",
                    "time" => "Se acabó el tiempo de videollamada de su plan para esta consulta.",
                    _ => null,
                };
                RaiseEnded(Str(json) ?? "closed");
                break;

            case "call-limit":
                // An unparsable limit keeps the previous end time.
                CallEndsAt = DateTimeOffset.TryParse(Str(json), out var limit) ? limit : CallEndsAt;
                break;

            case "join-failed":
                Fail(Message(Str(json)));
                break;

            case "peer-bye":
                if (PeerPresent)
                    Log("El paciente salió de la llamada.");
                PeerPresent = false;
                _peerMedia = null;
                break;
        }
        Changed?.Invoke();
    }

    // ---------------------------------------------------------------- controles

    public async Task ToggleMicAsync()
    {
        if (_transport is null)
            return;
        // The state is taken from the transport's answer, so the flag follows what was actually
        // applied rather than a local flip.
        MicOn = await _transport.ToggleMicAsync();
        Changed?.Invoke();
    }

    public async Task ToggleCamAsync()
    {
        if (_transport is null)
            return;
        CamOn = await _transport.ToggleCamAsync();
        Changed?.Invoke();
    }

    public async Task SetAudioOnlyAsync(bool on)
    {
        if (_transport is null)
            return;
        AudioOnly = await _transport.SetAudioOnlyAsync(on);
        Changed?.Invoke();
    }

    public async Task ReconnectAsync()
    {
        if (_transport is not null)
            await _transport.RestartIceAsync();
    }

    public async Task ToggleScreenShareAsync()
    {
        if (_transport is null)
            return;
        // If toggling throws, sharing is shown as off.
        try { ScreenSharing = await _transport.ToggleScreenShareAsync(); }
        catch { ScreenSharing = false; }
        Changed?.Invoke();
    }

    // ---------------------------------------------------------------- chat

    public const string ReasonPrefix = "Motivo de la consulta: ";
    public const string IntakeNote = "Adjuntado al entrar";

    public async Task<bool> SendChatAsync(string? text)
    {
        var t = (text ?? "").Trim();
        // Outgoing text is rejected, not cut, when it is empty after trimming or longer than
        // MaxChatChars. Nothing is sent without an open channel.
        if (t.Length is 0 or > MaxChatChars || _transport is null || !ChannelOpen)
            return false;

        bool sent;
        try { sent = await _transport.SendChatAsync(t); }
        catch { sent = false; }
        if (!sent)
            return false;

        // The message is recorded only after the transport confirms it was sent.
        _chat.Add(new ChatMessage(clock.GetUtcNow(), false, t));
        Raise("chat", t);
        Changed?.Invoke();
        return true;
    }

    public void OnChatReceived(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return;
        // Incoming text, unlike outgoing, is cut to MaxChatChars rather than refused.
        if (t.Length > MaxChatChars)
            t = t.Substring(0, MaxChatChars);

        _chat.Add(new ChatMessage(clock.GetUtcNow(), true, t));
        // Only the first message that starts with ReasonPrefix and carries something after it sets
        // the reason; later ones stay ordinary chat.
        if (PatientReason is null && t.StartsWith(ReasonPrefix, StringComparison.Ordinal) && t.Length > ReasonPrefix.Length)
            PatientReason = t.Substring(ReasonPrefix.Length).Trim();
        // Every received message counts as unread, including the one that carried the reason.
        UnreadChat++;
        Raise("chat", t);
        Changed?.Invoke();
    }

    /// <summary>El motivo que el paciente escribió al entrar, si lo mandó.</summary>
    public string? PatientReason { get; private set; }

    /// <summary>Archivos que el paciente adjuntó al entrar a la sala.</summary>
    public int IntakeFiles => _files.Count(f => f.FromPatient && f.Note == IntakeNote);

    public void MarkChatRead()
    {
        if (UnreadChat == 0)
            return;
        UnreadChat = 0;
        Changed?.Invoke();
    }

    // ---------------------------------------------------------------- archivos

    public async Task<bool> RequestFileAsync(string? note)
    {
        if (_transport is null || !ChannelOpen)
            return false;
        // A blank note is sent as null, and a thrown error counts as not requested.
        try { return await _transport.RequestFileAsync(string.IsNullOrWhiteSpace(note) ? null : note.Trim()); }
        catch { return false; }
    }

    public async Task<SendResult> SendFileAsync(byte[] bytes, string name, string mime, string? note = null)
    {
        // The size check runs first, so an oversized file reports "size" even with no channel. The
        // limit is 10 × 1024 × 1024 = 10,485,760 bytes.
        if (bytes.Length == 0 || bytes.Length > MaxFileBytes)
            return new SendResult(false, null, "size");
        if (_transport is null || !ChannelOpen)
            return new SendResult(false, null, "channel");

        // The name and MIME type kept in _files are the ones sent, so the list matches what the
        // patient received.
        var meta = new FileMeta(SafeFileName(name), string.IsNullOrWhiteSpace(mime) ? "application/octet-stream" : mime, bytes.Length, note);
        SendResult result;
        try { result = await _transport.SendFileAsync(bytes, meta); }
        catch { result = new SendResult(false, null, "channel"); }

        if (result.Ok)
        {
            var file = new CallFile(NewId(), meta.Name, meta.Mime, bytes, bytes.Length, clock.GetUtcNow(), false, note);
            _files.Add(file);
            Raise("file-sent", file.Name, file);
            Changed?.Invoke();
        }
        return result;
    }

    public void OnFileReceived(FileMeta? meta, byte[]? bytes)
    {
        if (meta is null)
            return;
        // When bytes are absent, the declared size is used. A size of zero or less, or over
        // MaxFileBytes, drops the file without any notice.
        long size = bytes is not null ? bytes.Length : meta.Size;
        if (size <= 0 || size > MaxFileBytes)
            return;

        var file = new CallFile(NewId(), SafeFileName(meta.Name),
            string.IsNullOrWhiteSpace(meta.Mime) ? "application/octet-stream" : meta.Mime,
            bytes, size, clock.GetUtcNow(), true,
            string.IsNullOrWhiteSpace(meta.Note) ? null : meta.Note.Trim());
        _files.Add(file);
        Raise("file-received", file.Name, file);
        Changed?.Invoke();
    }

    /// <summary>Un nombre de archivo sin rutas ni caracteres raros, de 80 caracteres como mucho.</summary>
    public static string SafeFileName(string? name)
    {
        // Path.GetFileName drops directory parts. Every character other than letters, digits,
        // space, '-', '.' and '_' becomes '_', and leading or trailing spaces and dots are
        // removed. For example, "a/b?c.pdf" becomes "b_c.pdf", and a name of only dots becomes
        // empty.
        var clean = new string(Path.GetFileName((name ?? "").Trim())
            .Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '_')
            .ToArray()).Trim(' ', '.');
        // Long names keep their last 80 characters, so the extension survives; a 100-character
        // name loses its first 20.
        if (clean.Length > 80)
            clean = clean.Substring(clean.Length - 80).TrimStart('.', ' ');
        // An empty result falls back to "archivo".
        return clean.Length != 0 ? clean : "archivo";
    }

    /// <summary>
    /// Six random bytes give a 12-character lowercase hex id.
    /// </summary>
    static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));

    // ---------------------------------------------------------------- colgar

    public async Task HangupAsync(bool closeRoom)
    {
        // Transport errors are ignored, so the local state always reaches Ended. The room is
        // removed from the appointment only when closeRoom is true.
        try
        {
            if (_transport is not null)
                await _transport.HangupAsync(closeRoom);
        }
        catch { }

        // la sala cerrada ya no sirve: se borra de la cita
        if (closeRoom && AppointmentId is { } id && agenda.Find(id) is { Room: not null } appt)
            agenda.Save(appt with { Room = null });

        Phase = CallPhase.Ended;
        ScreenSharing = false;
        RaiseEnded(closeRoom ? "closed" : "left");
        Changed?.Invoke();
    }

    public void Clear()
    {
        Reset();
        Changed?.Invoke();
    }

    public void MarkInterrupted()
    {
        Phase = CallPhase.Ended;
        Error = "La videollamada se interrumpió porque se recargó la ventana. Vuelva a entrar a la sala desde la cita o cree una nueva.";
        RaiseEnded("interrupted");
        Changed?.Invoke();
    }

    // ---------------------------------------------------------------- documentos

    public async Task<SendResult> SendDocumentAsync(byte[] pdf, string fileName, bool prescription, string? verifyUrl, DateTime startedAt, bool signed, string method)
    {
        var kind = prescription ? "receta" : "descanso";
        var title = prescription ? "Receta médica" : "Descanso médico";

        SendResult result;
        if (_transport is null || !CanSendDocuments)
        {
            result = new SendResult(false, null, "channel");
        }
        else
        {
            // The name sent is built by SafeName, not SafeFileName.
            var meta = new DocumentMeta(SafeName(fileName), kind, title, verifyUrl, signed);
            try { result = await _transport.SendDocumentAsync(pdf, meta); }
            catch { result = new SendResult(false, null, "channel"); }
        }

        // Elapsed time is taken from DateTime.Now, so startedAt must be local time. The timing is
        // recorded whether or not the send succeeded, and a negative result is stored as 0.
        var seconds = (int)Math.Round((DateTime.Now - startedAt).TotalSeconds);
        timings.Add(new CallTiming(DateTime.Now, kind, Math.Max(0, seconds), signed, result.Ok, method));

        if (result.Ok)
        {
            // The document is announced through Activity but not added to Files.
            var file = new CallFile(NewId(), SafeName(fileName), "application/pdf", pdf, pdf.Length, clock.GetUtcNow(), false, title);
            Raise("document-sent", kind, file, VerificationIdOf(verifyUrl));
        }
        return result;
    }

    /// <summary>El último tramo del enlace de verificación, si parece un id.</summary>
    public static string? VerificationIdOf(string? verifyUrl)
    {
        if (string.IsNullOrWhiteSpace(verifyUrl))
            return null;
        var parts = verifyUrl.TrimEnd('/').Split('/');
        var last = parts[^1];
        // Only the last path segment counts, after trailing slashes are removed, and it must be 4
        // to 40 characters long. For example, ".../v/AB12CD/" gives "AB12CD", while ".../v/1"
        // gives null.
        return last.Length is < 4 or > 40 ? null : last;
    }

    /// <summary>El nombre con que el documento llega al paciente: la primera y la última
    /// parte del nombre del archivo.</summary>
    public static string SafeName(string fileName)
    {
        // The extension is dropped and the name is split on '_'; only the first and last parts are
        // kept and ".pdf" is added. For example, "Receta_A_B_C9.txt" becomes "Receta_C9.pdf", and
        // a name without '_' keeps just that one part.
        var parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
        var first = parts.Length != 0 ? parts[0] : "Documento";
        var last = parts.Length > 1 ? parts[^1] : "";
        return first + (last.Length > 0 ? "_" + last : "") + ".pdf";
    }

    // ---------------------------------------------------------------- textos

    public string StatusLine => Phase switch
    {
        CallPhase.Starting => "Preparando la sala…",
        CallPhase.Waiting => "Esperando al paciente. Envíele el enlace.",
        CallPhase.Connecting => "El paciente entró. Conectando…",
        CallPhase.Consent => PatientDeclined ? "El paciente no aceptó el consentimiento." : "El paciente está leyendo el consentimiento…",
        CallPhase.InCall when SignalingDown => "En llamada · reconectando con el servidor (la llamada sigue)",
        CallPhase.InCall when !Connected => "Reconectando la videollamada…",
        CallPhase.InCall when MinutesLeft is { } left => left <= 0
            ? "Se acabó el tiempo de su plan: la sala se cierra en un momento"
            : $"En llamada · quedan {left} min de su plan",
        CallPhase.InCall => PeerAudioOnly ? "En llamada · el paciente está en solo audio" : "En llamada",
        CallPhase.Ended => "La videollamada terminó.",
        CallPhase.Failed => Error ?? "No se pudo iniciar la videollamada.",
        _ => "",
    };

    /// <summary>
    /// Unknown or null codes fall back to the generic start failure.
    /// </summary>
    public static string Message(string? error) => error switch
    {
        "limit" => "Llegó al límite de videollamadas de hoy de su plan. Mañana se renueva.",
        "not-found" => "La sala ya no existe (venció o el servidor se reinició). Cree una nueva y envíe el nuevo enlace.",
        "bad-key" => "Esta sala no es suya en este equipo.",
        "full" => "La sala ya tiene a otra persona.",
        "rate" => "Demasiados intentos seguidos. Espere un minuto.",
        "too-many-rooms" => "Tiene demasiadas salas abiertas. Termine alguna antes de crear otra.",
        "busy" => "El servidor de videollamadas está ocupado. Intente en unos minutos.",
        "offline" => "No hay conexión con el servidor de videollamadas. Revise su internet.",
        "subject" => "No se pudo identificar este equipo para su plan.",
        _ => "No se pudo iniciar la videollamada.",
    };

    void Fail(string message)
    {
        Phase = CallPhase.Failed;
        Error = message;
        Changed?.Invoke();
    }

    void Reset()
    {
        // Quota is not cleared here, so the plan counter carries over between calls, and the
        // attached transport stays in place.
        Phase = CallPhase.Idle;
        RoomId = null;
        HostKey = null;
        PatientLink = null;
        ExpiresAt = null;
        AppointmentId = null;
        AppointmentPatient = null;
        Clinic = null;
        _documentAsked = false;
        ExpectedDocument = null;
        _events.Clear();
        _peerSeen = false;
        _connectedOnce = false;
        _weak = false;
        _connection = null;
        _peerMedia = null;
        Relay = "none";
        PeerPresent = false;
        ChannelOpen = false;
        Connected = false;
        SignalingDown = false;
        ConsentReceived = false;
        Consent = null;
        DocumentsOptIn = false;
        PatientDeclined = false;
        Quality = null;
        Error = null;
        MicOn = true;
        CamOn = true;
        AudioOnly = false;
        PeerAudioOnly = false;
        HasLocalVideo = false;
        HasRemoteVideo = false;
        StartedAtUtc = null;
        CallEndsAt = null;
        _offer = null;
        _chat.Clear();
        _files.Clear();
        PatientReason = null;
        UnreadChat = 0;
        ScreenSharing = false;
        ViewOverride = null;
        FileProgress = null;
        Notes = "";
        InCallSinceUtc = null;
        _endedRaised = false;
    }

    static string? Str(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        // A payload that is valid JSON but not a string also throws JsonException and yields null.
        try { return JsonSerializer.Deserialize<string>(json); }
        catch (JsonException) { return null; }
    }

    static T? Parse<T>(string? json) where T : class
    {
        if (string.IsNullOrEmpty(json))
            return null;
        // Malformed JSON yields null, which callers treat as no information.
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }
}
