/*
 * Builds two page themes for the clinical PDF on top of QuestPDF, each overriding the ThemeKit
 * hooks that draw the page decoration, header, patient band, prescription items, leave period,
 * footer rule, QR frame and signature box. ArtDecoKit hand-builds SVG strings: gold double rules,
 * mirrored stepped corners and semicircular ray fans from a shared Fan helper. SuizoKit draws no
 * page art; it routes patient data, items, period, certification and diagnosis through GridRow so
 * every label sits in one fixed left column. Both read colours, the F scaling function and the
 * Small flag from the Ctx passed to every hook.
 */
using System.Text;

using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    /// <summary>
    /// Art déco: borde de doble filete en oro, esquinas escalonadas y abanicos de rayos
    /// en la raya superior y al pie.
    /// </summary>
    private sealed partial class ArtDecoKit : ThemeKit
    {
        /// <summary>
        /// Art.Divider in Header receives this value; TicketDivider returns the same literal.
        /// </summary>
        protected override string Ornament => "deco";

        /// <summary>
        /// Borde de dos filetes y esquinas en L escalonadas con un trazo diagonal; un fan central
        /// en la raya superior y otro pequeño al pie.
        /// </summary>
        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) => PageSvg(l, (w, h) =>
        {
            // m is the outer rule's inset (12 or 17), inner sits 4 units inside it, and kk scales
            // the corner glyphs; on a large page m=17 gives an inner rule at 21.
            var m = c.Small ? 12 : 17d; var inner = m + 4; var kk = c.Small ? 1 : 1.4;
            var col = c.P.Gold;
            var s = new StringBuilder($"<g fill='none' stroke='{col}'>" +
                $"<rect x='{Art.N(m)}' y='{Art.N(m)}' width='{Art.N(w - 2 * m)}' height='{Art.N(h - 2 * m)}' stroke-width='.9'/>" +
                $"<rect x='{Art.N(inner)}' y='{Art.N(inner)}' width='{Art.N(w - 2 * inner)}' height='{Art.N(h - 2 * inner)}' stroke-width='.4'/>");
            // Corner glyph drawn in local coordinates with its origin at the corner: three nested
            // L shapes whose arms run along the positive axes, e.g. at kk=1.4 the outer one spans
            // 11.2 to 61.6.
            var L = $"<path d='M{Art.N(8 * kk)} {Art.N(44 * kk)} V{Art.N(8 * kk)} H{Art.N(44 * kk)}' stroke-width='.9'/><path d='M{Art.N(14 * kk)} {Art.N(32 * kk)} V{Art.N(14 * kk)} H{Art.N(32 * kk)}' stroke-width='.6'/>"
                  + $"<path d='M{Art.N(20 * kk)} {Art.N(24 * kk)} V{Art.N(20 * kk)} H{Art.N(24 * kk)}' stroke-width='.6'/>";
            // Each tuple moves the origin to one corner of the inner rectangle and mirrors with
            // scale ±1, so the single glyph L always points into the page; a short diagonal tick
            // is added at its elbow.
            foreach (var (x, y, sx, sy) in new[] { (inner, inner, 1, 1), (w - inner, inner, -1, 1),
                         (inner, h - inner, 1, -1), (w - inner, h - inner, -1, -1) })
                s.Append($"<g transform='translate({Art.N(x)} {Art.N(y)}) scale({sx} {sy})'>{L}" +
                         $"<path d='M{Art.N(8 * kk)} {Art.N(8 * kk)} l{Art.N(3 * kk)} {Art.N(3 * kk)}' stroke-width='.6'/></g>");
            // The stroked group must close before the white masks, or they would inherit the gold
            // stroke and show an outline.
            s.Append("</g>");
            // Masks a stretch of both top rules (y from m-1, 6 high, reaching past inner=m+4) so
            // the fan sits in a gap; 76 wide for a radius-30 fan, 42 for radius 16.
            s.Append($"<rect x='{Art.N(w / 2 - (c.Small ? 21 : 38))}' y='{Art.N(m - 1)}' " +
                     $"width='{Art.N(c.Small ? 42 : 76)}' height='6' fill='#fff'/>");
            s.Append(Fan(w / 2, inner, c.Small ? 16 : 30, col, down: true));
            // Bottom mask is a fixed 28 wide, which still clears the widest bottom fan (radius 12,
            // 24 across).
            s.Append($"<rect x='{Art.N(w / 2 - 14)}' y='{Art.N(h - inner - 1)}' width='28' height='6' fill='#fff'/>");
            s.Append(Fan(w / 2, h - inner, c.Small ? 9 : 12, col, down: false));
            return s.ToString();
        });

        /// <summary>
        /// Draws a half fan: arcs at r and 0.66r, then 11 rays at multiples of π/12, skipping 0 and
        /// π so no ray lies on the baseline. sgn and the arc sweep flag (0 when down) send both
        /// arcs and rays toward larger y. For r=30 the vertical ray (i=6) runs from cy±6 to
        /// cy±28.8, and even-numbered rays are drawn thicker.
        /// </summary>
        private static string Fan(double cx, double cy, double r, string col, bool down, bool dot = true)
        {
            var s = new StringBuilder($"<g fill='none' stroke='{col}' stroke-linecap='round'>");
            var sgn = down ? 1d : -1d;
            s.Append($"<path d='M{Art.N(cx - r)} {Art.N(cy)} A{Art.N(r)} {Art.N(r)} 0 0 {(down ? 0 : 1)} {Art.N(cx + r)} {Art.N(cy)}' stroke-width='.9'/>");
            s.Append($"<path d='M{Art.N(cx - r * .66)} {Art.N(cy)} A{Art.N(r * .66)} {Art.N(r * .66)} 0 0 {(down ? 0 : 1)} {Art.N(cx + r * .66)} {Art.N(cy)}' stroke-width='.5'/>");
            for (var i = 1; i < 12; i++)
            {
                var a = Math.PI * i / 12;
                s.Append($"<path d='M{Art.N(cx + Math.Cos(a) * r * .2)} {Art.N(cy + sgn * Math.Sin(a) * r * .2)} L{Art.N(cx + Math.Cos(a) * r * .96)} {Art.N(cy + sgn * Math.Sin(a) * r * .96)}' stroke-width='{(i % 2 == 0 ? ".7" : ".35")}'/>");
            }
            s.Append("</g>");
            // The dot radius of 0.14r stays inside the 0.2r hole where rays start, e.g. 4.2
            // against 6 for r=30.
            if (dot) s.Append($"<circle cx='{Art.N(cx)}' cy='{Art.N(cy)}' r='{Art.N(r * .14)}' fill='{col}'/>");
            return s.ToString();
        }

        /// <summary>
        /// Upward fan without a dot, centred at (60,66) with radius 58 so its arc top lands at y=8
        /// inside the 120×70 box, passed through Faint with .16.
        /// </summary>
        public override EmblemArt Emblem(Ctx c) => new(
            Faint(Art.Box("0 0 120 70", Fan(60, 66, 58, c.P.Gold, false, false)), .16), (.6f, .35f), .04f);

        /// <summary>
        /// Extra top padding F(4) is added only on non-small pages.
        /// </summary>
        public override void Header(IContainer x, Ctx c, DocInfo d) => x
            .PaddingTop(c.M + (c.Small ? 0 : c.F(4))).PaddingHorizontal(c.M).Column(col =>
            {
                CenteredLetterhead(col, c, new(c.F(13.5f), 8, c.P.Deep, .18f, Upper: true));
                col.Item().PaddingTop(c.F(8)).AlignCenter().Width(c.Usable * .55f).Height(c.F(6))
                    .Svg(Art.Divider(c.P.Gold, Ornament));
                // Certificates skip the title and number lines.
                if (!d.Cert)
                {
                    col.Item().PaddingTop(c.F(6)).AlignCenter().Text(d.Title)
                        .Apply(new Look(c.F(10f), 7, c.P.Gold, .38f));
                    col.Item().PaddingTop(2).AlignCenter().Text("N.° " + d.Id)
                        .Apply(new Look(c.F(8f), 4, c.P.Muted, .14f));
                }
            });

        // Doble filete de oro alrededor de la banda del paciente.
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued)
            => PatientBand(x.Border(.8f).BorderColor(c.P.Gold).Padding(1.6f).Border(.4f).BorderColor(c.P.Gold),
                c, pt, issued, White, 0,
                new Look(c.F(6.3f), 7, c.P.Gold, .16f, true),
                new Look(c.F(9f), 6, c.P.Deep));

        /// <summary>
        /// Diamond points are inset 3 units so half of the 5-wide stroke (2.5) stays inside the
        /// 100×100 box.
        /// </summary>
        private static string Diamond(string fill, string stroke)
            => Art.Box("0 0 100 100", $"<path d='M50 3 L97 50 L50 97 L3 50 Z' fill='{fill}' stroke='{stroke}' stroke-width='5'/>");

        /// <summary>
        /// Rows are separated by a bottom rule in a gold/white mix; the badge is a deep diamond
        /// with a gold edge and the index in white on mono palettes, otherwise a lighter gold/white
        /// mix.
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
            => ItemRow(x.BorderBottom(.5f).BorderColor(PdfColor.Mix(c.P.Gold, White, .5)).PaddingBottom(c.F(5)), c, idx, it, c.F(26),
                (e, i) => SvgBadge(e, c.F(19), c.F(19), Diamond(c.P.Deep, c.P.Gold),
                    c.P.Mono ? White : PdfColor.Mix(c.P.Gold, White, .40), i.ToString(), c.F(7.5f)),
                c.P.Deep, c.P.Deep);

        /// <summary>
        /// The rules' SVG is sized at layout time from the space left beside the glyph, so the pair
        /// always spans the remaining row width.
        /// </summary>
        public override void RxTitle(IContainer x, Ctx c) => x.Row(r =>
        {
            r.AutoItem().Element(e => RxGlyph(e, c, c.P.Deep, c.F(20)));
            // Two 0.5 hairlines sit 2.4 apart, centred in a 6-high strip, echoing the double
            // frame.
            r.RelativeItem(1).PaddingLeft(c.F(8)).AlignMiddle().Height(c.F(6))
                .Svg(size => Art.Svg(size.Width, size.Height,
                    $"<path d='M0 {Art.N(size.Height / 2f - 1.2)} H{Art.N(size.Width)} M0 {Art.N(size.Height / 2f + 1.2)} H{Art.N(size.Width)}' stroke='{c.P.Gold}' stroke-width='.5'/>"));
        });

        /// <summary>
        /// Same mono check as Item: white instead of a gold/white mix.
        /// </summary>
        public override void Period(IContainer x, Ctx c, SickLeave sl)
            => PeriodCells(x, c, sl, White, c.P.Deep, 0, c.P.Gold, c.P.Gold,
                c.P.Mono ? White : PdfColor.Mix(c.P.Gold, White, .45));

        /// <summary>
        /// Thin rule, 1.4 gap, thick rule: the inverse of the page border, whose outer rule is the
        /// thick one.
        /// </summary>
        public override void FooterRule(IContainer x, Ctx c) => x.Column(col =>
        {
            col.Item().LineHorizontal(.4f).LineColor(c.P.Gold);
            col.Item().Height(1.4f);
            col.Item().LineHorizontal(.9f).LineColor(c.P.Gold);
        });

        // Un solo filete de oro alrededor del QR.
        public override IContainer QrFrame(IContainer x, Ctx c) => x.Border(.6f).BorderColor(c.P.Gold).Padding(2);

        public override string LinkColor(Ctx c) => c.P.Deep;
        public override string SigLineColor(Ctx c) => c.P.Gold;

        public override Look PrescriberName(Ctx c) => new(c.F(9f), 7, c.P.Deep, .10f, true);

        public override IContainer SigBox(IContainer box, Ctx c)
            => box.Background(White).Border(.6f).BorderColor(c.P.Gold);

        /// <summary>
        /// Same literal as Ornament.
        /// </summary>
        public override string TicketDivider(Ctx c) => "deco";
    }

    // ════════════════════════════════════════════════════════════════════
    //  Suizo: grilla de etiquetas a la izquierda, filetes tipográficos
    //  y una cruz tenue como emblema.
    // ════════════════════════════════════════════════════════════════════
    private sealed partial class SuizoKit : ThemeKit
    {
        /// <summary>
        /// Wider margins than the default leave room for the label column.
        /// </summary>
        public override float Margin(Ctx c) => c.Small ? 28 : 46;

        public override bool AlwaysEmblem(Ctx c) => false;

        // Cruz tenue como emblema.
        public override EmblemArt Emblem(Ctx c) => new(
            Faint(Art.Cross(c.P.Accent, 2), .04), (.42f, .42f), 0);

        /// <summary>
        /// Label column is 22% of the usable width; GridRow, RxTitle and Item all use it, so labels
        /// and item numbers line up in one column.
        /// </summary>
        private static float LabelW(Ctx c) => c.Usable * .22f;
        private static Look GridLabel(Ctx c) => new(c.F(6.5f), 8, c.P.Accent, .12f, true);

        // Fila de la grilla: etiqueta en versalitas a la izquierda y el valor a la derecha,
        // con un filete superior fuerte o fino.
        private void GridRow(IContainer x, Ctx c, string label, Action<IContainer> value, bool strong = false)
            => x.BorderTop(strong ? 1.2f : .5f).BorderColor(strong ? c.P.Ink : c.P.Hair).PaddingTop(c.F(4)).Row(r =>
            {
                // Labels are upper-cased with Pe before styling.
                r.ConstantItem(LabelW(c)).Text(label.ToUpper(Pe)).Apply(GridLabel(c));
                r.RelativeItem(1).Element(value);
            });

        // Los datos del paciente van en la grilla de etiquetas de la serie.
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued)
            => x.Column(col =>
            {
                col.Item().Element(e => GridRow(e, c, "Paciente",
                    v => v.Text(pt.FullName).Apply(new(c.F(11), 8, c.P.Ink))));
                // Document type and number always appear; age, sex and clinical record are added
                // only when present, then joined with spaced middle dots.
                var bits = new List<string> { pt.DocumentType + " " + pt.DocumentNumber };
                if (pt.AgeYears is { } a) bits.Add($"{a} años");
                if (pt.Sex is not null) bits.Add(pt.Sex);
                if (pt.ClinicalRecord is not null) bits.Add("H. C. " + pt.ClinicalRecord);
                col.Item().PaddingTop(c.F(4)).Element(e => GridRow(e, c, "Datos", v => v.Row(r =>
                {
                    r.RelativeItem().Text(string.Join("   ·   ", bits)).FontColor(c.P.Body);
                    // The issue date and time sit right-aligned in the same row as the joined
                    // details.
                    r.AutoItem().Text(issued.ToString("dd/MM/yyyy HH:mm")).Apply(new Look(c.F(9), 7, c.P.Ink));
                })));
            });

        /// <summary>
        /// Generic labelled blocks reuse the grid row with a fine top rule.
        /// </summary>
        public override void Labeled(IContainer x, Ctx c, string label, string text)
            => GridRow(x, c, label, v => v.Text(text).FontColor(c.P.Body));

        /// <summary>
        /// Reproduces a strong GridRow by hand with an empty value cell, so the section label sits
        /// alone above the items.
        /// </summary>
        public override void RxTitle(IContainer x, Ctx c) => x.BorderTop(1.2f).BorderColor(c.P.Ink).PaddingTop(c.F(4)).Row(r =>
        {
            r.ConstantItem(LabelW(c)).Text("PRESCRIPCIÓN").Apply(GridLabel(c));
            r.RelativeItem(1);
        });

        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
            // Sin escarapela: el índice es una columna antes del texto.
            => x.BorderTop(.5f).BorderColor(c.P.Hair).PaddingTop(c.F(4)).Row(r =>
            {
                // Index printed as two digits (3 becomes "03"); LineHeight(1) keeps the large
                // numeral from padding the row.
                r.ConstantItem(LabelW(c)).Text(idx.ToString("00"))
                    .Apply(new Look(c.F(17), 9, c.P.Accent, -.02f)).LineHeight(1);
                // Badge width 0 and a no-op badge callback make ItemRow draw no badge.
                r.RelativeItem(1).Element(e => ItemRow(e, c, idx, it, 0, (_, _) => { },
                    c.P.Ink, c.P.Ink));
            });

        /// <summary>
        /// Strong row; each PeriodData entry becomes an equal-width column, and the total gets
        /// weight 9 and the accent colour.
        /// </summary>
        public override void Period(IContainer x, Ctx c, SickLeave sl)
            => GridRow(x, c, "Periodo", v => v.Row(r =>
            {
                foreach (var (label, value, total) in PeriodData(sl))
                    r.RelativeItem().Column(col =>
                    {
                        col.Item().Text(label).FontSize(c.F(7)).FontColor(c.P.Muted);
                        col.Item().Text(value).Apply(new Look(c.F(14), total ? 9 : 7,
                            total ? c.P.Accent : c.P.Ink, -.01f));
                    });
            }), true);

        // Sin título propio: la grilla lleva la etiqueta «Certifica».
        protected override void CertTitle(IContainer x, Ctx c, DocInfo d) => x.Height(0);

        /// <summary>
        /// Certification text goes into the value cell of a «Certifica» row.
        /// </summary>
        protected override void Certifies(IContainer x, Ctx c, SickLeave sl)
            => GridRow(x, c, "Certifica", v => CertText(v, c, sl));

        /// <summary>
        /// Code and text are each optional; the bold code is followed by three spaces, and if both
        /// are null the cell stays empty.
        /// </summary>
        protected override void Diagnosis(IContainer x, Ctx c, string code, string text)
            => GridRow(x, c, "Diagnóstico", v => v.Text(t =>
            {
                if (code is not null)
                    t.Span(code + "   ").Bold().FontColor(c.P.Accent);
                if (text is not null)
                    t.Span(text).FontColor(c.P.Body);
            }));

        /// <summary>
        /// A single 1.2 rule in ink matches the strong grid rules.
        /// </summary>
        public override void FooterRule(IContainer x, Ctx c)
            => x.LineHorizontal(1.2f).LineColor(c.P.Ink);

        // Sin marco alrededor del QR.
        public override IContainer QrFrame(IContainer x, Ctx c) => x;

        // Caja de firma gris claro con filete izquierdo del acento.
        public override IContainer SigBox(IContainer box, Ctx c)
            => box.Background(c.P.C("#F4F4F5"))
                .BorderLeft(3).BorderColor(c.P.Accent);
    }
}
