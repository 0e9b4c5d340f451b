/*
 * Three ThemeKit subclasses turn the palette in c.P into SVG ornaments and container styling for
 * the partial ClinicalPdf builder. Layout comes from shared helpers such as BrandRow, ItemRow,
 * PatientBoxes, PeriodCells and SvgBadge, which receive each kit's colors, sizes and callbacks.
 * SVG markup is built as interpolated strings, with Art.N formatting each coordinate, and most
 * drawings read their width and height from the size QuestPDF passes to the Svg callback. Lengths
 * go through c.F and c.M, so the artwork follows the context's scale; the Notarial frame also
 * shrinks when c.Small is set.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

// Tres kits NO clínicos, familia "Tecnología & Diseño":
//   · Circuito (tech_v2): trazos de chip, badges hexagonales, prisma estelar.
//   · Blanco/Negro (impacto): geometría afilada, barras diagonales, ticket con rayas.
//   · Serio/Notarial: institucional, marco doble de esquinas, sin floreos.
// Sólo paleta y ornamentos (svg.*); cada kit llama a las mismas partes compartidas que el
// kit Clínico, así que no hay doble fuente de verdad para layout.
public static partial class ClinicalPdf
{
    // ───────────────────────────────────────────── CIRCUITO (tech_v2) ─────

    // Superficie de chip tenue y hexágonos-nodo: la malla de fondo de tech_v2.
    private sealed partial class CircuitoKit : ThemeKit
    {
        protected override string Ornament => "hex";

        /// <summary>
        /// Two concentric hexagons (radius 56 with a 2-wide stroke, radius 48 with a .8-wide
        /// stroke) surround a filled cross in a 120-unit box. Faint wraps the result with .05, and
        /// the pair (.5, .5) is passed alongside it.
        /// </summary>
        public override EmblemArt Emblem(Ctx c) => new EmblemArt(
            Faint(Art.Box("0 0 120 120",
                $"<path d='{Art.Hex(60, 60, 56)}' fill='none' stroke='{c.P.Accent}' stroke-width='2'/>" +
                $"<path d='{Art.Hex(60, 60, 48)}' fill='none' stroke='{c.P.Accent}' stroke-width='.8'/>" +
                $"<path d='M52 30 h16 v22 h22 v16 h-22 v22 h-16 v-22 h-22 v-16 h22 Z' fill='{c.P.Accent}'/>"), .05), (.5f, .5f));

        // Cabecera: aqua + accent y filete-pulso bajo la marca.
        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.PaddingHorizontal(c.M).PaddingTop(c.M + c.F(2)).Column(col =>
            {
                col.Item()
                    .Element(e => BrandRow(e, c, onDark: false, new Look(c.F(13), 8, c.P.Deep, .02f),
                        c.P.Muted, (t, a) => TitleBlock(t, c, d, a)));
                // Divider strip, c.F(6) tall, drawn c.F(8) below the brand row.
                col.Item().PaddingTop(c.F(8)).Height(c.F(6))
                    .Svg(size =>
                    {
                        // y centres the trace vertically. p serves as the end inset and as the
                        // radius of both end circles.
                        double w = size.Width, y = size.Height / 2, p = 2.2;
                        // For w = 400, the line runs flat to 120, steps 2.5 up by 123, stays
                        // raised until 248, drops back by 251 and ends at 397.8. The circles sit
                        // at p + .5 and w − p − .5, so they cap both ends of the line.
                        return Art.Svg(w, size.Height,
                            $"<path d='M{Art.N(p)} {Art.N(y)} H{Art.N(w * .3)} L{Art.N(w * .3 + 3)} {Art.N(y - 2.5)} " +
                            $"H{Art.N(w * .62)} L{Art.N(w * .62 + 3)} {Art.N(y)} H{Art.N(w - p)}' fill='none' " +
                            $"stroke='{Aqua(c)}' stroke-width='.9'/>" +
                            $"<circle cx='{Art.N(p + .5)}' cy='{Art.N(y)}' r='{Art.N(p)}' fill='#fff' " +
                            $"stroke='{c.P.Accent}' stroke-width='1'/>" +
                            $"<circle cx='{Art.N(w - p - .5)}' cy='{Art.N(y)}' r='{Art.N(p)}' fill='#fff' " +
                            $"stroke='{c.P.Accent}' stroke-width='1'/>");
                    });
            });

        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            PatientBoxes(x, c, pt, issued, c.P.Soft, c.P.Tint, 3f, Label(c), Value(c));

        /// <summary>
        /// Each row gets a bottom hairline and c.F(5) of padding before ItemRow lays it out.
        /// ItemRow also receives c.F(26) and a callback that draws the number badge.
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it, c.F(26),
                (e, i) =>
                {
                    // The square hexagon badge, c.F(19) on each side, carries the plain index in
                    // white. The gradient id "hb" is declared inside every badge's own SVG.
                    float s = c.F(19);
                    SvgBadge(e, s, s, Art.Box("0 0 100 100",
                        $"<defs>{Grad("hb", 45, Mint(c), Aqua(c), c.P.Accent)}</defs>" +
                        $"<path d='{Art.Hex(50, 50, 48)}' fill='url(#hb)'/>"), White, i.ToString(), c.F(8));
                }, c.P.Ink, c.P.Accent);

        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, c.P.Soft, c.P.Accent, 3f, c.P.Tint);

        /// <summary>
        /// The footer rule uses the same Mint → Aqua → Accent stops as the item badges.
        /// </summary>
        public override void FooterRule(IContainer x, Ctx c) =>
            x.LineHorizontal(.8f).LineGradient([Mint(c), Aqua(c), c.P.Accent]);

        public override IContainer QrFrame(IContainer x, Ctx c) =>
            x.Background(White).Border(.6f).BorderColor(c.P.Line).CornerRadius(3).Padding(2);

        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(.7f).BorderColor(c.P.Line).CornerRadius(3);

        /// <summary>
        /// Uses the same "hex" key as Ornament.
        /// </summary>
        public override string TicketDivider(Ctx c) => "hex";
    }

    // ───────────────────────── BLANCO/NEGRO · IMPACTO (futurista) ─────

    // Geometría afilada con ventaja cromática: barras diagonales aqua/coral sobre negro, sin
    // grises ni círculos. Recetario tipo boarding-pass con ticket inferior rayado.
    private sealed class DiagonalKit : ThemeKit
    {
        /// <summary>
        /// Emits parallelograms every step units starting at from. Each is step/2 wide along the
        /// top and shifted left by h at the bottom, and fills alternate between a and b through the
        /// counter i. The loop runs to w + h because a stripe starting past w still reaches back
        /// into view at its base. For w = 100, h = 5 and step = 9, x0 takes the values 0, 9, …, 99,
        /// which gives 12 stripes.
        /// </summary>
        private static string Stripes(double w, double h, double from, double step, string a, string b, double op)
        {
            var s = new System.Text.StringBuilder();
            for (double x0 = from, i = 0; x0 < w + h; x0 += step, i++)
                s.Append($"<path d='M{Art.N(x0)} 0 L{Art.N(x0 + step / 2)} 0 L{Art.N(x0 + step / 2 - h)} {Art.N(h)} " +
                         $"L{Art.N(x0 - h)} {Art.N(h)} Z' fill='{(i % 2 == 0 ? a : b)}' fill-opacity='{Art.N(op)}'/>");
            return s.ToString();
        }

        // Banda de pie: estrías de acento (vigor mínimo estructural del kit).
        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) =>
            l.Layer().AlignBottom().Height(c.F(5)).Svg(size => Art.Svg(size.Width, size.Height,
                $"<rect width='{Art.N(size.Width)}' height='{Art.N(size.Height)}' fill='{c.P.Dark}'/>" +
                Stripes(size.Width, size.Height, 0, c.F(9), c.P.Accent, c.P.Shift, .9)));

        // Cabecera negra en triángulo-invertido (clipPath) con rayas coral en el hueco derecho;
        // el wordmark vive blanco sobre negro y el título sobre una tarjeta blanca (fuego: nunca
        // blanco directo sobre fondo caliente).
        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.Layers(l =>
            {
                // Background layer. The band's right edge stops at 80% of the height while its
                // left edge reaches the full height, so the lower edge slopes up to the right.
                // Stripes start at 58% of the width, are clipped to the band and drawn at .55
                // opacity, and a 2-wide Shift line traces the sloped edge.
                l.Layer().Svg(size =>
                {
                    double w = size.Width, h = size.Height;
                    return Art.Svg(w, h,
                        $"<defs><clipPath id='band'><path d='M0 0 H{Art.N(w)} V{Art.N(h * .8)} L0 {Art.N(h)} Z'/></clipPath></defs>" +
                        $"<path d='M0 0 H{Art.N(w)} V{Art.N(h * .8)} L0 {Art.N(h)} Z' fill='{c.P.Dark}'/>" +
                        $"<g clip-path='url(#band)'>{Stripes(w, h, w * .58, c.F(16), c.P.Accent, c.P.Shift, .55)}</g>" +
                        $"<path d='M0 {Art.N(h)} L{Art.N(w)} {Art.N(h * .8)}' stroke='{c.P.Shift}' stroke-width='2'/>");
                });
                // The primary layer sets the height of the whole header. The c.F(26) bottom
                // padding leaves the sloped lower part of the band below the text, and #D9FFFFFF
                // is an ARGB white with partial alpha.
                l.PrimaryLayer().PaddingHorizontal(c.M).PaddingTop(c.F(16)).PaddingBottom(c.F(26))
                    .Element(e => BrandRow(e, c, onDark: true,
                        new Look(c.F(13), 8, White, .03f), "#D9FFFFFF", (t, a) => t.Column(col =>
                        {
                            // When d.Cert is set, the fixed word CERTIFICADO replaces d.Title on
                            // the white card.
                            col.Item().Align(a).Background(White).PaddingHorizontal(c.F(8)).PaddingVertical(c.F(3))
                                .Text(d.Cert ? "CERTIFICADO" : d.Title).Apply(new Look(c.F(8), 9, c.P.Dark, .12f));
                            col.Item().PaddingTop(c.F(4)).Align(a).Text($"N.° {d.Id}").Apply(new Look(c.F(8.5f), 7, White, .06f));
                        })));
            });

        /// <summary>
        /// EachRow supplies (label, value, flex) triples per row. Each triple becomes a cell
        /// weighted by flex, with a 2.5-wide accent bar on the left, and its label is upper-cased
        /// using the Pe culture.
        /// </summary>
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            EachRow(x, c, pt, issued, c.F(5), (r, fields) =>
            {
                r.Spacing(c.F(5));
                foreach (var (l, v, flex) in fields)
                    r.RelativeItem(flex).Background(c.P.Soft).BorderLeft(2.5f).BorderColor(c.P.Accent)
                        .PaddingVertical(c.F(4)).PaddingHorizontal(c.F(6)).Column(col =>
                        {
                            col.Item().Text(l.ToUpper(Pe)).Apply(Label(c));
                            col.Item().PaddingTop(1).Text(v).Apply(Value(c));
                        });
            });

        /// <summary>
        /// Slanted tag in a 100×60 box, with both short sides leaning by 18 units.
        /// </summary>
        private static string Tag(string fill) => Art.Box("0 0 100 60", $"<path d='M18 0 H100 L82 60 H0 Z' fill='{fill}'/>");

        // "Rp." etiquetado negro con costado de barritas coral.
        public override void RxTitle(IContainer x, Ctx c) =>
            x.Row(r =>
            {
                SvgBadge(r.AutoItem(), c.F(40), c.F(18), Tag(c.P.Dark), White, "Rp.", c.F(10));
                // The stripes fill only the first 35% of the remaining width, and their step of 7
                // does not pass through c.F.
                r.RelativeItem().PaddingLeft(c.F(6)).AlignMiddle().Height(c.F(6)).Svg(size =>
                    Art.Svg(size.Width, size.Height, Stripes(size.Width * .35, size.Height, 0, 7, c.P.Accent, c.P.Shift, .8)));
            });

        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it, c.F(30),
                (e, i) => SvgBadge(e, c.F(24), c.F(14), Tag(c.P.Accent), White, i.ToString("00"), c.F(7.5f)),
                c.P.Ink, c.P.Accent);

        /// <summary>
        /// Passes 0 where Circuito passes 3f, and leaves out the tint argument.
        /// </summary>
        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, c.P.Soft, c.P.Dark, 0);

        public override void FooterRule(IContainer x, Ctx c) => x.LineHorizontal(1.2f).LineColor(c.P.Dark);

        public override IContainer QrFrame(IContainer x, Ctx c) => x.Border(.8f).BorderColor(c.P.Dark).Padding(2);

        public override IContainer SigBox(IContainer box, Ctx c) => box.Background(White).Border(.8f).BorderColor(c.P.Dark);

        protected override string TitleColor(Ctx c) => c.P.Dark;

        public override Look PrescriberName(Ctx c) => new Look(c.F(9.5f), 8, c.P.Dark);

        public override bool TicketInverted(Ctx c) => true;
    }

    // ───────────────────────────────── SERIO / NOTARIAL ─────

    // Institucional: marco doble de esquinas, sellos cuadrados, número de documento grande.
    // Sin hexágonos ni trazos: un registro serio aguanta sólo el marco y los sellos.
    private sealed partial class NotarialKit : ThemeKit
    {
        /// <summary>
        /// 36 points when c.Small is set, otherwise 56.
        /// </summary>
        public override float Margin(Ctx c) => c.Small ? 36 : 56;
        protected override string TitleColor(Ctx c) => c.P.Accent;
        /// <summary>
        /// Certificates here skip the ornament and show the document number instead.
        /// </summary>
        protected override bool CertOrnament => false;
        protected override bool CertNumber => true;

        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) =>
            PageSvg(l, (w, h) =>
            {
                // m is the outer frame inset, m2 the inner frame set 3.5 or 5 further in, and q
                // the corner square size. At full size m = 18, m2 = 23 and q = 5.5, so on a
                // 595-wide page the frames are 559 and 549 wide.
                double m = c.Small ? 12 : 18, m2 = m + (c.Small ? 3.5 : 5), q = c.Small ? 4 : 5.5;
                var s = new System.Text.StringBuilder(
                    $"<g fill='none' stroke='{c.P.Accent}'>" +
                    $"<rect x='{Art.N(m)}' y='{Art.N(m)}' width='{Art.N(w - 2 * m)}' height='{Art.N(h - 2 * m)}' stroke-width='1.4'/>" +
                    $"<rect x='{Art.N(m2)}' y='{Art.N(m2)}' width='{Art.N(w - 2 * m2)}' height='{Art.N(h - 2 * m2)}' stroke-width='.5'/></g>");
                // Each of the four inner-frame corners gets a solid q-sized square centred on it
                // and an outline square 2.8q wide. With q = 5.5, the outline spans 15.4 and starts
                // 7.7 before the corner.
                foreach (var (x, y) in new[] { (m2, m2), (w - m2, m2), (m2, h - m2), (w - m2, h - m2) })
                    s.Append($"<rect x='{Art.N(x - q / 2)}' y='{Art.N(y - q / 2)}' width='{Art.N(q)}' height='{Art.N(q)}' fill='{c.P.Accent}'/>" +
                             $"<rect x='{Art.N(x - q * 1.4)}' y='{Art.N(y - q * 1.4)}' width='{Art.N(q * 2.8)}' height='{Art.N(q * 2.8)}' " +
                             $"fill='none' stroke='{c.P.Accent}' stroke-width='.5'/>");
                return s.ToString();
            });
    }
}
