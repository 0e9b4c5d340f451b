/*
 * Builds the per-render context and the overridable design kits used to lay out clinical PDFs:
 * prescriptions and, otherwise, sick-leave certificates. Ctx.Create gathers the design, palette,
 * logo, establishment, paper format and the Kit picked for the style. Page width, margins and font
 * scale then come from the paper and Density, and for non-ticket paper the margins come from that
 * Kit. Kit's virtual hooks supply the default geometry, styling and body layout, mostly by
 * delegating to shared ClinicalPdf helpers. Kits.For returns one shared instance per mapped style
 * and the base Kit for any other style.
 */
using System;
using System.Collections.Generic;
using RaldaRix.Core;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    /// <summary>
    /// Context passed to every drawing helper; all members are init-only except Density, which can
    /// be changed after Create.
    /// </summary>
    private sealed class Ctx
    {
        public required PdfDesign D { get; init; }
        public required PdfPalette P { get; init; }
        public required LogoImage Logo { get; init; }
        public required Establishment E { get; init; }
        public required bool IsPrescription { get; init; }
        public required bool Preview { get; init; }
        public required PaperFormat Paper { get; init; }
        public required Kit Kit { get; init; }
        /// <summary>
        /// Font multiplier applied by F on non-ticket paper; any value below 1 also switches Dense
        /// on.
        /// </summary>
        public float Density { get; set; } = 1f;

        public PdfStyle Style => D.Style;
        public bool Dense => Density < 1f;
        public bool Mono => P.Mono;
        public bool Cert => !IsPrescription;
        public bool Small => Paper == PaperFormat.A5;
        public bool Ticket => PdfStyles.IsTicket(Paper);   // receipt térmico: papel angosto

        /// <summary>
        /// Page width in points; the two ticket papers use fixed widths, and any format other than
        /// A5 or a ticket gets the A4 width.
        /// </summary>
        public float W => Paper switch
        {
            PaperFormat.A5 => PageSizes.A5.Width,
            PaperFormat.Ticket80 => 227f,
            PaperFormat.Ticket58 => 164f,
            _ => PageSizes.A4.Width,
        };
        /// <summary>
        /// Only A5 gets its own height; tickets and every other format return the A4 height here.
        /// </summary>
        public float H => Paper == PaperFormat.A5 ? PageSizes.A5.Height : PageSizes.A4.Height;
        /// <summary>
        /// Tickets use a fixed margin of 10 or 7 points; other papers ask the Kit, whose defaults
        /// read Small and Style back from this same Ctx.
        /// </summary>
        public float M => Ticket ? (Paper == PaperFormat.Ticket80 ? 10f : 7f) : Kit.Margin(this);
        public float Mb => Ticket ? M : Kit.BottomMargin(this);
        public float ExtraLeft => Ticket ? 0f : Kit.ExtraLeft(this);
        /// <summary>
        /// Example: A4 with the base Kit in a non-Vibrante style gives A4 width minus 2×40 minus 0;
        /// Vibrante takes a further 6 points off.
        /// </summary>
        public float Usable => W - 2 * M - ExtraLeft;
        /// <summary>
        /// Scales a nominal point size by paper and, off tickets, by Density; F(10) on A4 at
        /// Density 0.9 gives 0.9×12.2 = 10.98, and on Ticket58 it gives 8 whatever the density.
        /// </summary>
        public float F(float pt) => (Ticket ? 1f : Density) * Paper switch
        {
            PaperFormat.A5 => pt,
            PaperFormat.Ticket80 => pt * 0.92f,
            PaperFormat.Ticket58 => pt * 0.8f,
            _ => pt * 1.22f,
        };

        /// <summary>
        /// Emphasis colour: Elegante and Clasico use the deep tone, Minimal the ink, and every
        /// other style the accent.
        /// </summary>
        public string Strong => Style switch
        {
            PdfStyle.Elegante => P.Deep,
            PdfStyle.Clasico => P.Deep,
            PdfStyle.Minimal => P.Ink,
            _ => P.Accent,
        };

        /// <summary>
        /// Null when there is no logo; in monochrome output the gray variant is chosen instead of
        /// the colour one.
        /// </summary>
        public byte[] LogoPng => Logo is null ? null : (Mono ? Logo.Gray : Logo.Png);
        public byte[] LogoFaded => Logo is null ? null : (Mono ? Logo.FadedGray : Logo.Faded);

        /// <summary>
        /// Density is not set here and keeps its default of 1; the Kit comes from the design's
        /// style through Kits.For.
        /// </summary>
        public static Ctx Create(PdfDesign d, Establishment e, bool isPrescription, bool preview) => new()
        {
            D = d,
            P = new PdfPalette(AccentFor(d), d.Monochrome),
            Logo = LogoImage.From(d.Logo),
            E = e,
            IsPrescription = isPrescription,
            Preview = preview,
            Paper = PaperFor(isPrescription, d),
            Kit = Kits.For(d.Style),
        };
    }

    // Tipo tipográfico como dato.
    private readonly record struct Look(float Size, int Weight, string Color, float Spacing = 0, bool Upper = false);

    // ── Diseños ──

    private class Kit
    {
        /// <summary>
        /// Only reached for non-ticket paper, through Ctx.M and the default BottomMargin: 24 points
        /// on A5, 40 otherwise.
        /// </summary>
        public virtual float Margin(Ctx c) => c.Small ? 24f : 40f;

        // Colchón inferior simétrico al superior.
        public virtual float BottomMargin(Ctx c) => Margin(c);
        /// <summary>
        /// Extra left gutter that Usable subtracts on top of both margins.
        /// </summary>
        public virtual float ExtraLeft(Ctx c) => c.Style == PdfStyle.Vibrante ? 6f : 0f;
        public virtual float ContentPad(Ctx c) => c.F(12f);

        public virtual void Decor(LayersDescriptor l, Ctx c, DocInfo d) => PageDecor(l, c);

        /// <summary>
        /// The base Kit never forces the emblem and draws the legacy emblem art.
        /// </summary>
        public virtual bool AlwaysEmblem(Ctx c) => false;
        public virtual EmblemArt Emblem(Ctx c) => LegacyEmblem(c);

        /// <summary>
        /// The ClinicalPdf qualifier sends the call to the outer static helper rather than to this
        /// Kit's member of the same name.
        /// </summary>
        public virtual void Header(IContainer x, Ctx c, DocInfo d) => ClinicalPdf.Header(x, c, d.Title, d.Id);
        public virtual void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) => PatientBlock(x, c, pt, issued);
        public virtual void Labeled(IContainer x, Ctx c, string label, string text) => ClinicalPdf.Labeled(x, c, label, text);
        public virtual void RxTitle(IContainer x, Ctx c) => ClinicalPdf.RxTitle(x, c);
        public virtual void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) => ClinicalPdf.Item(x, c, idx, it);
        public virtual void Period(IContainer x, Ctx c, SickLeave sl) => PeriodBox(x, c, sl);

        /// <summary>
        /// Calls the virtual hooks rather than the helpers directly, so a subclass that overrides
        /// only Patient or Item still changes this body.
        /// </summary>
        public virtual void PrescriptionBody(ColumnDescriptor col, Ctx c, Prescription rx)
        {
            col.Spacing(c.F(c.Dense ? 5f : 7f));
            col.Item().Element(e => Patient(e, c, rx.Patient, rx.IssuedAt));
            // "(CIE-10)" is added to the label only when a code exists; code and text are joined
            // with a space and trimmed, so a null code and text "Gripe" gives "Gripe".
            if (rx.DiagnosisCie10 is not null || rx.DiagnosisText is not null)
                col.Item().Element(e => Labeled(e, c, rx.DiagnosisCie10 is null ? "Diagnóstico" : "Diagnóstico (CIE-10)",
                    $"{rx.DiagnosisCie10} {rx.DiagnosisText}".Trim()));
            col.Item().PaddingTop(c.F(3f)).Element(e => RxTitle(e, c));
            var n = 1;
            foreach (var it in rx.Items)
            {
                // Copying the counter into idx gives each lambda its own item number instead of
                // the shared variable n.
                var idx = n++;
                col.Item().Element(e => Item(e, c, idx, it));
            }
            if (rx.Instructions is not null)
                col.Item().PaddingTop(c.F(3f)).Element(e => Labeled(e, c, "Indicaciones", rx.Instructions));
        }

        /// <summary>
        /// Fixed order: patient, certification sentence, period, optional diagnosis, optional
        /// observations, closing note.
        /// </summary>
        public virtual void SickLeaveBody(ColumnDescriptor col, Ctx c, SickLeave sl, DocInfo d)
        {
            col.Spacing(c.F(10f));
            col.Item().Element(e => Patient(e, c, sl.Patient, sl.IssuedAt));
            col.Item().PaddingTop(c.F(6f)).Text(t =>
            {
                // Only the Clasico style justifies the certification paragraph.
                if (c.Style == PdfStyle.Clasico) t.Justify();
                t.Span("El médico que suscribe ");
                t.Span("CERTIFICA").Bold().FontColor(c.Strong);
                t.Span(" que el/la paciente arriba identificado(a) ha sido evaluado(a) y requiere descanso médico por el periodo siguiente:");
            });
            col.Item().Element(e => Period(e, c, sl));
            // Unlike the prescription body, the label always mentions CIE-10, even when only free
            // text is given.
            if (sl.DiagnosisCie10 is not null || sl.DiagnosisText is not null)
                col.Item().Element(e => Labeled(e, c, "Diagnóstico (CIE-10)", $"{sl.DiagnosisCie10} {sl.DiagnosisText}".Trim()));
            if (sl.Observations is not null)
                col.Item().Element(e => Labeled(e, c, "Observaciones", sl.Observations));
            col.Item().PaddingTop(c.F(6f)).Text(
                "Se expide el presente a solicitud del interesado para los fines que estime conveniente.")
                .FontSize(c.F(7.5f)).FontColor(c.P.Muted);
        }

        public virtual void FooterRule(IContainer x, Ctx c) => ClinicalPdf.FooterRule(x, c);
        /// <summary>
        /// Only Vibrante wraps the verification row in a soft rounded panel; other styles return
        /// the container unchanged.
        /// </summary>
        public virtual IContainer VerifyRow(IContainer x, Ctx c) => c.Style == PdfStyle.Vibrante
            ? x.Background(c.P.Soft).CornerRadius(10).Padding(c.F(6f)) : x;
        public virtual IContainer QrFrame(IContainer x, Ctx c) => c.Style switch
        {
            PdfStyle.Moderno or PdfStyle.Vibrante => x.Background(White).CornerRadius(6).Border(0.6f).BorderColor(c.P.Line).Padding(2),
            PdfStyle.Elegante => x.Border(0.6f).BorderColor(c.P.Gold).Padding(2),
            _ => x,
        };
        /// <summary>
        /// Minimal and the fallback case use literal hex colours converted through P.C rather than
        /// palette tones.
        /// </summary>
        public virtual IContainer SigBox(IContainer box, Ctx c)
        {
            var P = c.P;
            return c.Style switch
            {
                PdfStyle.Moderno => box.Background(P.Soft).Border(0.7f).BorderColor(P.Line).CornerRadius(6),
                PdfStyle.Vibrante => box.Border(1.2f).BorderColor(P.Accent).CornerRadius(8),
                PdfStyle.Elegante => box.Border(0.7f).BorderColor(P.Gold).CornerRadius(2),
                PdfStyle.Minimal => box.Background((Color)P.C("#F8FAFC")),
                _ => box.Border(0.5f).BorderColor((Color)P.C("#CBD5E1")),
            };
        }

        /// <summary>
        /// By default the footer shows the note carried by DocInfo.
        /// </summary>
        public virtual string FooterNote(Ctx c, DocInfo d) => d.Note;
        public virtual string LinkColor(Ctx c) => c.Style switch
        {
            PdfStyle.Elegante => c.P.Deep,
            _ => c.P.Accent,
        };

        // Tinta de los filetes de firma: el diseño la decide
        public virtual string SigLineColor(Ctx c) => c.Style switch
        {
            PdfStyle.Elegante => c.P.Gold,
            _ => c.P.Ink,
        };

        // Firma impresa: el diseño decide cómo aparece el nombre del médico bajo la firma
        public virtual Look PrescriberName(Ctx c) => LegacyPrescriberName(c);

        // Rasgo receipt por estilo: divisor e invertido
        public virtual string TicketDivider(Ctx c) => c.Style switch
        {
            PdfStyle.Clasico => "double", PdfStyle.Elegante => "diamond",
            PdfStyle.Minimal => "line", PdfStyle.Vibrante => "dots", _ => "dashed",
        };
        /// <summary>
        /// Moderno and Vibrante print the ticket inverted; every other style does not.
        /// </summary>
        public virtual bool TicketInverted(Ctx c) => c.Style is PdfStyle.Moderno or PdfStyle.Vibrante;
    }

    private static class Kits
    {
        /// <summary>
        /// Shared fallback for any style with no entry in Map.
        /// </summary>
        private static readonly Kit Legacy = new();

        /// <summary>
        /// One Kit instance per style, created once and reused by every render of that style.
        /// </summary>
        private static readonly Dictionary<PdfStyle, Kit> Map = new()
        {
            [PdfStyle.Aurora] = new AuroraKit(),
            [PdfStyle.Circuito] = new CircuitoKit(),
            [PdfStyle.Diagonal] = new DiagonalKit(),
            [PdfStyle.Notarial] = new NotarialKit(),
            [PdfStyle.Diploma] = new DiplomaKit(),
            [PdfStyle.ArtDeco] = new ArtDecoKit(),
            [PdfStyle.Suizo] = new SuizoKit(),
            [PdfStyle.Latido] = new LatidoKit(),
            [PdfStyle.Lateral] = new LateralKit(),
            [PdfStyle.Gala] = new GalaKit(),
            [PdfStyle.Botanico] = new BotanicoKit(),
            [PdfStyle.Acuarela] = new AcuarelaKit(),
            [PdfStyle.Celeste] = new CelesteKit(),
            [PdfStyle.Menta] = new MentaKit(),
            [PdfStyle.Oleaje] = new OleajeKit(),
        };

        public static Kit For(PdfStyle s) => Map.TryGetValue(s, out var kit) ? kit : Legacy;
    }
}
