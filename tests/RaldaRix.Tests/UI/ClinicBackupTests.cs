/*
 * Round-trips an encrypted clinic backup between two pages. Admin writes a backup file into the
 * host data directory, a second patient is added afterwards, and ClinicSetup restores the file. A
 * wrong password must show an error. The right password must bring the patient count back from two
 * to one, which proves that the older snapshot replaced the current data.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Pages.Clinica;

namespace RaldaRix.Tests.UI;

public sealed class ClinicBackupTests : UiContext
{
    [Fact]
    public async Task A_backup_made_at_the_admin_page_is_restored_from_the_setup_screen()
    {
        var clinic = await SignedInClinicAsync();
        await clinic.Store.SavePatientAsync(clinic.Actor, new PatientRecord { Id = "", DocumentNumber = "45678912", FirstNames = "Lucía", LastName1 = "Mamani" });
        var admin = Render<Admin>();
        Input(admin, "Contraseña del respaldo").Input("clave-del-respaldo");
        admin.FindAll("button").First(b => b.TextContent.Contains("Crear respaldo")).Click();
        // The path is assigned inside the assertion lambda, so the retry loop also yields the
        // single backup file once it exists.
        var file = "";
        admin.WaitForAssertion(() => file = Assert.Single(Directory.GetFiles(Host.DataDirectory, "respaldo-clinica-*")));
        await clinic.Store.SavePatientAsync(clinic.Actor, new PatientRecord { Id = "", DocumentNumber = "12345678", FirstNames = "Rosa", LastName1 = "Quispe" });

        var setup = Render<ClinicSetup>();
        // EndsWith takes the accept value as the expected suffix of the backup path, so the file's
        // name must end with what the picker accepts.
        Assert.EndsWith(setup.Find("input[type=file]").GetAttribute("accept")!, file);   // el selector lo ofrece
        setup.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(File.ReadAllBytes(file), Path.GetFileName(file)));
        void Restore(string password)
        {
            Input(setup, "Contraseña del respaldo").Change(password);
            setup.FindAll("button").First(b => b.TextContent.Contains("Restaurar respaldo")).Click();
        }
        // The wrong password goes first; the same uploaded file is then used again with the right
        // one.
        Restore("otra-clave");
        setup.WaitForAssertion(() => Assert.Contains("La contraseña no es correcta", setup.Find(".alert.bad").TextContent), TimeSpan.FromSeconds(10));
        Restore("clave-del-respaldo");

        setup.WaitForAssertion(() => Assert.Equal(1, clinic.Store.CountPatientsAsync().GetAwaiter().GetResult()), TimeSpan.FromSeconds(10));
    }
}
