/*
 * Checks that DictationParser turns free Spanish dictation into a prescription draft. The draft
 * holds the patient's name, age and CIE-10 code, one item per recognised drug, and warnings at
 * draft and item level. Each item carries its concentration, form, dose, frequency, duration,
 * route and quantity. A quantity is either computed from dose, frequency and duration or suggested
 * as a container for topical forms. Every test shares one parser built by CreateDefault, so Parse
 * must not carry state from one call to the next.
 */
using RaldaRix.Core.Clinical;

namespace RaldaRix.Tests.Clinical;

public sealed class DictationParserTests
{
    /// <summary>
    /// Shared by all tests in this class and built once; the tests only pass if Parse keeps nothing
    /// between calls, since the order they run in is not fixed.
    /// </summary>
    private static readonly DictationParser Parser = DictationParser.CreateDefault();

    [Fact]
    public void Spoken_prescription_becomes_a_draft_with_the_computed_quantity()
    {
        var draft = Parser.Parse("Paciente Juan Pérez, 35 años, diagnóstico faringitis aguda. "
                                 + "Amoxicilina quinientos miligramos, una cápsula cada ocho horas por siete días.");

        Assert.Equal("Juan Pérez", draft.PatientName);
        Assert.Equal(35, draft.Age);
        // The CIE-10 code is looked up from the spoken diagnosis "faringitis aguda", not copied
        // from the text.
        Assert.Equal("J02.9", draft.Cie10);
        var item = Assert.Single(draft.Items);
        Assert.Equal("Amoxicilina", item.Dci);
        Assert.Equal("500 mg", item.Concentration);
        Assert.Equal("Cápsula", item.Form);
        Assert.Equal("1 cápsula", item.Dose);
        Assert.Equal("Cada 8 horas", item.Frequency);
        Assert.Equal("7 días", item.Duration);
        Assert.Equal("Vía oral", item.Route);
        // 1 cápsula every 8 hours is 3 a day, and 3 × 7 días gives 21, so QuantityComputed is set.
        Assert.Equal("21 cápsulas", item.Quantity);
        Assert.True(item.QuantityComputed);
        // A dictation that names patient, diagnosis, drug, dose, frequency and duration leaves
        // nothing to warn about.
        Assert.Empty(draft.Warnings);
    }

    [Fact]
    public void Misspelled_drug_is_still_found()
    {
        // Both the drug name and "capsula"/"dias" are written without their accents or correct
        // spelling, yet the quantity is still 1 × 3 × 7 = 21.
        var item = Assert.Single(Parser.Parse("amoxisilina 500 mg 1 capsula cada 8 horas por 7 dias").Items);
        Assert.Equal("Amoxicilina", item.Dci);
        Assert.Equal("21 cápsulas", item.Quantity);
    }

    [Fact]
    public void Dictation_without_a_drug_gives_a_warning()
    {
        var draft = Parser.Parse("reposo y abundantes líquidos");
        Assert.Empty(draft.Items);
        Assert.Contains(draft.Warnings, w => w.StartsWith("No reconocí ningún medicamento"));
    }

    [Fact]
    public void Several_drugs_each_keep_their_own_dose_and_the_syrup_total_is_in_ml()
    {
        // "c/8h" is shorthand for every 8 hours; the comma splits the dictation into two drugs,
        // and the syrup's "15 mg/5 ml" must be kept as a concentration, not read as a dose.
        var draft = Parser.Parse("ibuprofeno 400 mg 1 tableta c/8h por 5 dias, ambroxol jarabe 15 mg/5 ml 5 ml cada 8 horas por 5 dias");
        Assert.Equal(["Ibuprofeno", "Ambroxol"], draft.Items.Select(i => i.Dci));
        Assert.Equal("15 tabletas", draft.Items[0].Quantity);
        Assert.Equal("15 mg/5 ml", draft.Items[1].Concentration);
        // The dose is 5 ml, 3 times a day for 5 days: 5 × 3 × 5 = 75 ml.
        Assert.Equal("75 ml", draft.Items[1].Quantity);
    }

    [Fact]
    public void Conditional_doses_and_missing_durations_are_flagged()
    {
        var pain = Assert.Single(Parser.Parse("paracetamol 500 mg una tableta cada seis horas por tres días si dolor").Items);
        Assert.Equal("Cada 6 horas, si dolor", pain.Frequency);
        // The "si dolor" condition is appended to the frequency, but the quantity is still
        // computed: every 6 hours is 4 a day × 3 days = 12.
        Assert.Equal("12 tabletas", pain.Quantity);
        Assert.Contains(pain.Warnings, w => w.Contains("condicional"));

        var antibiotic = Assert.Single(Parser.Parse("azitromicina 500 mg una tableta al día").Items);
        // An antibiotic with no "por N días" has no duration to compute a quantity from, so the
        // item is warned instead.
        Assert.Contains("Antibiótico sin duración indicada.", antibiotic.Warnings);
    }

    [Fact]
    public void A_topical_form_gets_its_container_suggested()
    {
        var cream = Assert.Single(Parser.Parse("clotrimazol crema aplicar en la zona afectada cada 12 horas por 14 días").Items);
        Assert.Equal("Crema", cream.Form);
        Assert.Equal("1 aplicación en la zona afectada", cream.Dose);
        Assert.Equal("Vía tópica", cream.Route);
        Assert.Equal("1 tubo", cream.Quantity);
        // A cream has no countable dose, so the quantity is a suggested container
        // (QuantitySuggested) rather than a computed one.
        Assert.True(cream.QuantitySuggested);
    }
}
