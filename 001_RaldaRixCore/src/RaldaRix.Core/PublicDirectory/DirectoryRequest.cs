namespace RaldaRix.Core.PublicDirectory;

using System.Text.Json.Serialization;

/// <summary>Lo que pide el médico: publicar o reemplazar su perfil.</summary>
public sealed record DirectoryRequest(
    [property: JsonPropertyName("profile")] PublicProfile Profile,
    [property: JsonPropertyName("consent")] bool Consent);
