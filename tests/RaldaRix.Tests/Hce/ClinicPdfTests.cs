/*
 * Renders the clinic's printable documents from one fixed set of settings, patient, background and
 * encounter, then checks the text PdfPig reads back with whitespace removed. It covers the
 * encounter sheet for closed and open encounters, the multi-page full record with its page footer,
 * the orders sheet and the fixed-design sheet from ClinicSheetPdf. Variants of the encounter come
 * from Closed through a with-expression, so each test starts from the same closed data and changes
 * only what it needs.
 */
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Hce;
using RaldaRix.Tests.Documents;

namespace RaldaRix.Tests.Hce;

public sealed class ClinicPdfTests
{
    /// <summary>
    /// A fixed print time keeps the output independent of the clock running the tests.
    /// </summary>
    private static readonly DateTime Printed = new(2026, 12, 17, 12, 0, 0);

    private static readonly ClinicSettings Clinic = new()
    {
        Name = "POLICLÍNICO SANTA ROSA", Ruc = "20456789123", Renipress = "00023456",
        Address = "Av. Alameda de la República 321", City = "Huánuco", Phone = "(062) 515151",
    };

    private static readonly PatientRecord Patient = new()
    {
        Id = "p1", DocumentNumber = "45678912", RecordNumber = "HC-000123", FirstNames = "Rosa Elvira",
        LastName1 = "Huamán", LastName2 = "Tarazona", BirthDate = new DateOnly(1980, 5, 14), Sex = "F",
    };

    private static readonly PatientBackground Background = new() { Allergies = "Penicilina (urticaria)" };

    /// <summary>
    /// Returns a fresh closed encounter on each call, and the number parameter lets the full-record
    /// test build several with distinct numbers. Its prescription and its two orders of different
    /// kinds feed the later assertions.
    /// </summary>
    private static Encounter Closed(string number = "A-2026-000045") => new()
    {
        Id = number, Number = number, PatientId = "p1", Status = EncounterStatus.Cerrada,
        OpenedAt = new DateTime(2026, 12, 10, 8, 40, 0), ClosedAt = new DateTime(2026, 12, 10, 9, 35, 0),
        ClosedBySignature = "Dr. Luis Alberto Soto Ramos · CMP 034567", Service = "Medicina general",
        Vitals = new Vitals { Systolic = 150, Diastolic = 95, HeartRate = 88 },
        Reason = "Cefalea y mareos", Exam = "Paciente lúcida, orientada.",
        Diagnoses = [new("I10", "Hipertensión esencial (primaria)", DiagnosisType.Definitivo)],
        Prescription = [new("Enalapril", "10 mg", "Tableta", "60 tabletas", "1 tableta", "cada 12 horas", "30 días", "Vía oral")],
        Orders = [new(OrderKind.Laboratorio, "Perfil lipídico"), new(OrderKind.Imagen, "Electrocardiograma")],
        Leave = new LeaveIndication(new DateOnly(2026, 12, 10), new DateOnly(2026, 12, 11)),
    };

    [Fact]
    public void Encounter_sheet_prints_the_patient_the_kind_and_the_prescription()
    {
        var pdf = ClinicPdf.EncounterSheet(new EncounterSheetData
        {
            Clinic = Clinic, Patient = Patient, Background = Background, Encounter = Closed(), PrintedAt = Printed,
        });

        var (pages, text) = PdfText.Read(pdf);
        Assert.Equal(1, pages);
        Assert.Contains("HuamánTarazona,RosaElvira", text);
        Assert.Contains("Presencial", text);                    // un encuentro por defecto no es teleconsulta
        Assert.DoesNotContain("Teleconsulta", text);
        Assert.Contains("ENALAPRIL", text);
        // The quantity is compared in the form QuantityText.ForDocument gives it, squashed the
        // same way as the page text.
        Assert.Contains(PdfText.Squash(QuantityText.ForDocument("60 tabletas")), text);
        Assert.Contains("Penicilina", text);
        Assert.Contains("Página1de1", text);
        Assert.DoesNotContain(ClinicPdf.DraftWatermark, text);
    }

    [Fact]
    public void Open_encounter_prints_as_a_draft()
    {
        // Turns the shared encounter back into an open one: EnAtencion status, with the close time
        // and signature cleared.
        var open = Closed() with { Status = EncounterStatus.EnAtencion, ClosedAt = null, ClosedBySignature = null };
        var data = new EncounterSheetData { Clinic = Clinic, Patient = Patient, Encounter = open, PrintedAt = Printed };

        var (_, text) = PdfText.Read(ClinicPdf.EncounterSheet(data));

        Assert.Contains(ClinicPdf.DraftWatermark, text);
        Assert.Contains(PdfText.Squash(ClinicPdf.DraftLine), text);
        // The draft line is checked twice: once in the PDF text, and once as an exact entry of
        // EncounterSheetLines for the same data.
        Assert.Contains(ClinicPdf.DraftLine, ClinicPdf.EncounterSheetLines(data));
    }

    [Fact]
    public void Full_record_runs_over_pages_numbered_and_lists_the_documents()
    {
        // Six closed encounters numbered 000101 through 000106 make the record run past one page.
        // The check for 000106 shows that the last one is still printed.
        var encounters = Enumerable.Range(1, 6).Select(i => Closed($"A-2026-00010{i}")).ToList();
        var documents = new[]
        {
            new PatientDocument { Id = "d1", PatientId = "p1", Kind = PatientDocumentKind.Resultado, Title = "Perfil lipídico", FileName = "lab.pdf", CreatedAt = Printed },
        };

        var (pages, text) = PdfText.Read(ClinicPdf.FullRecord(new FullRecordData
        {
            Clinic = Clinic, Patient = Patient, Background = Background, Encounters = encounters, Documents = documents, PrintedAt = Printed,
        }));

        Assert.True(pages > 1);
        // The footer reads Página N de M, so both the first and the last page carry the total
        // count.
        Assert.Contains($"Página1de{pages}", text);
        Assert.Contains($"Página{pages}de{pages}", text);
        Assert.Contains("A-2026-000106", text);
        Assert.Contains("Perfillipídico", text);
    }

    [Fact]
    public void Orders_sheet_lists_each_order_under_its_kind()
    {
        var (_, text) = PdfText.Read(ClinicPdf.OrdersSheet(new OrdersSheetData
        {
            Clinic = Clinic, Patient = Patient, Encounter = Closed(), PrintedAt = Printed,
            Professional = new Prescriber("DR. LUIS ALBERTO SOTO RAMOS", "034567", null, null, "Médico Cirujano", "CMP"),
        }));

        Assert.Contains(PdfText.Squash(ClinicPdf.OrdersTitle), text);
        // Upper-casing the text makes the check pass whatever case the kind heading is printed in.
        Assert.Contains("LABORATORIO", text.ToUpperInvariant());
        Assert.Contains("Perfillipídico", text);
        Assert.Contains("Electrocardiograma", text);
        Assert.Contains("DR.LUISALBERTOSOTORAMOS", text);
    }

    [Fact]
    public void Fixed_design_sheet_renders_with_page_numbers()
    {
        var (pages, text) = PdfText.Read(ClinicSheetPdf.Render(Clinic, Patient, Background, Closed(), Printed));

        Assert.Contains("HUAMÁNTARAZONA", text.ToUpperInvariant());
        // The fixed design numbers its pages as N/M rather than with the Página footer.
        Assert.Contains($"1/{pages}", text);
        // The file name is built from the encounter number.
        Assert.Equal("Hoja_A-2026-000045.pdf", ClinicSheetPdf.FileName(Closed()));
    }
}
