/*
 * Holds immutable, init-only records that describe one finished remote consultation: its timing,
 * patient identification, consent, documents and files exchanged, and chat count.
 * TeleconsultSummary nests one TeleconsultConsent and lists of TeleconsultDocument and
 * TeleconsultFile. The records carry no behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RaldaRix.Shared.Services;

public sealed record TeleconsultSummary
{
    /// <summary>
    /// Defaults to 1 when an initializer omits it.
    /// </summary>
    public int Version { get; init; } = 1;
    public string RoomId { get; init; }
    public string AppointmentId { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    /// <summary>
    /// Nullable so a summary can lack a consent time. Start and end fall back to
    /// default(DateTimeOffset) when omitted.
    /// </summary>
    public DateTimeOffset? ConsentAtUtc { get; init; }
    public DateTimeOffset EndedAtUtc { get; init; }
    /// <summary>
    /// Stored as given. Nothing here derives it from the start and end times.
    /// </summary>
    public int DurationMinutes { get; init; }
    public string Reason { get; init; }
    public string PatientName { get; init; }
    public string DocumentType { get; init; }
    public string DocumentNumber { get; init; }
    public TeleconsultConsent Consent { get; init; }
    /// <summary>
    /// The lists start empty, but an initializer can still set them to null. Record equality
    /// compares list references, not their contents.
    /// </summary>
    public List<TeleconsultDocument> Documents { get; init; } = [];
    public List<TeleconsultFile> FilesReceived { get; init; } = [];
    public List<TeleconsultFile> FilesSent { get; init; } = [];
    public int ChatMessages { get; init; }
    public bool Notes { get; init; }
    public string Relay { get; init; }
    public string Quality { get; init; }
}

public sealed record TeleconsultConsent(
    string Id, string TextVersion, string TextSha256,
    bool Teleconsultation, bool PersonalData, bool Documents, bool Reminders,
    string File);

public sealed record TeleconsultDocument(
    string Kind, string VerificationId, string File,
    DateTimeOffset AtUtc, long Bytes);
