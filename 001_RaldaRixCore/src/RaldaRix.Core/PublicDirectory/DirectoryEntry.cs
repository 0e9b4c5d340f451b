namespace RaldaRix.Core.PublicDirectory;

using System.Text.Json.Serialization;

/// <summary>Un perfil publicado. <see cref="OwnerHash"/> identifica quién lo creó y no se devuelve en consultas públicas.</summary>
public sealed record DirectoryEntry
{
    /// <summary>
    /// These JSON names are the stored file format; renaming one breaks reading records already
    /// saved.
    /// </summary>
    [JsonPropertyName("slug")]
    public required string Slug { get; init; }

    [JsonPropertyName("profile")]
    public required PublicProfile Profile { get; init; }

    [JsonPropertyName("state")]
    public required ProfileState State { get; init; }

    /// <summary>Huella de la clave del médico. Vacío en los registros creados antes de esta función: no los cierra nadie.</summary>
    [JsonPropertyName("ownerHash")]
    public string OwnerHash { get; init; } = "";

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; init; }

    [JsonPropertyName("verifiedAt")]
    public DateTimeOffset? VerifiedAt { get; init; }

    /// <summary>Cuándo y con qué texto autorizó su publicación. Es la prueba ante el CMP si un paciente se queja.</summary>
    [JsonPropertyName("consentAt")]
    public required DateTimeOffset ConsentAt { get; init; }

    [JsonPropertyName("consentVersion")]
    public string ConsentVersion { get; init; } = "";

    /// <summary>Lo ve el público: publicado (no pendiente, oculto ni quitado).</summary>
    [JsonIgnore]
    public bool IsPublic => State == ProfileState.Published;

    /// <summary>
    /// OwnerHash, ConsentAt and ConsentVersion are not copied, so public queries never carry them.
    /// Any new private field must stay out of this call too.
    /// </summary>
    public DirectoryListing ToListing() =>
        new(Slug, Profile, State, CreatedAt, UpdatedAt, VerifiedAt);
}
