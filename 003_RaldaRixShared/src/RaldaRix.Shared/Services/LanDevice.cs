namespace RaldaRix.Shared.Services;

/// <summary>A device linked to the clinic's LAN server.</summary>
public sealed record LanDevice(string Id, string Name, DateTime LinkedAt, DateTime? LastSeenAt);
