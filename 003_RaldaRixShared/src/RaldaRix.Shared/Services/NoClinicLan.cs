/*
 * The IClinicLan for hosts that cannot run the server: it always reports unsupported, disabled and
 * off, with no devices, code or QR image. Starting and new codes throw a ClinicException, while
 * stopping and unlinking do nothing.
 */
using RaldaRix.Core.Hce;

namespace RaldaRix.Shared.Services;

public sealed class NoClinicLan : IClinicLan
{
    public bool Supported => false;
    public bool Enabled => false;
    public LanStatus Status => LanStatus.Off;
    /// <summary>
    /// Handlers are dropped, since Changed is never raised here.
    /// </summary>
    public event Action Changed { add { } remove { } }

    public Task StartAsync(ClinicActor actor) => throw new ClinicException("Esta función solo existe en la app de Windows.");

    public Task StopAsync(ClinicActor actor) => Task.CompletedTask;
    public Task StartIfEnabledAsync() => Task.CompletedTask;

    public IReadOnlyList<LanDevice> Devices => Array.Empty<LanDevice>();

    public string NewCode(ClinicActor actor) => throw new ClinicException("Esta función solo existe en la app de Windows.");

    public (string Code, DateTime ExpiresAt)? CurrentCode => null;
    public void Unlink(ClinicActor actor, string deviceId) { }
    public byte[] QrPng(string address) => Array.Empty<byte>();
}
