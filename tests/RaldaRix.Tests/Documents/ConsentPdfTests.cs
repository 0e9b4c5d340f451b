/*
 * Builds consent receipts with ConsentPdf, renders them to PDF bytes and reads the text back
 * through PdfText, which removes every whitespace character, so expected strings are written
 * without spaces. One test builds the receipt from the patient's stored evidence. The other builds
 * one for consent kept in the browser, which must show no patient name.
 */
using RaldaRix.Core.Documents;
using RaldaRix.Core.Telehealth;

namespace RaldaRix.Tests.Documents;

public sealed class ConsentPdfTests
{
    private static readonly Establishment Est = new("CLÍNICA SAN JUAN", "20123456789", "00012345", "Jr. Dos de Mayo 456, Huánuco", "(062) 512345");
    private static readonly Prescriber Doc = new("DRA. MARÍA ELENA QUISPE HUAMÁN", "045678", null, null, "Médico Cirujano", "CMP");
    private static readonly DateTime Generated = new(2026, 12, 10, 9, 20, 0);

    [Fact]
    public void Consent_receipt_states_who_accepted_what_and_when()
    {
        // The evidence copies the offer's version, SHA-256 and text, so the receipt describes
        // exactly the text that was offered.
        var offer = VideoConsent.Offer(new VideoConsentValues("Dra. María Elena Quispe Huamán", "CMP 045678", "Clínica San Juan", "S/ 60", "directo"));
        var evidence = new VideoConsentEvidence
        {
            Id = "0123456789abcdef", TextVersion = offer.Version, TextSha256 = offer.Sha256, Text = offer.Text,
            PatientName = "Juan Carlos Pérez Rojas", DocumentType = "DNI", DocumentNumber = "45678912",
            Teleconsultation = true, PersonalData = true, Documents = true, Reminders = false,
            ReceivedAtUtc = new DateTimeOffset(2026, 12, 10, 14, 15, 0, TimeSpan.Zero),
        };
        var record = ConsentPdf.RecordOf(evidence, Doc, Est, "Huánuco", Generated);

        var (pages, text) = PdfText.Read(ConsentPdf.Render(record));

        Assert.Equal(1, pages);
        Assert.Contains("CONSTANCIADECONSENTIMIENTO", text);
        // The 16-character evidence id is printed in upper case as two groups of eight joined by a
        // hyphen: 0123456789abcdef becomes 01234567-89ABCDEF.
        Assert.Contains("N.°01234567-89ABCDEF", text);
        Assert.Contains("JuanCarlosPérezRojas", text);
        Assert.Contains("10/12/202609:15", text);            // 14:15 UTC es 09:15 en Lima
        // Reminders is false, so that choice prints as NO MARCADA.
        Assert.Contains("NOMARCADA", text);
        Assert.Contains(PdfText.Squash(offer.Text.Split('\n')[0]), text);
    }

    [Fact]
    public void Receipt_kept_in_the_browser_carries_no_patient_name()
    {
        var record = ConsentPdf.RecordOfBrowser("fedcba9876543210", Doc, Est, "Huánuco",
            new DateTimeOffset(2026, 12, 10, 14, 15, 0, TimeSpan.Zero), true, null, Generated);

        // A5 paper and the Aurora style check that other design options still carry the browser
        // wording.
        var (_, text) = PdfText.Read(ConsentPdf.Render(record, PdfDesign.Default with { Paper = PaperFormat.A5, Style = PdfStyle.Aurora }));

        Assert.True(record.InBrowser);
        Assert.Contains(PdfText.Squash(ConsentPdf.BrowserIdentity), text);
        Assert.Contains("NOCONSTA", text.ToUpperInvariant());
        Assert.Empty(ConsentPdf.Observed(record));
    }
}
