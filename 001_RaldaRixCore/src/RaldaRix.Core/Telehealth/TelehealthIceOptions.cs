using System.Text.Json.Serialization;

namespace RaldaRix.Core.Telehealth;

/// <summary>An ICE server as the browser's <c>RTCPeerConnection</c> takes it.</summary>
public sealed record IceServer(
    [property: JsonPropertyName("urls")] IReadOnlyList<string> Urls,
    [property: JsonPropertyName("username"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Username = null,
    [property: JsonPropertyName("credential"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Credential = null);

/// <summary>
/// What the browser is told: which servers to contact, and how long the time-limited
/// parts of them stay valid.
/// </summary>
/// <remarks>
/// <c>ExpiresAt</c> is for the browser, not for us: it tells the browser when the
/// credentials stop working, so it can ask for fresh ones before then.
/// </remarks>
public sealed record IceConfig(
    [property: JsonPropertyName("iceServers")] IReadOnlyList<IceServer> IceServers,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("provider")] string Provider);

/// <summary>
/// The whole of what decides how video connects.
/// </summary>
/// <remarks>
/// Bound from environment variables rather than the server's settings page on purpose.
/// A setting changed there is a row in this server's own database, so no software
/// update this clinic receives could ever reach it. Credentials do not belong in an
/// operator database at all: they live in the operating system's environment
/// (RALDARIX_TURN*).
/// </remarks>
public sealed class TelehealthIceOptions
{
    /// <summary>The longest credential lifetime ever asked for: 48 hours.</summary>
    public const int MaxTtlSeconds = 172_800;

    /// <summary>
    /// The default needs no settings: IsComplete's fallback branch returns true for it, so a server
    /// with no RALDARIX_TURN* variables still gets a usable configuration.
    /// </summary>
    public TurnProvider Provider { get; set; } = TurnProvider.Stun;

    /// <summary>STUN URIs. Always included: they cost nothing and cover the nodes that
    /// need no relay at all.</summary>
    public List<string> StunUrls { get; set; } = new() { "stun:stun.l.google.com:19302" };

    /// <summary>coturn's TURN URIs, e.g. turn:turn.example.net:3478?transport=udp.</summary>
    public List<string> CoturnUrls { get; set; } = new();

    /// <summary>coturn's static-auth-secret. Never leaves this server.</summary>
    public string? CoturnSecret { get; set; }

    /// <summary>Cloudflare Realtime TURN key id.</summary>
    public string? CloudflareKeyId { get; set; }

    /// <summary>Cloudflare Realtime TURN API token. Never leaves this server.</summary>
    public string? CloudflareApiToken { get; set; }

    /// <summary>How long the browser is asked to use a credential that has been issued.</summary>
    public int CredentialTtlSeconds { get; set; } = 86_400;

    /// <summary>The lifetime to ask for, kept between one minute and <see cref="MaxTtlSeconds"/>.</summary>
    public TimeSpan Ttl => TimeSpan.FromSeconds(Math.Clamp(CredentialTtlSeconds, 60, MaxTtlSeconds));

    /// <summary>
    /// True only when this server has enough to build configuration from.
    /// </summary>
    /// <remarks>
    /// A half-set configuration is not complete: coturn needs its URIs and its
    /// secret, Cloudflare its key id and its API token. Plain STUN needs nothing.
    /// </remarks>
    public bool IsComplete => Provider switch
    {
        TurnProvider.Coturn     => CoturnUrls.Count > 0 && !string.IsNullOrWhiteSpace(CoturnSecret),
        TurnProvider.Cloudflare => !string.IsNullOrWhiteSpace(CloudflareKeyId)
                                   && !string.IsNullOrWhiteSpace(CloudflareApiToken),
        _                       => true,
    };

    /// <summary>
    /// Only entries starting with "stun:" (any case) survive, so a turn: URI put here by mistake is
    /// dropped. For example, {"stun:a:3478", "turn:b:3478"} becomes ["stun:a:3478"]. If nothing
    /// matches, Urls is empty. Username and Credential stay null, so they are left out of the JSON.
    /// </summary>
    public IceServer StunOnly() => new(StunUrls.Where(u => u.StartsWith("stun:", StringComparison.OrdinalIgnoreCase)).ToList());
}
