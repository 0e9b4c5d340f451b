/*
 * Checks that a LanDownloads id resolves to its file path only for the device it was added with,
 * and that it stops resolving once the fake clock passes LanDownloads.Life.
 */
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Lan;

namespace RaldaRix.Tests.Lan;

public sealed class LanDownloadsTests
{
    [Fact]
    public void Un_enlace_de_descarga_sirve_solo_al_equipo_que_lo_pidio_y_vence()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));
        var downloads = new LanDownloads(clock);
        var id = downloads.Add("/datos/clinica/adjunto.pdf", "EQUIPO-A");

        Assert.Equal("/datos/clinica/adjunto.pdf", downloads.Find(id, "EQUIPO-A"));
        Assert.Null(downloads.Find(id, "EQUIPO-B"));

        clock.Advance(LanDownloads.Life + TimeSpan.FromSeconds(1));
        Assert.Null(downloads.Find(id, "EQUIPO-A"));
    }
}
