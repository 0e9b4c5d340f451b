namespace RaldaRix.Core.Agenda;

using System.Security.Cryptography;

/// <summary>
/// The scheduling entity of the practice: who, when, how and with whom, plus
/// the logistical lifecycle and the progress of the messages announcing it. Immutable —
/// every change is a new record with the result of the domain rules.
/// <para>
/// Domain invariants (kept by the domain transitions):
/// <list type="bullet">
/// <item><description><c>Id</c> is a unique random identifier; <c>CreatedAt</c> does not change.</description></item>
/// <item><description><c>PatientName</c> and <c>Start</c> are required; duration is positive.</description></item>
/// <item><description>If <c>Status = Cancelada</c>, there was a reason; if <c>Status = Confirmada</c>,
/// the declared channels were delivered. The appointment is the source of truth; networks are a transport.</description></item>
/// </list>
/// </para>
/// </summary>
public sealed record Appointment
{
    /// <summary>Durations offered by the UI, in minutes.</summary>
    public static readonly int[] Durations = [15, 20, 30, 45, 60];
    /// <summary>
    /// Used as the initializer of DurationMinutes. 30 is also one of the Durations, so a new
    /// appointment matches an offered choice.
    /// </summary>
    public const int DefaultDuration = 30;

    /// <summary>
    /// NewId fills it with 8 random bytes, which give 16 lowercase hex characters.
    /// </summary>
    public required string Id { get; init; }
    public required string PatientName { get; init; }
    /// <summary>Phone for WhatsApp. Required for reminders by WhatsApp.</summary>
    public string? Phone { get; init; }
    /// <summary>Email. Required for reminders by email.</summary>
    public string? Email { get; init; }
    /// <summary>Optional internal clinical identifier; nothing syntheses or validates it.</summary>
    public string? Dni { get; init; }
    /// <summary>Start of the appointment in local time.</summary>
    public required DateTime Start { get; init; }
    /// <summary>
    /// End adds this value as it stands. 0 makes End equal Start, and a negative value puts End
    /// before Start.
    /// </summary>
    public int DurationMinutes { get; init; } = DefaultDuration;
    /// <summary>
    /// Call keeps its WhatsApp default even for office visits. IsWhatsAppCall and IsRaldaRixCall
    /// look at Call only when Mode is Teleconsulta.
    /// </summary>
    public AppointmentMode Mode { get; init; } = AppointmentMode.Consultorio;
    /// <summary>Office address; only for <see cref="AppointmentMode.Consultorio"/>.</summary>
    public string? Place { get; init; }
    /// <summary>Teleconsultation call channel.</summary>
    public CallChannel Call { get; init; } = CallChannel.WhatsApp;
    /// <summary>
    /// The call link: what the patient opens to join. It is the WhatsApp Video/Voice
    /// link or the RaldaRix meeting link. It travels in the message (there is no way to
    /// block it), so it must not be re-sent after deleting the telemedicine user.
    /// </summary>
    public string? VideoLink { get; init; }
    /// <summary>
    /// Reference to the RaldaRix room that hosts the call when it goes through the platform;
    /// <see langword="null"/> if <see cref="Call"/> is WhatsApp or the room no longer exists.
    /// </summary>
    public VideoRoomRef? Room { get; init; }
    /// <summary>Informed consent proof; null while missing.</summary>
    public ConsentRecord? Consent { get; init; }
    /// <summary>
    /// Timestamp of explicit confirmation that the teleconsultation started without
    /// accredited consent within the emergency exception. Note: this does NOT
    /// verify the documentary consent of the process; only the explicit ruling
    /// by the teleconsultation. Auditable; null if that exception was not used.
    /// </summary>
    public DateTime? EmergencyWithoutConsentAt { get; init; }
    /// <summary>Explicit consent to receive reminders.</summary>
    public bool RemindersOptIn { get; init; }
    public DateTime? RemindersOptInAt { get; init; }
    /// <summary>Explicit consent to send documents via WhatsApp.</summary>
    public bool DocumentsOptIn { get; init; }
    public DateTime? DocumentsOptInAt { get; init; }
    /// <summary>Private note of the professional; never travels in the messages. For the partner: subject's identifier, record number, address…</summary>
    public string? PrivateNote { get; init; }
    /// <summary>
    /// New records start as Programada, which IsOpen counts as open.
    /// </summary>
    public AppointmentStatus Status { get; init; } = AppointmentStatus.Programada;
    /// <summary>Progress of each announcement channel.</summary>
    public IReadOnlyList<ReminderEntry> Reminders { get; init; } = Array.Empty<ReminderEntry>();
    /// <summary>
    /// Logical version of the record. Each lifecycle transition — including status changes
    /// with the same content — increments it by 1; it never goes backwards and makes
    /// the equality between snapshots insufficient evidence of change. The store uses it as
    /// an update guard: every write checks that the revision still present in the file is
    /// the one the caller read.
    /// </summary>
    public int Revision { get; init; }
    /// <summary>
    /// Left unset, it stays DateTime.MinValue, because this declaration gives it no initializer.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// Data required to work this procedure as a telemedicine one of a partner installation: the
    /// pair of identifiers (subject and user), the display names and the entry reference. Partner
    /// scheduling sets it; it stays <see langword="null"/> in any other installation, where
    /// reading the agenda never requires these identifiers.
    /// </summary>
    public AppointmentClinic? Clinic { get; init; }
    /// <summary>Whether this appointment came from a partner call — it carries
    /// <see cref="Clinic"/> data.</summary>
    public bool IsClinic => Clinic is not null;
    /// <summary>
    /// This is plain DateTime arithmetic on the local Start, with no time zone or daylight-saving
    /// adjustment. For example, 10:00 plus 45 minutes gives 10:45.
    /// </summary>
    public DateTime End => Start.AddMinutes(DurationMinutes);

    /// <summary>
    /// Only these two statuses are open. Atendida, NoAsistio and Cancelada all count as closed.
    /// </summary>
    public bool IsOpen => Status is AppointmentStatus.Programada or AppointmentStatus.Confirmada;

    /// <summary>Whether the call is digital: a WhatsApp call or the RaldaRix platform. In both cases the consultation is joined via a link.</summary>
    public bool IsTeleconsult => Mode == AppointmentMode.Teleconsulta;
    /// <summary>Whether the teleconsulta goes through WhatsApp — the channel whose messages carry the link.</summary>
    public bool IsWhatsAppCall => IsTeleconsult && Call == CallChannel.WhatsApp;
    /// <summary>Whether the teleconsulta goes through RaldaRix: the room is created when the appointment is confirmed.</summary>
    public bool IsRaldaRixCall => IsTeleconsult && Call == CallChannel.RaldaRix;
    /// <summary>Whether the appointment lives on a link — what <see cref="VideoLink"/> holds — rather than in the office, which holds <see cref="Place"/>. There is no place to give a teleconsultation.</summary>
    public bool UsesLink => IsTeleconsult && Call != CallChannel.WhatsApp;
    /// <summary>Whether the consultation was declared informed; only then does it start normally.</summary>
    public bool HasConsent => Consent?.Status == ConsentStatus.Recibido;
    /// <summary>The teleconsulta still requires consent.</summary>
    public bool NeedsConsent => IsTeleconsult && !HasConsent;

    /// <summary>A new immutable identifier. Not sequential: it does not reveal how many citations exist.</summary>
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    /// <summary>The last attempt at a channel, or <see langword="null"/> if not sent.</summary>
    public ReminderEntry? Last(MessageKind kind) =>
        Reminders.LastOrDefault(r => r.Kind == kind);

    /// <summary>The status name, for the UI and the exports.</summary>
    public static string StatusLabel(AppointmentStatus s) => s switch
    {
        AppointmentStatus.Programada => "Programada",
        AppointmentStatus.Confirmada => "Confirmada",
        AppointmentStatus.Atendida => "Atendida",
        AppointmentStatus.NoAsistio => "No asistió",
        _ => "Cancelada",
    };

    /// <summary>The type name of a message, for the log of attempts.</summary>
    public static string KindLabel(MessageKind k) => k switch
    {
        MessageKind.Confirmacion => "Confirmación",
        MessageKind.Recordatorio => "Recordatorio",
        MessageKind.Reprogramacion => "Reprogramación",
        MessageKind.Cancelacion => "Cancelación",
        _ => "Solicitud de consentimiento",
    };
}
