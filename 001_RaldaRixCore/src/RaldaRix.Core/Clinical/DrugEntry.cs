namespace RaldaRix.Core.Clinical;

/// <summary>What a drug needs beyond an ordinary prescription. Stored as bits in the catalog: 1 controlled, 2 antibiotic.</summary>
[Flags]
public enum DrugFlags
{
    None = 0,
    Controlled = 1,
    Antibiotic = 2,
}

/// <summary>
/// A drug as the dictation knows it: its generic name (DCI), the form and unit it usually comes
/// in, the other names it is said by, and the category of product (empty for a medicine).
/// </summary>
public sealed record DrugEntry(
    string Dci,
    string DefaultForm,
    string DefaultUnit,
    string[] Aliases,
    DrugFlags Flags = DrugFlags.None,
    string? RegistroSanitario = null,
    string? Concentration = null,
    string Category = "");

/// <summary>A name found in the lexicon at a token: the entry, how many tokens it spans, the key it matched and whether it was matched despite a typo.</summary>
public readonly record struct LexiconMatch(DrugEntry Entry, int Length, string Key, bool IsFuzzy)
{
    public bool Fuzzy => IsFuzzy;

    /// <summary>True when the matched name is the generic name (DCI) itself, not a brand or another alias.</summary>
    public bool IsDci => Key == DrugLexicon.Key(Entry.Dci);
}

/// <summary>A product of the drug catalog (DIGEMID register): brand, ingredients, strength, form and who holds the register.</summary>
public sealed record DrugProduct(
    string Brand,
    string Dci,
    string Concentration,
    string Form,
    string FormDetail,
    string Presentation,
    int? Units,
    string Kind,
    string RegistroSanitario,
    string Holder,
    string Country,
    decimal? PriceMedian,
    string Category,
    string Source,
    string Keywords);
