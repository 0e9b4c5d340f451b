/*
 * Emits clinic documents through ClinicDocuments on the shared test clinic, with a registry that
 * has an empty address, and reads the produced PDFs back. The tests cover four cases. An unsigned
 * prescription lands in both the record and the device history under the same verification id.
 * Labels are left out when clinic or patient fields are blank. The city falls back to the profile
 * when the clinic has none. Emission is refused for an incomplete or empty prescription.
 */
using RaldaRix.Core.Documents;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Documents;

namespace RaldaRix.Tests.Shared;

public sealed class ClinicDocumentsTests : ClinicTestBase
{
    private readonly DeviceHistoryStore _history;
    private readonly ClinicDocuments _docs;

    /// <summary>
    /// Each test builds its own history store on its own temporary host and hands it to the
    /// documents service, so the test can list exactly what emission recorded.
    /// </summary>
    public ClinicDocumentsTests()
    {
        _history = new DeviceHistoryStore(new ActivityLog(_host));
        _docs = new ClinicDocuments(_clinic, _signing, new ProfileStore(_host), _history,
            new VerificationRegistry(new RegistryOptions("", ""), _host));
    }

    [Fact]
    public async Task The_clinic_issues_a_prescription_without_certificate_into_the_record_and_the_history()
    {
        var store = _record.Store;
        await SignInDoctorAsync();
        var patient = await SavePatientAsync();
        // The encounter has to be opened and saved with its prescription first, because EmitAsync
        // builds the document from the encounter it is given.
        var e = await store.OpenEncounterAsync(_clinic.Actor, patient.Id, EncounterKind.Consulta);
        e = await store.SaveEncounterAsync(_clinic.Actor, e with
        {
            Diagnoses = [new EncounterDiagnosis("J02.9", "Faringitis aguda")],
            Prescription = [new PrescriptionItem("Paracetamol", "500 mg", "Tableta", "9 tabletas", "1 tableta", "Cada 8 horas", "3 días", "Vía oral")],
        });

        // With sign false the document is emitted without a certificate. The result still carries
        // a verification id, and the history entry gets the same one.
        var result = await _docs.EmitAsync(patient, e, prescription: true, sign: false);

        Assert.False(result.Signed);
        Assert.Equal(PatientDocumentKind.Receta, result.Document.Kind);
        var pdf = await store.ReadDocumentAsync(_clinic.Actor, result.Document.Id);
        // The first four bytes are read as ASCII to check the PDF header.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf!, 0, 4));
        var item = Assert.Single(await _history.ListAsync());
        Assert.Equal(HistoryDocKind.Receta, item.Kind);
        Assert.False(item.Signed);
        Assert.Equal(result.VerificationId, item.VerificationId);
    }

    [Fact]
    public async Task A_clinic_without_ruc_ipress_or_phone_and_a_patient_without_sex_print_no_empty_labels()
    {
        var store = _record.Store;
        await store.SaveSettingsAsync(ClinicActor.Setup, new ClinicSettings { Name = "Consultorio San Martín" });
        await SignInDoctorAsync();
        var patient = await SavePatientAsync() with { Sex = "" };   // como vuelve del almacén una ficha sin sexo
        var e = await store.OpenEncounterAsync(_clinic.Actor, patient.Id, EncounterKind.Consulta);
        e = await store.SaveEncounterAsync(_clinic.Actor, e with
        {
            Prescription = [new PrescriptionItem("Paracetamol", "500 mg", "Tableta", "9 tabletas", "1 tableta", "Cada 8 horas", "3 días", "Vía oral")],
        });

        var rx = (await _docs.EmitAsync(patient, e, prescription: true, sign: false)).Document;
        // PdfText.Read returns a pair whose second part is the extracted text. The prescription is
        // read from the record store, and the clinical sheet from the file that SaveSheetAsync
        // wrote.
        var (_, rxText) = PdfText.Read((await store.ReadDocumentAsync(_clinic.Actor, rx.Id))!);
        var (_, sheetText) = PdfText.Read(await File.ReadAllBytesAsync((await _docs.SaveSheetAsync(patient, new PatientBackground(), e)).Path));

        // The expected strings have no spaces between words, which matches how the extracted text
        // comes out here. Upper-casing lets the clinic name match whatever case it is printed in.
        Assert.Contains("SANMARTÍN", rxText.ToUpperInvariant());
        // None of the RUC, IPRESS, phone or sex labels appears when its value is blank. The sheet,
        // given an empty background, leaves out the insurance and companion labels as well.
        Assert.DoesNotContain("RUC", rxText);
        Assert.DoesNotContain("IPRESS", rxText);
        Assert.DoesNotContain("Tel.", rxText);
        Assert.DoesNotContain("Sexo", rxText);
        Assert.DoesNotContain("RUC", sheetText);
        Assert.DoesNotContain("Seguro", sheetText);
        Assert.DoesNotContain("Acompañante", sheetText);
    }

    [Fact]
    public async Task A_clinic_without_a_city_dates_its_documents_in_the_profile_city()
    {
        var store = _record.Store;
        // The clinic city is blank while the profile city is Huancayo, so both documents must take
        // the profile's city.
        await store.SaveSettingsAsync(ClinicActor.Setup, new ClinicSettings { Name = "Consultorio San Martín", City = "" });
        new ProfileStore(_host).Save(new Profile { City = "Huancayo" });
        await SignInDoctorAsync();
        var patient = await SavePatientAsync();
        var e = await store.OpenEncounterAsync(_clinic.Actor, patient.Id, EncounterKind.Consulta);
        e = await store.SaveEncounterAsync(_clinic.Actor, e with
        {
            Prescription = [new PrescriptionItem("Amoxicilina", "500 mg", "Cápsula", "21 cápsulas", "1 cápsula", "Cada 8 horas", "7 días", "Vía oral")],
            Leave = new LeaveIndication(DateOnly.FromDateTime(DateTime.Today), DateOnly.FromDateTime(DateTime.Today.AddDays(2))),
        });

        var rx = (await _docs.EmitAsync(patient, e, prescription: true, sign: false)).Document;
        // With prescription false, the leave certificate is emitted from the encounter's Leave
        // indication.
        var leave = (await _docs.EmitAsync(patient, e, prescription: false, sign: false)).Document;

        // The prescription writes "Huancayo," followed by a dd/MM/yyyy date. The leave writes the
        // two-digit day followed by "de". Both use DateTime.Today, not the fake clock.
        Assert.Contains("Huancayo," + DateTime.Today.ToString("dd/MM/yyyy"), PdfText.Read((await store.ReadDocumentAsync(_clinic.Actor, rx.Id))!).Text);
        Assert.Contains("Huancayo," + DateTime.Today.Day.ToString("00") + "de", PdfText.Read((await store.ReadDocumentAsync(_clinic.Actor, leave.Id))!).Text);
    }

    [Fact]
    public async Task An_incomplete_medicine_or_an_empty_prescription_stops_the_emission()
    {
        var e = new Encounter
        {
            Id = "e1", PatientId = "p1",
            Prescription = [new PrescriptionItem("Amoxicilina", "", "Cápsula", "", "", "", "", null)],
        };
        // The only item has an empty strength, quantity, dose, frequency and duration.
        // IncompleteItem returns text that names it.
        Assert.Contains("Amoxicilina", ClinicDocuments.IncompleteItem(e));

        var patient = new PatientRecord { Id = "p1", DocumentType = "DNI", DocumentNumber = "45678912", FirstNames = "Rosa", LastName1 = "Quispe" };
        // The patient is only built in memory. An empty prescription with prescription true throws
        // a ClinicException whose Error is Invalid.
        var refused = await Assert.ThrowsAsync<ClinicException>(() => _docs.EmitAsync(patient, e with { Prescription = [] }, prescription: true, sign: false));
        Assert.Equal(ClinicError.Invalid, refused.Error);
    }
}
