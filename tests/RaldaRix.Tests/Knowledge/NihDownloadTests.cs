/*
 * Tests the NIH institutes' and NCI's Spanish downloads against a LoopbackServer. Its client sends
 * every host to the loopback address, so absolute nimh.nih.gov links in the pages also reach the
 * test server. The tests check which links are followed: those under the site's Spanish path that
 * robots.txt allows on the same host. They also check how results are counted (found, failed,
 * without an article), that a 429 stops the crawl while keeping what was already read, and that
 * headings and reference sections shape the document text.
 */
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Tests.Knowledge;

/// <summary>Los institutos de los NIH y el NCI, recorridos contra un servidor local con la forma de sus sitios.</summary>
public sealed class NihDownloadTests
{
    /// <summary>
    /// The prose is repeated four times to make a long article body. The menu page's single short
    /// paragraph, by contrast, is counted as having no article.
    /// </summary>
    private static readonly string Prose = string.Concat(Enumerable.Repeat("La depresión es un trastorno del estado de ánimo común pero grave que afecta cómo se siente, piensa y maneja las actividades diarias. ", 4));

    /// <summary>
    /// Every page repeats the nav link to the menu, so the crawler meets the menu from any page.
    /// The title tag carries a " | NIMH" suffix that must not end up in the document title.
    /// </summary>
    private static Reply Page(string title, string body) => Reply.Text($"<html><head><title>{title} | NIMH</title></head><body><nav><a href=\"/health/publications/espanol/menu\">Menú</a></nav><main><h1>{title}</h1>{body}</main><footer>Pie</footer></body></html>");

    [Fact]
    public async Task Nimh_download_follows_allowed_article_links_and_counts_what_it_could_not_read()
    {
        // Paths not in the switch answer 500, which the download counts under Failed: the ansiedad
        // and tristeza links land there.
        using var server = new LoopbackServer(seen => seen.PathAndQuery switch
        {
            "/robots.txt" => Reply.Text("User-agent: otro\nDisallow: /\n\nUser-agent: *\nDisallow: /health/publications/espanol/privado\n", "text/plain"),
            "/health/publications/espanol" => Page("Publicaciones en español", """
                <a href="/health/publications/espanol/depresion-sp">Depresión</a>
                <a href="https://www.nimh.nih.gov/health/publications/espanol/ansiedad-sp?utm=x#top">Ansiedad</a>
                <a href="/health/publications/espanol/privado">Privado</a>
                <a href="/health/topics/depression">Inglés</a>
                <a href="https://otro.example.org/health/publications/espanol/externo">Otro sitio</a>
                """),
            "/health/publications/espanol/depresion-sp" => Page("Depresión", $"<h2>¿Qué es?</h2><p>{Prose}</p><h2>Referencias</h2><p>Citas.</p><a href=\"/health/publications/espanol/tristeza-sp\">Tristeza</a>"),
            "/health/publications/espanol/menu" => Page("Menú", "<p>Enlaces.</p>"),
            _ => new Reply(500, "text/plain", []),
        });
        using var http = server.Client();

        var download = await NihSpanish.DownloadAsync(http, NihSpanish.Find("nimh-es")!);

        Assert.Same(NihSpanish.Nimh.Source, download.Source);
        var doc = Assert.Single(download.Documents);
        // The document keeps the real nimh.nih.gov address, not the loopback one, and its title
        // comes without the " | NIMH" suffix.
        Assert.Equal(("Depresión", "https://www.nimh.nih.gov/health/publications/espanol/depresion-sp"), (doc.Title, doc.Url));
        Assert.StartsWith("¿Qué es?\nLa depresión es un trastorno", doc.Text);
        Assert.DoesNotContain("Citas", doc.Text);
        // depresión, ansiedad (falla), menú (sin artículo) y tristeza (falla), hallada en la página de depresión.
        Assert.Equal((4, 2, 1, (string?)null), (download.Found, download.Failed, download.WithoutArticle, download.StoppedEarly));
        Assert.DoesNotContain(server.Requests, r => r.PathAndQuery.Contains("privado") || r.PathAndQuery.Contains("/topics/"));
        Assert.Null(NihSpanish.Find("medlineplus-es"));
    }

    [Fact]
    public async Task A_site_that_stops_accepting_midway_keeps_what_was_read_and_says_why()
    {
        // Yoga answers with an article and acupuntura with 429; other paths answer 404.
        using var server = new LoopbackServer(seen => seen.PathAndQuery switch
        {
            "/health/espanol" => Reply.Text("""<a href="/health/espanol/yoga">Yoga</a><a href="/health/espanol/acupuntura">Acupuntura</a>"""),
            "/health/espanol/yoga" => Reply.Text($"<main><h1>Yoga</h1><p>{Prose}</p></main>"),
            "/health/espanol/acupuntura" => new Reply(429, "text/plain", []),
            _ => new Reply(404, "text/plain", []),
        });
        using var http = server.Client();

        var download = await NihSpanish.DownloadAsync(http, NihSpanish.Nccih);

        Assert.Equal("Yoga", Assert.Single(download.Documents).Title);
        // After the 429 the yoga document is kept and StoppedEarly carries the reason, naming the
        // site.
        Assert.Equal("El sitio de NCCIH dejó de aceptar la descarga.", download.StoppedEarly);
    }

    [Fact]
    public async Task Nci_download_reads_each_cancer_types_patient_summaries()
    {
        // The chain runs from the type list to the type page to the patient summary. The hoja link
        // on the type page has no route and falls to the 404 default.
        using var server = new LoopbackServer(seen => seen.PathAndQuery switch
        {
            "/espanol/tipos" => Reply.Text("""<main><h1>Tipos de cáncer</h1><a href="/espanol/tipos/mama">Cáncer de mama</a></main>"""),
            "/espanol/tipos/mama" => Reply.Text("""<main><h1>Cáncer de mama</h1><a href="/espanol/tipos/mama/paciente/tratamiento-seno-pdq">Tratamiento</a><a href="/espanol/tipos/mama/hoja">Hoja</a></main>"""),
            "/espanol/tipos/mama/paciente/tratamiento-seno-pdq" => Reply.Text($"<main><h1>Tratamiento del cáncer de seno (PDQ®)</h1><h2>Estadios</h2><p>{Prose.Replace("La depresión es un trastorno del estado de ánimo", "El cáncer de seno es una enfermedad")}</p></main>"),
            _ => new Reply(404, "text/plain", []),
        });
        using var http = server.Client();

        var download = await NciSpanish.DownloadAsync(http);

        var doc = Assert.Single(download.Documents);
        Assert.Equal("Tratamiento del cáncer de seno (PDQ®)", doc.Title);
        Assert.StartsWith("Estadios\nEl cáncer de seno es una enfermedad", doc.Text);
        // Listed is expected to be 2 and Failed 0, while only the PDQ patient summary becomes a
        // document.
        Assert.Equal((2, 0), (download.Listed, download.Failed));
        Assert.Equal("nci-es", NciSpanish.Source.Id);
    }
}
