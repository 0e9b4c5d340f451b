namespace RaldaRix.Core.Billing;

/// <summary>Cómo está un cliente en el libro (<see cref="ClientOverview"/>).</summary>
public enum ClientState
{
    /// <summary>Vigente.</summary>
    Active,
    /// <summary>Vigente, pero vence dentro de <see cref="ClientOverview.SoonDays"/> días.</summary>
    ExpiresSoon,
    Expired,
    /// <summary>Todas sus licencias están anuladas.</summary>
    Revoked,
}
