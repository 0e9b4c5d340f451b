namespace RaldaRix.Lan;

/// <summary>
/// Las opciones con las que arranca el servicio de la red local.
/// </summary>
public sealed class LanServiceOptions
{
    public required string WebRoot { get; init; }
    public bool LoopbackOnly { get; init; }
    /// <summary>
    /// Uses the same default port as LanServerOptions.
    /// </summary>
    public int Port { get; init; } = LanServerOptions.DefaultPort;
}
