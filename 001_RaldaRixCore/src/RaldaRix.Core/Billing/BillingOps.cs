using System.Text.Json.Serialization;

namespace RaldaRix.Core.Billing;

/// <summary>
/// Lo que el cliente ve al pagar: cuentas, wallet y enlace de pasarela.
/// Sin I/O, para normalizar y validar en tests.
/// </summary>
public sealed record PaymentData
{
    [JsonPropertyName("holder")] public string? Holder { get; init; }
    [JsonPropertyName("ruc")] public string? Ruc { get; init; }
    [JsonPropertyName("bank")] public string? Bank { get; init; }
    [JsonPropertyName("account")] public string? Account { get; init; }
    [JsonPropertyName("cci")] public string? Cci { get; init; }
    [JsonPropertyName("walletPhone")] public string? WalletPhone { get; init; }
    [JsonPropertyName("walletName")] public string? WalletName { get; init; }
    [JsonPropertyName("whatsapp")] public string? WhatsApp { get; init; }
    [JsonPropertyName("payLink")] public string? PayLink { get; init; }
    [JsonPropertyName("note")] public string? Note { get; init; }

    /// <summary>
    /// Whitespace-only values count as absent, the same as null.
    /// </summary>
    [JsonIgnore] public bool HasTransfer =>
        !string.IsNullOrWhiteSpace(Account) || !string.IsNullOrWhiteSpace(Cci);
    [JsonIgnore] public bool HasWallet => !string.IsNullOrWhiteSpace(WalletPhone);
    /// <summary>
    /// Only an absolute https URI counts, so an http link, a relative path, null or empty text
    /// leave this false.
    /// </summary>
    [JsonIgnore] public bool HasPayLink =>
        Uri.TryCreate(PayLink, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>Hay algo con lo que el cliente puede pagar: titularidad + algún canal.</summary>
    [JsonIgnore] public bool IsReady => !string.IsNullOrWhiteSpace(Holder) &&
        (HasTransfer || HasWallet || HasPayLink);
}

/// <summary>
/// Descuento de primera compra: por defecto 40% el primer mes y 20% el primer año.
/// 0 lo desactiva.
/// </summary>
public sealed record FirstPurchasePromo
{
    public const int MaxPercent = 90;

    [JsonPropertyName("monthPercent")] public int MonthPercent { get; init; }
    [JsonPropertyName("yearPercent")] public int YearPercent { get; init; }

    /// <summary>Último día en que vale (inclusive); null = abierta hasta desactivarla.</summary>
    [JsonPropertyName("until")] public DateOnly? Until { get; init; }

    public static FirstPurchasePromo Launch => new() { MonthPercent = 40, YearPercent = 20 };

    /// <summary>
    /// The active check looks at both percents, so this can still return 0 for a plan with none.
    /// </summary>
    public int PercentFor(bool yearly) => yearly ? YearPercent : MonthPercent;

    /// <summary>
    /// Either percent above zero keeps it active; Until is inclusive, so today equal to Until still
    /// passes.
    /// </summary>
    public bool ActiveOn(DateOnly today) =>
        (MonthPercent > 0 || YearPercent > 0) && (Until is not { } d || today <= d);

    /// <summary>
    /// Clamps each percent into 0..MaxPercent, e.g. 120 becomes 90 and -5 becomes 0; Until is kept
    /// as is.
    /// </summary>
    public FirstPurchasePromo Normalized() => this with
    {
        MonthPercent = Math.Clamp(MonthPercent, 0, MaxPercent),
        YearPercent = Math.Clamp(YearPercent, 0, MaxPercent)
    };
}
