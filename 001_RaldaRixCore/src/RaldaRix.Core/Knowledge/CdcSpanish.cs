using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RaldaRix.Core.Clinical;

namespace RaldaRix.Core.Knowledge;

// ╔════════════════════════════════════════════════════════════════════╗
// ║  CDC en español · public-health topics · US federal government     ║
// ╚════════════════════════════════════════════════════════════════════╝
//
// Spanish health-topic pages from the CDC content syndication API
// (tools.cdc.gov). `Source` ships with LicenseConfirmed = false until
// the licence of the CDC's own content has been confirmed.
//
// Every document is credited to the CDC as its source.
public static partial class CdcSpanish
{
    public const string SourceId = "cdc-es";

    /// <summary>Whether the licence of the CDC content has been confirmed; the source ships unconfirmed.</summary>
    public const bool LicenseConfirmed = false;

    public const string Api = "https://tools.cdc.gov/api/v2/resources/media";
    public const int PageSize = 100;
    // Ceiling on catalog pages, a safety net against a changed pagination field.
    public const int MaxCatalogPages = 10;
    /// <summary>
    /// Limits per reply: 4 × 1024 × 1024 bytes for a catalog page and half that for one item.
    /// </summary>
    public const int MaxCatalogBytes = 4_194_304;
    public const int MaxItemBytes = 2_097_152;
    // Below a paragraph the item is navigation, not knowledge.
    public const int MinChars = 300;

    public static KnowledgeSource Source => new(SourceId, "CDC en español · temas de salud", "Fuente: Centros para el Control y la Prevención de Enfermedades (CDC) de EE. UU. El contenido original está disponible gratis en cdc.gov/spanish (no implica que los CDC respalden este producto).", "Texto de dominio público (obra del gobierno de EE. UU.); se cita la fuente y no se cambia su contenido", "https://www.cdc.gov/spanish/", LicenseConfirmed);

    // language=spanish selects the source; fields= keeps the catalog replies small.
    public static string CatalogUrl(int page) => Api + "?language=spanish&mediatype=html&max=" + PageSize + "&pagenum=" + page + "&fields=id,name,sourceUrl,source,language,mediaType,status";

    // syndicate.json strips images, scripts, styles, anchors and comments
    // server-side.
    public static string ItemUrl(long id) => Api + "/" + id + "/syndicate.json?stripimages=true&stripscripts=true&stripstyles=true&stripanchors=true&stripcomments=true";

    /// <summary>One Spanish health topic from the catalog.</summary>
    public sealed record Item(long Id, string Title, string Url);

    // ── Catalog ─────────────────────────────────────────────────────
    public static (IReadOnlyList<Item> Items, int Pages) ParseCatalog(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A reply without a meta.status of 200 or a results array is rejected outright. An empty
        // item, by contrast, is merely skipped.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("meta", out var meta) || Int(meta, "status") != 200 || !root.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The CDC catalog did not answer with a list of items.");

        // A missing pagination block, or a totalPages of 0, counts as one page.
        var pages = meta.TryGetProperty("pagination", out var pagination) ? (int)Math.Max(1, Int(pagination, "totalPages")) : 1;
        var items = new List<Item>();
        // Duplicates are judged by URL, ignoring case, not by id. The first item with a given URL
        // is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var element in results.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            var id = Int(element, "id");
            var title = OneLine(Text(element, "name"));
            var url = Text(element, "sourceUrl");
            var language = element.TryGetProperty("language", out var lang) && lang.ValueKind == JsonValueKind.Object ? Text(lang, "isoCode") : "";
            var owner = element.TryGetProperty("source", out var src) && src.ValueKind == JsonValueKind.Object ? Text(src, "acronym") : "";

            // The request filter is not trusted alone.
            if (id <= 0 || language != "spa" || owner != "CDC" && owner != "ATSDR") continue;
            if (!Text(element, "mediaType").Equals("HTML", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Text(element, "status").Equals("Published", StringComparison.OrdinalIgnoreCase)) continue;
            if (!IsHealthTopic(title, url)) continue;
            if (seen.Add(url)) items.Add(new Item(id, title, url));
        }
        return (items, pages);
    }

    // Topic pages versus the rest of the site, told apart by path and title.
    public static bool IsHealthTopic(string title, string url)
    {
        if (string.IsNullOrWhiteSpace(title) || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
        // The leading dot in ".cdc.gov" means only cdc.gov itself or its subdomains pass; a host
        // like "xcdc.gov" is rejected.
        if (u.Host != "cdc.gov" && !u.Host.EndsWith(".cdc.gov", StringComparison.OrdinalIgnoreCase)) return false;
        // The path patterns are lower-case, so the path is lowered before matching.
        var path = u.AbsolutePath.ToLowerInvariant();
        if (NotATopicPath().IsMatch(path)) return false;
        // The title patterns are lower-case and carry no accents, so they are matched against the
        // normalized title.
        return !NotATopicTitle().IsMatch(SpanishText.Normalize(title));
    }

    // ── Item parsing ────────────────────────────────────────────────
    /// <summary>One CDC item → a document. Returns null for an item that carries no extractable text.</summary>
    /// <remarks>Body selection is delegated to <see cref="MainText"/>.</remarks>
    public static KnowledgeDocument? ParseItem(string json, Item item)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("results", out var results)) return null;
        // An array reply is reduced to its first element. An empty array yields an undefined
        // element, which the next check turns into null.
        if (results.ValueKind == JsonValueKind.Array) results = results.EnumerateArray().FirstOrDefault();
        if (results.ValueKind != JsonValueKind.Object) return null;

        var content = Text(results, "content");

        // Last line of defence: a body carrying another source's notice
        // must not enter the corpus as if these bytes were CDC content.
        if (WebSource.HasCopyrightNotice(content)) return null;
        var text = MainText(content);
        if (text.Length < MinChars) return null;
        return new KnowledgeDocument(item.Title, text, item.Url);
    }

    /// <summary>The prose of a topic page, or "" when the page holds none.</summary>
    /// <remarks>Repeated headings are dropped so the same section is not counted twice.</remarks>
    public static string MainText(string html) => WebSource.MainText(html, DropElement, heading => DropHeading().IsMatch(SpanishText.Normalize(heading)), keepDoses: true, dedupeHeadings: true, cleanLine: line => NotText().IsMatch(line) ? "" : line);

    /// <summary>CDC chrome and outbound-link blocks: page title, asides, tables, navigation, media, forms, the attribution block and the page-template classes matched by <see cref="DropClass"/>.</summary>
    private static bool DropElement(string tag, string attributes) => tag is "h1" or "aside" or "table"
        or "nav" or "svg" or "sup" or "figure" or "iframe" or "select" or "time" or "form" or "noscript"
        || WebSource.Attribute(attributes, "id") == "cdcAttribution"
        || WebSource.Attribute(attributes, "class") is { Length: > 0 } cls && DropClass().IsMatch(cls);

    /// <summary>The text of every Spanish CDC health topic, in catalog order.</summary>
    public static async Task<SourceDownload> DownloadAsync(HttpClient http, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        var items = new List<Item>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // pages starts at 1 so the first request always happens, and each reply resets it.
            // With totalPages = 25, only pages 1 to 10 are read.
            for (int pages = 1, page = 1; page <= Math.Min(pages, MaxCatalogPages); page++)
            {
                var (body, _) = await WebSource.GetAsync(http, CatalogUrl(page), MaxCatalogBytes, WebSource.ListTimeout, ct);
                (var batch, pages) = ParseCatalog(body);
                // This second set removes duplicates across pages; ParseCatalog removes them only
                // within one page.
                items.AddRange(batch.Where(i => seen.Add(i.Url)));
                // The pause comes only between pages, never after the last one.
                if (page < pages) await Task.Delay(WebSource.Pause, ct);
            }
        }
        catch (SourceBlockedException)
        {
            throw new InvalidOperationException(WebSource.Blocked("de los CDC"));
        }
        catch (Exception ex) when (WebSource.IsReadFailure(ex))
        {
            throw new InvalidOperationException("No se pudo leer la lista de temas de los CDC. Revise su conexión a internet; si continúa, es posible que el sitio haya cambiado.", ex);
        }
        // An empty catalog is an error, not an empty download.
        if (items.Count == 0) throw new InvalidOperationException("La lista de los CDC llegó sin temas de salud en español. Es posible que el sitio haya cambiado.");

        return await WebSource.ReadAllAsync(items, async (item, token) =>
        {
            // The host that actually answered must be the one we named.
            var (body, final) = await WebSource.GetAsync(http, ItemUrl(item.Id), MaxItemBytes, WebSource.PageTimeout, token);
            // A redirect to any other host fails this item instead of parsing that host's reply.
            if (!final.Host.Equals(new Uri(Api).Host, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Item {item.Id} was answered by {final.Host}.");
            return ParseItem(body, item);
        }, "de los CDC", progress, ct);
    }

    // ── JSON ────────────────────────────────────────────────────────
    private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing, non-numeric or non-integer value reads as 0. Callers treat 0 as invalid: id &lt;=
    /// 0 and status != 200.
    /// </summary>
    private static long Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    // A title can carry a hard break; keep it on one line.
    private static string OneLine(string title) => KnowledgeText.HtmlToText(title).Replace('\n', ' ').Trim();

    [GeneratedRegex(@"/(historias|stories|testimonios|recursos|resources|communication-resources|anuncios|videos|acercacdc|what-cdc-is-doing|poblaciones|statistics|az)/|/spanish/cdc/|/spanish/index\.html$|widget|calculator|/links\.html$|/more-resources\.html$|/pubsnum")]
    private static partial Regex NotATopicPath();

    /// <summary>
    /// Alternatives with a trailing space, such as "recursos ", match only when more words follow,
    /// so a title that is exactly "Recursos" passes.
    /// </summary>
    [GeneratedRegex(@"^(la historia de |testimonios|mi historia|recursos |materiales |anuncios |videos$|widget |calculadora |publicaciones |enlacese |reporte algun problema|organizacion de los cdc|acerca de los cdc|acerca del programa |acerca de la campana |sobre la campana |que estan haciendo los cdc|lo que estan haciendo los cdc|iniciativas |especiales$|biblioteca de recursos|otros enlaces|mas recursos|quienes somos|temas de salud de la a a la z|spanish homepage|informacion para grupos |estadisticas |datos y estadisticas )")]
    private static partial Regex NotATopicTitle();

    /// <summary>
    /// The pattern is not anchored, so any class attribute containing one of these fragments drops
    /// the whole element.
    /// </summary>
    [GeneratedRegex(@"noindex|on-this-page|page-content-sources|related-pages|page-mobile-bar|page-share|breadcrumbs|dfe-section__nav|dfe-section__image|dfe-image|keep_reading|sr-only|toTop|widget|file-details|site-title")]
    private static partial Regex DropClass();

    /// <summary>
    /// The \b lets longer headings such as "recursos adicionales" match while still requiring a
    /// whole first word.
    /// </summary>
    [GeneratedRegex(@"^(referencias|bibliografia|fuentes|formatos disponibles|recursos|mas informacion|para obtener mas informacion)\b")]
    private static partial Regex DropHeading();

    /// <summary>
    /// Navigation labels must fill the whole line to be blanked; a line starting "Descargo de
    /// responsabilidad:" is blanked whatever follows.
    /// </summary>
    [GeneratedRegex(@"^(Inicio de la página|Ir Arriba|Arriba|Volver al inicio|Top of Page|Audio|Video|Vea el infográfico|(Descripción en audio )?Video en baja resolución)$|^Descargo de responsabilidad:", RegexOptions.IgnoreCase)]
    private static partial Regex NotText();
}
