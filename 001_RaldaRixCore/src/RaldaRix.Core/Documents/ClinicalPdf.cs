using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

/// <summary>
/// Reproduce los PDFs de las plantillas NUEVO MODELO: mismo layout, tipografía (Lato), colores,
/// bloques y datos fijos. Los datos REALES vienen de Prescription/SickLeave; el emisor y el
/// membrete operan con fallback genérico (editables luego vía la conf "Formato de PDF").
/// La firma queda como un ÁREA reservada (<see cref="SignatureRect"/>) para el firmador.
/// </summary>
public static partial class ClinicalPdf
{
    /// <summary>
    /// The es-PE culture is used for month names and casing. Inv is used for numbers that end up in
    /// markup.
    /// </summary>
    static readonly System.Globalization.CultureInfo Pe = System.Globalization.CultureInfo.GetCultureInfo("es-PE");
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Caja de firma visible (170 × 62 pt); en ticket ocupa todo el ancho útil.
    const float SigBoxWidth = 170f, SigBoxHeight = 62;

    public const string PrescriptionTitle = "RECETA MÉDICA";
    public const string SickLeaveTitle = "CERTIFICADO DE DESCANSO MÉDICO";

    // Línea de modalidad (a medida): presencial NO lleva línea; teleconsulta agrega ésta.
    public const string TeleconsultLine = "Atención por teleconsulta";

    /// <summary>Texto de teleconsulta o null si la atención es presencial.</summary>
    internal static string? ModalityLine(AttentionMode? mode) =>
        mode == AttentionMode.Teleconsulta ? TeleconsultLine : null;
    /// <summary>
    /// Fixed sample date, so the preview thumbnails come out the same on every render.
    /// </summary>
    static readonly DateTime SampleIssued = new(2026, 10, 7, 10, 30, 0);
    static readonly Establishment SampleEstablishment = new(
        "CLÍNICA DE EJEMPLO", "20000000001", "00000001", "Jr. Ejemplo 123, Huánuco", "(062) 000000");
    static readonly Prescriber SamplePrescriber = new(
        "DRA. NOMBRE DE EJEMPLO", "000000", "00000", "Medicina Familiar", "Médico Cirujano", "CMP");

    // Depuración (no usada en producción): dibuja el área de firma reservada como overlay
    // sobre el PDF, para contrastarla con las coordenadas que debe usar el firmador.
    internal static bool DebugSignatureRect;

    /// <summary>
    /// Área de firma reservada (X1,Y1,X2,Y2, coordenadas PDF: origen abajo-izquierda): caja derecha
    /// de 170 × 62 pt sobre el margen inferior; en ticket, todo el ancho útil. Es la MISMA
    /// geometría que usa el dibujo → un firmador PAdES visible posiciona aquí.
    /// </summary>
    public static float[] SignatureRect(bool isPrescription, PdfDesign? design = null)
    {
        var c = Ctx.Create(design ?? PdfDesign.Default, SampleEstablishment, isPrescription, false);
        // These are PDF coordinates with the origin at the bottom-left, starting at the bottom
        // margin Mb. For example, with W = 420 and M = 30 the box spans x 220..390. The
        // establishment here is the sample one, so the rect would drift from the drawn box if Ctx
        // geometry depended on establishment data.
        return c.Ticket
            ? new[] { c.M, c.Mb, c.W - c.M, c.Mb + SigBoxHeight }
            : new[] { c.W - c.M - SigBoxWidth, c.Mb, c.W - c.M, c.Mb + SigBoxHeight };
    }

    /// <summary>Formato de papel para una plantilla: el escogido en <see cref="PdfDesign.Paper"/>
    /// (A4/A5/Ticket) o, si es <see cref="PaperFormat.Auto"/>, A5 para recetas y A4 para certificados (lo de ANTES).</summary>
    public static PaperFormat PaperFor(bool isPrescription, PdfDesign? design = null)
        => (design ?? PdfDesign.Default).Paper is not PaperFormat.Auto and var p
            ? p : isPrescription ? PaperFormat.A5 : PaperFormat.A4;

    /// <summary>Color de ACENTO para <see cref="PdfStyle.Clasico"/>. Derivación: un <b>acento hex explícito</b>
    /// (<see cref="PdfDesign.AccentHex"/>) GANA sobre todo → el selector «Color» de la plantilla gobierna
    /// el Clásico. Sin él: dominante del LOGO del cliente → si no, el acento del estilo.
    /// En todos los casos con contraste AA ≥ 4,5:1.</summary>
    public static string AccentFor(PdfDesign design)
        => PdfColor.TryParse(design.AccentHex, out _)
            ? PdfColor.EnsureContrast(PdfColor.Normalize(design.AccentHex)!, 4.5)
            : LogoImage.From(design.Logo)?.Dominant is { } d ? PdfColor.EnsureContrast(d, 4.5)
            : PdfColor.EnsureContrast(PdfStyles.Info(design.Style).Accent, 4.5);

    /// <summary>¿El logo procesado es usable? True si se pudo cargar como imagen de logo.</summary>
    public static bool IsUsableLogo(byte[] logo) => LogoImage.From(logo) is not null;

    public static byte[] Render(Prescription rx, string? verificationBaseUrl, PdfDesign? design = null)
        => BuildPrescription(rx, verificationBaseUrl, design ?? PdfDesign.Default, false).GeneratePdf();
    public static byte[] Render(SickLeave sl, string? verificationBaseUrl, PdfDesign? design = null)
        => BuildSickLeave(sl, verificationBaseUrl, design ?? PdfDesign.Default, false).GeneratePdf();

    /// <summary>Páginas PNG del mismo documento (vista previa integrada). Misma geometría que el PDF.</summary>
    public static IReadOnlyList<byte[]> RenderImages(Prescription rx, string? verificationBaseUrl, PdfDesign? design = null, int dpi = 96)
        => BuildPrescription(rx, verificationBaseUrl, design ?? PdfDesign.Default, true).GenerateImages(ImageSettings(dpi)).ToList();

    public static IReadOnlyList<byte[]> RenderImages(SickLeave sl, string? verificationBaseUrl, PdfDesign? design = null, int dpi = 96)
        => BuildSickLeave(sl, verificationBaseUrl, design ?? PdfDesign.Default, true).GenerateImages(ImageSettings(dpi)).ToList();

    static QuestPDF.Infrastructure.ImageGenerationSettings ImageSettings(int dpi)
        => new() { ImageFormat = QuestPDF.Infrastructure.ImageFormat.Png, RasterDpi = Math.Clamp(dpi, 18, 300) };

    /// <summary>Miniatura PNG (1ª página) de una plantilla con el DISEÑO GUARDADO y datos de MUESTRA
    /// (consultorio y médico de ejemplo si no se dan unos con nombre). Para el selector de la pestaña
    /// «Recetas y certificados»: ver cómo queda el PDF antes de activarla.</summary>
    public static byte[] RenderPreviewPng(PdfDesign design, bool prescription, int dpi = 72,
        Establishment? establishment = null, Prescriber? prescriber = null)
    {
        // A null or empty-named establishment or prescriber falls back to the sample one, so the
        // preview never shows blank issuer fields.
        var est = establishment is { Name.Length: > 0 } ? establishment : SampleEstablishment;
        var doc = prescriber is { FullName.Length: > 0 } ? prescriber : SamplePrescriber;
        var doc2 = prescription
            ? BuildPrescription(SamplePrescription(est, doc), "https://verificacion.example", design, true)
            : BuildSickLeave(SampleSickLeave(est, doc), "https://verificacion.example", design, true);
        // Only the first page is kept for the thumbnail.
        return doc2.GenerateImages(ImageSettings(dpi)).First();
    }

    internal static Prescription SamplePrescription(Establishment? est = null, Prescriber? doc = null) => new()
    {
        VerificationId = "EJEMP-L0000",
        Prescriber = doc ?? SamplePrescriber, Establishment = est ?? SampleEstablishment,
        Patient = new Patient("PACIENTE DE EJEMPLO", "DNI", "00000000", 34, "F"),
        DiagnosisCie10 = "J06.9", DiagnosisText = "Infección aguda de las vías respiratorias superiores",
        Items = new List<PrescriptionItem>
        {
            new("Paracetamol", "500 mg", "Tableta", "15 tabletas", "1 tableta", "cada 8 horas", "5 días", "Vía oral"),
            new("Loratadina", "10 mg", "Tableta", "5 tabletas", "1 tableta", "cada 24 horas", "5 días", "Vía oral"),
        },
        Instructions = "Abundantes líquidos. Regresar si presenta fiebre mayor de 39 °C por más de 48 horas.",
        IssuedAt = SampleIssued, Place = "Huánuco",
    };

    internal static SickLeave SampleSickLeave(Establishment? est = null, Prescriber? doc = null) => new()
    {
        VerificationId = "EJEMP-L0000", Prescriber = doc ?? SamplePrescriber, Establishment = est ?? SampleEstablishment,
        Patient = new Patient("PACIENTE DE EJEMPLO", "DNI", "00000000", 34, "F"),
        From = new DateOnly(2026, 10, 7), To = new DateOnly(2026, 10, 9),
        DiagnosisCie10 = "J06.9", DiagnosisText = "Infección aguda de las vías respiratorias superiores",
        Observations = "Reposo relativo en domicilio.",
        IssuedAt = SampleIssued, Place = "Huánuco",
    };

    static IDocument BuildPrescription(Prescription rx, string? baseUrl, PdfDesign design, bool preview)
    {
        var ctx = Ctx.Create(design, rx.Establishment, true, preview);
        // Atención a medida: presencial NO lleva línea; teleconsulta = «Atención por teleconsulta».
        var mod = ModalityLine(rx.Attention);
        // Each item counts as one line. A patient name over 40 chars, instructions over 160 chars
        // and a teleconsult line each add one more.
        int lines = rx.Items.Count + (rx.Patient.FullName.Length > 40 ? 1 : 0)
            + ((rx.Instructions?.Length ?? 0) > 160 ? 1 : 0) + (mod is not null ? 1 : 0);
        // Small sheets compact at lower counts. On a non-small sheet, 4..6 lines give 0.9 and 7 or
        // more give 0.84. On a small sheet, 3..4 give 0.9 and 5 or more give 0.84.
        ctx.Density = lines >= (ctx.Small ? 5 : 7) ? 0.84f : lines >= (ctx.Small ? 3 : 4) ? 0.9f : 1f;
        // Without a place the line starts directly with the date. Validity is IssuedAt plus
        // ValidDays.
        var meta = $"{(rx.Place is null ? "" : rx.Place + ", ")}{rx.IssuedAt:dd/MM/yyyy} · Válida hasta {rx.IssuedAt.AddDays(rx.ValidDays):dd/MM/yyyy}";
        var di = new DocInfo(PrescriptionTitle, rx.VerificationId, rx.Prescriber, VerificationIds.Url(baseUrl, rx.VerificationId), meta, false, rx.IssuedAt, rx.Place, mod);
        // Ticket: el cuerpo es a medida (flujo compacto), no la columna de las hojas A4/A5.
        if (ctx.Ticket) return Ticket.Prescription(ctx, di, rx);
        return Build(ctx, di, col => ctx.Kit.PrescriptionBody(col, ctx, rx));
    }

    static IDocument BuildSickLeave(SickLeave sl, string? baseUrl, PdfDesign design, bool preview)
    {
        var ctx = Ctx.Create(design, sl.Establishment, false, preview);
        var mod = ModalityLine(sl.Attention);
        if (ctx.Small) // hoja chica: con mucho texto variable se compacta la densidad
        {
            // The modality line is counted as a flat 40 chars. Only sheets flagged Small are
            // compacted, to 0.86, once the total passes 170.
            int chars = (sl.Observations?.Length ?? 0) + (sl.DiagnosisText?.Length ?? 0) + sl.Patient.FullName.Length + sl.Prescriber.FullName.Length + (mod is null ? 0 : 40);
            if (chars > 170) ctx.Density = 0.86f;
        }
        // Without a place the text reads «Emitido el …». The month name comes from the es-PE
        // culture.
        var meta = (sl.Place is null ? "Emitido el " : sl.Place + ", ")
            + sl.IssuedAt.ToString("dd 'de' MMMM 'de' yyyy", Pe);
        var di = new DocInfo(SickLeaveTitle, sl.VerificationId, sl.Prescriber, VerificationIds.Url(baseUrl, sl.VerificationId), meta, true, sl.IssuedAt, sl.Place, mod);
        if (ctx.Ticket) return Ticket.SickLeave(ctx, di, sl);
        return Build(ctx, di, col => ctx.Kit.SickLeaveBody(col, ctx, sl, di));
    }

    static IDocument Build(Ctx c, DocInfo d, Action<ColumnDescriptor> body)
    {
        return QuestPDF.Fluent.Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(c.W, c.H, QuestPDF.Infrastructure.Unit.Point);
                // Only the bottom margin is set on the page, and it is the Mb the signature rect
                // starts from. Horizontal insets are applied as padding on the content and footer
                // instead.
                page.MarginHorizontal(0f); page.MarginTop(0f); page.MarginBottom(c.Mb);
                page.PageColor(QuestPDF.Helpers.Colors.White);
                page.DefaultTextStyle(t => t.FontSize(c.F(9f))
                    .FontFamily("Lato")
                    .FontColor(c.P.Ink));

                // Fondo: marca de agua y decoración de la variante. Encima, el emisor; abajo, el pie.
                page.Background().Layers(l =>
                {
                    // QuestPDF needs exactly one primary layer. Later layers draw over earlier
                    // ones, so the variant decoration sits above the watermark.
                    l.PrimaryLayer();
                    Watermark(l, c);
                    c.Kit.Decor(l, c, d);
                });
                page.Header().Element(e => c.Kit.Header(e, c, d));

                page.Content()
                    .PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M)
                    .PaddingVertical(c.Kit.ContentPad(c))
                    .Column(body);

                page.Footer().PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M)
                    .Element(e => Footer(e, c, d));
                if (DebugSignatureRect)
                    page.Foreground().Element(e => SigRectOverlay(e, c));
            });
        }).WithMetadata(new DocumentMetadata
        {
            Title = d.Title, Creator = "RaldaRix", Producer = "RaldaRix",
        });
    }

    /// <summary>Caja de depuración del área de firma reservada (rojo). Solo con DebugSignatureRect.</summary>
    static void SigRectOverlay(QuestPDF.Infrastructure.IContainer x, Ctx c)
    {
        var r = SignatureRect(c.IsPrescription, c.D);
        // The overlay goes from the bottom-left corner and turns the rect into paddings plus a
        // size, so it can be compared directly with SignatureRect.
        x.AlignLeft().AlignBottom().PaddingLeft(r[0]).PaddingBottom(r[1])
            .Width(r[2] - r[0]).Height(r[3] - r[1]).Border(1.2f).BorderColor("#E11D48"); // rojo
    }

    /// <summary>
    /// Marca de agua centrada en la página: con la marca activa y un logo, el logo atenuado
    /// (hasta 58 % del ancho y 38 % del alto, sin deformarlo); si no, el emblema de la variante.
    /// </summary>
    static void Watermark(QuestPDF.Fluent.LayersDescriptor l, Ctx c)
    {
        if (c.D.ShowWatermark && c.Logo is { } logo)
        {
            float maxW = c.W * 0.58f, maxH = c.H * 0.38f;
            var ar = logo.Aspect;
            // The fit keeps the logo's proportions, with Aspect taken as width over height. For a
            // 600 × 800 page the limits are 348 × 304. With aspect 1, the first pass gives 348 ×
            // 348. That is too tall, so it becomes 304 × 304.
            float w = maxW, h = (float)(w / ar);
            if (h > maxH) { h = maxH; w = (float)(h * ar); }
            l.Layer().AlignCenter().AlignMiddle()
                .Width(w).Height(h).Image(c.LogoFaded).FitArea();
            return;
        }
        // Sin logo: el emblema de la variante. Con la marca apagada y sin emblema fijo (AlwaysEmblem=false), NADA.
        if (!c.D.ShowWatermark && !c.Kit.AlwaysEmblem(c)) return;
        var em = c.Kit.Emblem(c);
        if (em is null) return;
        var (w0, h0) = em.Size;
        // Both width and height scale with page width, so the emblem keeps its shape on any paper.
        // Only the vertical offset is a fraction of page height.
        l.Layer().AlignCenter().AlignMiddle().TranslateY(em.OffsetY * c.H).Width(w0 * c.W).Height(h0 * c.W).Svg(em.Svg);
    }

    /// <summary>
    /// Any value other than Left or Right centres.
    /// </summary>
    static IContainer Align(this IContainer x, HA a) => a switch
    {
        HA.Left => x.AlignLeft(),
        HA.Right => x.AlignRight(),
        _ => x.AlignCenter(),
    };

    static void AlignText(QuestPDF.Fluent.TextBlockDescriptor t, HA a)
    {
        if (a == HA.Left) t.AlignLeft();
        else if (a == HA.Right) t.AlignRight();
        else t.AlignCenter();
    }
    // Números para SVG: siempre invariantes (la coma decimal de es-PE rompería el markup).
    static string F2(float v) => v.ToString("0.##", Inv);

    static T Apply<T>(this T t, Look l) where T : QuestPDF.Fluent.TextSpanDescriptor
    {
        t.FontSize(l.Size).FontColor(l.Color);
        // Zero means no letter spacing call at all.
        if (l.Spacing != 0) t.LetterSpacing(l.Spacing); // espaciado parametrizable
        // Weights 4, 1 and any unlisted value render as normal.
        switch (l.Weight) // peso calibrado por plantilla (centenas CSS: 2 = 200 … 9 = 900)
        {
            case 2: t.ExtraLight(); break;
            case 3: t.Light(); break;
            case 5: t.Medium(); break;
            case 6: t.SemiBold(); break;
            case 7: t.Bold(); break;
            case 8: t.ExtraBold(); break;
            case 9: t.Black(); break;
            default: t.NormalWeight(); break;
        }
        return t;
    }

    /// <summary>
    /// Upper-casing uses es-PE so accented letters map by that culture's rules.
    /// </summary>
    static string Up(string s, bool upper)
        => upper ? s.ToUpper(Pe) : s;

    internal static string InWords(int n)
    {
        if (n < 0 || n > 999) return n.ToString(Inv);
        // Units covers 0..29 because Spanish writes those as single words. Tens therefore leaves
        // 0..2 empty, and Tens/Units only serve 30..99. For example, 45 gives «cuarenta y cinco»
        // and 21 gives «veintiún». Values outside 0..999 fall back to invariant digits.
        if (n < 30) return Units[n];
        if (n < 100) return Tens[n / 10] + (n % 10 == 0 ? "" : " y " + Units[n % 10]);
        // Exactly 100 is «cien», but 101..199 use «ciento». For example, 101 gives «ciento un»,
        // built by recursing on the remainder.
        if (n == 100) return "cien";
        return Hundreds[n / 100] + (n % 100 == 0 ? "" : " " + InWords(n % 100));
    }

    /// <summary>Rango de fechas en palabras: «el 07 de octubre de 2026», «del 07 al 09 de octubre de 2026», etc.</summary>
    internal static string RangeText(DateOnly from, DateOnly to)
    {
        const string full = "dd 'de' MMMM 'de' yyyy";
        if (from == to) return "el " + from.ToString(full, Pe);
        // Shared parts are written once. Same month gives «del 07 al 09 de octubre de 2026». Same
        // year gives «del 28 de septiembre al 02 de octubre de 2026». Otherwise both dates are
        // written in full.
        if (from.Year == to.Year && from.Month == to.Month) return $"del {from:dd} al {to.ToString(full, Pe)}";
        var start = from.Year == to.Year ? from.ToString("dd 'de' MMMM", Pe) : from.ToString(full, Pe);
        return "del " + start + " al " + to.ToString(full, Pe);
    }

    static readonly string[] Units = {
        "cero", "un", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve",
        "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete",
        "dieciocho", "diecinueve", "veinte", "veintiún", "veintidós", "veintitrés",
        "veinticuatro", "veinticinco", "veintiséis", "veintisiete", "veintiocho", "veintinueve"
    };
    static readonly string[] Tens = { "", "", "", "treinta", "cuarenta", "cincuenta", "sesenta",
                                      "setenta", "ochenta", "noventa" };
    static readonly string[] Hundreds = { "", "ciento", "doscientos", "trescientos", "cuatrocientos",
                                          "quinientos", "seiscientos", "setecientos", "ochocientos",
                                          "novecientos" };

    // Palabras que no cuentan como parte significativa de un nombre (artículos, razones sociales, títulos).
    static readonly HashSet<string> NameStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "de", "del", "la", "las", "los", "el", "y", "e", "en", "sac", "s.a.c.", "eirl", "e.i.r.l.", "s.a.",
        "srl", "s.r.l.", "consultorio", "clinica", "clínica", "centro", "medico", "médico", "medica", "médica",
        "policlinico", "policlínico", "hospital", "posta", "dr.", "dra.", "doctor", "doctora", "ips", "ipress",
    };

    static ClinicalPdf()
    {
        // The static constructor runs before any member of this class is used, so the license is
        // set before any document is generated.
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    private const string White = "#FFFFFF";

    // Aspa/cruz del emblema de respaldo (viewBox -140..140).
    const string CrossPath =
        "M-48 -132 H48 V-48 H132 V48 H48 V132 H-48 V48 H-132 V-48 H-48 Z";

    static void PageDecor(QuestPDF.Fluent.LayersDescriptor l, Ctx c)
    {
        var p = c.P;
        switch (c.Style)
        {
            case PdfStyle.Clasico: break; // sin decoración de página
            case PdfStyle.Moderno: // banda inferior en degradado
                l.Layer().AlignBottom().Height(4f)
                    .BackgroundLinearGradient(0, [p.Dark, p.Accent, p.Shift]);
                break;
            case PdfStyle.Vibrante: // franja lateral, círculos tenues y banda inferior
                l.Layer().AlignLeft().Width(8f).Background(p.Accent); // franja lateral de acento
                // The circles are centred partly outside the canvas, so only arcs show at the
                // right and bottom edges. Numbers go through F2 to keep the SVG valid.
                l.Layer().Svg(size => $"<svg xmlns='http://www.w3.org/2000/svg' width='{F2(size.Width)}' height='{F2(size.Height)}'>" +
                    $"<circle cx='{F2(size.Width + 30f)}' cy='{F2(size.Height * 0.62f)}' r='{F2(size.Width * 0.22f)}' fill='{p.Accent}' fill-opacity='0.06'/>" +
                    $"<circle cx='{F2(size.Width * 0.08f)}' cy='{F2(size.Height + 20f)}' r='{F2(size.Width * 0.16f)}' fill='{p.Shift}' fill-opacity='0.08'/>" +
                    "</svg>");
                l.Layer().AlignBottom().Height(6f)
                    .BackgroundLinearGradient(0, [p.Accent, p.Shift]);
                break;
            case PdfStyle.Elegante: // filete interior fino y banda inferior
                l.Layer().Padding(c.Small ? 9 : 14)
                    .Border(0.6f).BorderColor(p.Gold);
                l.Layer().AlignBottom().Height(5f).Background(p.Deep);
                break;
        }
    }

    // Emblema de respaldo: el aspa tenue (5 %) con el acento de la paleta, centrada.
    static EmblemArt LegacyEmblem(Ctx c)
        => new($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='-140 -140 280 280'><path d='{CrossPath}' fill='{c.P.Accent}' fill-opacity='0.05'/></svg>", (0.5f, 0.5f), 0f);
}
