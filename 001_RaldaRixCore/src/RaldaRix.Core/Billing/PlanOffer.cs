using System.Text.Json.Serialization;

namespace RaldaRix.Core.Billing;

/// Lo que se anuncia de un plan de pago: el precio y cómo se llama.
public sealed record PlanOffer
{
    /// Falso cuando el plan no se anuncia.
    [JsonPropertyName("visible")]
    public bool Visible { get; init; }

    [JsonPropertyName("priceMonth")]
    public decimal? PriceMonth { get; init; }

    [JsonPropertyName("priceYear")]
    public decimal? PriceYear { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// Una frase.
    [JsonPropertyName("summary")]
    public string? Summary { get; init; }

    [JsonPropertyName("features")]
    public List<string> Features { get; init; }

    /// Una línea al pie ("¿Más de 5 equipos? Escríbanos").
    [JsonPropertyName("note")]
    public string? Note { get; init; }
}
