using System.Text.Json.Serialization;

namespace RaldaRix.Core.PublicDirectory;

/// <summary>
/// Un profesional del directorio. Son datos que el PROPIO profesional declara.
/// El sello de colegiatura verificada no viene de aquí, viene del listado
/// (ver <see cref="DirectoryListing"/>).
/// </summary>
public sealed record PublicProfile
{
    /// <summary>
    /// The JSON names are fixed, so renaming a property does not change the wire format. A missing
    /// field keeps its "" default instead of becoming null.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("professionId")] public string ProfessionId { get; init; } = "";
    [JsonPropertyName("specialty")] public string? Specialty { get; init; }
    [JsonPropertyName("registration")] public string Registration { get; init; } = "";
    [JsonPropertyName("collegeRegion")] public string? CollegeRegion { get; init; }
    [JsonPropertyName("renipress")] public string? Renipress { get; init; }
    [JsonPropertyName("city")] public string City { get; init; } = "";
    [JsonPropertyName("department")] public string Department { get; init; } = "";
    [JsonPropertyName("video")] public bool Video { get; init; }
    [JsonPropertyName("audio")] public bool Audio { get; init; }
    [JsonPropertyName("hours")] public string Hours { get; init; } = "";
    [JsonPropertyName("fee")] public decimal? Fee { get; init; }
    [JsonPropertyName("whatsApp")] public string WhatsApp { get; init; } = "";

    /// <summary>
    /// Los campos que identifican a la persona: nombre, profesión, colegiatura,
    /// región del colegio, especialidad, código RENIPRESS y número de WhatsApp.
    /// Modalidades, horarios y honorario pueden cambiar sin cambiar quién es el
    /// profesional.
    /// </summary>
    public bool SameIdentityAs(PublicProfile other) =>
        Name == other.Name
        && ProfessionId == other.ProfessionId
        && Registration == other.Registration
        && (CollegeRegion ?? "") == (other.CollegeRegion ?? "")
        && (Specialty ?? "") == (other.Specialty ?? "")
        && (Renipress ?? "") == (other.Renipress ?? "")
        && WhatsApp == other.WhatsApp;
}

public sealed record ProfileCheck(PublicProfile? Profile, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A profile that comes with errors is not Ok. Ok needs both a profile and no errors.
    /// </summary>
    public bool Ok => Profile is not null && Errors.Count == 0;
}
