using System.Security.Cryptography.X509Certificates;

namespace RaldaRix.Lan;

public sealed class LanServerOptions
{
    /// <summary>Puerto por omisión del servidor de la red local.</summary>
    public const int DefaultPort = 5443;

    /// <summary>Mientras es <c>null</c> se sirve en texto plano.</summary>
    public X509Certificate2? Certificate { get; init; }
    /// <summary>
    /// The default is 5443 unless another port is set.
    /// </summary>
    public int Port { get; init; } = DefaultPort;
    /// <summary>
    /// When true, only this PC can reach the server, over the loopback address.
    /// </summary>
    public bool LoopbackOnly { get; init; }
    public required string WebRoot { get; init; }
    public string Styles { get; init; } = "RaldaRix.styles.css";
}
