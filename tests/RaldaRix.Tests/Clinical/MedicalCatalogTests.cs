/*
 * Opens the catalog file at BundledPath once and checks what the shipped data answers. The async
 * ICatalogSearch calls are tested along with the synchronous searches, the row counts and the
 * controlled-drug conditions. Further tests load the catalog into the dictation lexicons, match
 * brands, and check that Open rejects a missing file or a database without the catalog's content.
 * Counts and expected rows are tied to the shipped file, so changing its data means updating these
 * numbers.
 */
using Microsoft.Data.Sqlite;
using RaldaRix.Core.Clinical;

namespace RaldaRix.Tests.Clinical;

/// <summary>The catalog file shipped beside the program, as a new installation opens it.</summary>
public sealed class MedicalCatalogTests
{
    /// <summary>
    /// Opened once for the class; every test here only reads from it.
    /// </summary>
    private static readonly MedicalCatalog Catalog = MedicalCatalog.Open(MedicalCatalog.BundledPath);

    [Fact]
    public async Task Shipped_catalog_answers_drug_diagnosis_alert_and_orphan_searches()
    {
        ICatalogSearch search = Catalog;
        Assert.True(search.IsOffline);

        var drugs = await search.SearchDrugsAsync("amoxicilina 500");
        // The "500" in the query ranks the 500 mg product first; the catalog stores the generic
        // name in capitals.
        Assert.Equal("AMOXICILINA", drugs[0].Dci);
        Assert.Equal("500 mg", drugs[0].Concentration);
        Assert.Contains(drugs, p => p.Brand == "AMOXIL");

        var dx = await search.SearchDiagnosesAsync("faringitis");
        Assert.Contains(dx, h => h.Code == "J02.9" && h.Source == "CIE-10");

        var alert = Assert.Single(await search.AlertsForAsync("Paracetamol"));
        Assert.StartsWith("https://", alert.Url);

        // The same number appears as ORPHA:586 in the rare-disease search below.
        var orphan = Assert.Single(await search.OrphanDrugsForAsync(586));
        Assert.Equal("Kalydeco", orphan.TradeName);
        // A partial name finds the same orphan drug as the lookup by number.
        Assert.Equal(orphan, Assert.Single(await search.SearchOrphanDrugsAsync("ivacaf")));

        var info = Catalog.Info;
        // Exact row counts of the shipped file.
        Assert.Equal(19, info.Products);
        Assert.Equal(25, info.Cie10Codes);
        Assert.Equal(1, info.OrphanDrugs);
        Assert.Contains(info.Attributions, a => a.Contains("Orphanet"));
    }

    [Fact]
    public void Drug_search_tolerates_a_typo_and_ranks_the_said_strength()
    {
        // Assert.All passes on an empty list, so the next line is what proves the typo actually
        // found something.
        Assert.All(Catalog.SearchDrugs("amoxisilina"), p => Assert.Equal("AMOXICILINA", p.Dci));
        Assert.NotEmpty(Catalog.SearchDrugs("amoxisilina"));
        // The form word "jarabe" ranks a syrup strength first.
        Assert.Equal("120 mg/5 mL", Catalog.SearchDrugs("paracetamol jarabe")[0].Concentration);
    }

    [Fact]
    public void Diagnosis_search_reads_codes_and_rare_diseases()
    {
        var byCode = Catalog.SearchDiagnoses("j02");
        // Searching a code prefix returns the parent code first, then its subcodes.
        Assert.Equal("J02", byCode[0].Code);
        Assert.Contains(byCode, h => h.Code == "J02.0");

        var rare = Assert.Single(Catalog.SearchDiagnoses("mucoviscidosis"));
        Assert.True(rare.IsRareDisease);
        Assert.Equal("ORPHA:586", rare.Code);
        // A rare disease carries the CIE-10 codes it maps to.
        Assert.Equal(["E84.9"], rare.Cie10Codes!);
    }

    [Fact]
    public void Conditions_follow_the_controlled_lists_by_ingredient()
    {
        // The ingredient is matched inside a salt name such as "Morfina clorhidrato".
        var morphine = Assert.Single(Catalog.ConditionFor("Morfina clorhidrato"));
        Assert.True(morphine.IsControlled);
        Assert.Equal("receta_especial", morphine.Condition);
        // A combination product is controlled through any one of its ingredients.
        Assert.Single(Catalog.ConditionFor("Clonazepam + paracetamol"));
        Assert.Empty(Catalog.ConditionFor("Paracetamol"));
        Assert.Empty(Catalog.AlertsFor("ibuprofeno"));
    }

    [Fact]
    public void Dictation_with_the_loaded_catalog_reads_a_brand_and_flags_a_controlled_drug()
    {
        var drugs = DrugLexicon.CreateSeed();
        var dx = DiagnosisLexicon.CreateSeed();
        // LoadInto adds catalog entries into the two lexicons; they are fresh seeds here, so no
        // other test sees the change.
        Catalog.LoadInto(drugs, dx);
        var parser = new DictationParser(drugs, dx);

        var draft = parser.Parse("Rivotril 2 mg una tableta cada noche por 30 días. Cie 10 E84.9");

        var item = Assert.Single(draft.Items);
        Assert.Equal("Rivotril", item.Brand);
        Assert.Equal("CLONAZEPAM", item.Dci);
        // "cada noche" counts as once a day, so 1 × 1 × 30 = 30.
        Assert.Equal("30 tabletas", item.Quantity);
        Assert.Contains(item.Warnings, w => w.Contains("receta especial"));
        Assert.NotNull(dx.Get("E84.9"));
    }

    [Fact]
    public void A_brand_needing_its_strength_is_taken_only_with_a_number_after_it()
    {
        var index = Catalog.Index;
        Assert.NotNull(index.MatchBrand(SpanishText.Tokenize("rivotril cada noche"), 0));
        // With requireConcentration, a brand not followed by a number is refused.
        Assert.Null(index.MatchBrand(SpanishText.Tokenize("rivotril cada noche"), 0, requireConcentration: true));
        // The match covers only the brand token, leaving "2 mg" for the parser to read as the
        // strength.
        Assert.Equal(1, index.MatchBrand(SpanishText.Tokenize("rivotril 2 mg"), 0, requireConcentration: true)!.Length);
    }

    [Fact]
    public void Open_refuses_a_missing_file_and_a_database_that_is_not_a_catalog()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            Assert.Throws<FileNotFoundException>(() => MedicalCatalog.Open(Path.Combine(dir.FullName, "no.db")));
            var other = Path.Combine(dir.FullName, "otra.db");
            // Pooling is off so the file is not held open after the using block ends.
            using (var con = new SqliteConnection("Data Source=" + other + ";Pooling=False"))
            {
                con.Open();
                using var cmd = con.CreateCommand();
                // A valid SQLite file with a meta table, yet Open must still refuse it with
                // InvalidDataException.
                cmd.CommandText = "CREATE TABLE meta(key TEXT, value TEXT); INSERT INTO meta VALUES ('otra', '1');";
                cmd.ExecuteNonQuery();
            }
            Assert.Throws<InvalidDataException>(() => MedicalCatalog.Open(other));
        }
        finally
        {
            // Releases any pooled handles before the directory is deleted, since an open handle
            // can block the delete.
            SqliteConnection.ClearAllPools();
            dir.Delete(true);
        }
    }
}
