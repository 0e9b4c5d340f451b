using System.IO.Compression;
using System.Text;
using OllamaPubMed;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Tests.Knowledge;

/// <summary>The evidence search and the library's downloads, each against a loopback server in its service's shape.</summary>
public sealed class SourceDownloadTests
{
    [Fact]
    public async Task PubMed_search_asks_for_reviews_first_and_reads_the_summaries()
    {
        // An esearch call with reldate (the recent query) returns only 111, and one without
        // returns 222 and 111. The expected order 111, 222 therefore shows the recent result
        // placed first.
        using var server = new LoopbackServer(seen =>
            seen.PathAndQuery.StartsWith("/entrez/eutils/esearch.fcgi")
                ? Reply.Json(seen.PathAndQuery.Contains("reldate")
                    ? """{"esearchresult":{"idlist":["111"],"translationset":[]}}"""
                    : """{"esearchresult":{"idlist":["222","111"],"translationset":[]}}""")
                : Reply.Json("""
                    {"result":{"uids":["111","222"],
                      "111":{"title":"Antihypertensive treatment in pregnancy: a systematic review.","fulljournalname":"Hypertension","pubdate":"2024 Mar","authors":[{"name":"Rojas A"},{"name":"Quispe B"}],"lang":["eng"],"pubtype":["Journal Article","Systematic Review"]},
                      "222":{"title":"Labetalol or nifedipine in pregnancy.","source":"BJOG","pubdate":"2021","authors":[],"lang":["spa"],"pubtype":["Randomized Controlled Trial"]}}}
                    """));
        using var http = server.Client();

        var found = await PubMedSearch.SearchAsync(http, "tratamiento de la hipertensión en el embarazo");

        // The Spanish question is sent as English keywords with the filler words dropped.
        Assert.Equal("treatment hypertension pregnancy", found.Sent);
        Assert.Equal(["111", "222"], found.Studies.Select(s => s.Pmid));
        var review = found.Studies[0];
        // pubtype "Systematic Review" maps to "Revisión sistemática", the year 2024 is taken from
        // "2024 Mar", "eng" maps to "inglés", and the author names are joined with ", ".
        Assert.Equal(("Revisión sistemática", 2024, "inglés", "Rojas A, Quispe B"), (review.Kind, review.Year, review.LanguageName, review.Authors));
        Assert.Equal("https://pubmed.ncbi.nlm.nih.gov/111/", review.Url);
        var asked = server.Requests.Select(r => r.PathAndQuery).ToList();
        Assert.All(asked, q => Assert.Contains("tool=RaldaRix", q));
        // Three requests are expected: two esearch calls, the second restricting a word to titles
        // ([ti], URL-encoded), then one esummary.
        Assert.Contains("hypertension%5Bti%5D", asked[1]);
        Assert.StartsWith("/entrez/eutils/esummary.fcgi", asked[2]);
    }

    [Fact]
    public async Task PubMed_refusal_and_empty_questions_are_told_apart()
    {
        // Every request is refused with 429.
        using var server = new LoopbackServer(_ => Reply.Json("{}", 429));
        using var http = server.Client();

        var busy = await Assert.ThrowsAsync<PubMedException>(() => PubMedSearch.SearchAsync(http, "asma en niños"));
        Assert.Contains("muchas consultas", busy.Message);
        // "de la" holds only filler words, so the shared Empty instance comes back without a
        // request. Hence the server sees exactly one request.
        Assert.Same(StudySearch.Empty, await PubMedSearch.SearchAsync(http, "de la"));
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task PubMed_stand_in_finds_its_sample_studies_by_the_words_of_their_titles()
    {
        await using var standIn = StandIns.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await standIn.StartAsync();
        using var http = LoopbackServer.ClientTo(standIn.Urls.Single());

        var found = await PubMedSearch.SearchAsync(http, "hipertensión");
        // The reviews and guidelines of the last ten years first, then the rest, newest first.
        Assert.Equal(["990000001", "990000003", "990000002", "990000004"], found.Studies.Select(s => s.Pmid));
        Assert.Equal(("Sample Journal of Hypertension", 2023), (found.Studies[0].Journal, found.Studies[0].Year));

        // A word with no sample study gives no studies and is reported back in NotFound.
        var none = await PubMedSearch.SearchAsync(http, "lepra");
        Assert.Empty(none.Studies);
        Assert.Equal(["lepra"], none.NotFound);
    }

    [Fact]
    public async Task MedlinePlus_download_takes_the_newest_file_and_its_spanish_topics()
    {
        // One English and one Spanish topic. The summaries are HTML escaped inside the XML.
        var xml = """
            <?xml version="1.0" encoding="UTF-8"?>
            <health-topics>
              <health-topic title="Asthma" url="https://medlineplus.gov/asthma.html" language="English">
                <full-summary>&lt;p&gt;Asthma is a chronic disease.&lt;/p&gt;</full-summary>
              </health-topic>
              <health-topic title="Asma" url="https://medlineplus.gov/spanish/asthma.html" language="Spanish">
                <also-called>Asma bronquial</also-called>
                <full-summary>&lt;p&gt;El asma es una enfermedad crónica que inflama y estrecha las vías respiratorias.&lt;/p&gt;</full-summary>
              </health-topic>
            </health-topics>
            """;
        // The index links two dated zips but only the newer one is served; picking the older one
        // would hit the 404 default.
        using var server = new LoopbackServer(seen => seen.PathAndQuery switch
        {
            "/xml.html" => Reply.Text("""
                <a href="https://medlineplus.gov/xml/mplus_topics_compressed_2026-11-01.zip">anterior</a>
                <a href="https://medlineplus.gov/xml/mplus_topics_compressed_2026-12-01.zip">temas</a>
                """),
            "/xml/mplus_topics_compressed_2026-12-01.zip" => Reply.Bytes(Zip("mplus_topics_2026-12-01.xml", xml), "application/zip"),
            _ => new Reply(404, "text/plain", []),
        });
        using var http = server.Client();

        // Only the Spanish topic comes back, with also-called as AlsoCalled and the summary's HTML
        // tags removed.
        var doc = Assert.Single(await MedlinePlusTopics.DownloadAsync(http));

        Assert.Equal(("Asma", "https://medlineplus.gov/spanish/asthma.html", "Asma bronquial"), (doc.Title, doc.Url, doc.AlsoCalled));
        Assert.StartsWith("El asma es una enfermedad crónica", doc.Text);
        // Own is false for downloaded sources, unlike the user's own PDFs.
        Assert.False(MedlinePlusTopics.Source.Own);
    }

    [Fact]
    public async Task Cdc_download_keeps_spanish_topics_and_drops_repeated_and_reference_sections()
    {
        var prose = string.Concat(Enumerable.Repeat("La influenza es una enfermedad respiratoria contagiosa causada por virus que infectan la nariz, la garganta y los pulmones. ", 4));
        var content = $"<h2>Síntomas</h2><p>{prose}</p><h2>Referencias</h2><p>Lista de artículos citados.</p><h2>Síntomas</h2><p>Texto repetido de la misma sección.</p>";
        // The media list returns a Spanish entry (123) and an English one (124); only 123 has a
        // syndicate route. Listed 1 with Failed 0 shows that the English entry is left out before
        // any fetch.
        using var server = new LoopbackServer(seen =>
            seen.PathAndQuery.StartsWith("/api/v2/resources/media?")
                ? Reply.Json("""
                    {"meta":{"status":200,"pagination":{"totalPages":1}},"results":[
                      {"id":123,"name":"Influenza (gripe)","sourceUrl":"https://www.cdc.gov/flu/es/index.html","language":{"isoCode":"spa"},"source":{"acronym":"CDC"},"mediaType":"HTML","status":"Published"},
                      {"id":124,"name":"Flu","sourceUrl":"https://www.cdc.gov/flu/index.html","language":{"isoCode":"eng"},"source":{"acronym":"CDC"},"mediaType":"HTML","status":"Published"}]}
                    """)
                : seen.PathAndQuery.StartsWith("/api/v2/resources/media/123/syndicate.json")
                    ? Reply.Json(System.Text.Json.JsonSerializer.Serialize(new { results = new { content } }))
                    : new Reply(404, "text/plain", []));
        using var http = server.Client();

        var download = await CdcSpanish.DownloadAsync(http);

        Assert.Equal((1, 0), (download.Listed, download.Failed));
        var doc = Assert.Single(download.Documents);
        Assert.Equal(("Influenza (gripe)", "https://www.cdc.gov/flu/es/index.html"), (doc.Title, doc.Url));
        Assert.StartsWith("Síntomas\nLa influenza es una enfermedad", doc.Text);
        Assert.DoesNotContain("Referencias", doc.Text);
        Assert.DoesNotContain("repetido", doc.Text);
    }

    /// <summary>
    /// Two disorders: an active one with a Spanish definition, a synonym and an expert link, and
    /// one flagged Inactive. The file's date attribute and CC-BY-4.0 licence feed DataVersion and
    /// the credit.
    /// </summary>
    private const string OrphanetXml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <JDBOR date="2025-06-20 05:12:13" version="1.3.30">
          <Availability><Licence><ShortIdentifier>CC-BY-4.0</ShortIdentifier></Licence></Availability>
          <DisorderList count="2">
            <Disorder id="17601">
              <OrphaCode>586</OrphaCode>
              <ExpertLink lang="es">http://www.orpha.net/es/disease/detail/586</ExpertLink>
              <Name lang="es">Fibrosis quística</Name>
              <SynonymList count="1"><Synonym lang="es">Mucoviscidosis</Synonym></SynonymList>
              <DisorderFlagList count="0"/>
              <DisorderGroup id="36547"><Name lang="es">Trastorno</Name></DisorderGroup>
              <SummaryInformationList count="1">
                <SummaryInformation lang="es">
                  <TextSectionList count="1">
                    <TextSection id="1" lang="es">
                      <TextSectionType id="16907"><Name lang="es">Definición</Name></TextSectionType>
                      <Contents>La &lt;i&gt;fibrosis quística&lt;/i&gt; es una enfermedad genética que afecta sobre todo los pulmones y el páncreas.</Contents>
                    </TextSection>
                  </TextSectionList>
                </SummaryInformation>
              </SummaryInformationList>
            </Disorder>
            <Disorder id="99">
              <OrphaCode>99999</OrphaCode>
              <Name lang="es">Entrada retirada</Name>
              <DisorderFlagList count="1"><DisorderFlag><Value>16</Value><Label>Inactive</Label></DisorderFlag></DisorderFlagList>
              <SummaryInformationList count="1"><SummaryInformation lang="es"><TextSectionList count="1"><TextSection id="2" lang="es">
                <TextSectionType id="16907"><Name lang="es">Definición</Name></TextSectionType><Contents>Ya no se usa.</Contents>
              </TextSection></TextSectionList></SummaryInformation></SummaryInformationList>
            </Disorder>
          </DisorderList>
        </JDBOR>
        """;

    [Fact]
    public async Task Orphanet_download_reads_active_spanish_definitions_under_cc_by()
    {
        using var server = new LoopbackServer(seen => seen.PathAndQuery == "/data/xml/es_product1.xml"
            ? Reply.Text(OrphanetXml, "application/xml") : new Reply(404, "text/plain", []));
        using var http = server.Client();

        var dataset = await OrphanetDefinitions.DownloadAsync(http);

        var doc = Assert.Single(dataset.Documents);
        // Url is expected to be null even though an ExpertLink is present, and the <i> tags are
        // stripped from the definition.
        Assert.Equal(("Fibrosis quística", "Mucoviscidosis", null), (doc.Title, doc.AlsoCalled, doc.Url));
        Assert.Equal("La fibrosis quística es una enfermedad genética que afecta sobre todo los pulmones y el páncreas.", doc.Text);
        Assert.Equal(new DateOnly(2025, 6, 20), dataset.DataVersion);
        // The credit shows the data date as day/month/year.
        Assert.Contains("20/06/2025", dataset.Source.Credit);
    }

    [Fact]
    public async Task Orphanet_file_without_its_licence_is_refused()
    {
        // The same file with the licence text replaced must be refused.
        using var server = new LoopbackServer(_ => Reply.Text(OrphanetXml.Replace("CC-BY-4.0", "Todos los derechos"), "application/xml"));
        using var http = server.Client();

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => OrphanetDefinitions.DownloadAsync(http));
        Assert.Contains("licencia", refused.Message);
    }

    /// <summary>
    /// Builds an in-memory zip with one UTF-8 entry. leaveOpen keeps the buffer usable after the
    /// archive is disposed, and the using blocks close the entry and then the archive (which writes
    /// the zip directory) before ToArray.
    /// </summary>
    private static byte[] Zip(string name, string text)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = archive.CreateEntry(name).Open())
            entry.Write(Encoding.UTF8.GetBytes(text));
        return buffer.ToArray();
    }
}
