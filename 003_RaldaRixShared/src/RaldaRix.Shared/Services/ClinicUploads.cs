using RaldaRix.Core.Hce;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Lo que el médico adjunta del paciente a una atención: recetas o exámenes ya listos en PDF o foto. Las
/// reglas viven aquí para que la web y el PC den el mismo criterio.
/// </summary>
public static class ClinicUploads
{
    /// <summary>Tope por archivo.</summary>
    public const long MaxBytes = 20L * 1024 * 1024;
    public const int MaxFiles = 30;

    /// <summary>Motivo que lleva la bitácora cuando el médico no escribe uno.</summary>
    public const string DefaultReason = "Documentos adjuntos";

    /// <summary>
    /// The position of each id is the value of the index constants below, and the id is what gets
    /// stored on the document. Reordering the list moves files to other sections.
    /// </summary>
    public static readonly IReadOnlyList<string> SectionIds = new[]
    {
        "triaje", "antecedentes", "anamnesis", "examen", "diagnostico", "plan", "receta", "ordenes",
    };
    // Índices de las secciones que usa la página: es el orden de las tarjetas de arriba a abajo.
    public const int Triage = 0, Background = 1, Anamnesis = 2, Exam = 3, Diagnosis = 4, Plan = 5, Prescription = 6, Orders = 7;

    // Grupos de secciones: Paciente (lo fijo que se trae), Atención (lo del examen de hoy) y Consentimiento
    // (la firma).
    public const int GroupPatient = 0, GroupConsult = 1, GroupSign = 2;

    // La etiqueta corta de cada tipo de documento. Está aquí y no en las páginas para que la web y el PC
    // lo digan igual.
    static readonly IReadOnlyList<(PatientDocumentKind Id, string Label)> KindLabels = new[]
    {
        (PatientDocumentKind.HojaAtencion, "Historia o atención"),
        (PatientDocumentKind.Receta, "Receta"),
        (PatientDocumentKind.Descanso, "Descanso médico"),
        (PatientDocumentKind.Resultado, "Resultado o examen"),
        (PatientDocumentKind.Orden, "Orden"),
        (PatientDocumentKind.Consentimiento, "Consentimiento"),
        (PatientDocumentKind.Otro, "Otro"),
    };
    /// <summary>
    /// For a kind not listed, FirstOrDefault yields the default tuple with a null Label, so the
    /// enum name is shown instead.
    /// </summary>
    public static string LabelOf(PatientDocumentKind kind) =>
        KindLabels.FirstOrDefault(k => k.Id == kind).Label ?? kind.ToString();

    /// <summary>
    /// Los botones de subida de cada sección: la receta sube como receta, las órdenes como orden o
    /// descanso médico, y el resto como nota de la atención.
    /// </summary>
    public static IReadOnlyList<UploadOption> OptionsFor(int section) => section switch
    {
        Prescription => new[] { new UploadOption(PatientDocumentKind.Receta, "Subir PDF") },
        Orders => new[]
        {
            new UploadOption(PatientDocumentKind.Orden, "Subir orden"),
            new UploadOption(PatientDocumentKind.Descanso, "Subir descanso"),
        },
        _ => new[] { new UploadOption(PatientDocumentKind.HojaAtencion, "Subir PDF") },
    };

    // Si la sección tiene algo que mostrar.
    public static bool SectionHasData(Encounter e, PatientBackground background, int section) => section switch
    {
        Triage => e.Vitals is { IsEmpty: false },
        Background => Any(background.Allergies, background.Pathological, background.Surgical, background.Family,
            background.Medications, background.GynecoObstetric, background.Habits, background.Immunizations),
        Anamnesis => e.Sensitive || Any(e.Reason, e.IllnessTime, e.History, e.BiologicalFunctions),
        Exam => Any(e.Exam),
        Diagnosis => e.Diagnoses.Count > 0,
        Plan => Any(e.Plan, e.Treatment),
        Prescription => e.Prescription.Count > 0 || Any(e.PrescriptionNotes),
        Orders => e.Orders.Count > 0 || e.Leave is not null || e.NextVisit.HasValue || Any(e.Referral, e.Notes),
        _ => true,
    };

    /// <summary>
    /// Indices 0 and 1 and any negative value fall in Patient, 2 to 7 in Atención, and anything
    /// above 7 in Firma.
    /// </summary>
    public static int GroupOf(int section) => section switch
    {
        < Anamnesis => GroupPatient,
        <= Orders => GroupConsult,
        _ => GroupSign,
    };

    /// <summary>
    /// De qué grupo viene abierto. Con la atención cerrada todo se queda abierto. Con la atención abierta:
    /// Paciente abierto solo si no se puede escribir, Atención abierto si alguna de sus secciones tiene
    /// datos o archivos, y Firma abierto además si hay documentos.
    /// </summary>
    public static bool[] InitialGroups(Encounter e, PatientBackground background,
        IReadOnlyCollection<PatientDocument> documents, bool canWrite)
    {
        // A closed encounter opens all three groups, whatever canWrite says.
        if (!e.IsOpen) return new[] { true, true, true };
        // This is Range(2, 6), which covers indices 2 through 7, from Anamnesis to Orders
        // inclusive. The Patient sections never decide the Atención group.
        var attention = Enumerable.Range(Anamnesis, Orders - Anamnesis + 1)
            .Any(i => SectionHasData(e, background, i) || OfSection(documents, i).Any());
        // The positions follow GroupPatient, GroupConsult and GroupSign.
        return new[]
        {
            !canWrite,
            attention,
            attention || documents.Count > 0,
        };
    }

    // El estado del archivo tal como lo cuenta la línea del médico.
    public static string StateOf(PatientDocument d) => !d.Uploaded
        ? d.Kind == PatientDocumentKind.Consentimiento ? "aceptado por el paciente"
            : d.Kind == PatientDocumentKind.Otro ? "registro"
            : d.Signed ? "firmado" : "para firmar a mano"
        : "subido";

    /// <summary>
    /// Null, empty and whitespace-only text all count as no data.
    /// </summary>
    static bool Any(params string?[] values) => values.Any(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Los archivos subidos que una sección muestra. Se filtra por sección y no por tipo.
    /// </summary>
    public static IEnumerable<PatientDocument> OfSection(IEnumerable<PatientDocument> documents, int section) =>
        documents.Where(d => d.Uploaded && d.Section == SectionIds[section]);

    /// <summary>
    /// De qué formato son estos bytes, o null si no es PDF ni foto. Se mira el contenido y no el nombre:
    /// un .exe renombrado a .pdf no pasa.
    /// </summary>
    public static (string ContentType, string Extension)? Sniff(ReadOnlySpan<byte> content)
    {
        ReadOnlySpan<byte> pngSig = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (content.Length >= 8 && content[..8].SequenceEqual(pngSig)) return ("image/png", ".png");
        if (content.Length >= 3 && content[0] == 0xFF && content[1] == 0xD8 && content[2] == 0xFF) return ("image/jpeg", ".jpg");
        // The PDF marker may sit anywhere in the first 1024 bytes, not only at the start. It is
        // tested after both image signatures, so a file that begins as PNG or JPEG is always taken
        // as an image. Empty input gets here and returns null.
        if (content[..Math.Min(content.Length, 1024)].IndexOf("%PDF-"u8) < 0) return null;
        return ("application/pdf", ".pdf");
    }

    /// <summary>Por qué no se pone uno o null si sí: vacío, demasiado grande o de otro formato.</summary>
    public static string? Reject(byte[] content)
    {
        // Empty is checked before size and format, so Sniff is never the one that refuses an empty
        // file. The limit reads as 20971520 / 1024 / 1024 = 20 MB.
        if (content.Length == 0) return "El archivo está vacío.";
        if (content.Length > MaxBytes) return $"El archivo pasa de {MaxBytes / 1024 / 1024} MB.";
        return Sniff(content) is null ? "Solo se aceptan PDF o fotos (JPG o PNG)." : null;
    }

    /// <summary>
    /// El nombre con el que queda: el que eligió el médico o, si no, el del archivo; siempre con la
    /// extensión del contenido. Se quita la carpeta y el disfraz de extensión que pudiera traer, y se acota
    /// el largo para el servidor.
    /// </summary>
    public static async Task<PatientDocument> AddAsync(IClinicStore store, ClinicActor actor, string patientId,
        string? encounterId, PatientDocumentKind kind, string fileName, byte[] content, int? section = null,
        CancellationToken ct = default)
    {
        var rejected = Reject(content);
        if (rejected is not null) throw new ClinicException(rejected);
        // The ! holds because Reject returned null, and for non-empty content that only happens
        // when Sniff found a format.
        var (contentType, extension) = Sniff(content)!.Value;

        // The folder and the last extension are dropped, and a null name counts as empty. For
        // example, "C:\tmp\receta.jpeg" holding PNG bytes becomes stem "receta" and name
        // "receta.png".
        var stem = Path.GetFileNameWithoutExtension(Path.GetFileName(fileName ?? "")).Trim();
        // Sin nombre, lo que deja dice el archivo: "Receta" o "Resultado o examen", no la etiqueta administrativa.
        if (stem.Length == 0) stem = LabelOf(kind);
        // The cut applies to the stem alone. The extension is added afterwards, so the name can
        // reach 124 characters.
        if (stem.Length > 120) stem = stem[..120];
        var name = stem + extension;

        // A null section, or one outside 0 to 7, stores no section id, and OfSection then shows
        // the file under no section.
        var sectionId = section is >= 0 and < 8 ? SectionIds[section.Value] : null;
        return await store.AddDocumentAsync(actor,
            new NewDocument(patientId, encounterId, kind, stem, name, contentType, false, null, true, sectionId),
            content, ct);
    }
}
