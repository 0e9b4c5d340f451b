using RaldaRix.Core.Agenda;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Lo que se escribe en el programa para agendar una cita, con sus reglas de
/// validación. Separado de la página para poder probarlo sin pantalla.
/// </summary>
public sealed class AppointmentForm
{
    public string Patient = "";
    public string Phone = "";
    public string Email = "";
    public string Dni = "";
    public DateOnly Date;
    public TimeOnly Time = new(9, 0);
    public int Duration = 30;
    public AppointmentMode Mode = AppointmentMode.Consultorio;
    public CallChannel Call = CallChannel.Link;
    public string Place = "";
    public string VideoLink = "";
    public string Note = "";
    public bool RemindersOptIn;
    public bool DocumentsOptIn;
    public AppointmentClinic? Clinic;

    /// <summary>Punto de partida: la fecha y hora dadas, en el lugar del perfil.</summary>
    public static AppointmentForm New(DateOnly date, TimeOnly time, string defaultPlace)
        => new() { Date = date, Time = time, Place = defaultPlace };

    /// <summary>
    /// Nulls from the stored appointment become empty strings, and the phone is shown in its
    /// display format, not E.164.
    /// </summary>
    public static AppointmentForm From(Appointment a) => new()
    {
        Patient = a.PatientName,
        Phone = PhoneNumbers.Display(a.Phone),
        Email = a.Email ?? "",
        Dni = a.Dni ?? "",
        Date = DateOnly.FromDateTime(a.Start),
        Time = TimeOnly.FromDateTime(a.Start),
        Duration = a.DurationMinutes,
        Mode = a.Mode,
        Call = a.Call,
        Place = a.Place ?? "",
        VideoLink = a.VideoLink ?? "",
        Note = a.PrivateNote ?? "",
        RemindersOptIn = a.RemindersOptIn,
        DocumentsOptIn = a.DocumentsOptIn,
        Clinic = a.Clinic,
    };

    /// <summary>Avisa, sin bloquear, de lo que hace falta para una receta o un
    /// descanso.</summary>
    public string? DniWarning => Mode == AppointmentMode.Teleconsulta && Dni.Trim().Length == 0
        ? "Anote el DNI: la receta y el descanso de una teleconsulta lo necesitan."
        : null;

    public string? CallWarning => Mode == AppointmentMode.Teleconsulta
                                  && Call == CallChannel.WhatsApp
                                  && PhoneNumbers.Normalize(Phone).E164 is null
        ? "Para la videollamada por WhatsApp, anote el celular del paciente."
        : null;

    /// <summary>
    /// DateOnly.ToDateTime gives an Unspecified kind, read as local agenda time.
    /// </summary>
    public DateTime Start => Date.ToDateTime(Time);

    /// <summary>
    /// Fewer than 3 characters after trimming counts as missing.
    /// </summary>
    public string? PatientError => Patient.Trim().Length < 3 ? "Escriba el nombre del paciente." : null;
    public string? PhoneError => PhoneNumbers.Normalize(Phone).Error;

    public string? EmailError => EmailAddresses.IsValid(Email) ? null : "Revise el correo (ejemplo: nombre@gmail.com).";

    /// <summary>Vacío vale; si hay texto, se revisa su largo y que sea de letras y dígitos.</summary>
    public string? DniError
    {
        get
        {
            string d = Dni.Trim();
            // After trimming, 8 to 12 letters or digits pass. "1234567" (7) fails, "ABC123456"
            // passes, an empty value passes.
            return d.Length == 0 || (d.Length is >= 8 and <= 12 && d.All(char.IsLetterOrDigit))
                ? null
                : "El DNI tiene 8 dígitos; el carné de extranjería, 9 a 12.";
        }
    }

    /// <summary>
    /// An empty link is allowed; only text that VideoLinks.Normalize rejects is an error.
    /// </summary>
    public string? LinkError => Mode == AppointmentMode.Teleconsulta && Call == CallChannel.Link
                                && VideoLink.Trim().Length > 0
                                && VideoLinks.Normalize(VideoLink) is null
        ? "Pegue el enlace completo de la videollamada (empieza con https://)."
        : null;

    // La duración debe ser una de la lista.
    public string? DurationError => Appointment.Durations.Contains(Duration)
        ? null : "Elija la duración.";

    /// <summary>
    /// DniWarning and CallWarning are not here, so they never block saving. OfType drops the nulls
    /// of fields without errors.
    /// </summary>
    public IEnumerable<string> Errors() => new[] { PatientError, PhoneError, EmailError, DniError, LinkError, DurationError }.OfType<string>();

    public bool IsValid => !Errors().Any();

    /// <summary>
    /// La cita como quedaría guardada: nueva o la existente con los datos
    /// corregidos. Cambiar la hora o la duración pasa por AgendaLogic.Reschedule.
    /// </summary>
    public Appointment ToAppointment(Appointment? existing, DateTime now)
    {
        bool onTheNet = Mode == AppointmentMode.Teleconsulta;
        // A new appointment starts with a fresh Id and CreatedAt. An existing one keeps its own
        // and only has start and duration changed through Reschedule.
        Appointment a = existing is null
            ? new Appointment { Id = Appointment.NewId(), PatientName = Patient.Trim(), Start = Start, DurationMinutes = Duration, CreatedAt = now }
            : AgendaLogic.Reschedule(existing, Start, Duration);
        // SetOptIns runs first so the following `with` overwrites the typed fields on its result.
        // The name's inner spaces are collapsed: "  Ana   Ruiz " becomes "Ana Ruiz".
        a = AgendaLogic.SetOptIns(a, RemindersOptIn, DocumentsOptIn, now) with
        {
            PatientName = string.Join(' ', Patient.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
            Phone = PhoneNumbers.Normalize(Phone).E164,
            Email = Blank(Email),
            Dni = Blank(Dni), Mode = Mode, Call = Call, Place = Blank(Place),
            // El enlace se guarda normalizado: escrito sin https:// no abre.
            VideoLink = VideoLinks.Normalize(VideoLink),
            PrivateNote = Blank(Note),
            Clinic = Clinic,
        };
        // Every teleconsult leaves here with a consent request, opened if it had none. Nothing is
        // saved here.
        return onTheNet ? AgendaLogic.EnsureConsent(a) : a;
    }

    /// <summary>
    /// Whitespace-only input is stored as null, anything else trimmed.
    /// </summary>
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
