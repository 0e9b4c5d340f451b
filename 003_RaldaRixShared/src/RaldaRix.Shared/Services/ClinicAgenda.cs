using RaldaRix.Core.Agenda;
using RaldaRix.Core.Hce;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Las citas del consultorio contra la historia: el cruce entre un nombre en el
/// libro y un paciente registrado, y el médico de una cita.
/// </summary>
/// <remarks>
/// Sin usuario en la sesión, o en el puesto común, no se habla de las citas.
/// </remarks>
public sealed class ClinicAgenda(ClinicSession clinic, IAgendaStore agenda, ClinicTeleconsult tele, ClinicDocuments docs)
{
    /// <summary>Anuncio cuando la cita aún no tiene paciente registrado.</summary>
    public const string NotRegistered = "Este paciente aún no está en la historia clínica. Regístrelo en Admisión (con su documento) y vuelva a la cita.";

    /// <summary>Hay un usuario con sesión y no es el puesto común.</summary>
    public bool Available => clinic.User != null && !clinic.IsPractice;

    /// <summary>Disponible y con permiso para agendar.</summary>
    public bool CanBook => Available && clinic.Can(ClinicAction.OpenEncounter);

    /// <summary>Si esta sesión puede iniciar una teleconsulta.</summary>
    public bool CanStartTeleconsult => tele.CanStart;

    /// <summary>Los médicos activos del consultorio, por nombre; si el listado falla, ninguno.</summary>
    public async Task<IReadOnlyList<ClinicUser>> ProfessionalsAsync()
    {
        try
        {
            // Only ClinicException is turned into an empty list; other failures propagate.
            return (await clinic.Store.ListUsersAsync())
                .Where(u => u.Active && u.Roles.HasFlag(ClinicRole.Medico))
                .OrderBy(u => u.DisplayName).ToList();
        }
        catch (ClinicException) { return []; }
    }

    /// <summary>El médico por defecto: si quien tiene la sesión es médico, él mismo (el de la lista si está en ella); si no, el primero de la lista.</summary>
    public ClinicUser? DefaultProfessional(IReadOnlyList<ClinicUser> professionals)
    {
        // A session doctor missing from the list, for example an inactive one, is still returned
        // instead of the first on the list.
        var me = clinic.User;
        return me != null && me.Roles.HasFlag(ClinicRole.Medico)
            ? professionals.FirstOrDefault(u => u.Id == me.Id) ?? me
            : professionals.FirstOrDefault();
    }

    /// <summary>El consultorio por defecto — el establecimiento de la ficha.</summary>
    public string DefaultPlace() => OfficeOf(docs.EstablishmentFor(clinic.Settings)) ?? "";

    /// <summary>El lado Clínica de la cita: el paciente, el médico elegido (o el de la sesión), su colegiatura y la sede.</summary>
    public AppointmentClinic SideFor(ClinicUser? professional, string? patientId)
    {
        var doctor = professional ?? clinic.User;
        var signer = docs.PrescriberFor(doctor);
        // A blank CMP gives null. The outer Trim drops the leading space when College is empty.
        var cmp = signer.Cmp.Trim().Length > 0 ? $"{signer.College} {signer.Cmp.Trim()}".Trim() : null;
        return new AppointmentClinic(patientId, doctor?.Id, signer.FullName, cmp, OfficeOf(docs.EstablishmentFor(clinic.Settings)));
    }

    /// <summary>La sede: el nombre y la dirección del establecimiento, o null si no hay ninguno.</summary>
    private static string? OfficeOf(Core.Documents.Establishment place)
    {
        // Name and address are joined as "Name, Address". When both are blank the result is null,
        // which DefaultPlace turns into "".
        var s = string.Join(", ", new[] { place.Name, place.Address }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        return s.Length > 0 ? s : null;
    }

    /// <summary>Los datos del encabezado tomados del paciente del consultorio: el nombre, el documento y el contacto que la ficha ya sabe.</summary>
    public void Fill(AppointmentForm form, PatientRecord p, ClinicUser? professional)
    {
        form.Patient = FullName(p);
        // The "SD" document type leaves the DNI field empty instead of copying the stored number.
        form.Dni = p.DocumentType == "SD" ? "" : p.DocumentNumber;
        // A number that normalises to E.164 is shown in display format; otherwise the stored text
        // is kept as it is.
        form.Phone = PhoneNumbers.Normalize(p.Phone).E164 is { } d ? PhoneNumbers.Display(d) : p.Phone ?? "";
        form.Email = p.Email ?? "";
        // el médico de la cita: el elegido, o el que ya nombraba la cita si es quien tiene la sesión
        form.Clinic = SideFor(professional ?? UserOf(form.Clinic), p.Id);
    }

    /// <summary>El médico que lleva la cita: sin él, el de la sesión; conserva el paciente ligado.</summary>
    public void SetProfessional(AppointmentForm form, ClinicUser? professional) => form.Clinic = SideFor(professional, form.Clinic?.PatientId);

    /// <summary>
    /// Only the patient link is dropped; doctor, CMP and place stay on the form.
    /// </summary>
    public void Unlink(AppointmentForm form) => form.Clinic = form.Clinic == null ? null : form.Clinic with { PatientId = null };

    // el médico que ya nombra la cita, solo si es quien tiene la sesión
    private ClinicUser? UserOf(AppointmentClinic? side) => side?.UserId is { } id && clinic.User is { } u && u.Id == id ? u : null;

    public static string FullName(PatientRecord p) => string.Join(' ', new[] { p.FirstNames, p.LastName1, p.LastName2 }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

    /// <summary>El paciente de una cita: el que quedó del registro, o el que ya está en la historia con su mismo documento — y esta vez queda la liga, para que no haya que volver a preguntarlo.</summary>
    public async Task<PatientRecord?> PatientOfAsync(Appointment a)
    {
        if (!Available) return null;
        // A link whose patient no longer loads falls through to the search by document.
        if (a.Clinic?.PatientId is { } id && await clinic.Store.GetPatientAsync(clinic.Actor, id) is { } linked) return linked;
        if (a.Dni is not { Length: > 0 } d) return null;
        var number = d.Trim();
        // un número de 8 dígitos se busca solo como DNI; cualquier otro, como CE,
        // pasaporte y DNI
        var types = number.Length == 8 && number.All(char.IsAsciiDigit)
            ? new[] { "DNI" }
            : new[] { "CE", "PAS", "DNI" };
        PatientRecord? found = null;
        // Types are tried in order and the first hit wins, so a CE with the same number beats a
        // DNI.
        foreach (var type in types)
            if ((found = await clinic.Store.FindPatientByDocumentAsync(clinic.Actor, type, number)) != null) break;
        if (found is null) return null;
        // The stored copy is re-read so that saving the link does not overwrite changes made since
        // `a` was loaded. With no clinic side yet, one is built for the session user.
        var live = agenda.Find(a.Id) ?? a;
        agenda.Save(live with { Clinic = (live.Clinic ?? SideFor(null, null)) with { PatientId = found.Id } });
        return found;
    }

    /// <summary>
    /// El médico llama al paciente de la cita: busca su historia y abre la teleconsulta.
    /// Sin paciente registrado, o si la historia no se puede abrir, devuelve el error.
    /// </summary>
    public async Task<(string? Room, string? Error)> StartTeleconsultAsync(Appointment a)
    {
        // This is checked before the patient lookup, so no link is saved when this session cannot
        // start a call.
        if (!tele.CanStart) return (null, "La teleconsulta la inicia el profesional que atiende.");
        try
        {
            if (await PatientOfAsync(a) is not { } patient) return (null, NotRegistered);
            // The freshly stored appointment is passed, since PatientOfAsync may just have saved
            // the patient link on it.
            return await tele.StartAsync(patient.Id, null, agenda.Find(a.Id) ?? a);
        }
        catch (ClinicException e) { return (null, e.Message); }
        // una historia que no se puede leer cae como error, no como crash
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException) { return (null, "No se pudo abrir la historia para iniciar la teleconsulta."); }
    }

    /// <summary>Las teleconsultas abiertas del día — las del RaldaRix —, por hora.</summary>
    public IReadOnlyList<Appointment> TeleconsultsOf(DateOnly day)
        => agenda.All().Where(a => a.IsOpen && a.IsRaldaRixCall && DateOnly.FromDateTime(a.Start) == day).OrderBy(a => a.Start).ToList();
}
