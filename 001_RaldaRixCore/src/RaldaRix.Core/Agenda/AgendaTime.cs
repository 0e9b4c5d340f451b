/*
 * Maps UTC to a fixed UTC−5 wall clock with no daylight rule and back; ToUtc adds five hours, so
 * 09:00 becomes 14:00.
 */
namespace RaldaRix.Core.Agenda;

public static class AgendaTime
{
    public static readonly TimeSpan PeruOffset = TimeSpan.FromHours(-5);

    public static DateTime Now(TimeProvider clock) => clock.GetUtcNow().ToOffset(PeruOffset).DateTime;

    public static DateTime ToUtc(DateTime peru) => DateTime.SpecifyKind(DateTime.SpecifyKind(peru, DateTimeKind.Unspecified) - PeruOffset, DateTimeKind.Utc);
}
