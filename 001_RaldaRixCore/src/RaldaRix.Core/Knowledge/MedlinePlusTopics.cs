using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;

namespace RaldaRix.Core.Knowledge;

/// <summary>
/// MedlinePlus en español: el repertorio de la Biblioteca Nacional de Medicina de EE. UU. sobre
/// enfermedades y problemas de salud, escrito en español llano. Es dominio público
/// (obra del gobierno de los EE. UU.) y se cita la fuente. Se trae el archivo de temas de salud
/// enlazado desde la página oficial de archivos XML.
/// </summary>
public static partial class MedlinePlusTopics
{
    public const string SourceId = "medlineplus-es";

    /// <summary>
    /// La página que lista el archivo, con la versión del día —el nombre lleva la fecha y por eso
    /// se toma de ahí en vez de escribir el nombre del archivo—.
    /// </summary>
    public const string IndexPage = "https://medlineplus.gov/xml.html";

    public static KnowledgeSource Source => new(
        SourceId,
        "MedlinePlus en español · temas de salud",
        "Fuente: MedlinePlus, Biblioteca Nacional de Medicina de EE. UU. (no implica que respalde este producto).",
        "Texto de dominio público (obra del gobierno de EE. UU.); se cita la fuente",
        "https://medlineplus.gov/spanish/");

    /// <summary>
    /// The date in the name is year-month-day, so ordinal descending order of the links puts the
    /// newest first.
    /// </summary>
    [GeneratedRegex(@"https://medlineplus\.gov/xml/mplus_topics_compressed_\d{4}-\d{2}-\d{2}\.zip")]
    private static partial Regex ZipLink();

    /// <summary>El enlace al último archivo dentro de la página de la biblioteca.</summary>
    public static string? LatestZipUrl(string indexHtml) =>
        ZipLink().Matches(indexHtml ?? "").Select(m => m.Value).OrderByDescending(u => u, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>Descarga el archivo del día a memoria y lee los temas del XML que trae dentro.</summary>
    public static async Task<IReadOnlyList<KnowledgeDocument>> DownloadAsync(
        HttpClient http, CancellationToken ct = default)
    {
        string url = LatestZipUrl(await http.GetStringAsync(IndexPage, ct))
            ?? throw new InvalidOperationException("La página de MedlinePlus no muestra el archivo de temas de salud.");
        await using Stream zip = await http.GetStreamAsync(url, ct);
        using var buffer = new MemoryStream();
        await zip.CopyToAsync(buffer, ct);
        // CopyToAsync leaves the buffer at its end; the archive must read from the start.
        buffer.Position = 0;
        using var archive = new ZipArchive(buffer, ZipArchiveMode.Read);
        // Only the first .xml entry is read; any others are ignored.
        await using Stream xml = (archive.Entries
            .FirstOrDefault(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("El archivo de MedlinePlus no trae los temas de salud.")).Open();
        // Parse returns a finished list, so the entry stream, archive and buffer can close when
        // this method returns.
        return Parse(xml);
    }

    /// <summary>
    /// Lee solo los temas en español (el archivo trae los dos idiomas): título, enlace,
    /// sinónimos y el resumen completo pasado a texto limpio.
    /// </summary>
    public static IReadOnlyList<KnowledgeDocument> Parse(Stream xml)
    {
        // XmlReader (no Load: no carga de un golpe el archivo entero).
        using var reader = XmlReader.Create(xml, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null, // no se resuelve nada externo
            IgnoreWhitespace = true,
        });
        var result = new List<KnowledgeDocument>();
        // Disposing the subtree reader leaves this reader on the topic's end tag, so the next
        // search starts after the topic.
        while (reader.ReadToFollowing("health-topic"))
        {
            if (!string.Equals(reader.GetAttribute("language"), "Spanish", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string title = reader.GetAttribute("title") ?? "";
            string? url = reader.GetAttribute("url");
            var synonyms = new List<string>();
            string? html = null;
            using (XmlReader topic = reader.ReadSubtree())
            {
                // This first Read lands on health-topic itself; only its descendants are inspected
                // below.
                topic.Read();
                while (topic.Read())
                {
                    // ReadElementContentAsString already moves to the next node. The inner loop
                    // handles that node at once; otherwise the outer Read would step past a
                    // following also-called or full-summary.
                    while (topic.NodeType == XmlNodeType.Element
                        && (topic.Name == "also-called" || topic.Name == "full-summary"))
                    {
                        if (topic.Name == "also-called")
                        {
                            synonyms.Add(topic.ReadElementContentAsString().Trim());
                        }
                        else
                        {
                            html = topic.ReadElementContentAsString();
                        }
                    }
                }
            }
            // Without full-summary, html stays null. HtmlToText returns "" for it, so the topic is
            // dropped below, as it is when the title is missing.
            string text = KnowledgeText.HtmlToText(html!);
            if (title.Length > 0 && text.Length > 0)
            {
                result.Add(new KnowledgeDocument(
                    title, text, url,
                    synonyms.Count > 0 ? string.Join(", ", synonyms.Where(s => s.Length > 0)) : null));
            }
        }
        return result;
    }
}
