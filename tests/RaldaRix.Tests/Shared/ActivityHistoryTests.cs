/*
 * Records three emitted documents through one history store, then reads them back through a second
 * store built on the same host, which shows the activity log persists on disk. HistoryLogic.Filter
 * is then checked by range and by search text against a fixed "now".
 */
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class ActivityHistoryTests : IDisposable
{
    private readonly LocalTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task The_activity_is_recorded_and_listed_by_range()
    {
        var now = new DateTime(2026, 6, 15, 18, 0, 0);
        var history = new DeviceHistoryStore(new ActivityLog(_host));
        await history.AddAsync(HistoryLogic.Emitted(HistoryDocKind.Receta, true, "Rosa Quispe", "45678912", "AB12C-DE34F", "/tmp/r.pdf", "Clasico", now.AddHours(-2)));
        await history.AddAsync(HistoryLogic.Emitted(HistoryDocKind.Descanso, false, "Juan Pérez", "11223344", "XY12Z-QW34R", "/tmp/d.pdf", "Clasico", now.AddDays(-3)));
        await history.AddAsync(HistoryLogic.Consent("Lucía Ramos", "99887766", "/tmp/c.pdf", "consentimiento", now.AddDays(-40)));

        // Otro proceso lee el mismo rastro del disco (un archivo por año).
        var items = await new DeviceHistoryStore(new ActivityLog(_host)).ListAsync();

        Assert.Equal(3, items.Count);
        var today = HistoryLogic.Filter(items, HistoryRange.Hoy, null, now);
        Assert.Equal(HistoryDocKind.Receta, Assert.Single(today).Kind);
        Assert.True(today[0].Signed);
        Assert.Equal(2, HistoryLogic.Filter(items, HistoryRange.Semana, null, now).Count);
        Assert.Equal(3, HistoryLogic.Filter(items, HistoryRange.Todo, null, now).Count);
        Assert.Equal("Descanso médico", Assert.Single(HistoryLogic.Filter(items, HistoryRange.Mes, "juan", now)).KindLabel);
        // FileFor(now) gives the file name the entries were written to, relative to the host's
        // data directory.
        Assert.True(File.Exists(Path.Combine(_host.DataDirectory, ActivityLog.FileFor(now))));
    }
}
