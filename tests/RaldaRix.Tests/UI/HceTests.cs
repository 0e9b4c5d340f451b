/*
 * Runs an EHR signing job end to end. A local ClinicServer offers its work through an incoming
 * link, and the Hce page stays paused until the monthly terms are accepted. The page then signs
 * with a PKCS#12 session and uploads the results back. The uploaded prescription's text is
 * checked, and so is each manifest entry, against records held by a registry server that
 * StandInServer starts.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Bunit;
using ClinicEhr;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Core.Integration;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Documents;
using RaldaRix.Tests.Server;
using RaldaRix.Tests.Signing;

namespace RaldaRix.Tests.UI;

public sealed class HceTests : UiContext
{
    [Fact]
    public async Task A_job_from_a_local_test_record_is_signed_returned_and_registered_under_its_establishment()
    {
        await using var register = await StandInServer.StartAsync();
        // The VerificationRegistry is registered against that local registry server and the test
        // host.
        Services.AddSingleton(new VerificationRegistry(register.Registry, Host));
        using var ehr = new ClinicServer();
        ehr.Pdfs["inf-1"] = TestSigner.CreatePdf(1);
        // The terms are left unaccepted, so the page opens paused and the test accepts them
        // itself.
        AcceptedDoctorProfile(acceptTerms: false);
        var profiles = Services.GetRequiredService<ProfileStore>();
        var profile = profiles.Current;
        // The server's normalized origin must be in the profile's connected systems for its job to
        // be taken.
        profile.ConnectedSystems = [ConnectedSystems.Normalize(ehr.Origin)];   // «Prueba local»
        profiles.Save(profile);
        var registry = Services.GetRequiredService<VerificationRegistry>();
        Assert.True((await registry.SignUpAsync("rosa@consultorio.pe", "clave-del-registro")).Ok);
        using var key = TestSigner.CreateKey(TestSigner.CreateCa());
        // A one-hour session from a PKCS#12 export of a key issued by a freshly created CA; the
        // export password matches the one given to OpenPkcs12.
        Services.GetRequiredService<SigningSession>().OpenPkcs12(
            key.Certificate.Export(X509ContentType.Pkcs12, "clave"), "clave", "firma.p12", TimeSpan.FromHours(1));
        // The server's link is delivered before the Hce page renders, so the job is waiting when
        // the page starts.
        Services.GetRequiredService<IIncomingLinkService>().Deliver(ehr.Link);

        var cut = Render<RaldaRix.Shared.Pages.Hce>();
        cut.WaitForAssertion(() => Assert.Contains("Función en pausa", cut.Markup), TimeSpan.FromSeconds(30));
        await cut.InvokeAsync(Services.GetRequiredService<RenewalService>().Accept);    // «Acepto» los términos del mes
        cut.WaitForAssertion(() => Assert.DoesNotContain("Función en pausa", cut.Markup));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Firmar 2")).Click());
        cut.WaitForAssertion(() => Assert.Contains("Se devolvieron a", cut.Markup), TimeSpan.FromSeconds(60));

        // La receta sale con el diseño firmado: QR y caja de firma, no la línea de firma y sello.
        var (_, rx) = PdfText.Read(ehr.UploadedFiles["rx-1.pdf"]);
        // The words are matched with no spaces between them. The signed layout must carry the
        // electronic-signature text and not the unsigned marker.
        Assert.Contains("FIRMAELECTRÓNICA", rx);
        Assert.DoesNotContain("sinfirmaelectrónica", rx);
        using var manifest = JsonDocument.Parse(ehr.UploadedManifest!);
        foreach (var d in manifest.RootElement.GetProperty("documents").EnumerateArray())
        {
            var id = d.GetProperty("verificationId").GetString()!;
            RegistryEntry? found = null;
            // Lookups retry up to 50 times with 100 ms pauses, about 5 seconds in all, until a
            // record comes back for the id.
            for (int i = 0; i < 50 && found is null; i++, await Task.Delay(100))
                found = (await registry.VerifyAsync(id)).Record;
            Assert.Equal("Clínica San Martín", found?.Establishment);
            Assert.Equal("012345", found!.SignerCmp);
            // Matches compares the record with the exact bytes the server received under that
            // manifest entry's file name.
            Assert.True(found.Matches(ehr.UploadedFiles[d.GetProperty("fileName").GetString()!]));
        }
    }
}
