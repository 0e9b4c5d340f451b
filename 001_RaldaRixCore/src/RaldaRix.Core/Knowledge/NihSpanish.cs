using System.Text.RegularExpressions;
using RaldaRix.Core.Clinical;

namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Un instituto de los NIH con páginas de salud en español: su fuente, la página que las lista y
/// la forma de las direcciones de sus artículos (la ruta, sin el dominio).
/// </summary>
public sealed record NihInstitute(KnowledgeSource Source, string Start, string Articles);

/// <summary>
/// Las páginas de salud en español de los institutos de los NIH de EE. UU. (NCCIH, NIMH, NHLBI,
/// NIDDK). Son dominio público (obra del gobierno de EE. UU.) y se cita el instituto. Se recorren
/// desde su lista, siguiendo solo los enlaces a artículos del mismo sitio, de uno en uno y con la
/// pausa que pida el robots.txt del sitio.
/// </summary>
public static partial class NihSpanish
{
    /// <summary>Por debajo de un párrafo, la página es navegación y no un artículo.</summary>
    public const int MinChars = 300;

    /// <summary>Tope de páginas de un recorrido.</summary>
    public const int MaxPages = 1500;

    public const int MaxPageBytes = 4_194_304;

    /// <summary>Pausa máxima entre páginas aunque el robots.txt pida más.</summary>
    public static readonly TimeSpan MaxCrawlDelay = TimeSpan.FromSeconds(30);

    /// <summary>Un recorrido que no termina en este tiempo se corta y se guarda lo leído.</summary>
    public static TimeSpan MaxTotal { get; set; } = TimeSpan.FromHours(2);

    private const string License = "Texto de dominio público (obra del gobierno de EE. UU.); se cita la fuente y no se cambia su contenido";

    private static KnowledgeSource SourceOf(string id, string name, string institute, string url) => new(
        id, name,
        $"Fuente: {institute}, Institutos Nacionales de la Salud (NIH) de EE. UU. El contenido original está disponible gratis en {url} (no implica que los NIH respalden este producto).",
        License, url);

    public static NihInstitute Nccih { get; } = new(
        SourceOf("nccih-es", "NCCIH · salud natural y complementaria", "Centro Nacional de Salud Complementaria e Integral (NCCIH)", "https://www.nccih.nih.gov/health/espanol"),
        "https://www.nccih.nih.gov/health/espanol", @"^/health/espanol/[a-z0-9-]+$");

    public static NihInstitute Nimh { get; } = new(
        SourceOf("nimh-es", "NIMH · salud mental", "Instituto Nacional de la Salud Mental (NIMH)", "https://www.nimh.nih.gov/health/publications/espanol"),
        "https://www.nimh.nih.gov/health/publications/espanol", @"^/health/publications/espanol/[a-z0-9-]+$");

    public static NihInstitute Nhlbi { get; } = new(
        SourceOf("nhlbi-es", "NHLBI · corazón, pulmones y sangre", "Instituto Nacional del Corazón, los Pulmones y la Sangre (NHLBI)", "https://www.nhlbi.nih.gov/es/salud"),
        "https://www.nhlbi.nih.gov/es/salud", @"^/es/salud/[a-z0-9-]+(/[a-z0-9-]+)?$");

    public static NihInstitute Niddk { get; } = new(
        SourceOf("niddk-es", "NIDDK · diabetes, riñones y digestión", "Instituto Nacional de la Diabetes y las Enfermedades Digestivas y Renales (NIDDK)", "https://www.niddk.nih.gov/health-information/informacion-de-la-salud"),
        "https://www.niddk.nih.gov/health-information/informacion-de-la-salud", @"^/health-information/informacion-de-la-salud(/[a-z0-9-]+){1,3}$");

    public static IReadOnlyList<NihInstitute> All { get; } = [Nccih, Nimh, Nhlbi, Niddk];

    /// <summary>El instituto de esa fuente, o null.</summary>
    public static NihInstitute? Find(string sourceId) => All.FirstOrDefault(i => i.Source.Id == sourceId);

    /// <summary>Los artículos en español de un instituto.</summary>
    public static Task<NihDownload> DownloadAsync(HttpClient http, NihInstitute institute, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
        => CrawlAsync(http, institute, "de " + institute.Source.Name.Split(' ')[0], progress, ct);

    /// <summary>
    /// Recorre el sitio desde su lista. Un fallo en la lista es un fallo de la descarga; después,
    /// una página que falla se cuenta y se sigue, y si el sitio deja de aceptar, deja de responder
    /// o se acaba el tiempo, el recorrido se corta y se devuelve lo leído con el motivo.
    /// </summary>
    internal static async Task<NihDownload> CrawlAsync(HttpClient http, NihInstitute institute, string owner, IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        var start = new Uri(institute.Start);
        var articles = new Regex(institute.Articles, RegexOptions.CultureInvariant);
        var robots = await RobotsAsync(http, start, ct);
        var pause = robots.CrawlDelay is { } asked ? TimeSpan.FromTicks(Math.Min(Math.Max(asked.Ticks, WebSource.Pause.Ticks), MaxCrawlDelay.Ticks)) : WebSource.Pause;

        string index;
        try
        {
            (index, _) = await WebSource.GetAsync(http, institute.Start, MaxPageBytes, WebSource.ListTimeout, ct);
        }
        catch (SourceBlockedException)
        {
            throw new InvalidOperationException(WebSource.Blocked(owner));
        }
        catch (Exception ex) when (WebSource.IsReadFailure(ex))
        {
            throw new InvalidOperationException($"No se pudo leer la lista de temas {owner}. Revise su conexión a internet; si continúa, es posible que el sitio haya cambiado.", ex);
        }

        var queue = new List<Uri>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { start.AbsolutePath.TrimEnd('/') };
        void Follow(string html, Uri page)
        {
            foreach (var link in Links(html, page, articles, robots))
                if (queue.Count < MaxPages && seen.Add(link.AbsolutePath)) queue.Add(link);
        }
        Follow(index, start);
        if (queue.Count == 0) throw new InvalidOperationException($"La lista {owner} llegó sin temas de salud. Es posible que el sitio haya cambiado.");

        var documents = new List<KnowledgeDocument>();
        int failed = 0, inARow = 0, withoutArticle = 0;
        string? stoppedEarly = null;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(MaxTotal);
        progress?.Report((0, queue.Count));
        for (var done = 0; done < queue.Count; done++)
        {
            try
            {
                await Task.Delay(pause, limit.Token);
                var (html, reached) = await WebSource.GetAsync(http, queue[done].AbsoluteUri, MaxPageBytes, WebSource.PageTimeout, limit.Token);
                // Quien respondió tiene que ser el sitio que se nombró.
                if (!reached.Host.Equals(start.Host, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"{queue[done]} was answered by {reached.Host}.");
                inARow = 0;
                Follow(html, queue[done]);
                if (Article(html, queue[done]) is { } document) documents.Add(document);
                else withoutArticle++;
            }
            catch (SourceBlockedException)
            {
                stoppedEarly = $"El sitio {owner} dejó de aceptar la descarga.";
                break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                stoppedEarly = $"La descarga {owner} llegó a su tiempo máximo.";
                break;
            }
            catch (Exception ex) when (WebSource.IsReadFailure(ex))
            {
                failed++;
                if (++inARow >= WebSource.MaxFailuresInARow)
                {
                    stoppedEarly = $"El sitio {owner} dejó de responder a mitad de la descarga.";
                    break;
                }
            }
            progress?.Report((done + 1, queue.Count));
        }
        if (documents.Count == 0)
            throw new InvalidOperationException(stoppedEarly ?? $"Las páginas {owner} llegaron sin texto. Es posible que el sitio haya cambiado.");
        return new NihDownload(institute.Source, documents, queue.Count, failed, withoutArticle, stoppedEarly);
    }

    /// <summary>Los enlaces de la página a artículos del mismo sitio que el robots.txt permite, sin consulta ni ancla.</summary>
    private static IEnumerable<Uri> Links(string html, Uri page, Regex articles, RobotsRules robots)
    {
        foreach (Match m in Href().Matches(html))
        {
            if (!Uri.TryCreate(page, System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Trim(), out var link)) continue;
            if (!link.Host.Equals(page.Host, StringComparison.OrdinalIgnoreCase) || link.Scheme != page.Scheme) continue;
            var path = link.AbsolutePath.TrimEnd('/');
            if (articles.IsMatch(path) && robots.Allows(path)) yield return new Uri(link, path);
        }
    }

    /// <summary>El artículo de una página: su título (el h1) y el texto de su cuerpo. null si no lleva uno.</summary>
    private static KnowledgeDocument? Article(string html, Uri url)
    {
        var body = WebSource.Element(html, "main") ?? WebSource.Element(html, "body") ?? html;
        // Un cuerpo con el aviso de derechos de otro no entra como si fuera del instituto.
        if (WebSource.HasCopyrightNotice(body)) return null;
        var title = KnowledgeText.HtmlToText(WebSource.Element(body, "h1") ?? WebSource.Element(html, "title") ?? "").Replace('\n', ' ').Trim();
        var text = WebSource.MainText(body, DropElement, heading => DropHeading().IsMatch(SpanishText.Normalize(heading)), keepDoses: true, dedupeHeadings: true);
        return title.Length == 0 || text.Length < MinChars ? null : new KnowledgeDocument(title, text, url.AbsoluteUri);
    }

    private static bool DropElement(string tag, string attributes) => tag is "h1" or "nav" or "header" or "footer" or "aside"
        or "form" or "figure" or "svg" or "iframe" or "noscript" or "select" or "button" or "table";

    /// <summary>Las reglas del robots.txt del sitio para todos los robots; sin él, se permite todo.</summary>
    private static async Task<RobotsRules> RobotsAsync(HttpClient http, Uri site, CancellationToken ct)
    {
        string text;
        try
        {
            (text, _) = await WebSource.GetAsync(http, new Uri(site, "/robots.txt").AbsoluteUri, 512 * 1024, WebSource.PageTimeout, ct);
        }
        catch (Exception ex) when (WebSource.IsReadFailure(ex) || ex is SourceBlockedException)
        {
            return RobotsRules.AllowAll;
        }
        var rules = RobotsRules.AllowAll;
        bool ours = false, inRules = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Split('#')[0].Trim();
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var (key, value) = (line[..colon].Trim().ToLowerInvariant(), line[(colon + 1)..].Trim());
            if (key == "user-agent")
            {
                // Un grupo nuevo empieza tras las reglas del anterior.
                if (inRules) { ours = false; inRules = false; }
                ours |= value == "*";
                continue;
            }
            inRules = true;
            if (!ours) continue;
            if (key is "allow" or "disallow") rules.Add(key == "allow", value);
            else if (key == "crawl-delay" && double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var seconds) && seconds >= 0)
                rules.CrawlDelay = TimeSpan.FromSeconds(Math.Min(seconds, MaxCrawlDelay.TotalSeconds));
        }
        return rules;
    }

    [GeneratedRegex("""<a\b[^>]*?\bhref\s*=\s*["']([^"'#]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex Href();

    [GeneratedRegex(@"^(referencias|bibliografia|fuentes|recursos|mas informacion|para obtener mas informacion|publicaciones relacionadas|temas relacionados|comparta|compartir)\b")]
    private static partial Regex DropHeading();
}
