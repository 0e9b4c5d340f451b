/*
 * Checks that QuantityText writes a leading figure with its Spanish words in the gender of the
 * unit, and leaves text without a figure unchanged.
 */
using RaldaRix.Core.Clinical;

namespace RaldaRix.Tests.Clinical;

public sealed class QuantityTextTests
{
    /// <summary>
    /// Feminine units take "veintiuna" and "doscientas", "frasco" takes "un", and the double space
    /// is collapsed.
    /// </summary>
    [Theory]
    [InlineData("30 tabletas", "30 (treinta) tabletas")]
    [InlineData("1 frasco", "1 (un) frasco")]
    [InlineData("21 cápsulas", "21 (veintiuna) cápsulas")]
    [InlineData("200  ampollas", "200 (doscientas) ampollas")]
    [InlineData("1500 ml", "1500 (mil quinientos) ml")]
    [InlineData("un frasco", "un frasco")]
    public void ForDocument_writes_figures_and_words(string quantity, string expected) =>
        Assert.Equal(expected, QuantityText.ForDocument(quantity));

    [Fact]
    public void Hint_gives_the_words_or_asks_for_a_figure()
    {
        Assert.Equal("En letras: quince tabletas", QuantityText.Hint("15 tabletas"));
        Assert.NotNull(QuantityText.Hint("una caja"));
        // Blank input gives null, while text without a figure gives a hint asking for one.
        Assert.Null(QuantityText.Hint(" "));
    }
}
