using System.Text;
using RaldaRix.Core.Telehealth;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

/// <summary>
/// The patient's <b>consent receipt</b> for a teleconsultation — <i>constancia de
/// consentimiento informado para teleconsulta</i>.
///
/// It describes <b>electronic acceptance</b> and nothing else. It says the patient reviewed the
/// text that follows, marked the boxes asked for and accepted by name and document. No
/// electronic signature goes on it and no code verifies it on-line.
/// </summary>
public static class ConsentPdf
{
    public const string Title = "CONSTANCIA DE CONSENTIMIENTO INFORMADO PARA TELECONSULTA";
    public const string ShortTitle = "CONSTANCIA DE CONSENTIMIENTO";
    public const string Subtitle = "Aceptación electrónica del paciente antes de la teleconsulta por videollamada";
    public const string FileName = "consentimiento.pdf";
    public const string MetadataTitle = "Constancia de consentimiento informado para teleconsulta";
    /// <summary>
    /// DeviceLine closes a receipt that holds the patient's data; BrowserLine closes one made
    /// without it. Lines picks between them with InBrowser.
    /// </summary>
    public const string DeviceLine = "La aceptación fue electrónica, en la página de videollamada de RaldaRix. Esta constancia se generó solo en el equipo del profesional: no pasó por ningún servidor, no tiene código de verificación en línea y no lleva firma electrónica.";
    public const string BrowserLine = "La aceptación fue electrónica, en la página de videollamada de RaldaRix, y quedó guardada en el navegador del profesional con el nombre y el documento del paciente («Descargar constancia» en la videollamada). Este resumen se generó sin esos datos, porque nunca llegan al servidor de RaldaRix, y no tiene código de verificación en línea.";
    public const string BrowserIdentity = "En el navegador del profesional (no llega al servidor)";

    /// <summary>
    /// In .NET format strings "/" is the culture's date separator, so without the invariant culture
    /// "dd/MM/yyyy" could print dots or dashes on some machines.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ------------------------------------------------------------------
    //  The record
    // ------------------------------------------------------------------

    /// <summary>From the received acceptance event and the prescriber's master data.</summary>
    public static ConsentRecord RecordOf(VideoConsentEvidence e, Prescriber prescriber,
        Establishment establishment, string place, DateTime generatedAtLima)
        => new()
        {
            Id = e.Id,
            Prescriber = prescriber,
            Establishment = establishment,
            PatientName = e.PatientName,
            DocumentType = e.DocumentType,
            DocumentNumber = e.DocumentNumber,
            AcceptedAtLima = e.ReceivedAtUtc.ToOffset(Agenda.AgendaTime.PeruOffset).DateTime,
            Channel = e.Channel,
            Boxes = Boxes(e.Teleconsultation, e.PersonalData, e.Documents, e.Reminders),
            TextVersion = e.TextVersion,
            TextSha256 = e.TextSha256,
            Text = e.Text,
            PatientClock = e.PatientClock,
            Place = place,
            GeneratedAtLima = generatedAtLima,
        };

    /// <summary>
    /// The receipt of an acceptance that stayed in the professional's <i>browser</i>: nothing
    /// the patient entered came with it, so the name is absent — and therefore the document.
    /// The two essential boxes are marked, since the acceptance could not be given without them.
    /// </summary>
    public static ConsentRecord RecordOfBrowser(string? id, Prescriber prescriber,
        Establishment establishment, string place, DateTimeOffset receivedUtc,
        bool? documents, bool? reminders, DateTime generatedAtLima)
        => new()
        {
            Id = id,
            Prescriber = prescriber,
            Establishment = establishment,
            AcceptedAtLima = receivedUtc.ToOffset(Agenda.AgendaTime.PeruOffset).DateTime,
            Boxes = Boxes(true, true, documents, reminders),
            TextVersion = VideoConsent.Version,
            Place = place,
            GeneratedAtLima = generatedAtLima,
        };

    /// One box per <see cref="VideoConsent.Items"/> entry; the first two are the required ones.
    private static List<ConsentBox> Boxes(bool? teleconsultation, bool? personalData, bool? documents, bool? reminders)
    {
        // The order here must match VideoConsent.Items, which must hold no more than four entries.
        // state[i] is read by position.
        bool?[] state = [teleconsultation, personalData, documents, reminders];
        // Only the first RequiredItems entries are marked required; the rest are optional.
        return VideoConsent.Items.Select((text, i) => new ConsentBox(text, state[i], i < VideoConsent.RequiredItems)).ToList();
    }

    // ------------------------------------------------------------------
    //  The document
    // ------------------------------------------------------------------

    /// <summary>The paper the design asks for: A5 when it says so, otherwise A4.</summary>
    public static PaperFormat PaperFor(PdfDesign? design) => (design ?? PdfDesign.Default).Paper is PaperFormat.A5 ? PaperFormat.A5 : PaperFormat.A4;

    public static byte[] Render(ConsentRecord record, PdfDesign? design = null)
        => ClinicalPdf.BuildConsent(record, design ?? PdfDesign.Default, false).GeneratePdf();

    /// <summary>The pages as PNG images, at a resolution kept between 18 and 300 dpi.</summary>
    public static IReadOnlyList<byte[]> RenderImages(ConsentRecord record, PdfDesign? design = null, int dpi = 96)
        => ClinicalPdf.BuildConsent(record, design ?? PdfDesign.Default, true)
            .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = Math.Clamp(dpi, 18, 300) })
            .ToList();

    // ------------------------------------------------------------------
    //  Data formats, shared with the document and the copy
    // ------------------------------------------------------------------

    /// <summary>The 16-hex identifier in two groups of eight. An id that is not sixteen long is shown as it is.</summary>
    public static string Number(string id)
    {
        // A null id becomes empty. Trimming and upper-casing happen before the length check, so "
        // 0a1b2c3d4e5f6a7b " becomes "0A1B2C3D-4E5F6A7B".
        string n = (id ?? "").Trim().ToUpperInvariant();
        return n.Length == 16 ? n[..8] + "-" + n[8..] : n;
    }

    /// <summary>The patient, as they identified themselves — or where the record stayed when that did not come along.</summary>
    public static string PatientLine(ConsentRecord r)
        => r.InBrowser ? BrowserIdentity : $"{r.PatientName} · {r.DocumentType} {r.DocumentNumber}";

    /// <summary>The acceptance instant in Peru.</summary>
    public static string AcceptedLine(ConsentRecord r)
        => r.AcceptedAtLima.ToString("dd/MM/yyyy HH:mm:ss", Inv) + " (hora de Lima)";

    /// <summary>Whose clock the instant comes from, and the patient's for information.</summary>
    public static string ClockLine(ConsentRecord r)
        => "Según el reloj del equipo del profesional al recibir la aceptación."
           + (string.IsNullOrWhiteSpace(r.PatientClock) ? "" : " Hora en el equipo del paciente (informativa): " + r.PatientClock.Trim() + ".");

    /// <summary>The version of the text, so what was accepted can be told from its successors.</summary>
    public static string VersionLine(ConsentRecord r)
        => "Texto versión " + r.TextVersion;

    /// <summary>Its digest — lowercase, as <c>openssl dgst -sha256</c> and every checker write it.</summary>
    public static string? HashLine(ConsentRecord r)
        => string.IsNullOrWhiteSpace(r.TextSha256) ? null : "SHA-256 del texto: " + r.TextSha256.ToLowerInvariant();

    /// <summary>Who is in charge of the call — the prescriber's register.</summary>
    public static string ProfessionalLine(ConsentRecord r)
    {
        Prescriber p = r.Prescriber;
        // College and Cmp are shown only when Cmp has non-blank text; otherwise the line is just
        // the full name. Cmp must not be null.
        string reg = p.Cmp.Trim().Length > 0 ? " · " + p.College + " " + p.Cmp.Trim() : "";
        return p.FullName + reg;
    }

    /// <summary>One box as the record marks it — <c>[X]</c> marked, <c>[ ]</c> unmarked, <c>[?]</c> silence.</summary>
    public static string BoxLine(ConsentBox b)
    {
        // null is a third state, distinct from false: the record does not say whether the box was
        // marked.
        string mark = b.Accepted == true ? "[X]" : b.Accepted == false ? "[ ]" : "[?]";
        return $"{mark} {b.Text} — {(b.Required ? "necesaria" : "opcional")} · {BoxState(b)}";
    }

    /// <summary>How the acceptance stood — marked, not marked, or silent.</summary>
    public static string BoxState(ConsentBox b)
        => b.Accepted switch
        {
            true => "aceptada",
            false => "no marcada",
            null => "no consta en este equipo",
        };

    /// <summary>The voice of the document: no authority is claimed for the person who accepted.</summary>
    public static string Statement(ConsentRecord r)
        => r.InBrowser
            ? "El paciente leyó el texto del consentimiento en la página de videollamada de RaldaRix, marcó las casillas indicadas, escribió su nombre y su documento y pulsó «Acepto». La aceptación llegó al navegador del profesional por la misma conexión cifrada de la videollamada; el servidor de RaldaRix no la recibió ni la guardó."
            : "El paciente leyó el texto que se reproduce más abajo en la página de videollamada de RaldaRix, marcó las casillas indicadas, escribió su nombre y su documento y pulsó «Acepto». La aceptación llegó al equipo del profesional por la misma conexión cifrada de la videollamada; el servidor de RaldaRix no la recibió ni la guardó.";

    /// <summary>The generation instant, Lima hour stated.</summary>
    public static string GeneratedLine(ConsentRecord r)
        => "Constancia generada el " + r.GeneratedAtLima.ToString("dd/MM/yyyy HH:mm", Inv) + " (hora de Lima) con RaldaRix";

    /// <summary>
    /// The receipt's lines: the facts, the boxes, the statement, the accepted text line by line,
    /// and the closing notes.
    /// </summary>
    public static IReadOnlyList<string> Lines(ConsentRecord r)
    {
        // This order is the order of the receipt and of PlainText.
        var lines = new List<string>
        {
            Title, Subtitle,
            "N.° " + Number(r.Id),
            r.Establishment.Name,
            ProfessionalLine(r),
            PatientLine(r),
            AcceptedLine(r),
            r.Channel,
            VersionLine(r),
            ClockLine(r),
        };
        // With no digest, the line is left out rather than printed empty.
        string? digest = HashLine(r);
        if (digest is not null)
        {
            lines.Add(digest);
        }
        lines.AddRange(r.Boxes.Select(BoxLine));
        lines.Add(Statement(r));
        // CRLF is folded first so no line keeps a trailing '\r'. Blank lines in the text stay as
        // empty entries, so the paragraph breaks survive.
        if (r.Text is { } text)
        {
            // The accepted text, exactly as shown, line by line.
            lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
        }
        // The closing note must match how the record was built: InBrowser selects the note that
        // says the patient's data is not in this receipt.
        lines.Add(r.InBrowser ? BrowserLine : DeviceLine);
        lines.Add(GeneratedLine(r));
        return lines;
    }

    /// <summary>The accepted text, exactly as shown, line by line (none when it did not come along).</summary>
    public static IReadOnlyList<string> Observed(ConsentRecord r)
        => r.Text is { } text ? text.Replace("\r\n", "\n").Split('\n') : [];

    /// <summary>The receipt as plain text, one line per fact.</summary>
    public static string PlainText(ConsentRecord r)
    {
        var b = new StringBuilder();
        foreach (string line in Lines(r))
        {
            // A literal '\n' rather than AppendLine gives the same bytes on every platform. The
            // result always ends with a newline.
            b.Append(line).Append('\n');
        }
        return b.ToString();
    }
}
