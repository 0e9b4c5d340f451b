using RaldaRix.Lan;

namespace RaldaRix.Tests.Lan;

public sealed class LanAssetsTests
{
    [Fact]
    public void El_blazor_web_js_del_marco_va_dentro_del_servidor()
    {
        using var stream = typeof(LanAccess).Assembly.GetManifestResourceStream("RaldaRix.Lan.blazor.web.js");
        Assert.NotNull(stream);
        Assert.Contains("Blazor", new StreamReader(stream).ReadToEnd());
    }
}
