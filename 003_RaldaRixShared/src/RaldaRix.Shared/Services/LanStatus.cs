namespace RaldaRix.Shared.Services;

/// <summary>The state of the clinic's LAN server.</summary>
public sealed record LanStatus(bool Running, IReadOnlyList<string> Addresses, string Error, string CertificateFingerprint)
{
    /// <summary>
    /// Shared value for a stopped server: no addresses, no error, no fingerprint.
    /// </summary>
    public static readonly LanStatus Off = new(false, Array.Empty<string>(), null, null);
}
