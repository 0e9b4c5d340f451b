/*
 * Checks how ConnectedSystems.Normalize turns a typed address into a bare origin, and which inputs
 * it refuses.
 */
using RaldaRix.Core.Integration;

namespace RaldaRix.Tests.Integration;

public sealed class ConnectedSystemsTests
{
    [Fact]
    public void Normalize_KeepsTheOriginTheSigningLinkTrusts()
    {
        // Surrounding spaces and the trailing slash are removed, and the scheme and host are
        // lower-cased.
        var origin = ConnectedSystems.Normalize("  HTTPS://Hce.Su-Clinica.pe/ ");

        Assert.Equal("https://hce.su-clinica.pe", origin);
        var link = SigningLink.Build("https://hce.su-clinica.pe", "trabajo-0000000001", new string('a', 32));
        // The normalised origin is exactly what SigningLink parses back from a link built for it.
        Assert.Equal(origin, SigningLink.OriginText(SigningLink.Parse(link, [origin]).Origin));
        Assert.False(ConnectedSystems.IsLocalTest(origin));
    }

    [Fact]
    public void Normalize_AcceptsHttpOnlyOnThisComputer()
    {
        var local = ConnectedSystems.Normalize("http://127.0.0.1:5080");

        Assert.Equal("http://127.0.0.1:5080", local);
        Assert.True(ConnectedSystems.IsLocalTest(local));
        // Plain http is accepted only for the loopback address.
        Assert.Throws<IntegrationException>(() => ConnectedSystems.Normalize("http://hce.su-clinica.pe"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("hce.su-clinica.pe")]
    [InlineData("https://hce.su-clinica.pe/login")]
    [InlineData("https://usuario@hce.su-clinica.pe")]
    public void Normalize_RefusesWhatIsNotAnOrigin(string typed)
        => Assert.Throws<IntegrationException>(() => ConnectedSystems.Normalize(typed));
}
