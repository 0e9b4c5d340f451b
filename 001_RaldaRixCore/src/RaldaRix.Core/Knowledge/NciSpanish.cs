namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Los tipos de cáncer del Instituto Nacional del Cáncer de EE. UU. (cancer.gov/espanol): de la
/// lista de tipos, cada página de tipo y sus resúmenes PDQ para pacientes (síntomas, causas,
/// diagnóstico, estadios y tratamiento). Dominio público (obra del gobierno de EE. UU.); se cita
/// la fuente. Se recorre como los institutos de <see cref="NihSpanish"/>.
/// </summary>
public static class NciSpanish
{
    public const string SourceId = "nci-es";

    public static KnowledgeSource Source => new(
        SourceId,
        "Instituto Nacional del Cáncer · tipos de cáncer",
        "Fuente: Instituto Nacional del Cáncer (NCI) de EE. UU. El contenido original está disponible gratis en cancer.gov/espanol (no implica que el NCI respalde este producto).",
        "Texto de dominio público (obra del gobierno de EE. UU.); se cita la fuente y no se cambia su contenido",
        "https://www.cancer.gov/espanol/tipos");

    /// <summary>La lista de tipos, y las páginas que se siguen desde ella: la de cada tipo y sus resúmenes PDQ para pacientes.</summary>
    public static NihInstitute Site => new(Source, "https://www.cancer.gov/espanol/tipos", @"^/espanol/tipos/[a-z0-9-]+(/paciente/[a-z0-9-]+-pdq)?$");

    /// <summary>Los textos de cada tipo de cáncer; las páginas que no respondieron se cuentan en Failed.</summary>
    public static async Task<SourceDownload> DownloadAsync(HttpClient http, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        var download = await NihSpanish.CrawlAsync(http, Site, "del Instituto Nacional del Cáncer", progress, ct);
        return new SourceDownload(download.Documents, download.Found, download.Failed);
    }
}
