/*
 * Holds one optional timestamp, read and written as JSON "updatedAt".
 */
namespace RaldaRix.Core.PublicDirectory;

using System.Text.Json.Serialization;

/// <summary>
/// Null when the JSON omits updatedAt or gives null.
/// </summary>
public sealed record DirectoryReview([property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt);
