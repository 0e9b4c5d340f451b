/*
 * Three sealed ThemeKit subclasses restyle the clinical PDF built with QuestPDF by overriding its
 * drawing hooks for the header, patient block, prescription items, leave period, footer rule, QR
 * frame and signature box. Every size goes through the shared Ctx: c.M for margins, c.F for
 * scaling and c.Usable for the usable width, with colors taken from c.P. Each kit passes Look
 * values and colors into shared helpers such as Apply, ItemRow, PeriodTable and PatientForm.
 * DiplomaKit also paints a full-page SVG border through Decor, while ArtDecoKit sets margins,
 * colors and certificate flags.
 */
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using static RaldaRix.Core.Documents.ClinicalPdf;

namespace RaldaRix.Core.Documents;

/// <summary>Las tres variantes no genéricas: Notarial, Diploma y Art Decó. Heredan el cableado
/// común de <see cref="ThemeKit"/> y sobrescriben sólo su decoración, su cabecera, los textos
/// y sus reglas.</summary>
public static partial class ClinicalPdf
{
    /// <summary>Protocolar: membrete centrado, filete de rombos, numeración romana,
    /// QR enmarcado y raya doble de cierre.</summary>
    private sealed partial class NotarialKit : ThemeKit {
    public override void Header(IContainer x, Ctx c, DocInfo d)
    {
        // The header column uses the page margin as its horizontal and top padding, then stacks
        // the letterhead, the divider and the optional title lines.
        x.PaddingHorizontal(c.M).PaddingTop(c.M).Column(col =>
        {
            CenteredLetterhead(col, c, new Look(c.F(13f), 7, c.P.Deep, 0.08f, true));
            // The diamond divider is centred at half the usable width, with a scaled height of
            // F(6).
            col.Item().PaddingTop(c.F(8)).AlignCenter().Width(c.Usable * 0.5f).Height(c.F(6)).Svg(Art.Divider(c.P.Accent, "diamond"));
            // For certificates (d.Cert), the title and the "N.° " id line are not drawn under the
            // divider.
            if (!d.Cert)
            {
                Apply(col.Item().PaddingTop(c.F(7)).AlignCenter().Text(d.Title), new Look(c.F(10.5f), 7, c.P.Accent, 0.30f));
                Apply(col.Item().PaddingTop(2).AlignCenter().Text("N.° " + d.Id), new Look(c.F(8), 4, c.P.Muted, 0.10f));
            }
        });
    }
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) => PatientForm(x, c, pt, issued, new Look(c.F(7f), 7, c.P.Deep, 0.04f), new Look(c.F(9f), 4, c.P.Ink), c.P.Hair);
        public override void Labeled(IContainer x, Ctx c, string label, string text) => x.Text(t => { t.Span(label + ": ").SemiBold().FontColor(c.P.Deep); t.Span(text).FontColor(c.P.Body); });
        /// <summary>
        /// The diagnosis label is always printed, and code and text are each added only when
        /// non-null; two spaces separate the code from the text.
        /// </summary>
        protected override void Diagnosis(IContainer x, Ctx c, string? code, string? text) => x.Text(t =>
        { t.Span("Diagnóstico (CIE-10): ").SemiBold().FontColor(c.P.Deep); if (code != null) t.Span(code + "  ").Bold().FontColor(c.P.Accent); if (text != null) t.Span(text).FontColor(c.P.Body); });

        /// <summary>
        /// "Rp." takes its natural width as an auto item, and the accent rule fills the rest of the
        /// row.
        /// </summary>
        public override void RxTitle(IContainer x, Ctx c) => x.Row(r =>
        {
            Apply(r.AutoItem().Text("Rp.").Italic(), new Look(c.F(16), 7, c.P.Deep));
            r.RelativeItem().PaddingLeft(c.F(8)).AlignMiddle().LineHorizontal(0.4f).LineColor(c.P.Accent);
        });

        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
        {
            var b = x.BorderBottom(0.4f).BorderColor(c.P.Hair).PaddingBottom(c.F(5));
            // ItemRow receives a badge callback; this kit prints the number it gets as Roman(i)
            // plus a period, right-aligned inside a column F(24) wide.
            ItemRow(b, c, idx, it, c.F(24), (e, i) =>
                Apply(e.AlignRight().PaddingRight(c.F(7)).Text(Roman(i) + "."), new Look(c.F(10), 7, c.P.Accent)), c.P.Ink, c.P.Deep);
        }

        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodTable(x, c, sl, c.P.Accent, c.P.Accent, c.P.Soft);

        /// <summary>
        /// The closing rule is a thin 0.4 line, a 1.4-high gap, then a 1-point line, which gives
        /// the double rule.
        /// </summary>
        public override void FooterRule(IContainer x, Ctx c) => x.Column(col =>
        { col.Item().LineHorizontal(0.4f).LineColor(c.P.Accent); col.Item().Height(1.4f); col.Item().LineHorizontal(1).LineColor(c.P.Accent); });
        public override IContainer QrFrame(IContainer x, Ctx c) => x.Border(0.5f).BorderColor(c.P.Accent).Padding(2);
        public override IContainer SigBox(IContainer box, Ctx c) => box.Background(White).Border(0.5f).BorderColor(c.P.Accent);
        public override string LinkColor(Ctx c) => c.P.Deep;
        public override Look PrescriberName(Ctx c) => new Look(c.F(9), 7, c.P.Deep, 0.04f, true);
        public override string TicketDivider(Ctx c) => "double";
    }

    /// <summary>Pergamino con gala: orla doble dorada, roseta de esquina y filete vegetal.</summary>
    private sealed class DiplomaKit : ThemeKit {
    protected override bool CertOrnament => false;
    protected override bool CertNumber => true;

    /// <summary>
    /// Small pages use a 40-point margin and other pages 60.
    /// </summary>
    public override float Margin(Ctx c) => c.Small ? 40 : 60;
    protected override string TitleColor(Ctx c) => c.P.Deep;
    protected override string LabelColor(Ctx c) => c.P.Gold;
    protected override string OrnamentColor(Ctx c) => c.P.Gold;

    public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) => PageSvg(l, (w, h) =>
    {
        // i is the inset of the outer frame, g is the gap to the second frame, and e is the middle
        // of that gap, where waves and rosettes run. For a normal page, i=16 and g=14 give e=23,
        // an amplitude a=5.04 and a wavelength wl=23.8.
        var i = c.Small ? 11f : 16f; var g = c.Small ? 10f : 14f; var e = i + g / 2;
        var a = g * 0.36; var wl = g * 1.7; var gd = c.P.Gold;
        // Each frame rectangle subtracts twice its inset from w and h, so the insets are equal on
        // all sides; the third, accent-coloured frame sits 3 points inside the second.
        var s = new StringBuilder(
            $"<g fill='none'>" +
            $"<rect x='{Art.N(i)}' y='{Art.N(i)}' width='{Art.N(w - 2 * i)}' height='{Art.N(h - 2 * i)}' stroke='{gd}' stroke-width='1'/>" +
            $"<rect x='{Art.N(i + g)}' y='{Art.N(i + g)}' width='{Art.N(w - 2 * (i + g))}' height='{Art.N(h - 2 * (i + g))}' stroke='{gd}' stroke-width='.7'/>" +
            $"<rect x='{Art.N(i + g + 3)}' y='{Art.N(i + g + 3)}' width='{Art.N(w - 2 * (i + g + 3))}' height='{Art.N(h - 2 * (i + g + 3))}' stroke='{c.P.Accent}' stroke-width='.35'/>");
        // Three strands are drawn along each side, with phases 0, π and π/2. The tuple's third
        // value is used as the stroke width.
        foreach (var (ph, col, op) in new[] { (0.0, c.P.Accent, 0.55), (Math.PI, gd, 0.55), (Math.PI / 2, c.P.Line, 0.40) })
        {
            // The π/2 strand uses 55% of the amplitude, so it stays inside the two full-height
            // strands.
            var aa = ph == Math.PI / 2 ? a * 0.55 : a;
            s.Append($"<path d='{Art.Wave(i + g, w - i - g, e, aa, wl, ph)}' stroke='{col}' stroke-width='{Art.N(op)}'/>");
            s.Append($"<path d='{Art.Wave(i + g, w - i - g, h - e, aa, wl, ph)}' stroke='{col}' stroke-width='{Art.N(op)}'/>");
            // The left and right edges pass true as the last argument and run from i+g to h-i-g at
            // x = e and x = w-e.
            s.Append($"<path d='{Art.Wave(i + g, h - i - g, e, aa, wl, ph, true)}' stroke='{col}' stroke-width='{Art.N(op)}'/>");
            s.Append($"<path d='{Art.Wave(i + g, h - i - g, w - e, aa, wl, ph, true)}' stroke='{col}' stroke-width='{Art.N(op)}'/>");
        }
        // The group with fill='none' is closed before the rosettes so they can be filled. Because
        // they come later in the SVG, they are painted over the wave ends at the corners.
        s.Append("</g>");
        // A rosette sits at each corner point (e, e), with radius g*0.95 (13.3 when g=14), and is
        // topped by an accent disc and a smaller gold disc.
        foreach (var (cx, cy) in new[] { (e, e), (w - e, e), (e, h - e), (w - e, h - e) })
            s.Append($"<path d='{Art.Rosette(cx, cy, g * 0.95, g * 0.16, 12)}' fill='#fff' stroke='{gd}' stroke-width='.8'/>" +
                     $"<circle cx='{Art.N(cx)}' cy='{Art.N(cy)}' r='{Art.N(g * 0.42)}' fill='{c.P.Accent}'/>" +
                     $"<circle cx='{Art.N(cx)}' cy='{Art.N(cy)}' r='{Art.N(g * 0.18)}' fill='{gd}'/>");
        return s.ToString();
    });

        /// <summary>
        /// The emblem is drawn in a 100×100 viewBox: a gold rosette, two accent rings and a
        /// caduceus scaled by half and shifted by (25, 22), all passed through Faint with 0.08.
        /// </summary>
        public override EmblemArt Emblem(Ctx c) => new(
            Faint(Art.Box("0 0 100 100",
                $"<path d='{Art.Rosette(50, 50, 48, 4, 30)}' fill='none' stroke='{c.P.Gold}' stroke-width='.8'/><circle cx='50' cy='50' r='40' fill='none' stroke='{c.P.Accent}' stroke-width='.6'/>" +
                $"<circle cx='50' cy='50' r='36' fill='none' stroke='{c.P.Accent}' stroke-width='.3'/><g transform='translate(25 22) scale(.5)'>{Art.Inner(Art.Caduceus(c.P.Accent, 2.2))}</g>"), 0.08), (0.52f, 0.52f));

        public override void Header(IContainer x, Ctx c, DocInfo d)
        {
            // The top padding is F(4) less than the margin, which pulls this header up.
            x.PaddingHorizontal(c.M).PaddingTop(c.M - c.F(4)).Column(col =>
            {
                // Both side columns get the same width, at least F(46) and widened to the logo box
                // width plus 2, so the middle establishment text stays centred even when the logo
                // is wide.
                var side = Math.Max(c.F(46), LogoBox(c).W + 2);
                col.Item().Row(r =>
                {
                    r.ConstantItem(side).AlignMiddle().AlignLeft().Element(e => LogoSlot(e, c, false));
                    r.RelativeItem().PaddingHorizontal(c.F(8)).AlignMiddle().Element(e => EstText(e, c, new Look(c.F(13f), 7, c.P.Deep, 0.10f, true), c.P.Muted, HA.Center));
                    // The seal is F(46) wide and 1.2 times as tall.
                    r.ConstantItem(side).AlignMiddle().AlignRight().Width(c.F(46)).Height(c.F(46) * 1.2f).Svg(SealSvg(c, c.P.Accent, c.P.Gold, c.P.Deep, true));
                });
                col.Item().PaddingTop(c.F(6)).AlignCenter().Width(c.Usable * 0.46f).Height(c.F(6)).Svg(Art.Divider(c.P.Gold, "leaf"));
                if (!d.Cert)
                {
                    Apply(col.Item().PaddingTop(c.F(6)).AlignCenter().Text(d.Title), new Look(c.F(10.5f), 7, c.P.Deep, 0.32f));
                    Apply(col.Item().PaddingTop(2).AlignCenter().Text("N.° " + d.Id), new Look(c.F(8), 4, c.P.Gold, 0.12f));
                }
            });
        }

        /// <summary>
        /// The patient lines use a pale gold, gold mixed with white at 0.35, for their separators.
        /// </summary>
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) => PatientLines(x, c, pt, issued, new Look(c.F(6.3f), 7, c.P.Gold, 0.14f, true), new Look(c.F(9f), 6, c.P.Deep), PdfColor.Mix(c.P.Gold, White, 0.35));

        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
        {
            var b = x.BorderBottom(0.5f).BorderColor(PdfColor.Mix(c.P.Gold, White, 0.50f)).PaddingBottom(c.F(5));
            // Items are numbered with a white circle badge outlined in gold, showing the number as
            // plain digits.
            ItemRow(b, c, idx, it, c.F(24), (e, i) => CircleBadge(e, c, c.F(16), White, c.P.Deep, i.ToString(), border: c.P.Gold), c.P.Deep, c.P.Deep);
        }

        public override void RxTitle(IContainer x, Ctx c) => x.Row(r =>
        {
            r.AutoItem().Element(e => RxGlyph(e, c, c.P.Deep, c.F(20)));
            // The gold rule is aligned to the bottom and raised by F(4), to line up with the lower
            // part of the Rx glyph.
            r.RelativeItem().PaddingLeft(c.F(8)).AlignBottom().PaddingBottom(c.F(4)).LineHorizontal(0.6f).LineColor(c.P.Gold);
        });

        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, White, c.P.Deep, 2, c.P.Gold, c.P.Gold, PdfColor.Mix(c.P.Gold, White, 0.55));

        public override void FooterRule(IContainer x, Ctx c) => x.Row(r =>
        {
            r.RelativeItem().AlignMiddle().LineHorizontal(0.5f).LineColor(c.P.Gold);
            // A 7×7 gold diamond, padded by 5 on each side, sits between two rules that share the
            // remaining width equally.
            r.AutoItem().PaddingHorizontal(5).Width(7).Height(7).Svg(Art.Box("0 0 10 10", $"<path d='M5 0 L10 5 L5 10 L0 5 Z' fill='{c.P.Gold}'/>"));
            r.RelativeItem().AlignMiddle().LineHorizontal(0.5f).LineColor(c.P.Gold);
        });
        public override IContainer QrFrame(IContainer x, Ctx c) => x.Border(0.6f).BorderColor(c.P.Gold).Padding(2);
        public override IContainer SigBox(IContainer box, Ctx c) => box.Background(White).Border(0.7f).BorderColor(c.P.Gold).CornerRadius(2);
        public override string LinkColor(Ctx c) => c.P.Deep;
        public override string SigLineColor(Ctx c) => c.P.Gold;
        public override Look PrescriberName(Ctx c) => new Look(c.F(9), 7, c.P.Deep, 0.06f, true);
        protected override string Ornament => "leaf";
        public override string TicketDivider(Ctx c) => "diamond";
    }

    /// <summary>Art Decó: títulos en tono profundo, rótulos y ornamentos dorados.</summary>
    private sealed partial class ArtDecoKit : ThemeKit {
    /// <summary>
    /// The Art Deco kit uses the same certificate flags and colors as the Diploma kit, but with
    /// tighter margins: 34 points on small pages and 58 on others.
    /// </summary>
    protected override bool CertOrnament => false;
    protected override bool CertNumber => true;

    public override float Margin(Ctx c) => c.Small ? 34 : 58;
    protected override string TitleColor(Ctx c) => c.P.Deep;
    protected override string LabelColor(Ctx c) => c.P.Gold;
    protected override string OrnamentColor(Ctx c) => c.P.Gold;
    }

}
