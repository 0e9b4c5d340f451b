using System.Text.Json.Serialization;

namespace RaldaRix.Core.Billing;

/// Una licencia emitida: el código con que se canjea, la licencia en sí y la nota del pago.
public sealed record IssuedLicense
{
    [JsonPropertyName("code")]
    public string Code { get; init; } = "";

    [JsonPropertyName("license")]
    public License? License { get; init; }

    [JsonPropertyName("paymentNote")]
    public string? PaymentNote { get; init; }
}
