using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Billing;

/// <summary>
/// Ajustes de precios y datos de cobro que se superponen a los planes de fábrica
/// (<see cref="BillingPlans"/>). Todo es opcional: lo que falte conserva su valor de fábrica.
/// </summary>
public sealed record BillingConfig
{
    /// <summary>Tamaño máximo del JSON que se acepta al leer.</summary>
    public const int MaxJsonLength = 32 * 1024;

    [JsonPropertyName("version")] public int Version { get; init; } = 1;
    [JsonPropertyName("updatedAt")] public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>Clave de plan (minúscula) → ajustes (<see cref="PlanOffer"/>).</summary>
    [JsonPropertyName("plans")] public Dictionary<string, PlanOffer> Plans { get; init; } = new();

    /// <summary>Datos de cobro: billetera y banco.</summary>
    [JsonPropertyName("payment")] public PaymentData Payment { get; init; } = new();

    /// <summary>Promoción de la primera compra; solo cambia el precio mientras está activa.</summary>
    [JsonPropertyName("promo")] public FirstPurchasePromo Promo { get; init; } = FirstPurchasePromo.Launch;

    /// <summary>Códigos de licencias anuladas (en mayúsculas, de hasta 16 caracteres).</summary>
    [JsonPropertyName("revoked")] public List<string> Revoked { get; init; } = new();

    /// <summary>Ajustes de fábrica ya normalizados.</summary>
    public static BillingConfig Defaults => new BillingConfig().Normalized();

    /// <summary>Copia con los valores revisados y acotados, lista para guardar.</summary>
    public BillingConfig Normalized(DateTimeOffset? at = null)
    {
        // An explicit "payment": null in the JSON overrides the initializer, so this can be null
        // here.
        PaymentData payment = Payment ?? new PaymentData();
        // El plan gratuito no admite ajustes: solo se guardan los planes de pago.
        Dictionary<string, PlanOffer> plans = BillingPlans.All.Where(p => p.Id != "gratis").ToDictionary(p => p.Id, p => OfferOf(p.Id) with
        {
            PriceMonth = Price(OfferOf(p.Id).PriceMonth),
            PriceYear = Price(OfferOf(p.Id).PriceYear),
            Name = Clean(OfferOf(p.Id).Name, 40),
            Summary = Clean(OfferOf(p.Id).Summary, 140),
            Note = Clean(OfferOf(p.Id).Note, 140),
            Features = OfferOf(p.Id).Features?.Where(x => x is not null).Select(x => Clean(x!, 120)!).Where(x => x is not null)
                .Take(10).ToList() is { Count: > 0 } f ? f : null,
        });
        // The plan dictionary is rebuilt from BillingPlans.All, so unknown keys are dropped and
        // missing paid plans get their launch prices.
        return this with
        {
            UpdatedAt = at ?? UpdatedAt,
            Promo = (Promo ?? FirstPurchasePromo.Launch).Normalized(),
            Plans = plans,
            Payment = payment with
            {
                Holder = Clean(payment.Holder, 80), Ruc = Digits(payment.Ruc, 11), Bank = Clean(payment.Bank, 40),
                Account = Clean(payment.Account, 40), Cci = Clean(payment.Cci, 40),
                WalletPhone = Digits(payment.WalletPhone, 15), WalletName = Clean(payment.WalletName, 30),
                // Un celular de 9 dígitos que empieza en 9 se guarda con el prefijo 51.
                WhatsApp = PeruMobile(Digits(payment.WhatsApp, 15)), Note = Clean(payment.Note, 200),
                PayLink = Uri.TryCreate(payment.PayLink?.Trim(), UriKind.Absolute, out var uri)
                    && uri.Scheme == Uri.UriSchemeHttps ? uri.ToString() : null,
            },
            Revoked = (Revoked ?? []).Where(r => r is not null).Select(r => r.Trim().ToUpperInvariant())
                .Where(r => r is { Length: > 0 and <= 16 }).Distinct().Take(2000).ToList(),
        };
    }

    // Un celular peruano de 9 dígitos que empieza en 9 se vuelve 51+9; lo demás queda igual.
    private static string? PeruMobile(string? digits) =>
        digits is { Length: 9 } n && n[0] == '9' ? "51" + n : digits;

    /// <summary>El ajuste de un plan; sin él, los precios de lanzamiento o uno vacío.</summary>
    public PlanOffer OfferOf(string id) => Plans is not null && Plans.TryGetValue(id, out var o) && o is not null
        ? o
        : BillingPlans.LaunchPrices.TryGetValue(id, out var lp)
            ? new PlanOffer { PriceMonth = lp.Monthly, PriceYear = lp.Annual, Note = BillingPlans.LaunchNotes.GetValueOrDefault(id) }
            : new PlanOffer { Visible = id == "gratis" };

    public PlanInfo InfoOf(string id)
    {
        // An unknown id falls back to the first plan in BillingPlans.All rather than failing.
        var server = BillingPlans.Find(id) ?? BillingPlans.All[0];
        // The offer is looked up by the canonical id, not the id passed in.
        var o = OfferOf(server.Id);
        return server with
        {
            Name = Clean(o.Name) ?? server.Name,
            Summary = Clean(o.Summary) ?? server.Summary,
            Features = o.Features is { Count: > 0 } f ? f : server.Features,
        };
    }

    /// <summary>Planes visibles para comparar, con los ajustes aplicados.</summary>
    public IReadOnlyList<PlanInfo> VisiblePlans()
        => BillingPlans.All.Where(p => p.Id == "gratis" || OfferOf(p.Id).Visible)
            .Select(p => InfoOf(p.Id)).ToList();

    /// <summary>La promoción de la primera compra si está activa en la fecha dada; si no, <c>null</c>.</summary>
    public FirstPurchasePromo? PromoOn(DateOnly today)
    {
        // This normalizes again because Promo may be null or unnormalized when the config is built
        // in code rather than parsed.
        var p = (Promo ?? FirstPurchasePromo.Launch).Normalized();
        if (!p.ActiveOn(today)) return null;
        return p;
    }

    /// <summary>El precio del plan con el descuento de la promoción aplicado, o <c>null</c> si no hay
    /// precio o la promoción no aplica.</summary>
    public decimal? PromoPrice(string planId, bool yearly, DateOnly today)
    {
        var o = OfferOf(planId);
        var basePrice = yearly ? o.PriceYear : o.PriceMonth;
        var pct = basePrice is not null ? PromoOn(today)?.PercentFor(yearly) : null;
        // A zero or missing percent gives null. For example, 49.90 at 20% gives 49.90 × 80 / 100 =
        // 39.92, and a half cent rounds away from zero.
        return pct is > 0 ? Math.Round(basePrice!.Value * (100 - pct.Value) / 100M, 2, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>Indica si el código figura entre las licencias anuladas.</summary>
    public bool IsRevoked(string reference)
        => !string.IsNullOrEmpty(reference) && Revoked is not null && Revoked.Contains(reference, StringComparer.OrdinalIgnoreCase);

    /// <summary>Texto del precio en soles; sin precio, "Consúltenos".</summary>
    public static string PriceLabel(decimal? soles)
        => soles is { } v ? "S/ " + v.ToString(v == Math.Truncate(v) ? "0" : "0.00", System.Globalization.CultureInfo.InvariantCulture) : "Consúltenos";

    /// <summary>
    /// Null fields are left out of the file; when it is read back, an absent field keeps its
    /// initializer default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Lee <c>billing.json</c>; <c>null</c> si no se entiende.</summary>
    public static BillingConfig? Parse(string json)
    {
        // The length check runs before parsing, so oversized input never reaches the deserializer.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxJsonLength) return null;
        // A literal "null" document deserializes to null; anything else that parses comes back
        // normalized.
        try { return JsonSerializer.Deserialize<BillingConfig>(json)?.Normalized(); }
        catch (Exception ex) when (ex is JsonException or NullReferenceException or ArgumentNullException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Prices outside 0–100000 become null, which PriceLabel shows as "Consúltenos". The default
    /// rounding is to even, so 1.005 becomes 1.00.
    /// </summary>
    private static decimal? Price(decimal? v) => v is > 0 and < 100_000 ? Math.Round(v!.Value, 2) : null;

    /// <summary>
    /// Blank input gives null. The text is trimmed first, then cut to max characters.
    /// </summary>
    private static string? Clean(string? s, int max = 200) => !string.IsNullOrWhiteSpace(s)
        ? (s.Trim().Length <= max ? s.Trim() : s.Trim()[..max]) : null;

    /// <summary>
    /// Only ASCII digits are kept, up to max. For example, "+51 987-654-321" gives "51987654321".
    /// No digits gives null.
    /// </summary>
    private static string? Digits(string? s, int max) => s is null ? null
        : (new string(s.Where(char.IsAsciiDigit).Take(max).ToArray()) is { Length: > 0 } d ? d : null);
}
