using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

/// <summary>
/// Una clínica de prueba sobre un host local, con su sesión y su firma, y la médica que entra
/// con su PIN y la paciente que usan sus pruebas.
/// </summary>
public abstract class ClinicTestBase : IAsyncDisposable
{
    /// <summary>
    /// Each test gets its own temporary data folder, so tests never share a record.
    /// </summary>
    protected readonly LocalTestHost _host = new();
    /// <summary>
    /// A fixed clock makes lock times and document dates repeatable.
    /// </summary>
    protected readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));
    protected readonly ClinicRecord _record;
    protected readonly SigningSession _signing;
    protected readonly ClinicSession _clinic;

    protected ClinicTestBase()
    {
        _record = new ClinicRecord(_host, _clock);
        _signing = new SigningSession(_clock);
        _clinic = new ClinicSession(_record, _host, _signing, _clock);
    }

    public async ValueTask DisposeAsync()
    {
        // The session goes before the record and the record before the host, because the host
        // deletes the folder both use.
        await _clinic.DisposeAsync();
        await _record.DisposeAsync();
        _host.Dispose();
    }

    /// <summary>Ana Torres, médica y administradora colegiada, ya dentro con su PIN.</summary>
    protected async Task<ClinicUser> SignInDoctorAsync()
    {
        // ClinicActor.Setup is used because nobody is signed in yet when the first user is
        // created.
        var ana = await _record.Store.SaveUserAsync(ClinicActor.Setup, new ClinicUser
        {
            Id = "", DisplayName = "Ana Torres", Roles = ClinicRole.Administrador | ClinicRole.Medico,
            ProfessionId = "medico", CollegeNumber = "012345",
        }, "4321");
        // Recompute runs after the user is saved and before SignInAsync.
        await _clinic.RecomputeAsync();
        await _clinic.SignInAsync(ana.Id, "4321");
        return ana;
    }

    /// <summary>Rosa Quispe, con DNI, guardada por quien está dentro.</summary>
    protected Task<PatientRecord> SavePatientAsync(string phone = "") =>
        _record.Store.SavePatientAsync(_clinic.Actor, new PatientRecord
        {
            Id = "", DocumentType = "DNI", DocumentNumber = "45678912", FirstNames = "Rosa", LastName1 = "Quispe",
            Sex = "F", BirthDate = new DateOnly(1990, 3, 4), Phone = phone,
        });
}
