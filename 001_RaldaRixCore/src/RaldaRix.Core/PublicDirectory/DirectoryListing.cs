using System.Text.Json.Serialization;

namespace RaldaRix.Core.PublicDirectory;

/// <summary>
/// Lo que sale en las consultas públicas: sin <c>OwnerHash</c> ni <c>ConsentAt</c>. Lo que el público busca no incluye
/// quién pulsó el botón ni cuándo.
/// </summary>
public sealed record DirectoryListing(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("profile")] PublicProfile Profile,
    [property: JsonPropertyName("state")] ProfileState State,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("verifiedAt")] DateTimeOffset? VerifiedAt);
