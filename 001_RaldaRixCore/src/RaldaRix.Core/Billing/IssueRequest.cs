using System.Text.Json.Serialization;

namespace RaldaRix.Core.Billing;

/// <summary>
/// Lo que el servidor recibe para emitir un código de activación.
/// </summary>
public sealed record IssueRequest
{
    [JsonPropertyName("planId")]    public string PlanId      { get; init; } = "";
    /// <summary>
    /// until is a DateOnly, so the JSON must carry a bare date with no time or offset.
    /// </summary>
    [JsonPropertyName("until")]     public DateOnly Until     { get; init; }
    [JsonPropertyName("holder")]    public string Holder      { get; init; } = "";
    [JsonPropertyName("devices")]   public List<string> Devices { get; init; } = new();
    [JsonPropertyName("seats")]     public int Seats          { get; init; } = 1;
    /// <summary>Nota interna sobre el pago.</summary>
    [JsonPropertyName("paymentNote")] public string? PaymentNote { get; init; }
}
