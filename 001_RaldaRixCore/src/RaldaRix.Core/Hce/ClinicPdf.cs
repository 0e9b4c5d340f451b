/*
 * Turns clinic, patient and encounter data into a Sheet record for three papers: the encounter
 * sheet, the full clinical record and the exam orders sheet. The same Sheet goes to Draw for PDF
 * bytes or page images, or to Sheet.Lines for plain text. Each public trio calls one Compose
 * method, so the three outputs agree. Free text passes through Text, Has, Join and Dash, which
 * strip control characters, drop blanks and put dashes where a value is required. Part records
 * carry each section's content; DrawPart lays them out, and their Lines overrides give the text
 * version in reading order.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using QuestPDF.Fluent;

namespace RaldaRix.Core.Hce;

/// <summary>
/// Papel membretado de la atención. Toma la misma cascada de
/// documentos clínicos — membrete, paleta, logo, formato de impresión, borrador,
/// pie y metadatos —, pero sobre el formulario real: la hoja de atención llena
/// y la historia clínica completa. Las recetas y las certificaciones salen por
/// <see cref="ClinicalPdf"/>; aquí no se replica nada de ellas.
/// La composición es una sola: el PDF, las líneas del papel y las imágenes
/// salen del mismo árbol, para que la previsualización no se invente nada.
/// </summary>
public static partial class ClinicPdf
{
    /// <summary>
    /// These titles and labels appear both on the page and in Lines output. Titles are kept in
    /// capitals, and RunningHead lower-cases them.
    /// </summary>
    public const string EncounterTitle = "HOJA DE ATENCIÓN";
    public const string RecordTitle = "HISTORIA CLÍNICA";
    public const string OrdersTitle = "ORDEN DE EXÁMENES";
    public const string AllergiesLabel = "ALERGIAS";
    public const string AllergyNone = "No refiere";
    public const string AllergyUnknown = "No registrado";
    public const string DraftWatermark = "BORRADOR";
    public const string AnnulledWatermark = "ANULADA";
    public const string DraftLine = "Atención en curso: este documento es un borrador y todavía puede cambiar.";
    public const string SignatureCaption = "Firma y sello";
    public const string SensitiveFlag = "INFORMACIÓN CLÍNICA SENSIBLE";

    /// <summary>Nombre con el que entrega el PDF de la historia completa.</summary>
    public const string RecordFileName = "historia-clinica.pdf";

    /// <summary>
    /// Bottom page margin and footer heights in points; A5 uses the taller footer because of its
    /// extra printed line.
    /// </summary>
    const float MarginBottom = 24, FooterHeight = 22, FooterHeightSmall = 29;
    /// <summary>
    /// Size of the box SignatureRect reports; StampHeight equals the 86 − 24 band it spans.
    /// </summary>
    const float StampWidth = 170, StampHeight = 62;
    const string White = "#FFFFFF";
    /// <summary>
    /// es-PE drives upper-casing, month and weekday names and the one-decimal measures. The
    /// invariant culture is used for fixed numeric dates and whole numbers.
    /// </summary>
    static readonly CultureInfo Pe = CultureInfo.GetCultureInfo("es-PE");
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Runs before the first use of the class, so the QuestPDF license is set before any document
    /// is generated.
    /// </summary>
    static ClinicPdf()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;
    }

    // ── Formularios ─────────────────────────────────────────────────────────

    /// <summary>PDF de la hoja de atención.</summary>
    public static byte[] EncounterSheet(EncounterSheetData d) =>
        Draw(ComposeEncounter(d), d.Design).GeneratePdf();

    /// <summary>
    /// PDF de la historia clínica completa: la ficha y cada atención a su
    /// detalle, por orden de apertura.
    /// </summary>
    public static byte[] FullRecord(FullRecordData d) =>
        Draw(ComposeRecord(d), d.Design).GeneratePdf();

    /// <summary>PDF de la orden de exámenes.</summary>
    public static byte[] OrdersSheet(OrdersSheetData d) =>
        Draw(ComposeOrders(d), d.Design).GeneratePdf();

    /// <summary>
    /// Preview images, one PNG per page, drawn from the same layout as the PDF; Images clamps dpi
    /// to 18–300.
    /// </summary>
    public static IReadOnlyList<byte[]> EncounterSheetImages(EncounterSheetData d, int dpi = 96) =>
        Images(Draw(ComposeEncounter(d), d.Design), dpi);

    public static IReadOnlyList<byte[]> FullRecordImages(FullRecordData d, int dpi = 96) =>
        Images(Draw(ComposeRecord(d), d.Design), dpi);

    public static IReadOnlyList<byte[]> OrdersSheetImages(OrdersSheetData d, int dpi = 96) =>
        Images(Draw(ComposeOrders(d), d.Design), dpi);

    /// <summary>
    /// Text of the same composed sheet, produced without rendering anything.
    /// </summary>
    public static IReadOnlyList<string> EncounterSheetLines(EncounterSheetData d) =>
        ComposeEncounter(d).Lines();

    public static IReadOnlyList<string> FullRecordLines(FullRecordData d) =>
        ComposeRecord(d).Lines();

    public static IReadOnlyList<string> OrdersSheetLines(OrdersSheetData d) =>
        ComposeOrders(d).Lines();

    /// <summary>
    /// The encounter number is reduced to ASCII letters, digits and hyphens by FileSafe.
    /// </summary>
    public static string EncounterFileName(Encounter e) =>
        "hoja-atencion-" + FileSafe(e.Number) + ".pdf";

    public static string OrdersFileName(Encounter e) =>
        "orden-examenes-" + FileSafe(e.Number) + ".pdf";

    /// <summary>Formato de la orden de exámenes: A4 si el diseño es A4; si no, A5.</summary>
    public static PaperFormat OrdersPaper(PdfDesign design) =>
        (design ?? PdfDesign.Default).Paper == PaperFormat.A4
            ? PaperFormat.A4
            : PaperFormat.A5;

    /// <summary>Recuadro reservado para la firma, en la esquina inferior derecha.</summary>
    public static float[] SignatureRect(PaperFormat paper = PaperFormat.A4)
    {
        // On A4, about 595 pt wide with a 36 pt margin, the box spans from about 389 to 559 pt
        // across. The other two values run from MarginBottom to 86, a height of 62.
        var (w, _, m) = Geometry(paper);
        return [w - m - StampWidth, MarginBottom, w - m, 86];
    }

    // ── Composición ─────────────────────────────────────────────────────────

    internal static Sheet ComposeEncounter(EncounterSheetData d)
    {
        var e = d.Encounter;
        var p = d.Patient;
        // The start time, or the opening time if the encounter was never started. It drives the
        // date line, the age and the attention date.
        var when = e.StartedAt ?? e.OpenedAt;
        var rows = new List<FormRow>();

        // The background goes first, as a single row with one labelled block per recorded field.
        if (BackgroundSummary(d.Background) is { Count: > 0 } bg)
            rows.Add(new FormRow("Antecedentes", bg));
        // Sections in full layout; the full record calls the same method with compact set.
        rows.AddRange(EncounterRows(e, false));

        var closing = new List<string>();
        // A closed encounter states its closing time and an open one gets the draft warning. An
        // annulled, unclosed one gets neither, because Notice already carries its annulment.
        if (e.ClosedAt is { } closed)
            closing.Add("Atención cerrada el " + Stamp(closed));
        else if (e.Status != EncounterStatus.Anulada)
            closing.Add(DraftLine);

        // MetadataTitle is trimmed, so an empty number leaves no trailing space. The watermark is
        // null when closed, ANULADA when annulled and BORRADOR for any other status. The signer
        // prefers the closing signature over the assigned professional.
        return new Sheet
        {
            Paper = PaperFormat.A4,
            MetadataTitle = $"Hoja de atención {e.Number}".Trim(),
            Clinic = ClinicName(d.Clinic),
            ClinicLine1 = ClinicIds(d.Clinic),
            ClinicLine2 = ClinicContact(d.Clinic),
            Title = EncounterTitle,
            Number = Text(e.Number),
            DateLine = Stamp(when),
            Flag = e.Sensitive ? SensitiveFlag : null,
            Watermark = e.Status switch
            {
                EncounterStatus.Cerrada => null,
                EncounterStatus.Anulada => AnnulledWatermark,
                _ => DraftWatermark,
            },
            Notice = AnnulledLine(e),
            PatientName = Text(p.ListName),
            PatientCells = PatientCells(p, DateOnly.FromDateTime(when)),
            AttentionCells = AttentionCells(e, when),
            Allergy = AllergyOf(d.Background),
            Rows = rows,
            Closing = closing,
            Signer = SignerLines(e.ClosedBySignature ?? e.AssignedName),
            FooterLine = FooterLine(d.Clinic, p, e.Number),
            PrintedLine = PrintedLine(d.PrintedAt, d.PrintedBy, d.Design),
        };
    }

    /// <summary>
    /// Five cells in fixed order; the weights widen the document cell and narrow age. Age is asked
    /// for the attention date passed in, not the print date.
    /// </summary>
    static List<Cell> PatientCells(PatientRecord p, DateOnly on) =>
    [
        new("Documento", Text(p.DocumentLabel), Weight: 1.15f),
        new("N.° de historia", Dash(p.RecordNumber), Weight: 1.0f),
        new("Edad", p.AgeLabel(on) ?? "—", Weight: 0.80f),
        new("Sexo", SexLabel(p.Sex), Weight: 0.90f),
        new("Teléfono", Dash(p.Phone), Weight: 1.0f),
    ];

    static List<Cell> AttentionCells(Encounter e, DateTime when)
    {
        // Date and type are always present, and service and professional only when recorded, so
        // the row holds 3 to 5 cells ending with the status.
        var a = new List<Cell>
        {
            new("Fecha y hora", Stamp(when), Weight: 1.15f),
            new("Tipo de atención", KindLabel(e.Kind), Weight: 1.0f),
        };
        if (Has(e.Service)) a.Add(new Cell("Servicio", Text(e.Service), Weight: 1.20f));
        if (Has(e.AssignedName)) a.Add(new Cell("Profesional", Text(e.AssignedName), Weight: 1.50f));
        a.Add(new Cell("Estado", Encounter.StatusLabel(e.Status), Weight: 0.8f));
        return a;
    }

    /// <summary>
    /// Renglón de toda atención anulada, tanto en el papel suelto como en la
    /// historia completa: cuándo, quién la anuló y por qué.
    /// </summary>
    internal static string? AnnulledLine(Encounter e)
    {
        // Any status other than Anulada gives null, which leaves Notice empty. Time and author are
        // added only when recorded. The reason gets a closing period through Sentence, and a
        // missing reason is stated as not recorded.
        if (e.Status != EncounterStatus.Anulada) return null;
        var line = new StringBuilder("Atención anulada");
        if (e.AnnulledAt is { } at) line.Append(" el ").Append(Stamp(at));
        if (Has(e.AnnulledBy)) line.Append(" por ").Append(Text(e.AnnulledBy));
        line.Append('.');
        line.Append(Has(e.AnnulReason)
            ? " Motivo: " + Sentence(Text(e.AnnulReason))
            : " Motivo no registrado.");
        return line.ToString();
    }

    /// <summary>
    /// Secciones clínicas de la atención, en orden; solo las que tienen datos.
    /// </summary>
    internal static List<FormRow> EncounterRows(Encounter e, bool compact)
    {
        // compact is true for the full record, where the vitals become one text line instead of a
        // grid.
        var rows = new List<FormRow>();

        // Vitals make a row only if some part remains: cells, notes or the triage line.
        if (e.Vitals is { IsEmpty: false } v)
        {
            var parts = new List<Part>();
            var vitals = VitalCells(v);
            // Compact mode joins the cells into one line, such as PA 120/80 mmHg  ·  FC 72 lpm;
            // the sheet uses a grid of 5 per row.
            if (vitals.Count > 0)
                parts.Add(compact
                    ? new TextPart(string.Join("  ·  ", vitals.Select(c => c.Label + " " + c.Text)))
                    : new CellsPart(vitals, 5));
            if (Has(v.Notes)) parts.Add(new TextPart(Text(v.Notes)));
            if (TriageLine(v) is { } triage)
                parts.Add(new TextPart(triage, Small: true));
            if (parts.Count > 0) rows.Add(new FormRow("Funciones vitales", parts));
        }

        AddText("Motivo de consulta", e.Reason);
        AddText("Tiempo de enfermedad", e.IllnessTime);
        AddText("Enfermedad actual", e.History);
        AddText("Funciones biológicas", e.BiologicalFunctions);
        AddText("Examen físico", e.Exam);

        // Each diagnosis becomes a code, text and type row; the type label ends in its letter, as
        // in Definitivo (D).
        if (e.Diagnoses.Count > 0)
            rows.Add(new FormRow("Diagnóstico (CIE-10)", e.Diagnoses
                .Select(x => (Part)new DxPart(Text(x.Code), Text(x.Text), TypeLabel(x.Type)))
                .ToList()));

        AddText("Plan de trabajo", e.Plan);
        AddText("Tratamiento", e.Treatment);

        // The prescription row appears for items or for notes alone. Items are numbered from 1 in
        // list order, and the notes come last under the Indicaciones lead.
        if (e.Prescription.Count > 0 || Has(e.PrescriptionNotes))
        {
            var parts = new List<Part>();
            var n = 1;
            foreach (var it in e.Prescription) parts.Add(RxLine(n++, it));
            if (Has(e.PrescriptionNotes)) parts.Add(new TextPart(Text(e.PrescriptionNotes), "Indicaciones"));
            rows.Add(new FormRow("Receta", parts));
        }

        // The full layout passes false, so orders print with bullets here; the orders sheet asks
        // for checkboxes.
        if (OrderGroups(e.Orders, false) is { Count: > 0 } orders)
            rows.Add(new FormRow("Exámenes auxiliares", orders));

        if (e.Leave is { } l)
        {
            // The date range and day count lead in bold, and observations follow as plain text.
            var parts = new List<Part> { new TextPart(LeaveText(l), Strong: true) };
            if (Has(l.Observations)) parts.Add(new TextPart(Text(l.Observations)));
            rows.Add(new FormRow("Descanso médico", parts));
        }

        AddText("Referencia", e.Referral);
        if (e.NextVisit is { } next)
            rows.Add(new FormRow("Próxima cita",
                new List<Part> { new TextPart(LongDate(next)) }));
        AddText("Observaciones", e.Notes);

        // Addenda are sorted by time, each with its stamp and author as the meta line above its
        // text.
        if (e.Addenda.Count > 0)
            rows.Add(new FormRow("Notas adicionales", e.Addenda.OrderBy(a => a.At).Select(a => (Part)new NotePart(
                Stamp(a.At) + " · " + Text(a.By),
                Text(a.Text))).ToList()));

        return rows;

        // Blank values are skipped, so only sections with content get a row.
        void AddText(string label, string? text)
        {
            if (Has(text)) rows.Add(new FormRow(label, [new TextPart(Text(text))]));
        }
    }

    internal static List<Cell> VitalCells(Vitals v)
    {
        var cells = new List<Cell>();
        // Blood pressure shows when either side is known, with a dash for the missing one: a
        // systolic of 120 alone gives 120/—.
        if (v.Systolic is not null || v.Diastolic is not null)
            cells.Add(new Cell("PA", (v.Systolic?.ToString(Inv) ?? "—") + "/"
                + (v.Diastolic?.ToString(Inv) ?? "—"), "mmHg"));
        if (v.HeartRate is { } hr) cells.Add(new Cell("FC", hr.ToString(Inv), "lpm"));
        if (v.RespiratoryRate is { } rr) cells.Add(new Cell("FR", rr.ToString(Inv), "rpm"));
        // Decimal measures go through Num, which keeps at most one decimal: 36.74 gives 36.7 and
        // 70.0 gives 70.
        if (v.TemperatureC is { } t) cells.Add(new Cell("T°", Num(t), "°C"));
        if (v.SpO2 is { } sp) cells.Add(new Cell("SpO₂", sp.ToString(Inv), "%"));
        if (v.WeightKg is { } w) cells.Add(new Cell("Peso", Num(w), "kg"));
        if (v.HeightCm is { } ht) cells.Add(new Cell("Talla", Num(ht), "cm"));
        if (v.Bmi is { } bmi) cells.Add(new Cell("IMC", Num(bmi), "kg/m²"));
        if (v.GlucoseMgDl is { } g) cells.Add(new Cell("Glucosa", g.ToString(Inv), "mg/dL"));
        // Pain has no unit; the scale is written into the value, as in 6/10.
        if (v.Pain is { } pain) cells.Add(new Cell("Dolor", pain.ToString(Inv) + "/10"));
        return cells;
    }

    static string? TriageLine(Vitals v)
    {
        // Null when neither time nor author was recorded, so no triage line is added.
        if (v.TakenAt is null && !Has(v.TakenBy)) return null;
        var line = new StringBuilder("Triaje");
        if (v.TakenAt is { } at) line.Append(" del ").Append(Stamp(at));
        if (Has(v.TakenBy)) line.Append(" por ").Append(Text(v.TakenBy));
        return line.ToString();
    }

    internal static RxPart RxLine(int n, PrescriptionItem it)
    {
        // For item 1 with paracetamol and 500 mg, the head is 1. PARACETAMOL 500 mg. Trim drops
        // the trailing space when the concentration is blank.
        var head = $"{n}. {Text(it.Dci).ToUpper(Pe)} {Text(it.Concentration)}".Trim();
        var form = Text(it.PharmaceuticalForm)
            + (Has(it.Brand) ? " (" + Text(it.Brand) + ")" : "");
        // Dose, frequency and duration are joined with commas and blanks dropped. 1 tableta, cada
        // 8 h and 5 días give 1 tableta, cada 8 h, por 5 días.
        var rate = string.Join(", ", new[]
        {
            Text(it.Dose), Text(it.Frequency),
            Has(it.Duration) ? "por " + Text(it.Duration) : "",
        }.Where(s => s.Length > 0));
        // The rate ends with a period and the route follows. Trim removes the leading space when
        // only a route exists.
        var detail = (rate.Length > 0 ? rate + "." : "") + (Has(it.Route) ? " " + Text(it.Route) : "");
        return new RxPart(head, form, QuantityText.ForDocument(it.Quantity), detail.Trim());
    }

    /// <summary>Exámenes y procedimientos, agrupados por tipo.</summary>
    internal static List<Part> OrderGroups(IReadOnlyList<ClinicalOrder> orders, bool boxes)
    {
        var parts = new List<Part>();
        // Groups follow the declaration order of OrderKind, not the order of the list. Orders with
        // blank text are dropped, and kinds with no items produce no part. Notes are appended in
        // parentheses.
        foreach (var kind in Enum.GetValues<OrderKind>())
        {
            var items = orders.Where(o => o.Kind == kind && Has(o.Text))
                .Select(o => Text(o.Text) + (Has(o.Notes) ? " (" + Text(o.Notes) + ")" : ""))
                .ToList();
            if (items.Count > 0) parts.Add(new ListPart(OrderKindLabel(kind), items, boxes));
        }
        return parts;
    }

    /// <summary>
    /// Any kind not listed maps to Otros.
    /// </summary>
    public static string OrderKindLabel(OrderKind kind) => kind switch
    {
        OrderKind.Laboratorio => "Laboratorio",
        OrderKind.Imagen => "Imágenes",
        OrderKind.Interconsulta => "Interconsultas",
        OrderKind.Procedimiento => "Procedimientos",
        _ => "Otros",
    };

    /// <summary>Rango del descanso y el total de días, ambos extremos incluidos.</summary>
    internal static string LeaveText(LeaveIndication l)
    {
        // A reversed range is swapped first. Both ends count: from day 10 to day 12 is 12 − 10 + 1
        // = 3 días, and a single day gives 1 día.
        var (from, to) = l.To < l.From ? (l.To, l.From) : (l.From, l.To);
        var days = to.DayNumber - from.DayNumber + 1;
        return $"{Capital(ClinicalPdf.RangeText(from, to))} ({days} {(days == 1 ? "día" : "días")})";
    }

    /// <summary>
    /// La advertencia que se repite en el encabezado: el valor registrado,
    /// salvo que diga que no lo tiene — «NEGA ALERGIAS CONOCIDAS» o «Ningún
    /// RAM» no son alergias; ahí se marca «No refiere».
    /// </summary>
    public static (string Text, bool Alert) AllergyOf(PatientBackground? b)
    {
        // Blank gives No registrado and a recognised denial gives No refiere, both without alert.
        // Any other text is shown as written with Alert set.
        var raw = Text(b?.Allergies);
        if (raw.Length == 0) return (AllergyUnknown, false);
        return IsDenial(raw) ? (AllergyNone, false) : (raw, true);
    }

    /// <summary>
    /// The entries are written already folded, in lowercase and without accents, because IsDenial
    /// compares the folded input to them with ordinal equality.
    /// </summary>
    static readonly string[] Denials =
    [
        "no", "no refiere", "niega", "ninguna", "ninguno", "no tiene", "no conocidas", "no conocida",
        "sin alergias", "niega alergias", "no refiere alergias", "no alergias",
        "ram negativo", "ram niega", "ram (-)", "(-)", "negativo", "nka", "nkda", "no presenta",
    ];

    /// <summary>
    /// The whole value must match an entry: Niega. folds and trims to niega and matches, while
    /// Niega alergias a penicilina does not and stays an alert.
    /// </summary>
    static bool IsDenial(string text) =>
        Denials.Contains(Fold(text).Trim().TrimEnd('.').Trim(), StringComparer.Ordinal);

    /// <summary>
    /// One ordered list shared by the encounter summary and the record rows, so both show the
    /// fields in the same order. Allergies are not here; AllergyOf shows them in their own box.
    /// </summary>
    static readonly (string Label, Func<PatientBackground, string?> Get)[] BackgroundFields =
    [
        ("Patológicos", b => b.Pathological),
        ("Quirúrgicos", b => b.Surgical),
        ("Familiares", b => b.Family),
        ("Medicación habitual", b => b.Medications),
        ("Gineco-obstétricos", b => b.GynecoObstetric),
        ("Hábitos", b => b.Habits),
        ("Inmunizaciones", b => b.Immunizations),
        ("Otros", b => b.Other),
    ];

    /// <summary>Antecedentes de la hoja de atención: un bloque por rubro.</summary>
    static List<Part> BackgroundSummary(PatientBackground? b)
    {
        // A null background gives no parts, so ComposeEncounter adds no Antecedentes row.
        if (b is null) return [];
        return BackgroundFields
            .Where(f => Has(f.Get(b)))
            .Select(f => (Part)new TextPart(Text(f.Get(b)), f.Label))
            .ToList();
    }

    /// <summary>Antecedentes para la historia completa: una fila por rubro.</summary>
    static List<FormRow> BackgroundRows(PatientBackground? b)
    {
        if (b is null) return [];
        var rows = BackgroundFields
            .Where(f => Has(f.Get(b)))
            .Select(f => new FormRow(f.Label, [new TextPart(Text(f.Get(b)))]))
            .ToList();
        // The Actualizado row is added only when some field row exists, so a background with no
        // recorded fields yields no rows at all.
        if (rows.Count > 0 && b.UpdatedAt is { } at)
            rows.Add(new FormRow("Actualizado",
                [new TextPart(Stamp(at) + (Has(b.UpdatedBy) ? " · " + Text(b.UpdatedBy) : ""), Small: true)]));
        return rows;
    }

    /// <summary>La ficha de Expediente como papel: filiación, antecedentes y atenciones por orden de apertura.</summary>
    internal static Sheet ComposeRecord(FullRecordData d)
    {
        var p = d.Patient;
        // Ages in the filiation are computed at the print date, not at any encounter date.
        var on = DateOnly.FromDateTime(d.PrintedAt);

        // Encounters are sorted by start or opening time, with ties broken by number in ordinal
        // order; documents are sorted by creation time.
        var encounters = d.Encounters
            .OrderBy(e => e.StartedAt ?? e.OpenedAt).ThenBy(e => e.Number, StringComparer.Ordinal)
            .ToList();
        var documents = d.Documents.OrderBy(x => x.CreatedAt).ToList();

        // Filiation holds only fields with values, in the fixed order below; AddCell cleans each
        // value through Text.
        var filiation = new List<Cell>();
        void AddCell(string label, string? value)
        {
            if (Has(value)) filiation.Add(new Cell(label, Text(value)));
        }

        AddCell("Documento", p.DocumentLabel);
        AddCell("N.° de historia", p.RecordNumber);
        AddCell("Sexo", p.Sex is null ? null : SexLabel(p.Sex));
        // The birth date carries the age in parentheses when an age label is available.
        if (p.BirthDate is { } born)
            filiation.Add(new Cell("Fecha de nacimiento",
                born.ToString("dd/MM/yyyy", Inv) + (p.AgeLabel(on) is { } age ? " (" + age + ")" : "")));
        AddCell("Lugar de nacimiento", p.BirthPlace);
        AddCell("Procedencia", p.Origin);
        AddCell("Grado de instrucción", p.EducationLevel);
        AddCell("Estado civil", p.MaritalStatus);
        AddCell("Ocupación", p.Occupation);
        AddCell("Grupo sanguíneo", p.BloodType);
        AddCell("Seguro", p.Insurance);
        AddCell("Teléfono", p.Phone);
        AddCell("Correo", p.Email);
        AddCell("Dirección", p.Address);
        AddCell("Distrito", p.District);
        AddCell("Contacto de emergencia", Join(" · ", p.EmergencyContact, p.EmergencyPhone));
        AddCell("Padre, madre o apoderado", Join(" · ", p.GuardianName, p.GuardianDocument));
        AddCell("Observaciones", p.Notes);
        // A default CreatedAt means no opening date, so the cell is left out.
        if (p.CreatedAt != default)
            filiation.Add(new Cell("Historia abierta el", p.CreatedAt.ToString("dd/MM/yyyy", Inv)));

        // The meta line joins the start time, kind and service, plus the status label for statuses
        // other than closed and annulled. The start time is never blank, so Join does not return
        // null here. Rows use compact mode.
        var episodes = encounters.Select(e => new Episode(
            Number: Text(e.Number),
            Meta: Join("  ·  ",
                Stamp(e.StartedAt ?? e.OpenedAt),
                KindLabel(e.Kind),
                e.Service,
                e.Status is EncounterStatus.Cerrada or EncounterStatus.Anulada
                    ? null : Encounter.StatusLabel(e.Status))!,
            Professional: Has(e.ClosedBySignature ?? e.AssignedName)
                ? Text(e.ClosedBySignature ?? e.AssignedName) : null,
            Annulled: AnnulledLine(e),
            Rows: EncounterRows(e, true),
            Sensitive: e.Sensitive)).ToList();

        // The Antecedentes title prints only when background rows exist, and the episodes title
        // states when none are registered. The signer is empty, so only the rule and caption are
        // drawn. Document titles fall back to the file name, then to a dash.
        return new Sheet
        {
            Paper = PaperFormat.A4,
            Compact = true,
            MetadataTitle = "Historia clínica",
            Clinic = ClinicName(d.Clinic),
            ClinicLine1 = ClinicIds(d.Clinic),
            ClinicLine2 = ClinicContact(d.Clinic),
            Title = RecordTitle,
            Number = "N.° " + Dash(p.RecordNumber),
            DateLine = "Impresa el " + Stamp(d.PrintedAt),
            Flag = encounters.Any(e => e.Sensitive) ? SensitiveFlag : null,
            PatientName = Text(p.ListName),
            PatientLabel = "Apellidos y nombres",
            Filiation = filiation,
            Allergy = AllergyOf(d.Background),
            RowsTitle = "Antecedentes",
            Rows = BackgroundRows(d.Background),
            EpisodesTitle = episodes.Count == 0
                ? "Atenciones: ninguna registrada"
                : $"Atenciones ({episodes.Count})",
            Episodes = episodes,
            IndexTitle = $"Documentos de la historia ({documents.Count})",
            Index = documents.Select(x => new IndexRow(
                x.CreatedAt.ToString("dd/MM/yyyy", Inv),
                DocumentKindLabel(x.Kind),
                Dash(Has(x.Title) ? x.Title : x.FileName),
                x.Signed ? "Sí" : "No",
                Dash(x.VerificationId))).ToList(),
            Closing = new List<string>
            {
                $"Fin de la historia clínica: "
                    + Count(episodes.Count, "atención", "atenciones")
                    + " y " + Count(documents.Count, "documento", "documentos") + ".",
            },
            Signer = [],
            SignCaption = "Firma y sello del responsable",
            FooterLine = FooterLine(d.Clinic, p, null),
            PrintedLine = PrintedLine(d.PrintedAt, d.PrintedBy, d.Design),
        };
    }

    /// <summary>
    /// Any kind not listed maps to Otro.
    /// </summary>
    public static string DocumentKindLabel(PatientDocumentKind kind) => kind switch
    {
        PatientDocumentKind.Receta => "Receta",
        PatientDocumentKind.Descanso => "Descanso médico",
        PatientDocumentKind.HojaAtencion => "Hoja de atención",
        PatientDocumentKind.Orden => "Orden",
        PatientDocumentKind.Resultado => "Resultado",
        PatientDocumentKind.Consentimiento => "Consentimiento",
        _ => "Otro",
    };

    internal static Sheet ComposeOrders(OrdersSheetData d)
    {
        var e = d.Encounter;
        var p = d.Patient;
        var when = e.StartedAt ?? e.OpenedAt;
        var pro = d.Professional;

        var rows = new List<FormRow>();
        // Diagnoses print as text with the code as lead, such as J02.9: Faringitis aguda; without
        // a code, only the text.
        if (e.Diagnoses.Count > 0)
            rows.Add(new FormRow("Diagnóstico", e.Diagnoses
                .Select(x => (Part)new TextPart(Text(x.Text), Has(x.Code) ? Text(x.Code) : null))
                .ToList()));
        // Each order kind becomes its own row with checkboxes. The group label moves to the row
        // label and the list loses its title, so it is not printed twice. The cast holds because
        // OrderGroups builds only titled ListParts.
        foreach (ListPart part in OrderGroups(e.Orders, true))
            rows.Add(new FormRow(part.Title!, [part with { Title = null }]));

        // The place falls back to the clinic city; when both are blank, the date line starts with
        // the date alone.
        var place = Has(d.Place) ? Text(d.Place) : Text(d.Clinic.City);
        var signer = new List<string> { Text(pro.FullName) };
        // The licence line joins profession, college with CMP number and RNE, skipping blanks. It
        // is added only when something remains.
        if (Join(" · ", pro.Profession,
            Has(pro.Cmp) ? (pro.College + " " + pro.Cmp).Trim() : null,
            Has(pro.Rne) ? "RNE " + pro.Rne : null) is { } lic) signer.Add(lic);
        if (Has(pro.Specialty)) signer.Add(Text(pro.Specialty));

        var paper = OrdersPaper(d.Design);
        // The date line uses the es-PE long form. On A5 the phone cell is dropped, leaving four
        // patient cells.
        return new Sheet
        {
            Paper = paper,
            MetadataTitle = $"Orden de exámenes {e.Number}".Trim(),
            Clinic = ClinicName(d.Clinic),
            ClinicLine1 = ClinicIds(d.Clinic),
            ClinicLine2 = ClinicContact(d.Clinic),
            Title = OrdersTitle,
            Number = Text(e.Number),
            DateLine = (place.Length > 0 ? place + ", " : "") + when.ToString("dd 'de' MMMM 'de' yyyy", Pe),
            Flag = e.Sensitive ? SensitiveFlag : null,
            PatientName = Text(p.ListName),
            PatientCells = PatientCells(p, DateOnly.FromDateTime(when))
                .Where(c => paper != PaperFormat.A5 || c.Label != "Teléfono").ToList(),
            Rows = rows,
            Signer = signer,
            FooterLine = FooterLine(d.Clinic, p, e.Number),
            PrintedLine = PrintedLine(d.PrintedAt, d.PrintedBy, d.Design),
        };
    }

    /// <summary>
    /// A blank clinic name falls back to a generic establishment name, so the letterhead always has
    /// a name.
    /// </summary>
    static string ClinicName(ClinicSettings c) => Has(c.Name) ? Text(c.Name) : "Establecimiento de salud";

    /// <summary>
    /// Null when neither RUC nor IPRESS code is set, which removes the line from the letterhead and
    /// from Lines.
    /// </summary>
    static string? ClinicIds(ClinicSettings c) => Join("  ·  ",
        Has(c.Ruc) ? "RUC " + Text(c.Ruc) : null,
        Has(c.Renipress) ? "Código IPRESS " + Text(c.Renipress) : null);

    /// <summary>
    /// Address and city are joined with a comma, and the city is skipped when the address already
    /// contains it. The phone follows.
    /// </summary>
    static string? ClinicContact(ClinicSettings c) => Join("  ·  ",
        Join(", ", c.Address, AlreadyIn(c.Address, c.City) ? null : c.City),
        Has(c.Phone) ? "Tel. " + Text(c.Phone) : null);

    /// <summary>
    /// Las clínicas suelen registrar la dirección con la ciudad al final. Si
    /// la dirección ya dice la ciudad, no se repite.
    /// </summary>
    static bool AlreadyIn(string? address, string? city) =>
        Has(address) && Has(city) && Fold(address!).Contains(Fold(city!), StringComparison.Ordinal);

    /// <summary>
    /// Clinic name, record number and, when given, the document number; ComposeRecord passes null.
    /// </summary>
    static string? FooterLine(ClinicSettings c, PatientRecord p, string? number) =>
        Join("  ·  ", ClinicName(c), Has(p.RecordNumber) ? "HC N.° " + Text(p.RecordNumber) : null, number);

    /// <summary>
    /// The RaldaRix mark is appended only when the design enables it; a null design uses the
    /// default.
    /// </summary>
    static string PrintedLine(DateTime at, string? by, PdfDesign? design) =>
        "Impreso el " + Stamp(at) + (Has(by) ? " por " + Text(by) : "")
        + ((design ?? PdfDesign.Default).ShowBrandMark ? "  ·  RaldaRix" : "");

    /// <summary>
    /// A blank signature gives no lines, so only the rule and caption are drawn.
    /// </summary>
    static List<string> SignerLines(string? signature) =>
        Has(signature) ? [Text(signature!)!] : [];

    /// <summary>
    /// Every value not listed falls to Teleconsulta.
    /// </summary>
    public static string KindLabel(EncounterKind kind) => kind switch
    {
        EncounterKind.Presencial => "Presencial",
        EncounterKind.Consulta => "Consulta",
        EncounterKind.Control => "Control",
        EncounterKind.Urgencia => "Urgencia",
        EncounterKind.Procedimiento => "Procedimiento",
        _ => "Teleconsulta",
    };

    /// <summary>
    /// Every value other than Definitivo and Repetido reads as Presuntivo.
    /// </summary>
    public static string TypeLabel(DiagnosisType type) => type switch
    {
        DiagnosisType.Definitivo => "Definitivo (D)",
        DiagnosisType.Repetido => "Repetido (R)",
        _ => "Presuntivo (P)",
    };

    /// <summary>
    /// The value is trimmed and upper-cased, so m or " F " match. Anything else, null included,
    /// gives a dash.
    /// </summary>
    static string SexLabel(string? sex) => sex?.Trim().ToUpperInvariant() switch
    {
        "M" => "Masculino",
        "F" => "Femenino",
        _ => "—",
    };

    /// <summary>
    /// Day/month/year and 24-hour time, with invariant digits and separators.
    /// </summary>
    static string Stamp(DateTime at) => at.ToString("dd/MM/yyyy HH:mm", Inv);

    /// <summary>
    /// Weekday, day, month and year with es-PE names, capitalised at the start.
    /// </summary>
    static string LongDate(DateOnly d) => Capital(d.ToString("dddd d 'de' MMMM 'de' yyyy", Pe));

    static string Num(decimal v) => v.ToString("0.#", Pe);

    /// <summary>
    /// Singular only for exactly 1: 1 atención, 0 documentos, 3 documentos.
    /// </summary>
    static string Count(int n, string one, string many) => n.ToString(Inv) + " " + (n == 1 ? one : many);

    /// <summary>
    /// Capitalises the first character with es-PE and leaves the rest as it is.
    /// </summary>
    static string Capital(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Pe) + s[1..];

    static string Sentence(string s)
    {
        // Empty stays empty; otherwise a period is added unless the text already ends in a period,
        // an exclamation mark or a question mark.
        if (s.Length == 0) return s;
        char last = s[^1];
        return ".!?".Contains(last) ? s : s + ".";
    }

    /// <summary>
    /// Null, empty and whitespace-only strings all count as missing.
    /// </summary>
    static bool Has(string? s) => !string.IsNullOrWhiteSpace(s);

    static string Dash(string? s) => Has(s) ? Text(s) : "—";

    /// <summary>Texto listo para el papel: una línea limpia de controles, con los saltos conservados.</summary>
    internal static string Text(string? s)
    {
        // Null or all-whitespace gives the empty string. Otherwise CRLF and lone CR become \n,
        // tabs and other control characters become spaces, and the result is trimmed: a\tb\r\nc
        // gives a b\nc.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var sb = new StringBuilder(s.Length);
        var lines = s.Replace("\r\n", "\n").Replace('\r', '\n');
        for (var i = 0; i < lines.Length; i++)
        {
            char c = lines[i];
            // The newline test comes first because \n is itself a control character and would
            // otherwise become a space.
            sb.Append(c == '\n' ? '\n' : c == '\t' || char.IsControl(c) ? ' ' : c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Decomposes to NFD, drops combining marks and lower-cases, so Cañete and CAÑETE both fold to
    /// canete. Used only for comparisons; the folded text is not printed.
    /// </summary>
    static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Blank parts are dropped and the rest cleaned with Text. The result is null when nothing
    /// remains, which callers use to leave a line out.
    /// </summary>
    static string? Join(string separator, params string?[] parts)
    {
        var clean = parts.Where(Has).Select(Text).ToList();
        return clean.Count == 0 ? null : string.Join(separator, clean);
    }

    static string FileSafe(string? s)
    {
        // AT-0001/2 becomes AT-00012, and accented letters are removed as non-ASCII. An empty
        // result becomes sin-numero.
        var safe = new string((s ?? "").Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-').ToArray());
        return safe.Length > 0 ? safe : "sin-numero";
    }

    /// <summary>
    /// One PNG per page; a dpi below 18 or above 300 is clamped to that range.
    /// </summary>
    static IReadOnlyList<byte[]> Images(QuestPDF.Infrastructure.IDocument doc, int dpi) =>
        doc.GenerateImages(new QuestPDF.Infrastructure.ImageGenerationSettings
        {
            ImageFormat = QuestPDF.Infrastructure.ImageFormat.Png,
            RasterDpi = Math.Clamp(dpi, 18, 300),
        }).ToList();

    /// <summary>
    /// Any paper other than A5 is treated as A4. Side margins are 26 pt on A5 and 36 on A4.
    /// </summary>
    static (float W, float H, float M) Geometry(PaperFormat paper) => paper == PaperFormat.A5
        ? (QuestPDF.Helpers.PageSizes.A5.Width, QuestPDF.Helpers.PageSizes.A5.Height, 26)
        : (QuestPDF.Helpers.PageSizes.A4.Width, QuestPDF.Helpers.PageSizes.A4.Height, 36);

    // ── Composición compartida ──────────────────────────────────────────────

    internal sealed record Cell(string Label, string Value, string? Unit = null, float Weight = 1f)
    {
        /// <summary>Valor y unidad juntos, como salen en el cajetín y en imagen.</summary>
        public string Text => Unit is null ? Value : Value + " " + Unit;

        /// <summary>Renglón de texto plano: «Etiqueta: valor unidad».</summary>
        public string Line => Label + ": " + Text;
    }

    /// <summary>Una sección de la ficha: etiqueta y contenido mixto.</summary>
    internal sealed record FormRow(string Label, IReadOnlyList<Part> Parts)
    {
        /// <summary>La fila en texto plano: etiqueta y bloques, uno por línea.</summary>
        public IEnumerable<string> Lines()
        {
            // A row made of one unlabelled text part collapses to Label: text on one line. Any
            // other row puts the label on its own line, followed by each part's lines.
            var lines = Parts.SelectMany(p => p.Lines()).ToList();
            return Parts is [TextPart { Lead: null }]
                ? [$"{Label}: {lines[0]}"]
                : [Label, .. lines];
        }
    }

    /// <summary>
    /// Each subtype pairs with a case in DrawPart, which draws what Lines writes.
    /// </summary>
    internal abstract record Part
    {
        /// <summary>La parte en texto plano, en el mismo orden de lectura con que sale en el papel.</summary>
        public abstract IEnumerable<string> Lines();
    }

    /// <summary>Prosa, con un rótulo opcional delante.</summary>
    internal sealed record TextPart(string Text, string? Lead = null, bool Strong = false, bool Small = false) : Part
    {
        /// <summary>
        /// One line, with the lead and a colon in front when there is one.
        /// </summary>
        public override IEnumerable<string> Lines() => [Lead is null ? Text : Lead + ": " + Text];
    }

    internal sealed record CellsPart(IReadOnlyList<Cell> Cells, int PerRow) : Part
    {
        /// <summary>
        /// One line per cell in the form Label: value unit, in list order.
        /// </summary>
        public override IEnumerable<string> Lines() => Cells.Select(c => c.Line);
    }

    internal sealed record DxPart(string Code, string Text, string Type) : Part
    {
        /// <summary>
        /// Trim removes the leading space when the code is empty.
        /// </summary>
        public override IEnumerable<string> Lines() => [$"{Code} {Text} · {Type}".Trim()];
    }

    internal sealed record RxPart(string Head, string Tail, string Quantity, string Detail) : Part
    {
        /// <summary>
        /// Head and form, then quantity, then detail, in the order they are drawn.
        /// </summary>
        public override IEnumerable<string> Lines() => [Head + "  ·  " + Tail, "Cantidad: " + Quantity, Detail];
    }

    internal sealed record ListPart(string? Title, IReadOnlyList<string> Items, bool Boxes = false) : Part
    {
        /// <summary>
        /// Checkbox items print as [ ] and bullet items as •, after the title when there is one.
        /// </summary>
        public override IEnumerable<string> Lines() =>
            (Title is null ? [] : new[] { Title }).Concat(Items.Select(i => (Boxes ? "[ ] " : "• ") + i));
    }

    internal sealed record NotePart(string Meta, string Text) : Part
    {
        public override IEnumerable<string> Lines() => [Meta, Text];
    }

    /// <summary>
    /// An episode in the full record. Annulled holds the annulment line or null, and Rows holds
    /// compact sections.
    /// </summary>
    internal sealed record Episode(string Number, string Meta, string? Professional, string? Annulled,
        IReadOnlyList<FormRow> Rows, bool Sensitive = false);

    internal sealed record IndexRow(string Date, string Kind, string Title, string Signed, string Code)
    {
        /// <summary>
        /// The same five columns as the table, joined with middle dots.
        /// </summary>
        public string Line => $"{Date} · {Kind} · {Title} · {Signed} · {Code}";
    }

    /// <summary>La página en términos de datos: todo lo que dibuja está aquí.</summary>
    internal sealed record Sheet
    {
        public required PaperFormat Paper { get; init; }
        public required string MetadataTitle { get; init; }

        public required string Clinic { get; init; }
        public string? ClinicLine1 { get; init; }
        public string? ClinicLine2 { get; init; }
        public required string Title { get; init; }
        public required string Number { get; init; }
        public string? DateLine { get; init; }
        public string? Flag { get; init; }
        /// <summary>
        /// Null means no watermark and no background layer on the page.
        /// </summary>
        public string? Watermark { get; init; }
        public string? Notice { get; init; }

        /// <summary>Rótulo de la filiación: «Paciente» en el papel de prestación, «Apellidos y nombres» en la ficha.</summary>
        public string PatientLabel { get; init; } = "Paciente";
        public required string PatientName { get; init; }
        public IReadOnlyList<Cell> PatientCells { get; init; } = [];
        public IReadOnlyList<Cell> AttentionCells { get; init; } = [];

        /// <summary>Datos de filiación completos (la ficha).</summary>
        public IReadOnlyList<Cell> Filiation { get; init; } = [];

        /// <summary>
        /// Null means no allergy box; the composers always set it from AllergyOf.
        /// </summary>
        public (string Text, bool Alert)? Allergy { get; init; }

        /// <summary>Título que abre las filas sueltas; la historia lo imprime como una sección más.</summary>
        public string? RowsTitle { get; init; }
        public IReadOnlyList<FormRow> Rows { get; init; } = [];

        public string? EpisodesTitle { get; init; }
        /// <summary>Atenciones de la historia: null deja el papel sin sección de atenciones.</summary>
        public IReadOnlyList<Episode>? Episodes { get; init; }

        public string? IndexTitle { get; init; }
        /// <summary>Índice cronológico: null deja el papel sin el apartado.</summary>
        public IReadOnlyList<IndexRow>? Index { get; init; }

        public IReadOnlyList<string> Closing { get; init; } = [];
        public IReadOnlyList<string> Signer { get; init; } = [];
        public string SignCaption { get; init; } = SignatureCaption;
        public required string FooterLine { get; init; }
        public required string PrintedLine { get; init; }

        /// <summary>Tipografía y rótulos más ceñidos, para la historia completa.</summary>
        public bool Compact { get; init; }

        /// <summary>
        /// Texto de cada línea del papel, en el mismo orden en que se dibuja:
        /// la cabecera, la filiación y las filas. La previsualización se arma
        /// con estas líneas.
        /// </summary>
        public IReadOnlyList<string> Lines()
        {
            var lines = new List<string> { Clinic };
            if (ClinicLine1 is not null) lines.Add(ClinicLine1);
            if (ClinicLine2 is not null) lines.Add(ClinicLine2);
            lines.Add(Title);
            lines.Add(Number);
            if (DateLine is not null) lines.Add(DateLine);
            if (Flag is not null) lines.Add(Flag);
            // The watermark word is listed as well, so the text shows BORRADOR or ANULADA.
            if (Watermark is not null) lines.Add(Watermark);
            if (Notice is not null) lines.Add(Notice);

            // The default Paciente label gives the bare name; any other label is prefixed, as in
            // Apellidos y nombres: name.
            lines.Add(PatientLabel == "Paciente" ? PatientName : PatientLabel + ": " + PatientName);
            lines.AddRange(PatientCells.Select(c => c.Line));
            lines.AddRange(AttentionCells.Select(c => c.Line));
            lines.AddRange(Filiation.Select(c => c.Line));
            if (Allergy is { } allergy) lines.Add("ALERGIAS: " + allergy.Text);

            // The rows title is listed only when rows exist, matching Body.
            if (RowsTitle is not null && Rows.Count > 0) lines.Add(RowsTitle);
            lines.AddRange(Rows.SelectMany(r => r.Lines()));

            if (Episodes is not null)
            {
                if (EpisodesTitle is not null) lines.Add(EpisodesTitle);
                foreach (var ep in Episodes)
                {
                    lines.Add(ep.Number + " · " + ep.Meta);
                    if (ep.Sensitive) lines.Add(SensitiveFlag);
                    if (ep.Professional is not null) lines.Add(ep.Professional);
                    if (ep.Annulled is not null) lines.Add(ep.Annulled);
                    lines.AddRange(ep.Rows.SelectMany(r => r.Lines()));
                }
            }

            // An empty index lists neither title nor rows, matching Body.
            if (Index is { Count: > 0 })
            {
                if (IndexTitle is not null) lines.Add(IndexTitle);
                lines.AddRange(Index.Select(i => i.Line));
            }

            lines.AddRange(Closing);
            lines.AddRange(Signer);
            // The caption is always listed, even with no signer lines.
            lines.Add(SignCaption);
            lines.Add(FooterLine);
            lines.Add(PrintedLine);
            return lines;
        }
    }

    /// <summary>
    /// Drawing context for one document: palette, logo, paper and compact flag, with sizes and
    /// colours derived from them on each access.
    /// </summary>
    sealed class Cx
    {
        public required PdfPalette P { get; init; }
        public required LogoImage? Logo { get; init; }
        public required PaperFormat Paper { get; init; }
        public required bool Compact { get; init; }

        public bool Small => Paper == PaperFormat.A5;
        public float W => Geometry(Paper).W;
        public float H => Geometry(Paper).H;
        public float M => Geometry(Paper).M;
        public float Mt => Small ? 22 : 28;
        public float Usable => W - 2 * M;

        /// <summary>
        /// Scales a base size by 0.9 on A5 and 0.92 in compact mode: F(9) is 8.1 on A5, 8.28 on
        /// compact A4 and 7.452 on compact A5.
        /// </summary>
        public float F(float pt) => pt * (Small ? 0.9f : 1f) * (Compact ? 0.92f : 1f);

        /// <summary>
        /// Width of the right-hand strip that the footer and closing keep empty for the signature
        /// corner.
        /// </summary>
        public float Reserved => Small ? 172 : 216;

        public float LabelWidth => Small ? 74 : Compact ? 104 : 98;

        /// <summary>
        /// Monochrome swaps each colour role for black or a grey; alert becomes black, the same as
        /// ink.
        /// </summary>
        public string Ink => P.Mono ? "#000000" : "#0F172A";
        public string Body => P.Mono ? "#111111" : "#1E293B";
        public string Muted => P.Mono ? "#4B4B4B" : "#5B6B80";
        public string Hair => P.Mono ? "#C4C4C4" : "#DDE3EA";
        public string Rule => P.Mono ? "#8C8C8C" : "#B6C0CC";
        public string Wash => P.Mono ? "#F4F4F4" : "#F6F8FA";
        public string Accent => P.Accent;
        public string Alert => P.Mono ? "#000000" : "#B42318";
        public string AlertWash => P.Mono ? White : "#FEF3F2";

        /// <summary>
        /// Monochrome uses the gray version of the logo. Without a logo the result is null, and
        /// Letterhead skips the logo.
        /// </summary>
        public byte[]? LogoPng => Logo is null ? null : P.Mono ? Logo.Gray : Logo.Png;
    }
}
