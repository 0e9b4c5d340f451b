using System.Text.Json;
using System.Text.Json.Serialization;
using RaldaRix.Core.Agenda;

namespace RaldaRix.Shared.Services;

/// <summary>Forma del archivo: citas + plantillas propias + precio de la teleconsulta (del texto de autorización).</summary>
public sealed class AgendaFile
{
    public int Version { get; set; } = 1;
    public List<Appointment> Appointments { get; set; } = new();
    /// <summary>Textos propios del médico, por tipo (valor = el tipo en JSON). Ausente = el texto de fábrica.</summary>
    public Dictionary<string, string> Templates { get; set; } = new();
    /// <summary>Precio de la teleconsulta,p. ej. "S/ 50, por Yape o transferencia". Sirve para el texto de autorización.</summary>
    public string? TeleconsultPrice { get; set; }
}

/// <summary>
/// Base común de los almacenes de la agenda: publica <see cref="IAgendaStore"/>, que la web y
/// el escritorio implementan cada uno a su manera con <see cref="Load"/> y <see cref="Persist"/>.
/// </summary>
public abstract class AgendaStoreBase : IAgendaStore
{
    private AgendaFile? _data;

    public event Action? Changed;

    /// <summary>
    /// Lo que no se pudo guardar (disco lleno, carpeta protegida): la pantalla lo muestra en
    /// vez de hacer *como* si se hubiera guardado. El cambio se queda en pantalla, así que el
    /// médico puede reintentar. Se borra solo cuando una operación sí se guarda.
    /// </summary>
    public string? Problem { get; protected set; }

    public void ClearProblem()
    {
        Problem = null;
        Changed?.Invoke();
    }

    protected const string SaveProblem = "No se pudo guardar la agenda en este equipo";

    /// <summary>Texto de autorización de la teleconsulta: no se personaliza.</summary>
    protected static readonly string ConsentTemplate = MessageTemplates.Default(MessageKind.Consentimiento);

    private readonly System.Threading.Lock _gate = new();

    /// <summary>
    /// Load runs only on first access. Every member here reads Data under _gate, so Load never runs
    /// twice at once.
    /// </summary>
    private AgendaFile Data => _data ??= Load();

    public IReadOnlyList<Appointment> All()
    {
        lock (_gate)
            return [.. Data.Appointments];   // copia segura: quien la usa después (el reloj, una pantalla) no pelea con este hilo
    }
    public Appointment? Find(string id)
    {
        lock (_gate) return Data.Appointments.FirstOrDefault(a => a.Id == id);
    }

    public bool Save(Appointment appointment) => Change(d =>
    {
        // This is an upsert by Id. An existing appointment is replaced in place, keeping list
        // order; otherwise it is appended.
        int i = d.Appointments.FindIndex(a => a.Id == appointment.Id);
        if (i >= 0) d.Appointments[i] = appointment; else d.Appointments.Add(appointment);
    });

    /// <summary>
    /// The result says whether the write succeeded, not whether the Id existed; an unknown Id still
    /// rewrites the file.
    /// </summary>
    public bool Delete(string id) => Change(d => d.Appointments.RemoveAll(a => a.Id == id));

    public string Template(MessageKind kind)
    {
        // Consent never reads Templates, so a hand-edited entry for it has no effect. SaveTemplate
        // refuses it as well.
        if (kind == MessageKind.Consentimiento) return ConsentTemplate;
        lock (_gate)
            // Una casilla en blanco (archivo editado a mano) no manda un mensaje vacío: vuelve el texto de fábrica
            return Data.Templates.TryGetValue(kind.ToString(), out var custom) && !string.IsNullOrWhiteSpace(custom)
                ? custom : MessageTemplates.Default(kind);
    }

    public bool IsCustom(MessageKind kind)
    {
        lock (_gate) return Data.Templates.ContainsKey(kind.ToString());
    }

    public bool SaveTemplate(MessageKind kind, string text)
    {
        if (kind == MessageKind.Consentimiento) return false;
        // A null text is treated as empty, so it drops the custom entry.
        return Change(d =>
        {
            // Los saltos de línea de Windows (\r\n) se guardan como \n: así un texto igual al
            // de fábrica se reconoce como tal.
            string norm = (text ?? "").Replace("\r\n", "\n").Trim();
            // Igual al de fábrica, o vacío: la plantilla vuelve a seguir al texto del paquete.
            if (norm.Length == 0 || norm == MessageTemplates.Default(kind))
                d.Templates.Remove(kind.ToString());
            else
                d.Templates[kind.ToString()] = norm;
        });
    }

    public string? TeleconsultPrice
    {
        get { lock (_gate) return Data.TeleconsultPrice; }
    }
    /// <summary>
    /// A null or blank value clears the price; otherwise the price is stored trimmed.
    /// </summary>
    public bool SaveTeleconsultPrice(string? price) => Change(d =>
        d.TeleconsultPrice = string.IsNullOrWhiteSpace(price) ? null : price.Trim());

    private bool Change(Action<AgendaFile> change)
    {
        bool saved;
        lock (_gate)
        {
            // The change is applied to the in-memory data before writing. If Persist fails, the
            // change stays visible here but is not on disk.
            change(Data);
            saved = Persist(Data);
            if (saved)
                // Un guardado bueno borra solo el aviso de un guardado fallido; el de la copia
                // recuperada o el de la agenda que empezó vacía se quedan.
                if (Problem is not null && Problem.StartsWith(SaveProblem, StringComparison.Ordinal))
                    Problem = null;
        }
        // This is raised even when the save fails, so screens pick up the new Problem.
        Changed?.Invoke();                        // fuera del candado: las pantallas que escuchan no lo retienen
        return saved;
    }

    /// <summary>
    /// Carga el estado completo. Un archivo dañado NO devuelve vacío sin decirlo: deja al lado
    /// una copia marcada «danada-…» y usa la última buena. Así el dato roto no se pierde: queda
    /// para recuperarlo a mano.
    /// </summary>
    protected abstract AgendaFile Load();

    /// <summary>Escritura de verdad: temporal + cambio de nombre en el Escritorio; en memoria no hace nada.</summary>
    protected abstract bool Persist(AgendaFile data);
}

/// <summary>
/// El almacén real del Escritorio: un archivo json en el equipo. Se escribe un archivo temporal
/// y se cambia de nombre por encima, y el guardado anterior queda en <c>.bak</c>; un archivo que
/// no se puede leer no empieza vacío.
/// </summary>
public sealed class DeviceAgendaStore(IPlatformHost host) : AgendaStoreBase
{
    /// <summary>Opciones del archivo json de la agenda.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        // Las propiedades de solo lectura y los campos nulos no se escriben
        IgnoreReadOnlyProperties = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // El enum se escribe como texto, no como número: si algún día se reordena su lista,
        // un número ya guardado apuntaría a otro tipo o a ninguno
        Converters = { new JsonStringEnumConverter() },
    };

    public const string FileName = "agenda.json";
    /// <summary>El guardado anterior: si el principal se corta a mitad de escritura, no se pierde todo.</summary>
    public const string BackupName = "agenda.json.bak";
    private string Dir => host.DataDirectory;
    private string Path => System.IO.Path.Combine(Dir, FileName);
    private string BackupPath => System.IO.Path.Combine(Dir, BackupName);

    protected override AgendaFile Load()
    {
        if (TryRead(Path, out var data)) return data;

        string? aparte = null;
        // This tells a missing file, which is a normal first run with no warning, apart from one
        // that exists but can't be read.
        bool habia = File.Exists(Path);
        if (habia)
        {
            // The name is timestamped to the second. Copy does not overwrite, so a name clash
            // throws IOException and the message then names no copy.
            aparte = $"agenda-danada-{DateTime.Now:yyyyMMdd-HHmmss}.json";
            try { File.Copy(Path, System.IO.Path.Combine(Dir, aparte), false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { aparte = null; }
        }

        if (TryRead(BackupPath, out var buena))
        {
            // When only the main file is missing, restoring from .bak is silent and Problem is set
            // to null.
            Problem = habia
                ? "El archivo de la agenda estaba dañado. Se recuperó la última copia buena" + (aparte is null ? "" : $"; el dañado quedó como «{aparte}»") + "."
                : null;
            return buena;
        }
        if (habia)
            Problem = "El archivo de la agenda estaba dañado y no había copia. La agenda empieza vacía"
                      + (aparte is null ? "" : $"; el archivo dañado quedó como «{aparte}»") + ".";
        // If neither file is readable, the agenda starts empty, with a warning only if the main
        // file existed.
        return new AgendaFile();
    }

    private static bool TryRead(string path, out AgendaFile data)
    {
        data = new AgendaFile();
        if (!File.Exists(path)) return false;
        try
        {
            var loaded = JsonSerializer.Deserialize<AgendaFile>(File.ReadAllText(path), Json);
            // A file holding the JSON literal null deserializes to null and counts as unreadable.
            if (loaded is null) return false;
            // A JSON null for a list overrides the initializers, so both lists are restored to
            // empty.
            loaded.Appointments ??= new();
            loaded.Templates ??= new();
            // Una cita nula o sin Id (archivo editado a mano o escrito a medias) se descarta:
            // el resto se lee.
            loaded.Appointments.RemoveAll(a => a is null || string.IsNullOrWhiteSpace(a.Id));
            data = loaded;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                        or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    protected override bool Persist(AgendaFile data)
    {
        // Temporal con escritura al disco → cambio de nombre encima. Replace conserva el
        // guardado anterior como .bak.
        string temp = Path + ".tmp";
        try
        {
            Directory.CreateDirectory(Dir);
            // FileMode.Create truncates a .tmp left by an earlier failed save. WriteThrough plus
            // Flush(true) put the bytes on disk before the rename.
            using var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 4096, options: FileOptions.WriteThrough);
            JsonSerializer.Serialize(stream, data, Json);
            stream.Flush(flushToDisk: true);
            // The stream must be closed before Replace or Move, because the open handle with
            // FileShare.None would make them fail. The later dispose from using is harmless.
            stream.Dispose();

            // Without a main file, as on the first save, the temp file is simply moved in and no
            // .bak exists yet.
            if (File.Exists(Path))
            {
                try { File.Replace(temp, Path!, BackupPath, ignoreMetadataErrors: true); }
                catch (IOException)
                {
                    // Si Replace falla (un antivirus o una vista previa retienen el principal), el
                    // respaldo se hace con Copy y el temporal se mueve encima.
                    File.Copy(Path, BackupPath, overwrite: true);
                    File.Move(temp, Path, overwrite: true);
                }
            }
            else
                File.Move(temp, Path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed cleanup is ignored so that the reported problem stays the original write
            // error.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception borrar) when (borrar is IOException or UnauthorizedAccessException) { }
            Problem = SaveProblem + " (¿disco lleno o carpeta protegida?). "
                      + "Lo que cambió sigue en pantalla mientras la app esté abierta.";
            return false;
        }
    }
}

/// <summary>
/// El store de la web / Demo, en memoria. Acepta una forma ya armada: la Demo siembra una agenda
/// propia de una página (<see cref="Demo"/>) en vez de los datos del Escritorio.
/// </summary>
public sealed class MemoryAgendaStore(AgendaFile? data = null) : AgendaStoreBase
{
    private readonly AgendaFile _initial = data ?? new();   // la base siembra la misma instancia en cada Load

    protected override AgendaFile Load() => _initial;
    /// <summary>
    /// This always succeeds, so this store never sets the save Problem. Changes last only as long
    /// as the instance.
    /// </summary>
    protected override bool Persist(AgendaFile data) => true;

    /// <summary>
    /// Agenda de ejemplo para la página Demo: mezcla teleconsulta y presencial, distintos estados
    /// y algún cliente sin aceptar recordatorios. Fechas relativas a hoy, así la página nunca
    /// envejece. Son datos ficticios.
    /// </summary>
    public static MemoryAgendaStore Demo(DateTime now)
    {
        // Times are built from today's midnight, so the demo appointments keep the same clock
        // times whatever hour the page opens.
        var today = now.Date;

        // Un recordatorio ya enviado y marcado como hecho: la bitácora no empieza vacía.
        var recordada = AgendaLogic.Log(M("Rosa Prueba", today.AddHours(10).AddMinutes(30), AppointmentMode.Consultorio,
                AppointmentStatus.Confirmada, phone: "+51900000001", dni: "00000001"),
            MessageKind.Recordatorio, MessageChannel.WhatsApp, today.AddHours(8).AddMinutes(2));
        recordada = AgendaLogic.MarkDone(recordada, recordada.Reminders[^1], today.AddHours(8).AddMinutes(3));

        var solicitud = AgendaLogic.ConsentRequested(
            M("Paciente Demo", today.AddHours(16), AppointmentMode.Teleconsulta, AppointmentStatus.Programada,
              phone: "+51900000003", email: "paciente.demo@example.com", minutes: 20, dni: "00000003")
                with { VideoLink = "https://meet.google.com/abc-defg-hij" },
            MessageChannel.WhatsApp, ConsentTemplate, today.AddHours(8).AddMinutes(10));

        var avisada = AgendaLogic.Log(M("Carlos Ejemplo", today.AddDays(1).AddHours(9), AppointmentMode.Consultorio,
                AppointmentStatus.Programada, phone: "+51900000004"),
            MessageKind.Reprogramacion, MessageChannel.WhatsApp, now.AddDays(-2));

        var aceptada = AgendaLogic.ConsentReceived(
            M("Lucía Demo", today.AddDays(1).AddHours(11).AddMinutes(30), AppointmentMode.Teleconsulta,
              AppointmentStatus.Programada, phone: "+51900000008", email: "lucia.demo@example.com", dni: "00000008")
                with { Call = CallChannel.RaldaRix },
            ConsentMethod.Manual, null, now.AddDays(-2));

        var citas = new List<Appointment>
        {
            M("Juan Ejemplo", today.AddDays(-1).AddHours(9), AppointmentMode.Consultorio,
              AppointmentStatus.Atendida, phone: "+51900000002"),
            M("Ana Demo", today.AddDays(-1).AddHours(11), AppointmentMode.Consultorio,
              AppointmentStatus.NoAsistio),
            recordada with { PrivateNote = "Nota de ejemplo: solo la ve el médico." },
            solicitud,
            avisada,
            aceptada,
            M("Elena Prueba", today.AddDays(1).AddHours(15), AppointmentMode.Teleconsulta,
              AppointmentStatus.Programada, phone: "+51900000009", minutes: 20) with { Call = CallChannel.WhatsApp },
            M("Pedro Prueba", today.AddDays(1).AddHours(11).AddMinutes(45), AppointmentMode.Consultorio,
              AppointmentStatus.Programada, phone: "+51900000005", minutes: 15, optIn: false),
            M("Marta Ejemplo", today.AddDays(3).AddHours(17), AppointmentMode.Consultorio,
              AppointmentStatus.Cancelada, phone: "+51900000006"),
            M("Jorge Demo", today.AddDays(5).AddHours(10), AppointmentMode.Consultorio,
              AppointmentStatus.Programada, phone: "+51900000007", minutes: 45),
        };

        return new MemoryAgendaStore(new AgendaFile { Appointments = citas, TeleconsultPrice = "S/ 50, por Yape o transferencia" });

        // This captures now, so every appointment was created, and reminders accepted, two days
        // earlier. Each call draws a new Id.
        Appointment M(string name, DateTime start, AppointmentMode mode = AppointmentMode.Consultorio,
            AppointmentStatus status = AppointmentStatus.Programada, string? phone = null, string? email = null,
            int minutes = 30, bool optIn = true, string? dni = null) => new()
        {
            Id = Appointment.NewId(), PatientName = name, Start = start, DurationMinutes = minutes,
            Mode = mode, Status = status, Phone = phone, Email = email, Dni = dni,
            Place = mode == AppointmentMode.Consultorio ? "Consultorio Demo, Jr. Ejemplo 123" : null,
            CreatedAt = now.AddDays(-2), RemindersOptIn = optIn, RemindersOptInAt = optIn ? now.AddDays(-2) : null,
            Consent = mode == AppointmentMode.Teleconsulta ? ConsentRecord.New() : null,
        };
    }
}
