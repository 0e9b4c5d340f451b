/*
 * Checks what ClinicTeleconsult.StartAsync leaves behind for a saved patient. In both tests it
 * creates a Teleconsulta encounter and returns its id as the room. With a page transport attached
 * to TelehealthCall, the call is tied to that encounter and to the patient's details. Without a
 * transport an error comes back, but the encounter stays in the store.
 */
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Shared;

namespace RaldaRix.Tests.UI;

public sealed class ClinicTeleconsultTests : UiContext
{
    private async Task<(ClinicSession Clinic, PatientRecord Patient)> PatientAsync()
    {
        var clinic = await SignedInClinicAsync();
        var patient = await clinic.Store.SavePatientAsync(clinic.Actor, new PatientRecord
        {
            Id = "", DocumentType = "DNI", DocumentNumber = "45678912", FirstNames = "Lucía", LastName1 = "Mamani",
            Phone = "987654321",
        });
        return (clinic, patient);
    }

    [Fact]
    public async Task A_teleconsult_opens_its_room_on_a_new_teleconsult_encounter()
    {
        var (clinic, patient) = await PatientAsync();
        var call = Services.GetRequiredService<TelehealthCall>();
        // Attaching a page transport is what lets the room open; the second test leaves it out and
        // gets an error.
        call.Attach(new TeleconsultRecorderTests.PageTransport());

        var (room, error) = await Services.GetRequiredService<ClinicTeleconsult>().StartAsync(patient.Id, null);

        Assert.Null(error);
        Assert.Equal(room, call.ClinicEncounterId);
        var encounter = await clinic.Store.GetEncounterAsync(clinic.Actor, room!);
        Assert.Equal(EncounterKind.Teleconsulta, encounter!.Kind);
        Assert.Equal(patient.Id, encounter.PatientId);
        // The call carries the patient's document data, here the DNI type saved in PatientAsync.
        Assert.Equal("DNI", call.Clinic!.DocumentType);
    }

    [Fact]
    public async Task A_failed_start_keeps_the_new_teleconsult_encounter()
    {
        var (clinic, patient) = await PatientAsync();

        // sin la página de la videollamada la sala no abre, pero la atención nueva queda
        var (room, error) = await Services.GetRequiredService<ClinicTeleconsult>().StartAsync(patient.Id, null);

        Assert.NotNull(error);
        // room is still returned on failure and names the encounter that was created.
        Assert.Equal(EncounterKind.Teleconsulta, (await clinic.Store.GetEncounterAsync(clinic.Actor, room!))!.Kind);
    }
}
