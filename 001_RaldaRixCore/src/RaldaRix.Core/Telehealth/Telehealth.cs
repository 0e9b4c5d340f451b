/*
 * Telehealth room result codes, room roles and STUN/TURN provider choices, plus interfaces for
 * per-subject call quotas and plan lookup.
 */
namespace RaldaRix.Core.Telehealth;

public enum CreateRoomResult
{
    Ok,
    TooManyRooms,
    TooManyRoomsForSubject,
    BadSubject,
}

public interface ICallQuota
{
    QuotaStatus Status(string subject);
    /// <summary>
    /// This follows the Try pattern: it returns a bool and passes the QuotaStatus back through out.
    /// </summary>
    bool TryStartCall(string subject, out QuotaStatus status);
}

public interface IPlanResolver
{
    TelehealthPlan PlanFor(string subject);
}

public enum JoinRoomResult
{
    Ok,
    NotFound,
    BadKey,
    Full,
}

public enum RoomRole
{
    Host,
    Guest,
}

public enum TurnProvider
{
    Stun,
    Coturn,
    Cloudflare,
}
