/*
 * Drives ClinicSession over a ClinicRecord on a temporary host with a fake clock. It covers PIN
 * sign-in and the idle lock, a refused PIN, a practice mode whose separate store is deleted on
 * leaving, and restoring a password-protected backup. Disposal runs the session, then the record,
 * then the host, so the host folder is deleted last.
 */
using System.Buffers;
using System.IO.Pipelines;
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class ClinicSessionTests : IAsyncDisposable
{
    private readonly LocalTestHost _host = new();
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));
    private readonly ClinicRecord _record;
    private readonly ClinicSession _session;

    public ClinicSessionTests()
    {
        _record = new ClinicRecord(_host, _clock);
        _session = new ClinicSession(_record, _host, new SigningSession(_clock), _clock);
    }

    public async ValueTask DisposeAsync()
    {
        await _session.DisposeAsync();
        await _record.DisposeAsync();
        _host.Dispose();
    }

    /// <summary>
    /// Saves settings with a 15-minute lock and one user holding both the Administrador and Medico
    /// roles with the given PIN. Id is passed as "", and the returned user carries the id that
    /// sign-in uses.
    /// </summary>
    private async Task<ClinicUser> StaffAsync(string pin)
    {
        await _record.Store.SaveSettingsAsync(ClinicActor.Setup, new ClinicSettings { Name = "Consultorio San Martín", LockMinutes = 15 });
        return await _record.Store.SaveUserAsync(ClinicActor.Setup, new ClinicUser
        {
            Id = "", DisplayName = "Ana Torres", Roles = ClinicRole.Administrador | ClinicRole.Medico,
        }, pin);
    }

    [Fact]
    public async Task A_staff_user_signs_in_with_her_pin_and_is_locked_out_when_idle()
    {
        var ana = await StaffAsync("4321");
        await _session.RecomputeAsync();

        Assert.NotNull(await _session.SignInAsync(ana.Id, "4321"));
        Assert.Equal(ana.Id, _session.Actor.UserId);
        Assert.True(_session.Can(ClinicAction.WriteEncounter));

        // Fourteen minutes is still under the 15-minute lock. Touch restarts the idle time, and 15
        // more minutes reach the limit exactly, at which point IsIdle is already true.
        _clock.Advance(TimeSpan.FromMinutes(14));
        Assert.False(_session.IsIdle);
        _session.Touch();
        _clock.Advance(TimeSpan.FromMinutes(15));
        Assert.True(_session.IsIdle);

        // Signing out clears the user, and the actor falls back to Setup.
        await _session.SignOutAsync();
        Assert.Null(_session.User);
        Assert.Same(ClinicActor.Setup, _session.Actor);
    }

    [Fact]
    public async Task A_wrong_pin_is_refused()
    {
        var ana = await StaffAsync("4321");

        // The wrong PIN returns null and leaves no user. With no user, even ViewQueue is denied.
        Assert.Null(await _session.SignInAsync(ana.Id, "0000"));
        Assert.Null(_session.User);
        Assert.False(_session.Can(ClinicAction.ViewQueue));
    }

    [Fact]
    public async Task Practice_uses_its_own_store_and_is_gone_when_left()
    {
        await StaffAsync("4321");

        // In practice mode the session's Store is a different instance, and it starts with one
        // user. Leaving deletes the practice folder under the data directory, signs out, and
        // brings back the real settings.
        await _session.EnterPracticeAsync();
        Assert.True(_session.IsPractice);
        Assert.NotSame(_record.Store, _session.Store);
        Assert.Single(await _session.Store.ListUsersAsync());

        await _session.LeavePracticeAsync();
        Assert.False(_session.IsPractice);
        Assert.Null(_session.User);
        Assert.False(Directory.Exists(Path.Combine(_host.DataDirectory, ClinicSession.PracticeFolder)));
        Assert.Equal("Consultorio San Martín", _session.Settings.Name);
    }

    [Fact]
    public async Task A_backup_restored_on_this_machine_replaces_the_record_and_keeps_the_old_one_aside()
    {
        var ana = await StaffAsync("4321");
        var backup = new MemoryStream();
        // The backup is taken under the first name, and the live name is then changed, so a
        // successful restore shows by the old name returning.
        await _record.Store.BackupAsync(ClinicActor.Of(ana), backup, "clave-del-respaldo");
        await _record.Store.SaveSettingsAsync(ClinicActor.Of(ana), new ClinicSettings { Name = "Otro nombre" });

        // Como lo sube el navegador: un flujo que solo avanza.
        Stream Upload() => PipeReader.Create(new ReadOnlySequence<byte>(backup.ToArray())).AsStream();

        // Each attempt gets a new forward-only stream over the same bytes, because a failed
        // attempt may already have read part of its stream.
        var wrong = await Assert.ThrowsAsync<ClinicException>(() => _session.RestoreBackupAsync(Upload(), "otra"));   // la actual queda como estaba
        Assert.StartsWith("La contraseña no es correcta", wrong.Message);
        // The right password restores the backup. The name comes back, the previous record is
        // moved to exactly one clinica-anterior-* folder, and a null UnreadableReasonAsync means
        // the restored record opens.
        await _session.RestoreBackupAsync(Upload(), "clave-del-respaldo");

        Assert.Equal("Consultorio San Martín", _session.Settings.Name);
        Assert.Single(Directory.GetDirectories(_host.DataDirectory, "clinica-anterior-*"));
        Assert.Null(await _session.UnreadableReasonAsync());
    }
}
