using System.Text.Json.Serialization;

namespace RaldaRix.Core.Professions;

/// <summary>Una profesión de la salud del Perú, su colegio y qué documentos puede emitir.</summary>
/// <param name="Id">Clave estable (<c>medico</c>, <c>obstetra</c>…); es la que guardan los perfiles.</param>
/// <param name="Name">Cómo se nombra en listas y en el directorio.</param>
/// <param name="Title">Cómo va en el pie de firma de un documento.</param>
/// <param name="College">Nombre del colegio profesional.</param>
/// <param name="CollegeAcronym">Sigla que precede al número de colegiatura (CMP 12345).</param>
/// <param name="Prescription">Si emite recetas.</param>
/// <param name="SickLeave">Si emite certificados de descanso médico.</param>
/// <param name="TelehealthNotice">Aviso para la teleconsulta de esta profesión; null si no hace falta.</param>
/// <param name="LookupUrl">Página pública del colegio para buscar a un colegiado; null si no se conoce.</param>
/// <param name="RegionalCouncil">Si el colegio tiene consejos o colegios regionales.</param>
public sealed record Profession(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nombre")] string Name,
    [property: JsonPropertyName("titulo")] string Title,
    [property: JsonPropertyName("colegio")] string College,
    [property: JsonPropertyName("siglas")] string CollegeAcronym,
    [property: JsonPropertyName("receta")] IssueRight Prescription,
    [property: JsonPropertyName("descanso")] IssueRight SickLeave,
    [property: JsonPropertyName("avisoTelesalud")] string? TelehealthNotice = null,
    [property: JsonPropertyName("consulta")] string? LookupUrl = null,
    [property: JsonPropertyName("consejosRegionales")] bool RegionalCouncil = false)
{
    /// <summary>Cómo se rotula el número de colegiatura (<c>CMP N.°</c>).</summary>
    [JsonIgnore] public string RegistrationLabel => $"{CollegeAcronym} N.°";

    /// <summary>Emite recetas, sin límite o dentro de su campo.</summary>
    [JsonIgnore] public bool CanPrescribe => Prescription != IssueRight.No;

    /// <summary>Emite descansos médicos, sin límite o dentro de su campo.</summary>
    [JsonIgnore] public bool CanIssueSickLeave => SickLeave != IssueRight.No;
}
