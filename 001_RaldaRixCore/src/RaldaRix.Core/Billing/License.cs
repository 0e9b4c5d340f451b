using System.Text.Json.Serialization;

namespace RaldaRix.Core.Billing;

/// <summary>
/// Licencia de uso de RaldaRix — el contenido firmado de un código de activación.
///
/// <para>
/// Los campos salen cortos a propósito (<c>[JsonPropertyName]</c>), porque el
/// código se dicta por teléfono o se pega desde un mensaje.
/// </para>
/// </summary>
public sealed record License
{
    /// <summary>Formato del payload — por si algún día hay que cambiarlo.</summary>
    [JsonPropertyName("v")]  public int Version { get; init; } = 1;

    /// <summary>Id del plan (<see cref="BillingPlans"/>).</summary>
    [JsonPropertyName("p")]  public required string PlanId { get; init; }

    /// <summary>Último día en que sigue activado, inclusive.</summary>
    [JsonPropertyName("u")]  public required DateOnly Until { get; init; }

    /// <summary>A quién se expidió — para saber de un vistazo cuál código es.</summary>
    [JsonPropertyName("n")]  public string Holder { get; init; } = "";

    /// <summary>Equipos autorizados (<see cref="DeviceCode"/>), normalizados. Vacío = cualquier equipo.</summary>
    [JsonPropertyName("d")]  public IReadOnlyList<string> Devices { get; init; } = Array.Empty<string>();

    /// <summary>Puestos autorizados por el plan.</summary>
    [JsonPropertyName("s")]  public int Seats { get; init; } = 1;

    /// <summary>
    /// Número corto para localizarla: es lo que da el cliente si el código
    /// se le pierde.
    /// </summary>
    [JsonPropertyName("r")]  public string Reference { get; init; } = "";

    /// <summary>Cuándo se firmó — por si soporte necesita saber cuál le tocó a quién.</summary>
    [JsonPropertyName("i")]  public DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// ¿Sirve este código en <paramref name="deviceCode"/>?
    ///
    /// Sin equipos listados significa "todos".
    /// </summary>
    public bool CoversDevice(string? deviceCode)
    {
        // An empty list means any device. It is checked first, so a null or invalid device code
        // still passes when no devices are listed.
        if (Devices.Count == 0) return true;
        // Issue stores devices already normalized, so the incoming code is normalized the same way
        // before the ordinal comparison. A null result means it could not be normalized, and that
        // never matches.
        var code = DeviceCode.Normalize(deviceCode);
        return code is not null && Devices.Contains(code, StringComparer.Ordinal);
    }

    /// <summary>¿Ya pasó la fecha? El día <c>Until</c> inclusive sigue vigente.</summary>
    public bool IsExpired(DateOnly today) => today > Until;

    /// <summary>Días que le quedan, contando hoy; nunca menos de cero.</summary>
    public int DaysLeft(DateOnly today) => Math.Max(0, Until.DayNumber - today.DayNumber + 1);
}
