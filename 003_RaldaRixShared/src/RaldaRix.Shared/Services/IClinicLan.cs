using RaldaRix.Core.Hce;

namespace RaldaRix.Shared.Services;

/// <summary>
/// The clinic's LAN server. In the Windows app only; the same interface everywhere, and a
/// dead implementation on the web where there is no host to run it.
/// </summary>
public interface IClinicLan
{
    /// <summary>True where there is a host that can run the server — the Windows app.</summary>
    bool Supported { get; }

    /// <summary>Whether the server is switched on.</summary>
    bool Enabled { get; }

    /// <summary>What answering on the home network looks like right now.</summary>
    LanStatus Status { get; }

    /// <summary>Raised when the status, the devices or the code change.</summary>
    event Action Changed;

    /// <summary>Switch the server on.</summary>
    Task StartAsync(ClinicActor actor);

    /// <summary>Switch the server off.</summary>
    Task StopAsync(ClinicActor actor);

    /// <summary>Starts the server if it was switched on; a no-op where there is nothing to run.</summary>
    Task StartIfEnabledAsync();

    /// <summary>Devices that once signed in on this clinic.</summary>
    IReadOnlyList<LanDevice> Devices { get; }

    /// <summary>A fresh pairing code, acting for <paramref name="actor"/>.</summary>
    string NewCode(ClinicActor actor);

    /// <summary>The live pairing code and its expiry, or null when there is none.</summary>
    (string Code, DateTime ExpiresAt)? CurrentCode { get; }

    /// <summary>Cut one device off.</summary>
    void Unlink(ClinicActor actor, string deviceId);

    /// <summary>The PNG of a QR code encoding <paramref name="address"/>. Empty where there is no server.</summary>
    byte[] QrPng(string address);
}
