/*
 * Drives the verification page through its file input, once with a freshly signed PDF and once
 * with an unsigned one, and checks the text it reports for each.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Pages;
using RaldaRix.Tests.Signing;

namespace RaldaRix.Tests.UI;

public sealed class VerificarTests : UiContext
{
    [Fact]
    public void A_signed_pdf_is_reported_with_its_signer_and_intact_content()
    {
        // The key comes from a newly created CA, so each run signs with fresh material.
        var key = TestSigner.CreateKey(TestSigner.CreateCa());
        var signed = new PdfSignEngine().Sign(TestSigner.CreatePdf(), key, new SignOptions { Reason = "Prescripción médica", Location = "Lima" });

        var cut = Render<Verificar>();
        // The upload goes through the InputFile component, so the page's own change handler reads
        // the bytes.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(signed, "receta.pdf", contentType: "application/pdf"));

        // Reading and checking the file finish asynchronously, so the assertions are retried for
        // up to ten seconds.
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("Rosa Quispe Huamán", cut.Markup);
            Assert.Contains("El contenido firmado no fue alterado", cut.Markup);
        }, TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void A_pdf_without_a_signature_says_so()
    {
        var cut = Render<Verificar>();
        // The test PDF builder also feeds this case, so the missing signature is the only
        // difference.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(TestSigner.CreatePdf(), "hoja.pdf", contentType: "application/pdf"));

        cut.WaitForAssertion(() => Assert.Contains("Sin firma digital", cut.Markup), TimeSpan.FromSeconds(10));
    }
}
