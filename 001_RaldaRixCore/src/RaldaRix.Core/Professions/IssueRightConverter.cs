/*
 * Stores IssueRight in JSON as short lowercase Spanish words. Reading tolerates padding, capitals
 * and the accented "sí", but writing always emits the unaccented form, so a rewritten file differs
 * from a hand-typed one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Professions;

/// <summary><see cref="IssueRight"/> en JSON como texto: <c>"no"</c>, <c>"en-su-campo"</c>, <c>"si"</c>.</summary>
public sealed class IssueRightConverter : JsonConverter<IssueRight>
{
    /// <summary>
    /// Trims and lowercases before matching, so " SI " and "Sí" both give Yes. Numbers, booleans
    /// and JSON null fail the token check; unknown text throws and is quoted back.
    /// </summary>
    public override IssueRight Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.String
            ? reader.GetString()?.Trim().ToLowerInvariant() switch
            {
                "no" => IssueRight.No,
                "en-su-campo" => IssueRight.WithinField,
                "si" or "sí" => IssueRight.Yes,
                var other => throw new JsonException($"Derecho de emisión desconocido: «{other}».")
            }
            : throw new JsonException("Se esperaba un texto para el derecho de emisión.");

    /// <summary>
    /// Any other value, including an undefined number cast to IssueRight, is written as "no".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, IssueRight value, JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            IssueRight.WithinField => "en-su-campo",
            IssueRight.Yes => "si",
            _ => "no",
        });
}
