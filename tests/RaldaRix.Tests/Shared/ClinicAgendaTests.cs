/*
 * Wires a clinic session, clinic documents, an in-memory agenda and a teleconsult call on the
 * local test host. It books a teleconsult that only has a DNI and starts it from the agenda. The
 * checks then show that the matching patient was found and a Teleconsulta encounter was opened and
 * assigned to the signed-in doctor. They also show that the call was bound to that encounter and
 * that the stored appointment gained the patient id and the room.
 */
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class ClinicAgendaTests : ClinicTestBase
{
    [Fact]
    public async Task A_booked_teleconsult_finds_its_patient_by_dni_and_opens_the_room_in_a_new_encounter()
    {
        var store = _record.Store;
        var ana = await SignInDoctorAsync();
        var rosa = await SavePatientAsync("987654321");
        var profiles = new ProfileStore(_host);
        var docs = new ClinicDocuments(_clinic, new SigningSession(_clock), profiles, new DeviceHistoryStore(new ActivityLog(_host)),
            new VerificationRegistry(new RegistryOptions("", ""), _host));
        var agenda = new MemoryAgendaStore();
        var call = new TelehealthCall(_host, profiles, agenda, new TelehealthIdentity(_host), new DeviceConsentEvidenceStore(_host), new CallTimingLog(_host), _clock);
        call.Attach(new TeleconsultRecorderTests.PageTransport());
        using var tele = new ClinicTeleconsult(call, _clinic, docs, profiles, _clock);
        var clinicAgenda = new ClinicAgenda(_clinic, agenda, tele, docs);
        var booked = new Appointment
        {
            Id = Appointment.NewId(), PatientName = "Rosa Quispe", Start = new DateTime(2026, 6, 15, 9, 30, 0), DurationMinutes = 30,
            Dni = "45678912", Mode = AppointmentMode.Teleconsulta, CreatedAt = new DateTime(2026, 6, 14, 8, 0, 0),
        };
        agenda.Save(booked);

        // StartTeleconsultAsync returns either a room or an error. The room doubles as the id of
        // the new encounter. Here the booked DNI 45678912 matches the patient saved earlier.
        var (room, error) = await clinicAgenda.StartTeleconsultAsync(booked);

        Assert.Null(error);
        var encounter = await store.GetEncounterAsync(_clinic.Actor, room!);
        Assert.Equal((EncounterKind.Teleconsulta, rosa.Id, ana.Id), (encounter!.Kind, encounter.PatientId, encounter.AssignedTo));
        Assert.Equal((room, "Ana Torres"), (call.Clinic!.EncounterId, call.Clinic.Professional));
        var saved = agenda.Find(booked.Id)!;
        Assert.Equal((rosa.Id, "sala-1"), (saved.Clinic!.PatientId, saved.Room!.RoomId));
        Assert.Equal(("+51987654321", "Rosa Quispe"), (tele.LinkPhone, tele.LinkPatientName));

        var form = new AppointmentForm();
        // Fill copies the patient's name, DNI and phone into a blank form. The phone is formatted
        // as +51 with spaces.
        clinicAgenda.Fill(form, rosa, null);
        Assert.Equal(("Rosa Quispe", "+51 987 654 321", "45678912"), (form.Patient, form.Phone, form.Dni));
    }
}
