namespace RaldaRix.Shared.Services;

using System;

/// <summary>
/// Client configuration for the telemedicine server: its base URL and the signalling hub
/// path derived from it.
/// </summary>
public sealed record TelehealthOptions(string ServerUrl)
{
    /// <summary>From RALDARIX_TELESALUD_URL, else the default https origin.</summary>
    public static TelehealthOptions FromEnvironment() =>
        new(Environment.GetEnvironmentVariable("RALDARIX_TELESALUD_URL") is { Length: > 0 } env
                ? env.Trim()
                : "https://telesalud.example");

    /// <summary>Where browsers connect: the signalling hub path on the server.</summary>
    public string HubUrl => (ServerUrl ?? "").TrimEnd('/') + "/hubs/telesalud";
}

/// <summary>
/// Call quality as the server reports it ({level, rtt, loss, relay, low}), plus a Spanish
/// <see cref="Label"/> for rendering.
/// </summary>
public sealed record CallQuality(
    [property: System.Text.Json.Serialization.JsonPropertyName("level")] string Level,
    [property: System.Text.Json.Serialization.JsonPropertyName("rtt")] int? RttMs,
    [property: System.Text.Json.Serialization.JsonPropertyName("loss")] double? LossPct,
    [property: System.Text.Json.Serialization.JsonPropertyName("relay")] bool Relay,
    [property: System.Text.Json.Serialization.JsonPropertyName("low")] bool Low)
{
    /// <summary>
    /// Matching is exact and case-sensitive. Any other level, including null or "Good", shows
    /// "Midiendo…", so a new server level needs a case here or it reads as still measuring.
    /// </summary>
    public string Label => Level switch
    {
        "good" => "Buena",
        "fair" => "Regular",
        "poor" => "Débil",
        _ => "Midiendo…",
    };
}

/// <summary>
/// Media capabilities of one peer: audio-only, screen share and per-device health.
/// Nulls mean "not reported".
/// </summary>
public sealed record PeerMedia(
    [property: System.Text.Json.Serialization.JsonPropertyName("audioOnly")] bool AudioOnly,
    [property: System.Text.Json.Serialization.JsonPropertyName("screen")] bool Screen,
    [property: System.Text.Json.Serialization.JsonPropertyName("mic")] bool? Mic,
    [property: System.Text.Json.Serialization.JsonPropertyName("cam")] bool? Cam,
    [property: System.Text.Json.Serialization.JsonPropertyName("err")] string Err);

/// <summary>A timestamped, human-readable event of the call.</summary>
public sealed record CallEvent(System.DateTimeOffset AtUtc, string Text);
