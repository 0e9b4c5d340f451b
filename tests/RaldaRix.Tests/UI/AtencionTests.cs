using Bunit;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Pages.Clinica;

namespace RaldaRix.Tests.UI;

public sealed class AtencionTests : UiContext
{
    [Fact]
    public async Task The_encounter_saves_what_is_written_and_closes()
    {
        var clinic = await SignedInClinicAsync();
        var patient = await clinic.Store.SavePatientAsync(clinic.Actor, new PatientRecord
        {
            Id = "", DocumentType = "DNI", DocumentNumber = "45678912", FirstNames = "Lucía", LastName1 = "Mamani",
        });
        var encounter = await clinic.Store.OpenEncounterAsync(clinic.Actor, patient.Id, EncounterKind.Consulta);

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
        Press(".cz-modal button", "Cerrar atención");

        cut.WaitForAssertion(async () =>
        {
            var saved = await clinic.Store.GetEncounterAsync(clinic.Actor, encounter.Id);
            Assert.Equal(EncounterStatus.Cerrada, saved!.Status);
            Assert.Equal("Dolor de garganta", saved.Reason);
        }, TimeSpan.FromSeconds(10));
    }
}
