/*
 * An asynchronous contract for a clinic's whole record store: users and sign-in, settings,
 * patients and their background, encounters with triage, closing, annulment and addenda, attached
 * documents, templates, an access log with chain verification, statistics and encrypted backup.
 * Most members take a ClinicActor first, so each call names who is acting. A few take none:
 * IsEmptyAsync, ListUsersAsync, both sign-in methods, GetSettingsAsync, CountPatientsAsync,
 * ListTemplatesAsync and VerifyAccessLogAsync. Every member accepts a CancellationToken. The store
 * is IAsyncDisposable, so an owner should release it with await using or DisposeAsync.
 */
namespace RaldaRix.Core.Hce;

/// <summary>
/// The clinic's medical records.
/// </summary>
public interface IClinicStore : IAsyncDisposable
{
    /// <summary>
    /// This takes no ClinicActor, so a caller can query it without a signed-in user.
    /// </summary>
    Task<bool> IsEmptyAsync(CancellationToken ct = default);

    // Users
    Task<IReadOnlyList<ClinicUser>> ListUsersAsync(CancellationToken ct = default);
    /// <summary>
    /// The new PIN is passed apart from the ClinicUser and may be null. Callers should keep the
    /// returned ClinicUser rather than the one they passed in.
    /// </summary>
    Task<ClinicUser> SaveUserAsync(ClinicActor actor, ClinicUser user, string? newPin, CancellationToken ct = default);
    Task<ClinicUser> SignInAsync(string userId, string pin, CancellationToken ct = default);
    /// <summary>
    /// This matches SignInAsync except for an extra nullable station value that goes with the
    /// sign-in.
    /// </summary>
    Task<ClinicUser> SignInFromStationAsync(string userId, string pin, string? station, CancellationToken ct = default);
    /// <summary>
    /// Sign-out is keyed by the acting ClinicActor, not by a user id.
    /// </summary>
    Task SignOutAsync(ClinicActor actor, CancellationToken ct = default);

    // Settings
    Task<ClinicSettings> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saving settings needs an actor, while reading them through GetSettingsAsync does not.
    /// </summary>
    Task SaveSettingsAsync(ClinicActor actor, ClinicSettings settings, CancellationToken ct = default);

    // Patients
    Task<IReadOnlyList<PatientSummary>> SearchPatientsAsync(ClinicActor actor, string? query, int limit = 30, CancellationToken ct = default);
    /// <summary>
    /// The lookup key is the document type and number together. The result is nullable, so callers
    /// must handle the no-match case.
    /// </summary>
    Task<PatientRecord?> FindPatientByDocumentAsync(ClinicActor actor, string documentType, string documentNumber, CancellationToken ct = default);
    /// <param name="logAccess">false reads without adding an access row.</param>
    Task<PatientRecord?> GetPatientAsync(ClinicActor actor, string patientId, bool logAccess = true, CancellationToken ct = default);
    /// <summary>
    /// Callers should continue with the returned PatientRecord, not with the instance they passed
    /// in.
    /// </summary>
    Task<PatientRecord> SavePatientAsync(ClinicActor actor, PatientRecord patient, CancellationToken ct = default);
    Task<PatientBackground?> GetBackgroundAsync(ClinicActor actor, string patientId, CancellationToken ct = default);
    /// <summary>
    /// This save returns a nullable PatientBackground, unlike SavePatientAsync.
    /// </summary>
    Task<PatientBackground?> SaveBackgroundAsync(ClinicActor actor, string patientId, PatientBackground background, CancellationToken ct = default);
    /// <summary>
    /// This count takes no actor, unlike the patient reads above.
    /// </summary>
    Task<int> CountPatientsAsync(CancellationToken ct = default);

    // Encounters
    Task<Encounter> OpenEncounterAsync(ClinicActor actor, string patientId, EncounterKind kind, string? service = null, string? assignedTo = null, string? reason = null, CancellationToken ct = default);
    /// <summary>
    /// The queue covers a single calendar day, given as a DateOnly with no time part.
    /// </summary>
    Task<IReadOnlyList<QueueItem>> GetQueueAsync(ClinicActor actor, DateOnly day, CancellationToken ct = default);
    Task<Encounter?> GetEncounterAsync(ClinicActor actor, string encounterId, CancellationToken ct = default);
    Task<IReadOnlyList<Encounter>> ListEncountersAsync(ClinicActor actor, string patientId, CancellationToken ct = default);
    /// <summary>
    /// Triage writes Vitals against an encounter id and returns the resulting Encounter.
    /// </summary>
    Task<Encounter> SaveTriageAsync(ClinicActor actor, string encounterId, Vitals vitals, CancellationToken ct = default);
    Task<Encounter> SaveEncounterAsync(ClinicActor actor, Encounter encounter, CancellationToken ct = default);
    Task<Encounter> CloseEncounterAsync(ClinicActor actor, string encounterId, CancellationToken ct = default);
    /// <summary>
    /// Annulment takes an optional reason, while closing takes none.
    /// </summary>
    Task<Encounter> AnnulEncounterAsync(ClinicActor actor, string encounterId, string? reason, CancellationToken ct = default);
    /// <summary>
    /// An addendum is returned as its own EncounterAddendum record rather than as an updated
    /// Encounter.
    /// </summary>
    Task<EncounterAddendum> AddAddendumAsync(ClinicActor actor, string encounterId, string text, CancellationToken ct = default);

    // Documents
    /// <summary>Store a patient document - receipt, lab result, order, consent form.</summary>
    Task<PatientDocument> AddDocumentAsync(ClinicActor actor, NewDocument document, byte[] content, CancellationToken ct = default);
    Task<IReadOnlyList<PatientDocument>> ListDocumentsAsync(ClinicActor actor, string patientId, string? encounterId = null, CancellationToken ct = default);
    /// <summary>Read a document's file; null when there is none.</summary>
    Task<byte[]?> ReadDocumentAsync(ClinicActor actor, string documentId, CancellationToken ct = default);
    /// <summary>Where a document's file sits on disk; null when there is none.</summary>
    Task<string?> GetDocumentPathAsync(ClinicActor actor, string documentId, CancellationToken ct = default);

    // Templates
    Task<IReadOnlyList<ClinicTemplate>> ListTemplatesAsync(CancellationToken ct = default);
    Task<ClinicTemplate> SaveTemplateAsync(ClinicActor actor, ClinicTemplate template, CancellationToken ct = default);
    Task DeleteTemplateAsync(ClinicActor actor, string templateId, CancellationToken ct = default);

    // Reporting and audit
    /// <summary>Record who opened what.</summary>
    Task LogAsync(ClinicActor actor, AccessKind kind, string? patientId = null, string? encounterId = null, string? detail = null, CancellationToken ct = default);
    /// <summary>
    /// Entries are selected through an AccessLogFilter and need an actor.
    /// </summary>
    Task<IReadOnlyList<AccessLogEntry>> GetAccessLogAsync(ClinicActor actor, AccessLogFilter filter, CancellationToken ct = default);
    /// <summary>Walk the access-log chain: the first row that no longer links is
    /// returned, null when every link holds.</summary>
    Task<long?> VerifyAccessLogAsync(CancellationToken ct = default);
    /// <summary>
    /// The period is given as two DateOnly values.
    /// </summary>
    Task<ClinicStats> GetStatsAsync(ClinicActor actor, DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>
    /// The default limit of 30 matches the one on SearchPatientsAsync.
    /// </summary>
    Task<IReadOnlyList<DiagnosisCount>> GetFrequentDiagnosesAsync(ClinicActor actor, int limit = 30, CancellationToken ct = default);

    // Backup - the whole clinic, encrypted under a separate password
    Task BackupAsync(ClinicActor actor, Stream destination, string password, CancellationToken ct = default);
}
