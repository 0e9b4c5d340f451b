/*
 * Tests LanAccess, which pairs a device on the local network through a six-digit one-time code and
 * then recognises it by the cookie that pairing returns. Every Access() call builds a fresh
 * LanAccess over the same temporary folder, the same TestLanProtector and the same fake clock. A
 * second instance therefore reads what the first one stored, which stands for a restart. Time
 * moves only when a test advances the clock, so expiry is checked at exact instants.
 */
using System.Net;
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Lan;

namespace RaldaRix.Tests.Lan;

public sealed class LanAccessTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "raldarix-lan-" + Guid.NewGuid().ToString("N"));
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// Shared by every Access() call: TestLanProtector's AES key lives only as long as this object,
    /// so a LanAccess built later can decrypt what an earlier one stored only through this same
    /// instance.
    /// </summary>
    private readonly TestLanProtector _protector = new();

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each call builds a new LanAccess that shares the folder, protector and clock.
    /// </summary>
    private LanAccess Access() => new(_dir, _protector, _clock);

    [Fact]
    public void El_codigo_vincula_un_equipo_una_sola_vez_y_su_cookie_lo_identifica()
    {
        var access = Access();
        var code = access.NewCode();
        Assert.Matches("^[0-9]{6}$", code);
        Assert.Equal(code, access.CurrentCode?.Code);

        // The code is sent split by a space ("123456" becomes "123 456") and the name with
        // padding, so this checks that Link tolerates the space and trims the name.
        var cookie = access.Link(code[..3] + " " + code[3..], " Tablet de triaje ", out var error);

        Assert.NotNull(cookie);
        Assert.Null(error);
        var device = Assert.Single(access.Devices);
        Assert.Equal("Tablet de triaje", device.Name);
        Assert.Equal(device.Id, access.Find(cookie)?.Id);
        // A successful link uses up the code, so reusing it on the next line fails with an error
        // and no second device is added.
        Assert.Null(access.CurrentCode);
        Assert.Null(access.Link(code, "Otro celular", out error));
        Assert.NotNull(error);
        Assert.Single(access.Devices);
    }

    [Fact]
    public void Un_codigo_equivocado_no_vincula_y_tras_varios_intentos_el_codigo_deja_de_valer()
    {
        var access = Access();
        var code = access.NewCode();
        // The wrong code is chosen so that it can never equal the real one.
        var wrong = code == "000000" ? "000001" : "000000";

        for (var i = 0; i < LanAccess.CodeTries; i++)
        {
            Assert.Null(access.Link(wrong, "Celular", out var error));
            Assert.Equal("El código no es correcto. Revíselo en la computadora principal.", error);
        }

        // After CodeTries failed attempts the right code is also refused, so the code stops
        // counting once the attempts are used up.
        Assert.Null(access.Link(code, "Celular", out _));
        Assert.Empty(access.Devices);
    }

    [Fact]
    public void Un_codigo_vencido_no_vincula()
    {
        var access = Access();
        var code = access.NewCode();
        // ExpiresAt is a local DateTime: the clock's local now plus CodeLife.
        Assert.Equal(_clock.GetLocalNow().DateTime + LanAccess.CodeLife, access.CurrentCode?.ExpiresAt);

        // Advancing exactly CodeLife is enough: at the expiry instant the code already counts as
        // expired.
        _clock.Advance(LanAccess.CodeLife);

        Assert.Null(access.CurrentCode);
        Assert.Null(access.Link(code, "Celular", out var error));
        Assert.Contains("venció", error);
        Assert.Empty(access.Devices);
    }

    [Fact]
    public void Los_equipos_quedan_guardados_con_su_secreto_cifrado_y_el_quitado_ya_no_entra()
    {
        var first = Access();
        var cookie = first.Link(first.NewCode(), "Tablet", out _)!;
        var kept = first.Link(first.NewCode(), "Celular", out _)!;

        var again = Access();
        Assert.Equal(2, again.Devices.Count);
        Assert.NotNull(again.Find(cookie));
        // The cookie has the form "id.secret". The part after the first dot must not appear in the
        // saved file, so only its protected form is written to disk.
        Assert.DoesNotContain(cookie[(cookie.IndexOf('.') + 1)..], File.ReadAllText(Path.Combine(_dir, LanAccess.FileName)));
        // The last character is flipped ('0' becomes '1', anything else becomes '0'), so a cookie
        // that is off by one character is not accepted.
        Assert.Null(again.Find(cookie[..^1] + (cookie[^1] == '0' ? '1' : '0')));
        Assert.Null(again.Find("sin-punto"));

        again.Unlink(again.Find(cookie)!.Id);

        Assert.Null(again.Find(cookie));
        // Fresh instances read the file again, so the removal was saved and the other device still
        // gets in.
        Assert.Null(Access().Find(cookie));
        Assert.NotNull(Access().Find(kept));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.9", true)]
    [InlineData("172.31.255.1", true)]
    [InlineData("192.168.1.40", true)]
    [InlineData("::ffff:192.168.1.40", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd12:3456::1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("200.48.225.130", false)]
    [InlineData("::ffff:8.8.8.8", false)]
    [InlineData("2001:4860:4860::8888", false)]
    public void Solo_se_atiende_a_este_equipo_y_a_la_red_privada(string address, bool local)
    {
        Assert.Equal(local, LanAccess.IsLocalNetwork(IPAddress.Parse(address)));
    }
}
