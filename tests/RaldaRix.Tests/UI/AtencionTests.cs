/*
 * Exercises the encounter page against a real clinic store. In one test the signed-in user writes
 * a consultation reason and closes the encounter; in the other, a nurse records blood pressure in
 * triage. Both tests open the encounter through the store first and pass only its id to the page.
 * Both then poll the store, not the markup, for the saved result, allowing up to 10 seconds
 * because saving and redrawing happen asynchronously.
 */
using Bunit;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Pages.Clinica;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.UI;

public sealed class AtencionTests : UiContext
{
    /// <summary>La consulta abierta de una paciente nueva.</summary>
    private static async Task<Encounter> OpenEncounterAsync(ClinicSession clinic)
    {
        // Id is left empty, and the id that the store hands back is what opens the encounter, so
        // the patient must be saved before OpenEncounterAsync.
        var patient = await clinic.Store.SavePatientAsync(clinic.Actor, new PatientRecord
        {
            Id = "", DocumentType = "DNI", DocumentNumber = "45678912", FirstNames = "Lucía", LastName1 = "Mamani",
        });
        return await clinic.Store.OpenEncounterAsync(clinic.Actor, patient.Id, EncounterKind.Consulta);
    }

    [Fact]
    public async Task The_encounter_saves_what_is_written_and_closes()
    {
        var clinic = await SignedInClinicAsync();
        var encounter = await OpenEncounterAsync(clinic);

        var cut = Render<Atencion>(p => p.Add(x => x.EncounterId, encounter.Id));
        cut.WaitForAssertion(() => Assert.Contains("Atención rápida", cut.Markup));
        // Cada paso espera a que la página, que se vuelve a dibujar sola, muestre su botón.
        void Press(string selector, string text)
        {
            cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(selector), b => b.TextContent.Contains(text)));
            cut.FindAll(selector).First(b => b.TextContent.Contains(text)).Click();
        }
        Press("button", "Atención rápida");
        cut.WaitForAssertion(() => Assert.Contains("Motivo de consulta", cut.Markup));
        Input(cut, "Motivo de consulta").Change("Dolor de garganta");
        Press("nav button", "Firmar y cerrar");
        Press("button", "Cerrar atención");
        // Closing takes two presses of the same label: the first opens a confirmation dialog, and
        // only the button inside .cz-modal completes it.
        Press(".cz-modal button", "Cerrar atención");

        cut.WaitForAssertion(async () =>
        {
            var saved = await clinic.Store.GetEncounterAsync(clinic.Actor, encounter.Id);
            Assert.Equal(EncounterStatus.Cerrada, saved!.Status);
            Assert.Equal("Dolor de garganta", saved.Reason);
        }, TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_nurse_fills_the_triage_and_saves_it()
    {
        var clinic = await SignedInClinicAsync();
        var encounter = await OpenEncounterAsync(clinic);
        // The nurse gets only the Enfermeria role and a password. The session is then switched to
        // her, so the page acts as that user when the triage is saved.
        var nurse = await clinic.Store.SaveUserAsync(clinic.Actor, new ClinicUser
        {
            Id = "", DisplayName = "Carmen Ruiz", Roles = ClinicRole.Enfermeria,
        }, "654321");
        await clinic.SignOutAsync();
        Assert.NotNull(await clinic.SignInAsync(nurse.Id, "654321"));

        var cut = Render<Atencion>(p => p.Add(x => x.EncounterId, encounter.Id));
        // The click sits inside WaitForAssertion, so it is retried until the triage door button
        // has been rendered.
        cut.WaitForAssertion(() => cut.Find("#triaje .cz-doors button").Click());
        Input(cut, "PA sistólica").Change("120");
        Input(cut, "PA diastólica").Change("80");
        cut.FindAll("button").First(b => b.TextContent.Contains("Guardar triaje")).Click();

        cut.WaitForAssertion(() =>
        {
            var saved = clinic.Store.GetEncounterAsync(clinic.Actor, encounter.Id).GetAwaiter().GetResult();
            Assert.Equal(120, saved!.Vitals!.Systolic);
            // TakenBy must hold the nurse's display name, not her user id.
            Assert.Equal("Carmen Ruiz", saved.Vitals.TakenBy);
        }, TimeSpan.FromSeconds(10));
    }
}
