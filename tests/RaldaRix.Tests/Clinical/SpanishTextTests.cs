/*
 * Checks the SpanishText helpers that dictation and catalog matching build on: accent-free
 * normalizing, tokenizing with spoken numbers and source positions, singular forms, edit distance
 * bounded by a limit, and name casing.
 */
using RaldaRix.Core.Clinical;

namespace RaldaRix.Tests.Clinical;

public sealed class SpanishTextTests
{
    [Fact]
    public void Normalize_drops_diacritics_case_and_extra_spaces()
    {
        Assert.Equal("nino con acido folico", SpanishText.Normalize("  Niño   con ÁCIDO\tfólico "));
    }

    [Theory]
    [InlineData("quinientos", 500)]
    [InlineData("treinta y cinco", 35)]
    [InlineData("dos mil quinientos", 2500)]
    [InlineData("ciento veinticinco", 125)]
    [InlineData("una y media", 1.5)]
    [InlineData("2,5", 2.5)]
    public void Tokenize_reads_spoken_and_written_numbers(string text, double value)
    {
        // A whole spoken number phrase becomes one Number token whose Orig is the entire input.
        var t = Assert.Single(SpanishText.Tokenize(text));
        Assert.Equal(TokenKind.Number, t.Kind);
        Assert.Equal(value, t.Value);
        Assert.Equal(text, t.Orig);
    }

    [Fact]
    public void Tokenize_splits_figures_from_units_and_keeps_positions()
    {
        var text = "Paracetamol 500mg, c/8h";
        var tokens = SpanishText.Tokenize(text);
        Assert.Equal(["paracetamol", "500", "mg", ",", "c", "/", "8", "h"], tokens.Select(t => t.Norm));
        // Start..End slices each token back out of the original text, so positions stay valid
        // after normalizing.
        Assert.All(tokens, t => Assert.Equal(t.Orig, text[t.Start..t.End]));
        // Two figures said one after the other stay two numbers.
        Assert.Equal(2, SpanishText.Tokenize("dos tres").Count);
    }

    [Theory]
    [InlineData("tabletas", "tableta")]
    [InlineData("lociones", "locion")]
    [InlineData("veces", "vez")]
    [InlineData("dolores", "dolor")]
    [InlineData("dosis", "dosis")]
    public void Singular_follows_spanish_plurals(string plural, string singular) =>
        Assert.Equal(singular, SpanishText.Singular(plural));

    [Fact]
    public void Distance_counts_edits_and_stops_past_the_limit()
    {
        // One deleted letter is one edit.
        Assert.Equal(1, SpanishText.Distance("amoxicilina", "amoxicilna", 2));
        // Two swapped neighbouring letters count as a single edit.
        Assert.Equal(1, SpanishText.Distance("panadol", "pandaol", 2));
        // Past the limit of 2 the result is 3, the limit plus one, not the full distance.
        Assert.Equal(3, SpanishText.Distance("ibuprofeno", "paracetamol", 2));
    }

    [Fact]
    public void TitleCase_keeps_particles_lower() =>
        Assert.Equal("Juan de la Cruz", SpanishText.TitleCase("JUAN DE LA CRUZ"));
}
