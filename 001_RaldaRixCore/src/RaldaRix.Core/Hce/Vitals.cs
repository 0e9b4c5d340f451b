/*
 * Holds one optional set of vital-sign readings as an immutable record and derives display values
 * from them; BMI converts height from centimetres to metres, so 70 kg at 175 cm gives 70 / 3.0625
 * ≈ 22.86, rounded to 22.9.
 */
namespace RaldaRix.Core.Hce;

public sealed record Vitals
{
    public int? Systolic { get; init; }
    public int? Diastolic { get; init; }
    public int? HeartRate { get; init; }
    public int? RespiratoryRate { get; init; }
    public decimal? TemperatureC { get; init; }
    public int? SpO2 { get; init; }
    public decimal? WeightKg { get; init; }
    public decimal? HeightCm { get; init; }
    public int? GlucoseMgDl { get; init; }
    public int? Pain { get; init; }
    public string? Notes { get; init; }
    public DateTime? TakenAt { get; init; }
    public string? TakenBy { get; init; }

    /// <summary>IMC calculado cuando hay peso y talla válidos.</summary>
    public decimal? Bmi => WeightKg is { } w && HeightCm is { } h && h > 0
        ? Math.Round(w / ((h / 100m) * (h / 100m)), 1)
        : null;

    /// <summary>
    /// Null unless both pressures are set; 120 and 80 give "120/80".
    /// </summary>
    public string? BloodPressure => Systolic is { } s && Diastolic is { } d ? $"{s}/{d}" : null;

    /// <summary>
    /// TakenAt and TakenBy are not checked, so a reading with only those set still counts as empty;
    /// whitespace-only Notes also count as empty.
    /// </summary>
    public bool IsEmpty => Systolic is null && Diastolic is null && HeartRate is null
        && RespiratoryRate is null && TemperatureC is null && SpO2 is null && WeightKg is null
        && HeightCm is null && GlucoseMgDl is null && Pain is null && string.IsNullOrWhiteSpace(Notes);
}
