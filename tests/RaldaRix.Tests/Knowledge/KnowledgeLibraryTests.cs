/*
 * Tests KnowledgeLibrary, a SQLite-backed store opened from a file in a temp directory owned by
 * the test instance. Replace imports a source's documents and returns how many were stored,
 * Sources reports per-source counts and the update time, Search returns ranked passages, and
 * Remove drops a source. The PDF test builds a three-page PDF with PdfPig, reads it through
 * PdfKnowledge page by page, and searches the result to get the page number back. Dispose releases
 * pooled connections before deleting the directory.
 */
using Microsoft.Data.Sqlite;
using RaldaRix.Core.Knowledge;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace RaldaRix.Tests.Knowledge;

public sealed class KnowledgeLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty directory, and
    /// Dispose deletes it.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory();
    private static readonly DateTime Now = new(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);

    private static readonly KnowledgeSource Topics = new("temas", "Temas de salud", "Fuente: prueba", "Dominio público", "https://ejemplo.pe/");

    private static readonly KnowledgeDocument[] Documents =
    [
        new("Faringitis", "La faringitis es la inflamación de la faringe, casi siempre por un virus. Produce dolor de garganta, "
                          + "fiebre y malestar; la causada por estreptococo se reconoce por fiebre alta y placas en las amígdalas.",
            "https://ejemplo.pe/faringitis", "Dolor de garganta"),
        new("Hipertensión arterial", "La hipertensión arterial es la presión de la sangre elevada de forma sostenida. "
                                    + "Daña el corazón, los riñones y el cerebro y suele no dar síntomas.", "https://ejemplo.pe/hta"),
    ];

    [Fact]
    public void Imported_source_is_searched_by_its_words_and_removed()
    {
        using var library = KnowledgeLibrary.Open(Path.Combine(_dir.FullName, KnowledgeLibrary.FileName));
        Assert.True(library.IsEmpty);

        Assert.Equal(2, library.Replace(Topics, Documents, Now));

        var source = Assert.Single(library.Sources());
        Assert.Equal((2, 2, Now), (source.Documents, source.Passages, source.UpdatedAt));
        // A question with punctuation and filler words still ranks Faringitis first.
        var hit = library.Search("¿Qué es la faringitis?")[0];
        Assert.Equal("Faringitis", hit.Title);
        Assert.Equal("Temas de salud", hit.SourceName);
        Assert.Equal("https://ejemplo.pe/faringitis", hit.Url);
        // The other names of a document find it too.
        Assert.Equal("Faringitis", library.Search("dolor de garganta")[0].Title);

        library.Remove(Topics.Id);
        Assert.Empty(library.Search("faringitis"));
        Assert.Empty(library.Sources());
    }

    [Fact]
    public void Importing_a_source_again_replaces_its_documents()
    {
        using var library = KnowledgeLibrary.Open(Path.Combine(_dir.FullName, KnowledgeLibrary.FileName));
        library.Replace(Topics, Documents, Now);
        // The second import passes only the hypertension document, so Faringitis must disappear
        // and the source must count one document.
        library.Replace(Topics, Documents[1..], Now);
        Assert.Empty(library.Search("faringitis"));
        Assert.Equal(1, Assert.Single(library.Sources()).Documents);
    }

    [Fact]
    public async Task Pdf_text_is_read_per_page_through_PdfPig_and_searched_with_its_page()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Page 1 and page 3 carry text and page 2 is left blank, which gives the (3, 1) page
        // counts and the [1, 3] section pages checked below.
        builder.AddPage(PageSize.A4).AddText("Guia local: el asma se controla evitando el humo y los alergenos del hogar.", 11, new PdfPoint(40, 780), font);
        builder.AddPage(PageSize.A4);
        builder.AddPage(PageSize.A4).AddText("La neumonia adquirida en la comunidad se sospecha por fiebre, tos y crepitantes.", 11, new PdfPoint(40, 780), font);
        var pdf = builder.Build();

        // The OCR argument is the fallback for pages without text. With NoPdfPageOcr the blank
        // page stays counted in PagesWithoutText.
        var read = await PdfKnowledge.ReadAsync(pdf, "guia_respiratoria.pdf", new NoPdfPageOcr());

        Assert.Equal((3, 1), (read.Pages, read.PagesWithoutText));
        // The title comes from the file name: the underscore becomes a space and the extension is
        // dropped.
        Assert.Equal("guia respiratoria", read.Document.Title);
        Assert.Equal([1, 3], read.Document.Sections.Select(s => s.Page));

        var source = PdfKnowledge.SourceFor("guia_respiratoria.pdf", pdf);
        Assert.True(source.Own);
        using var library = KnowledgeLibrary.Open(Path.Combine(_dir.FullName, KnowledgeLibrary.FileName));
        library.Replace(source, [read.Document], Now);
        var passage = library.Search("neumonia comunidad")[0];
        Assert.Equal(3, passage.Page);
        Assert.True(passage.Own);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and an open file would block
        // the recursive delete.
        SqliteConnection.ClearAllPools();
        _dir.Delete(true);
    }
}
