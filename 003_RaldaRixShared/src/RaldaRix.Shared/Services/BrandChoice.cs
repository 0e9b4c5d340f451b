/*
 * Holds one brand option as an immutable value record.
 */
namespace RaldaRix.Shared.Services;

/// <summary>
/// Category defaults to an empty string; equality compares all six values.
/// </summary>
public sealed record BrandChoice(string Brand, string Dci, string Concentration, string Form, int Products, string Category = "");
