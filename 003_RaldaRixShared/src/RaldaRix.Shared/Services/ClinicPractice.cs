using System.Text.Json;
using RaldaRix.Core.Hce;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Paso a paso del botón «Guía» con un paciente de práctica: lo primero (admitir) y
/// lo último (cerrar y PDF) viven en la barra de arriba, así que aquí queda lo que se
/// hace dentro. Cada paso dice adónde ir, qué hacer y qué pasará al hacerlo.
/// </summary>
public sealed class ClinicPractice(ClinicSession clinic, IPlatformHost host)
{
    /// <summary>Archivo que recuerda que la guía ya se vio; <see cref="PatientDocument"/>
    /// es el documento del paciente de práctica.</summary>
    public const string FileName = "practica.json";
    /// <summary>
    /// The practice patient's document number, the same one step 1 tells the user to type.
    /// </summary>
    public const string PatientDocument = "00000000";

    public event Action? Changed;

    /// <summary>Si hay una práctica en curso que aún no se dio por terminada.</summary>
    public bool Active => clinic.IsPractice && !Finished;

    public int Step { get; private set; } = 1;
    /// <summary>Pasó por la ficha del paciente con la atención ya cerrada.</summary>
    public bool RecordVisited { get; private set; }
    /// <summary>Se borró la práctica: la guía deja de salir.</summary>
    public bool Finished { get; private set; }

    /// <summary>
    /// The clamp keeps Current valid for any Step: step 0 shows step 1, and step 9 shows step 7.
    /// </summary>
    public PracticeStep Current => Steps[Math.Clamp(Step, 1, Steps.Count) - 1];

    private bool? _seen;
    /// <summary>Si ya se hizo la guía: priorizar si no, ofrecerla como opción si sí.</summary>
    public bool Seen
    {
        get
        {
            // Cached after the first read. Only the file's existence counts, not its content, and
            // an error while checking counts as not seen.
            if (_seen is bool seen)
                return seen;
            try
            {
                _seen = File.Exists(Path.Combine(host.DataDirectory, FileName));
            }
            catch (Exception)
            {
                _seen = false;
            }
            return _seen.Value;
        }
    }

    public async Task StartAsync()
    {
        Finished = false;
        RecordVisited = false;
        Step = 1;
        await clinic.EnterPracticeAsync();
        Changed?.Invoke();
    }

    /// <summary>«Salir sin borrar»: se recuerda que la guía se vio y se sale de la práctica.</summary>
    public async Task SkipAsync()
    {
        // Skipping still marks the guide as seen. Finished stays false, so Active then depends
        // only on practice mode.
        Remember(completed: false);
        Finished = false;
        await clinic.LeavePracticeAsync();
        Changed?.Invoke();
    }

    public async Task DeleteAndFinishAsync()
    {
        Remember(completed: true);
        await clinic.LeavePracticeAsync();
        // Set after leaving practice, and Changed fires once, after both.
        Finished = true;
        Changed?.Invoke();
    }

    public void Close()
    {
        Finished = false;
        Changed?.Invoke();
    }

    /// <summary>Comprueba en qué punto está la atención del paciente de práctica y ajusta la guía
    /// a ese punto. Sin atención en la cola todo está por hacer: paso 1.</summary>
    public async Task RefreshAsync(string path)
    {
        // Outside practice or with no user, the current step is kept.
        if (!clinic.IsPractice || clinic.User is null)
            return;

        int step = 1;
        // Store errors or a disposed store keep the previous step and raise no event.
        try
        {
            var queue = await clinic.Store.GetQueueAsync(clinic.Actor, DateOnly.FromDateTime(DateTime.Now));
            if (queue.Count > 0)
            {
                // Only today's last queue entry is inspected.
                var item = queue[^1];
                var enc = await clinic.Store.GetEncounterAsync(clinic.Actor, item.EncounterId);
                // Tests run in step order, so the first missing piece decides. For example, vitals
                // recorded with no diagnosis gives step 3. Step 5 lasts until this encounter has a
                // generated, not uploaded, prescription.
                step = enc is null ? 1
                    : enc.Status == EncounterStatus.Cerrada ? 7
                    : enc.Vitals is null || enc.Vitals.IsEmpty ? 2
                    : enc.Diagnoses.Count == 0 ? 3
                    : enc.Prescription.Count == 0 ? 4
                    : !(await clinic.Store.ListDocumentsAsync(clinic.Actor, enc.PatientId, enc.Id))
                        .Any(d => d.Kind == PatientDocumentKind.Receta && !d.Uploaded) ? 5
                    : 6;
            }
        }
        catch (ClinicException) { return; }
        catch (ObjectDisposedException) { return; }

        // Estar en la ficha del paciente con la atención cerrada cuenta como visita,
        // y queda marcada para las siguientes comprobaciones.
        bool seen = RecordVisited || (step == 7 && path.StartsWith("clinica/paciente/", StringComparison.Ordinal));
        // Changed fires only when the step or the visit flag actually changes.
        if (step == Step && seen == RecordVisited)
            return;

        Step = step;
        RecordVisited = seen;
        Changed?.Invoke();
    }

    private void Remember(bool completed)
    {
        // Marked as seen even if the write below fails, so the guide counts as seen for the rest
        // of this session.
        _seen = true;
        try
        {
            if (!Directory.Exists(host.DataDirectory))
                Directory.CreateDirectory(host.DataDirectory);
            File.WriteAllText(Path.Combine(host.DataDirectory, FileName),
                JsonSerializer.Serialize(new { completed, at = DateTime.Now }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Recordarlo es decoración: sin disco la guía sale en la siguiente sesión.
        }
    }

    /// <summary>Los pasos de la guía: «Cerrar paciente» y la hoja PDF están encima, en la
    /// barra, no aquí. Cada paso dice adónde ir, qué hacer y qué pasará.</summary>
    public static readonly IReadOnlyList<PracticeStep> Steps =
    [
        new(1, "Admita a un paciente",
            "Pulse «Admitir paciente» (F3), escriba 00000000, registre al paciente de práctica y pulse «Atender ahora»."),
        new(2, "Tome el triaje",
            "Abra «Mi paciente», en Triaje pulse «Llenar» y anote la presión y la temperatura (por ejemplo 120, 80 y 36.8). Se guarda solo."),
        new(3, "Ponga el diagnóstico",
            "Abra «Consulta y diagnóstico», en Diagnóstico pulse «Llenar», escriba «faringitis» y elija uno de la lista CIE-10."),
        new(4, "Haga la receta",
            "En Receta pulse «Llenar», escriba «paracetamol» y elija uno. En la práctica la dosis y la cantidad ya vienen escritas; con pacientes reales las completa usted."),
        new(5, "Emita la receta",
            "Abra «Firmar y cerrar» y pulse «Emitir de práctica». Con pacientes reales, ahí firma con su certificado: «Firmar con RaldaRix»."),
        new(6, "Cierre la atención",
            "Pulse «Cerrar atención». Cerrada ya no se edita; la «Hoja PDF» de arriba se imprime cuando quiera."),
        new(7, "Encuentre al paciente y borre la práctica",
            "Vaya a «Pacientes», busque «prueba» y abra su ficha: ahí queda todo. Luego pulse «Borrar la práctica».")
    ];
}

/// <summary>Lo que deja emitir un documento del paciente: el documento, su identificador
/// de verificación, si lleva firma digital y su asiento en el registro.</summary>
public sealed record ClinicEmitResult(PatientDocument Document, string VerificationId, bool Signed, RegistryEntry Registry);
