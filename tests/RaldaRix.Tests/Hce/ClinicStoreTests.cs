/*
 * Exercises SqliteClinicStore end to end on real database files, each test in its own temporary
 * folder and driven by a fake clock. Helpers create the clinic with its first administrator-doctor
 * and register a patient. Every later store call passes the resulting ClinicActor, which decides
 * what the call may do. Tests cover search, the encounter lifecycle with stale-version conflicts,
 * annulment, roles and PIN lockout, encryption at rest, tamper detection in the access log and
 * password-sealed backups. A few static validators close the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Hce;

namespace RaldaRix.Tests.Hce;

public sealed class ClinicStoreTests : IDisposable
{
    /// <summary>
    /// A fixed 64-character hex key serves as the database password whenever a test opens the store
    /// encrypted. Reopening needs the same value, and another key of the same length is refused.
    /// </summary>
    private const string Key = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "raldarix-hce-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The clock's start fixes the year in encounter numbers and the day the queue is read for.
    /// Advance moves it on for the PIN lockout.
    /// </summary>
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so they are released before the
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private string Dir(string name) => Path.Combine(_dir, name);

    /// <summary>La clínica con su primera persona (administración y profesional de salud, con PIN).</summary>
    private static async Task<ClinicActor> CreateClinicAsync(IClinicStore store)
    {
        await store.SaveSettingsAsync(ClinicActor.Setup, new ClinicSettings { Name = "  Consultorio   San Martín " });
        // The Setup actor creates the first user. An empty Id makes a new user, and the last
        // argument is its PIN.
        var admin = await store.SaveUserAsync(ClinicActor.Setup, new ClinicUser
        {
            Id = "", DisplayName = "Ana Torres", Roles = ClinicRole.Administrador | ClinicRole.Medico,
            ProfessionId = "medico", CollegeNumber = "12345",
        }, "1234");
        // SignInAsync returns null on a wrong PIN, so the null-forgiving operator assumes the PIN
        // just set is accepted.
        return ClinicActor.Of((await store.SignInAsync(admin.Id, "1234"))!);
    }

    /// <summary>
    /// The names are given in mixed case; the store returns them normalised, as the ListName check
    /// shows.
    /// </summary>
    private static Task<PatientRecord> RegisterAsync(IClinicStore store, ClinicActor actor, string dni = "45678912") =>
        store.SavePatientAsync(actor, new PatientRecord
        {
            Id = "", DocumentType = "dni", DocumentNumber = dni, FirstNames = "maría josé", LastName1 = "GARCÍA",
            LastName2 = "peña", Sex = "F", BirthDate = new DateOnly(1990, 3, 4),
        });

    [Fact]
    public async Task A_day_at_the_clinic_from_registration_to_the_signed_note()
    {
        await using var store = SqliteClinicStore.Open(Dir("a"), _clock, Key);
        var ana = await CreateClinicAsync(store);

        var patient = await RegisterAsync(store, ana);
        Assert.Equal("García Peña, María José", patient.ListName);
        // With no record number given, the document number is used.
        Assert.Equal("45678912", patient.RecordNumber);

        // Búsqueda por nombre sin tildes ni mayúsculas (FTS5), y por documento.
        Assert.Equal(patient.Id, Assert.Single(await store.SearchPatientsAsync(ana, "garcia pen")).Id);
        // A partial document number also finds the patient.
        Assert.Single(await store.SearchPatientsAsync(ana, "4567"));
        Assert.Empty(await store.SearchPatientsAsync(ana, "quispe"));
        // The lookup ignores the case of the document type and the spaces in the number.
        Assert.Equal(patient.Id, (await store.FindPatientByDocumentAsync(ana, "DNI", "45 678 912"))!.Id);

        var opened = await store.OpenEncounterAsync(ana, patient.Id, EncounterKind.Consulta, "Medicina general", reason: "Tos");
        // Numbers take the clock's year and a six-digit sequence that starts at 1.
        Assert.Equal("AT-2026-000001", opened.Number);
        // A newly opened encounter waits in that day's queue as EnEspera.
        Assert.Equal(EncounterStatus.EnEspera, Assert.Single(await store.GetQueueAsync(ana, new DateOnly(2026, 6, 15))).Status);

        // Saving clinical content moves the encounter to EnAtencion and upper-cases the diagnosis
        // code.
        var written = await store.SaveEncounterAsync(ana, opened with
        {
            Exam = "Orofaringe congestiva.",
            Diagnoses = [new EncounterDiagnosis("j06.9", "Infección aguda de las vías respiratorias superiores")],
        });
        Assert.Equal(EncounterStatus.EnAtencion, written.Status);
        Assert.Equal("J06.9", written.Diagnoses[0].Code);
        // Una versión vieja no pisa la nueva.
        var stale = await Assert.ThrowsAsync<ClinicException>(() => store.SaveEncounterAsync(ana, opened));
        Assert.Equal(ClinicError.Conflict, stale.Error);

        // Closing stamps a signature built from the user's display name and college number.
        var closed = await store.CloseEncounterAsync(ana, opened.Id);
        Assert.Equal(EncounterStatus.Cerrada, closed.Status);
        Assert.Equal("Ana Torres · CMP 12345", closed.ClosedBySignature);
        // Once closed, the encounter refuses further saves with Closed, and later notes go in as
        // addenda.
        var edit = await Assert.ThrowsAsync<ClinicException>(() => store.SaveEncounterAsync(ana, closed));
        Assert.Equal(ClinicError.Closed, edit.Error);
        await store.AddAddendumAsync(ana, opened.Id, "Se agrega resultado de laboratorio.");
        Assert.Single((await store.GetEncounterAsync(ana, opened.Id))!.Addenda);

        // Null means no altered log row was found. The tamper test shows that it otherwise returns
        // the altered row's seq.
        Assert.Null(await store.VerifyAccessLogAsync());
    }

    [Fact]
    public async Task An_annulled_encounter_stays_in_the_record_and_frees_the_patient()
    {
        await using var store = SqliteClinicStore.Open(Dir("b"), _clock, Key);
        var ana = await CreateClinicAsync(store);
        var patient = await RegisterAsync(store, ana);
        var first = await store.OpenEncounterAsync(ana, patient.Id, EncounterKind.Presencial);

        // While the first encounter is still open, a second one for the same patient is refused as
        // Duplicate.
        var busy = await Assert.ThrowsAsync<ClinicException>(() => store.OpenEncounterAsync(ana, patient.Id, EncounterKind.Control));
        Assert.Equal(ClinicError.Duplicate, busy.Error);
        // The two-letter reason is refused, while the longer reason below is accepted.
        await Assert.ThrowsAsync<ClinicException>(() => store.AnnulEncounterAsync(ana, first.Id, "no"));

        var annulled = await store.AnnulEncounterAsync(ana, first.Id, "Paciente equivocado");
        Assert.Equal(EncounterStatus.Anulada, annulled.Status);
        await store.OpenEncounterAsync(ana, patient.Id, EncounterKind.Control);

        // The annulled encounter is kept with its reason, so the list holds both.
        var all = await store.ListEncountersAsync(ana, patient.Id);
        Assert.Equal(2, all.Count);
        Assert.Contains(all, e => e.Id == first.Id && e.Status == EncounterStatus.Anulada && e.AnnulReason == "Paciente equivocado");
        // An annulled encounter cannot be annulled again; the attempt reports Closed.
        Assert.Equal(ClinicError.Closed, (await Assert.ThrowsAsync<ClinicException>(() => store.AnnulEncounterAsync(ana, first.Id, "otra vez"))).Error);
        var stats = await store.GetStatsAsync(ana, new DateOnly(2026, 6, 1), new DateOnly(2026, 6, 30));
        // Statistics over the month count both encounters, and the one annulled among them.
        Assert.Equal((2, 1), (stats.Encounters, stats.Annulled));
    }

    [Fact]
    public async Task Staff_rules_pin_lockout_and_roles()
    {
        await using var store = SqliteClinicStore.Open(Dir("c"), _clock, Key);
        // Before an administrator exists, the setup actor cannot create a doctor-only user without
        // a PIN; the attempt is refused as Invalid.
        var noAdmin = await Assert.ThrowsAsync<ClinicException>(() => store.SaveUserAsync(ClinicActor.Setup,
            new ClinicUser { Id = "", DisplayName = "Luis Rojas", Roles = ClinicRole.Medico }, null));
        Assert.Equal(ClinicError.Invalid, noAdmin.Error);
        var ana = await CreateClinicAsync(store);
        var desk = await store.SaveUserAsync(ana, new ClinicUser { Id = "", DisplayName = "Rosa Admisión", Roles = ClinicRole.Admision }, "5678");
        var rosa = ClinicActor.Of(desk);

        // Admisión registra pacientes pero no lee la historia ni administra.
        var patient = await RegisterAsync(store, rosa);
        // The admission role is refused the background and the access log with NotAllowed. A
        // second patient with the same document is refused with Duplicate.
        Assert.Equal(ClinicError.NotAllowed, (await Assert.ThrowsAsync<ClinicException>(() => store.GetBackgroundAsync(rosa, patient.Id))).Error);
        Assert.Equal(ClinicError.NotAllowed, (await Assert.ThrowsAsync<ClinicException>(() => store.GetAccessLogAsync(rosa, new AccessLogFilter()))).Error);
        Assert.Equal(ClinicError.Duplicate, (await Assert.ThrowsAsync<ClinicException>(() => RegisterAsync(store, rosa))).Error);

        // Four wrong PINs return null, the fifth throws Locked, and while locked even the right
        // PIN is refused.
        for (var i = 0; i < 4; i++) Assert.Null(await store.SignInAsync(desk.Id, "0000"));
        var locked = await Assert.ThrowsAsync<ClinicException>(() => store.SignInAsync(desk.Id, "0000"));
        Assert.Equal(ClinicError.Locked, locked.Error);
        await Assert.ThrowsAsync<ClinicException>(() => store.SignInAsync(desk.Id, "5678"));
        // One minute of fake time is enough for the lock to lapse.
        _clock.Advance(TimeSpan.FromMinutes(1));
        Assert.NotNull(await store.SignInAsync(desk.Id, "5678"));

        var log = await store.GetAccessLogAsync(ana, new AccessLogFilter(Kind: AccessKind.LoginFailed));
        // The administrator can read the log that the admission user could not, and it holds five
        // LoginFailed entries.
        Assert.Equal(5, log.Count);

        // Desde otro equipo de la red, los PIN errados también bloquean.
        for (var i = 0; i < 4; i++) Assert.Null(await store.SignInFromStationAsync(desk.Id, "0000", "Recepción"));
        // From a named station, four wrong PINs again return null and the fifth locks.
        Assert.Equal(ClinicError.Locked, (await Assert.ThrowsAsync<ClinicException>(() => store.SignInFromStationAsync(desk.Id, "0000", "Recepción"))).Error);
    }

    [Fact]
    public async Task The_database_is_encrypted_and_a_tampered_log_row_is_detected()
    {
        var dir = Dir("d");
        var file = Path.Combine(dir, SqliteClinicStore.DatabaseFile);
        // The using block closes the store before the raw file is read.
        await using (var store = SqliteClinicStore.Open(dir, _clock, Key))
        {
            var ana = await CreateClinicAsync(store);
            await RegisterAsync(store, ana);
            await store.LogAsync(ana, AccessKind.DocumentPrinted, detail: "Receta");
        }
        Assert.False(SqliteClinicStore.IsPlain(file));
        // The surname fragment must not appear anywhere in the raw bytes.
        Assert.True(File.ReadAllBytes(file).AsSpan().IndexOf("Garc"u8) < 0);

        // A different key of the same length fails to open the database and is reported as Locked.
        var wrongKey = Assert.Throws<ClinicException>(() => SqliteClinicStore.Open(dir, _clock, new string('1', 64)));
        Assert.Equal(ClinicError.Locked, wrongKey.Error);

        // Alguien con la llave quita el disparador y cambia una fila del registro.
        using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Password = Key, Pooling = false }.ToString()))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // Dropping the trigger that blocks updates lets the row change go through, so only the
            // verification can catch it.
            cmd.CommandText = "DROP TRIGGER access_log_no_update; UPDATE access_log SET user_name = 'Otra persona' WHERE seq = 2;";
            cmd.ExecuteNonQuery();
        }
        await using (var store = SqliteClinicStore.Open(dir, _clock, Key))
            Assert.Equal(2, await store.VerifyAccessLogAsync());
    }

    [Fact]
    public async Task A_plain_database_is_encrypted_when_it_gets_a_key()
    {
        var dir = Dir("e");
        await using (var store = SqliteClinicStore.Open(dir, _clock))
            await RegisterAsync(store, await CreateClinicAsync(store));
        Assert.True(SqliteClinicStore.IsPlain(Path.Combine(dir, SqliteClinicStore.DatabaseFile)));

        // Reopening that plain file with a key encrypts it and keeps its data.
        await using (var store = SqliteClinicStore.Open(dir, _clock, Key))
            Assert.Equal(1, await store.CountPatientsAsync());
        Assert.False(SqliteClinicStore.IsPlain(Path.Combine(dir, SqliteClinicStore.DatabaseFile)));
    }

    [Fact]
    public async Task Backup_restores_with_its_password_and_refuses_another()
    {
        var backup = new MemoryStream();
        string documentId;
        await using (var store = SqliteClinicStore.Open(Dir("f"), _clock, Key))
        {
            var ana = await CreateClinicAsync(store);
            var patient = await RegisterAsync(store, ana);
            var doc = await store.AddDocumentAsync(ana, new NewDocument(patient.Id, null!, PatientDocumentKind.Resultado, "Hemograma", "hemograma.pdf"),
                "%PDF-1.4 prueba"u8.ToArray());
            documentId = doc.Id;
            // A five-letter password is refused as Invalid.
            Assert.Equal(ClinicError.Invalid, (await Assert.ThrowsAsync<ClinicException>(() => store.BackupAsync(ana, new MemoryStream(), "corta"))).Error);
            await store.BackupAsync(ana, backup, "una contraseña larga");
            // A successful backup records its time in the settings.
            Assert.NotNull((await store.GetSettingsAsync()).LastBackupAt);
        }

        var file = Path.Combine(_dir, "respaldo.dfhce");
        await File.WriteAllBytesAsync(file, backup.ToArray());

        await using (var source = File.OpenRead(file))
        {
            var wrong = await Assert.ThrowsAsync<ClinicException>(() => ClinicBackup.RestoreToAsync(source, "otra contraseña", Dir("wrong")));
            Assert.Contains("contraseña no es correcta", wrong.Message);
        }
        // The target folder still exists but is empty, so a failed restore leaves nothing behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Dir("wrong")));

        await using (var source = File.OpenRead(file))
            await ClinicBackup.RestoreToAsync(source, "una contraseña larga", Dir("restored"));
        // The restored store opens with the same key the source store used.
        await using (var restored = SqliteClinicStore.Open(Dir("restored"), _clock, Key))
        {
            var ana = ClinicActor.Of((await restored.SignInAsync((await restored.ListUsersAsync()).Single().Id, "1234"))!);
            Assert.Equal("García Peña, María José", (await restored.SearchPatientsAsync(ana, "maria")).Single().ListName);
            Assert.Equal("%PDF-1.4 prueba"u8.ToArray(), await restored.ReadDocumentAsync(ana, documentId));
            Assert.Null(await restored.VerifyAccessLogAsync());
        }
    }

    [Fact]
    public async Task Backup_file_rejects_changed_and_cut_copies()
    {
        // The ten bytes beyond one MiB make a short final piece, which the cut below removes.
        var plain = new byte[(1 << 20) + 10];
        Random.Shared.NextBytes(plain);
        var sealedCopy = new MemoryStream();
        // A low iteration count keeps key derivation fast; the decryption below is not given the
        // count.
        await ClinicBackup.EncryptAsync(new MemoryStream(plain), sealedCopy, "contraseña segura", iterations: 10_000);
        var bytes = sealedCopy.ToArray();

        var open = new MemoryStream();
        await ClinicBackup.DecryptAsync(new MemoryStream(bytes), open, "contraseña segura");
        Assert.Equal(plain, open.ToArray());

        var changed = (byte[])bytes.Clone();
        // Flipping one bit in the last byte must be reported as a modified file.
        changed[^1] ^= 1;
        var modified = await Assert.ThrowsAsync<ClinicException>(() => ClinicBackup.DecryptAsync(new MemoryStream(changed), new MemoryStream(), "contraseña segura"));
        Assert.Contains("modificado", modified.Message);
        // Sin el último trozo, el penúltimo no está sellado como último.
        var cut = bytes[..^(4 + 16 + 10)];
        // Dropping those 30 bytes, the ten data bytes plus the 4 + 16 that come with them, leaves
        // a copy that must still be refused.
        await Assert.ThrowsAsync<ClinicException>(() => ClinicBackup.DecryptAsync(new MemoryStream(cut), new MemoryStream(), "contraseña segura"));
        // Weakness returns a non-null result for a seven-digit password.
        Assert.NotNull(ClinicBackup.Weakness("1234567"));
    }

    /// <summary>
    /// Denials in any case, with or without a trailing period, do not count as an allergy, while a
    /// named substance does.
    /// </summary>
    [Theory]
    [InlineData("Niega", false)]
    [InlineData("niega alergias", false)]
    [InlineData("NINGUNA.", false)]
    [InlineData("Penicilina", true)]
    public void Only_a_real_allergy_raises_the_banner(string text, bool real)
        => Assert.Equal(real, SqliteClinicStore.HasRealAllergy(text));

    [Fact]
    public void Vitals_out_of_range_are_refused()
    {
        // ValidateVitals returns null when every value is acceptable, and otherwise the message to
        // show: a diastolic not below the systolic, or a temperature of 47.
        Assert.Null(SqliteClinicStore.ValidateVitals(new Vitals { Systolic = 120, Diastolic = 80, TemperatureC = 37.2m }));
        Assert.Equal("La presión diastólica debe ser menor que la sistólica.", SqliteClinicStore.ValidateVitals(new Vitals { Systolic = 80, Diastolic = 90 }));
        Assert.Equal("Revise la temperatura.", SqliteClinicStore.ValidateVitals(new Vitals { TemperatureC = 47 }));
    }
}
