/*
 * Records that mirror the server's JSON replies for telemedicine calls, mapped by their
 * JsonPropertyName attributes. StartResult reports whether a call could be started and nests a
 * CallQuota, which derives whether the plan's consult limit has been reached.
 */
namespace RaldaRix.Shared.Services;


/// <summary>
/// Consults used against the install's quota, as the server reports it. Limit is null when
/// unlimited, so <see cref="Exhausted"/> is then false.
/// </summary>
public sealed record CallQuota(
    [property: System.Text.Json.Serialization.JsonPropertyName("plan")] string Plan,
    [property: System.Text.Json.Serialization.JsonPropertyName("used")] int Used,
    [property: System.Text.Json.Serialization.JsonPropertyName("limit")] int? Limit,
    [property: System.Text.Json.Serialization.JsonPropertyName("line")] string Line)
{
    /// <summary>
    /// Used equal to Limit already counts as exhausted: Used 10 with Limit 10 gives true, while
    /// Used 9 gives false.
    /// </summary>
    public bool Exhausted => this.Limit is int l && this.Used >= l;
}

/// <summary>
/// Only Ok is required; every other field defaults to null or false, so a failed start can carry
/// just Ok and Error.
/// </summary>
public sealed record StartResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
    [property: System.Text.Json.Serialization.JsonPropertyName("error")] string? Error = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("roomId")] string? RoomId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("hostKey")] string? HostKey = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresAt")] System.DateTimeOffset? ExpiresAt = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("link")] string? Link = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("quota")] CallQuota? Quota = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("peerPresent")] bool PeerPresent = false,
    [property: System.Text.Json.Serialization.JsonPropertyName("relay")] string? Relay = null
);
