/*
 * Renders the admission page for a clinic session from SignedInClinicAsync, opens the new-patient
 * form, types a document number and three name parts, and saves. The test passes once the surname
 * shows in the markup and the store reports exactly one patient.
 */
using Bunit;
using RaldaRix.Shared.Pages.Clinica;

namespace RaldaRix.Tests.UI;

public sealed class AdmisionTests : UiContext
{
    [Fact]
    public async Task Admission_registers_a_new_patient()
    {
        var clinic = await SignedInClinicAsync();
        var cut = Render<Admision>();

        cut.FindAll("button").First(b => b.TextContent.Contains("Paciente nuevo")).Click();
        Input(cut, "Número").Change("45678912");
        Input(cut, "Nombres").Change("Lucía");
        Input(cut, "Apellido paterno").Change("Mamani");
        Input(cut, "Apellido materno").Change("Condori");
        cut.FindAll("button").First(b => b.TextContent.Contains("Guardar paciente")).Click();

        cut.WaitForAssertion(() => Assert.Contains("Mamani", cut.Markup));
        Assert.Equal(1, await clinic.Store.CountPatientsAsync());
    }
}
