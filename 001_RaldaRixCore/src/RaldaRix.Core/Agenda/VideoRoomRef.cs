namespace RaldaRix.Core.Agenda;

/// <summary>
/// The binding between an appointment and the RaldaRix video room that hosts its teleconsultation:
/// room identifier, host secret and times, alongside the link itself.
/// </summary>
/// <param name="RoomId">Room identifier.</param>
/// <param name="HostKey">Host secret: lets you enter as the doctor into the room on this install, and is what ends it.</param>
/// <param name="Link">Meeting link: what the patient opens to join.</param>
/// <param name="CreatedAtUtc">Timestamp de creación.</param>
/// <param name="ExpiresAtUtc">Timestamp de vencimiento.</param>
public sealed record VideoRoomRef(
    string RoomId,
    string HostKey,
    string Link,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>Whether the room still exists at the given instant: it has not expired.</summary>
    /// <param name="nowUtc">Timestamp actual en UTC.</param>
    public bool IsAlive(DateTimeOffset nowUtc) => ExpiresAtUtc > nowUtc;
}
