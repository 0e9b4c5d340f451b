/*
 * Runs the clinic signing job end to end against a local ClinicServer. It fetches the job through
 * a parsed link, downloads only the PDF documents, prepares and signs them under a human
 * confirmation, and uploads the result. It then checks the uploaded manifest and verifies each
 * signed file against a trust list that holds only the test CA. The other tests check three
 * failure and matching cases: a non-PDF body is refused in Prepare, a confirmation with the wrong
 * count makes Sign throw, and SignerMatches compares certificate and prescriber names.
 */
using System.Text.Json;
using ClinicEhr;
using RaldaRix.Core.Integration;
using RaldaRix.Core.Signing;
using RaldaRix.Core.Verification;
using RaldaRix.Tests.Signing;

namespace RaldaRix.Tests.Integration;

public sealed class SigningJobTests
{
    [Fact]
    public async Task FirmarConRaldaRix_FetchesPreparesSignsAndUploadsTheJob()
    {
        using var server = new ClinicServer();
        server.Pdfs["inf-1"] = TestSigner.CreatePdf(1);
        using var ca = TestSigner.CreateCa();
        using var key = TestSigner.CreateKey(ca);
        var client = new SigningJobClient(SigningJobClient.CreateHttpClient());
        var processor = new SigningJobProcessor(new PdfSignEngine(), "https://verifica.example");

        // Build and Parse round-trip the link. The allowed-origin list holds only the test
        // server's origin, and allowLoopbackHttp is set for it.
        var link = SigningLink.Parse(SigningLink.Build(server.Origin, ClinicServer.JobId, ClinicServer.LinkToken),
            [server.Origin], allowLoopbackHttp: true);
        var job = await client.FetchJobAsync(link, DateTimeOffset.Now);
        var pdfs = new Dictionary<string, byte[]>();
        // Only documents with IsPdf are downloaded, keyed by DocumentId, which is the key the
        // Prepare callback on the next step reads back.
        foreach (var d in job.Documents.Where(d => d.IsPdf))
            pdfs[d.DocumentId] = await client.DownloadPdfAsync(link, job, d);
        var prepared = processor.Prepare(job, d => pdfs[d.DocumentId]);
        // The confirmation names this job and the exact prepared count; the third test shows that
        // a count off by one makes Sign throw.
        var signed = processor.Sign(job, prepared, key, new HumanConfirmation(job.JobId, prepared.Count, DateTimeOffset.Now));
        await client.UploadResultAsync(link, job, signed);

        // UploadedManifest stays null until an upload reaches the server, so the null-forgiving
        // operator relies on the upload above having succeeded.
        using var manifest = JsonDocument.Parse(server.UploadedManifest!);
        Assert.All(manifest.RootElement.GetProperty("documents").EnumerateArray(),
            d => Assert.Equal("signed", d.GetProperty("status").GetString()));
        Assert.Equal("Rosa Quispe Huamán", manifest.RootElement.GetProperty("signer").GetProperty("name").GetString());
        var verifier = new PdfVerifier(TrustList.FromCertificates([ca]));
        // Single() requires exactly one signature per uploaded file, so a second or missing
        // signature fails the test here.
        var report = verifier.Verify(server.UploadedFiles["inf-1.pdf"]).Signatures.Single();
        var rx = verifier.Verify(server.UploadedFiles["rx-1.pdf"]).Signatures.Single();
        // Both files must pass integrity and cover the whole document, but each carries its own
        // reason: the report and the prescription are signed with different texts.
        Assert.True(report.IntegrityOk && report.CoversWholeDocument);
        Assert.Equal("Soy el autor del documento", report.Reason);
        Assert.True(rx.IntegrityOk && rx.CoversWholeDocument);
        Assert.Equal("Prescripción médica", rx.Reason);
    }

    [Fact]
    public async Task NonPdf_IsRefusedBeforeSigning()
    {
        using var server = new ClinicServer();
        // An HTML body is stored under a PDF document's id, so the job still lists it as a PDF.
        server.Pdfs["inf-1"] = "<html>no soy un PDF</html>"u8.ToArray();
        var client = new SigningJobClient(SigningJobClient.CreateHttpClient());
        var link = SigningLink.Parse(SigningLink.Build(server.Origin, ClinicServer.JobId, ClinicServer.LinkToken),
            [server.Origin], allowLoopbackHttp: true);
        var job = await client.FetchJobAsync(link, DateTimeOffset.Now);
        // The download does not reject the HTML body; the test expects the refusal to happen
        // later, in Prepare.
        byte[] body = await client.DownloadPdfAsync(link, job, job.Documents.First(d => d.IsPdf));

        var ex = Assert.Throws<IntegrationException>(
            () => new SigningJobProcessor(new PdfSignEngine(), "https://verifica.example").Prepare(job, _ => body));

        Assert.Contains("no es un PDF", ex.Message);
    }

    [Fact]
    public void Confirmation_ForAnotherBatch_SignsNothing()
    {
        using var server = new ClinicServer();
        server.Pdfs["inf-1"] = TestSigner.CreatePdf(1);
        using var ca = TestSigner.CreateCa();
        using var key = TestSigner.CreateKey(ca);
        // Parses the job JSON directly with no HTTP. Job is nullable on the parse result, hence
        // the null-forgiving operator.
        var job = SigningJobParser.Parse(server.JobJson(DateTimeOffset.Now), DateTimeOffset.Now).Job!;
        var processor = new SigningJobProcessor(new PdfSignEngine(), "https://verifica.example");
        var prepared = processor.Prepare(job, d => server.Pdfs[d.DocumentId]);

        // prepared.Count - 1 makes the confirmation disagree with the batch, and Sign is expected
        // to throw before anything is signed.
        var ex = Assert.Throws<IntegrationException>(() => processor.Sign(job, prepared, key,
            new HumanConfirmation(job.JobId, prepared.Count - 1, DateTimeOffset.Now)));

        Assert.Contains("No se firmó nada", ex.Message);
    }

    /// <summary>
    /// First case: the certificate holds QUISPE, HUAMAN and ROSA, matching despite the "Dra."
    /// title, the accent and the case. Second case: no shared name. Third case: only ROSA is
    /// shared, one name, so there is no match.
    /// </summary>
    [Theory]
    [InlineData("QUISPE HUAMAN ROSA ELENA", "Dra. Rosa Quispe Huamán", true)]
    [InlineData("PEREZ MAMANI JUAN", "Dra. Rosa Quispe Huamán", false)]
    [InlineData("ROSA TORRES LOPEZ", "Rosa Quispe Huamán", false)]
    public void SignerMatches_NeedsTwoNamesOfThePrescriber(string certificate, string prescriber, bool matches)
        => Assert.Equal(matches, SigningJobProcessor.SignerMatches(certificate, prescriber));
}
