/*
 * Builds two complete visual themes for the clinical PDF and adds members to two more, each as a
 * ThemeKit subclass whose overrides supply page decoration, header, patient block, item rows,
 * sick-leave period cells and frame styles. Decoration is SVG built in closures over the page
 * width and height and handed to PageSvg, while the other members build QuestPDF containers sized
 * through c.F and coloured from the palette c.P. The Celeste kit reads its own bottom margin
 * inside Decor, so the footer art and contact row are sized from that same value. The Acuarela kit
 * draws all its watercolour art from one four-colour wash list, which becomes greys in monochrome.
 */
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    #region Kits ==============================================================

    // "Formulario y luz": flores de luz arriba a la derecha, paciente en formulario y
    // línea ornamental con contactos sobre el pie.
    private sealed class CelesteKit : ThemeKit
    {
        // El pie del concepto llega casi al borde: margen inferior mayor para que
        // la línea ornamental y el pie no se pisen.
        public override float BottomMargin(Ctx c) => c.Small ? 48 : 66;
        // Emblema siempre visible, muy tenue.
        public override bool AlwaysEmblem(Ctx c) => true;
        /// <summary>
        /// The emblem is drawn in the accent colour alone and passed through Faint with 0.055,
        /// which keeps it very faint behind the content.
        /// </summary>
        public override EmblemArt Emblem(Ctx c) =>
            new(Faint(Art.MedEmblem(c.P.Accent, c.P.Accent, c.P.Accent), 0.055), (0.62f, 0.62f), 0.02f);

        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d)
        {
            // The footer art is placed relative to the bottom margin, so changing BottomMargin
            // moves the ornamental line and the accent band with it.
            float mb = BottomMargin(c);
            PageSvg(l, (w, h) =>
            {
                // The gradient is registered under id "cb" in defs and is used by the last path
                // through url(#cb), so the id and the reference must match.
                string g = Grad("cb", 0, c.P.Accent, c.P.Shift);
                // Worked with mb = 66: the ornamental line runs from h − 52.8 at the left edge to
                // h − 64.68 at the right, and the filled band starts at h − 42.24 and ends at h −
                // 59.4, then closes down to the page bottom.
                return $"<defs>{g}</defs>"
                     // Flores de luz arriba-derecha (atrás de membrete y paciente).
                     + $"<path d='M{Art.N(w * .30)} 0 C{Art.N(w * .5)} {Art.N(h * .13)} {Art.N(w * .8)} {Art.N(h * .06)} {Art.N(w)} {Art.N(h * .21)} L{Art.N(w)} 0 Z' fill='{c.P.Soft}'/>"
                     + $"<path d='M{Art.N(w * .40)} 0 C{Art.N(w * .58)} {Art.N(h * .1)} {Art.N(w * .78)} {Art.N(h * .03)} {Art.N(w)} {Art.N(h * .17)} L{Art.N(w)} 0 Z' fill='{c.P.Tint}'/>"
                     + $"<path d='M{Art.N(w * .47)} 0 C{Art.N(w * .64)} {Art.N(h * .085)} {Art.N(w * .82)} {Art.N(h * .04)} {Art.N(w)} {Art.N(h * .13)}' fill='none' stroke='{c.P.Accent}' stroke-opacity='.45' stroke-width='1.1'/>"
                     // Línea ornamental sobre el área firma/pie: ondulación ancha y una
                     // sutil de segundo tono, con capa de acento en toda la base.
                     + $"<path d='M0 {Art.N(h - mb * .8)} C{Art.N(w * .35)} {Art.N(h - mb * 1.08)} {Art.N(w * .62)} {Art.N(h - mb * .62)} {Art.N(w)} {Art.N(h - mb * .98)}' fill='none' stroke='{c.P.Line}' stroke-width='1.2'/>"
                     + $"<path d='M0 {Art.N(h - mb * .64)} C{Art.N(w * .35)} {Art.N(h - mb * .98)} {Art.N(w * .62)} {Art.N(h - mb * .52)} {Art.N(w)} {Art.N(h - mb * .9)} L{Art.N(w)} {Art.N(h)} L0 {Art.N(h)} Z' fill='url(#cb)'/>";
            });
            // Contactos en blanco sobre la capa de acento del pie.
            l.Layer().AlignBottom().Height(mb * .5f).PaddingHorizontal(c.M).AlignMiddle()
                .Element(e => ContactRow(e, c, White, White, HA.Center, withName: false));
        }

        /// <summary>
        /// Right-hand column shows "CERTIFICADO" for certificates and the document title otherwise,
        /// with the document number beneath it.
        /// </summary>
        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.PaddingHorizontal(c.M).PaddingTop(c.M).Row(r =>
            {
                float ls = c.F(52);
                // The logo slot is used when there is an uploaded logo or when the no-logo emblem
                // setting is Essaludnet; otherwise a drawn emblem fills a square of c.F(52) on
                // each side.
                if (c.Logo != null || c.D.Emblem == NoLogoEmblem.Essaludnet)
                    r.AutoItem().AlignMiddle().Element(e => LogoSlot(e, c, false));
                else
                    r.ConstantItem(ls).Width(ls).Height(ls).Svg(Art.MedEmblem(c.P.Accent, c.P.Accent, c.P.Shift, White));
                r.RelativeItem().AlignMiddle().PaddingLeft(c.F(10)).Column(t =>
                {
                    Apply(t.Item().Text(c.E.Name), new(c.F(13), 8, c.P.Dark, .01f));
                    Apply(t.Item().PaddingTop(c.F(2)).Text(d.Pr.FullName), new(c.F(8.5f), 6, c.P.Accent, .02f));
                    // The specialty line is added only when it is set, so the header loses a line
                    // when it is null.
                    if (d.Pr.Specialty != null) Apply(t.Item().Text(d.Pr.Specialty), new(c.F(7.5f), 4, c.P.Muted, 0));
                });
                r.AutoItem().AlignTop().PaddingTop(c.F(2)).Column(t =>
                {
                    Apply(t.Item().AlignRight().Text(d.Cert ? "CERTIFICADO" : d.Title), new(c.F(9.5f), 6, c.P.Dark, .34f));
                    Apply(t.Item().AlignRight().PaddingTop(c.F(3)).Text("N.° " + d.Id), new(c.F(8), 5, c.P.Dark, .1f));
                });
            });

        public override float ContentPad(Ctx c) => c.F(14);

        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            PatientForm(x, c, pt, issued, new(c.F(6.8f), 7, c.P.Dark, .06f, true),
                new(c.F(9), 5, c.P.Ink), c.P.Line);

        /// <summary>
        /// Each item sits above a hairline bottom border, and its number is drawn white on a
        /// rounded accent square of c.F(15) on each side.
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it,
                c.F(24), (e, i) =>
                {
                    float ns = c.F(15);
                    Apply(e.Width(ns).Height(ns).CornerRadius(3).Background(c.P.Accent).AlignCenter().AlignMiddle()
                        .Text(i.ToString()), new(c.F(8), 8, White));
                }, c.P.Ink, c.P.Accent);

        /// <summary>
        /// Unlike the Acuarela kit, this call also passes c.P.Tint as a further colour.
        /// </summary>
        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, c.P.Soft, c.P.Accent, 8, c.P.Tint);

        /// <summary>
        /// Frame and signature box share the Line border and only slightly different radii, 5 and
        /// 6, so the two boxes match.
        /// </summary>
        public override IContainer QrFrame(IContainer x, Ctx c) =>
            x.Background(White).Border(.6f).BorderColor(c.P.Line).CornerRadius(5).Padding(2);
        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(.7f).BorderColor(c.P.Line).CornerRadius(6);
        public override Look PrescriberName(Ctx c) => new(c.F(9), 8, c.P.Dark);

        protected override string Ornament => "cross";
        public override string TicketDivider(Ctx c) => "cross";
    }

    // "Acuarela": manchas de acuarela en las esquinas, títulos en cursiva y viñetas sobre
    // una mancha de color. En monocromo las manchas pasan a grises.
    private sealed class AcuarelaKit : ThemeKit
    {
        /// <summary>
        /// Exactly four colours are returned, and every caller indexes with a value in 0 to 3 or
        /// reduces its index modulo 4.
        /// </summary>
        private static string[] Washes(Ctx c) => c.Mono
            ? new[] { "#8C8C8C", "#B0B0B0", "#A0A0A0", "#C4C4C4" }
            : new[] { c.P.Accent, c.P.Shift, "#F472B6", "#FDBA74" };

        // Grupo de manchas superpuestas con gotas alrededor; k escala la opacidad.
        private static string Cluster(Ctx c, double cx, double cy, double r, int seed, double k)
        {
            // Every offset and radius comes from seed through sine and cosine, so the same seed
            // draws the same cluster on every render.
            var sb = new StringBuilder();
            string[] washes = Washes(c);
            for (int i = 0; i < 4; i++)
            {
                // With seed 3 and i = 0, cos(3) is about −0.99, so the first blob shifts left by
                // about 0.45r.
                double dx = Math.Cos(seed + i * 1.7) * r * .45;
                double dy = Math.Sin(seed * .7 + i * 2.1) * r * .35;
                // Blob radii grow with i from 0.55r to 0.91r, so later, wider blobs overlap the
                // earlier ones.
                string p = Art.Blob(cx + dx, cy + dy, r * (.55 + .12 * i), seed * 7 + i, .26, 8);
                // k scales every opacity: with k = 1.15 the fill is 0.115, the stroke 0.184 and
                // the drops 0.253.
                sb.Append($"<path d='{p}' fill='{washes[i]}' fill-opacity='{Art.N(.1 * k)}'/>");
                sb.Append($"<path d='{p}' fill='none' stroke='{washes[i]}' stroke-opacity='{Art.N(.16 * k)}' stroke-width='1.4'/>");
            }
            // Five drops are scattered farther out than the blobs, growing from 0.02r to 0.068r,
            // and j % 4 reuses the first wash for the fifth drop.
            for (int j = 0; j < 5; j++)
                sb.Append($"<circle cx='{Art.N(cx + Math.Cos(seed * 3 + j * 1.3) * r * 1.15)}' cy='{Art.N(cy + Math.Sin(seed * 2 + j * 1.9) * r * .95)}' r='{Art.N(r * (.02 + .012 * j))}' fill='{washes[j % 4]}' fill-opacity='{Art.N(.22 * k)}'/>");
            return sb.ToString();
        }

        /// <summary>
        /// Both clusters are placed and sized from page width alone, including the vertical
        /// offsets, so their shape keeps its proportions when only the page height changes.
        /// </summary>
        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) =>
            PageSvg(l, (w, h) =>
                Cluster(c, w * .93, w * .04, w * .26, 3, 1.15)
                + Cluster(c, w * .05, h - w * .06, w * .22, 5, .9));

        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.PaddingHorizontal(c.M).PaddingTop(c.M).Column(col =>
            {
                CenteredLetterhead(col, c, new(c.F(14), 3, c.P.Ink, .2f, true));
                // Certificates skip the "Receta médica" row, so the number below gets a larger top
                // padding of 8 instead of 2.
                if (!d.Cert)
                    col.Item().PaddingTop(c.F(9)).Row(r =>
                    {
                        // The two flanking gradients are mirrored, so both lines reach c.P.Line
                        // where they meet the italic title.
                        r.RelativeItem().AlignMiddle().LineHorizontal(.5f).LineGradient(new Color[] { "#00FFFFFF", c.P.Line });
                        Apply(r.AutoItem().PaddingHorizontal(c.F(10)).Text("Receta médica").Italic(), new(c.F(13), 3, c.P.Accent, .04f));
                        r.RelativeItem().AlignMiddle().LineHorizontal(.5f).LineGradient(new Color[] { c.P.Line, "#00FFFFFF" });
                    });
                Apply(col.Item().PaddingTop(c.F(d.Cert ? 8 : 2)).AlignCenter().Text("N.° " + d.Id), new(c.F(7.5f), 4, c.P.Muted, .2f));
            });

        protected override void CertTitle(IContainer x, Ctx c, DocInfo d) =>
            x.Column(col =>
            {
                Apply(col.Item().AlignCenter().Text("Certificado de descanso médico").Italic(), new(c.F(16), 3, c.P.Accent, .02f));
                // The dotted divider is 30% of the usable width, matching the "dots" ornament this
                // kit declares.
                col.Item().PaddingTop(c.F(5)).AlignCenter().Width(c.Usable * .3f).Height(c.F(6))
                    .Svg(Art.Divider(c.P.Line, "dots"));
            });

        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            PatientLines(x, c, pt, issued, new(c.F(6.3f), 6, c.P.Muted, .16f, true), Value(c), c.P.Tint);

        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it,
                c.F(26), (e, i) =>
                {
                    float bs = c.F(20);
                    // The badge colour cycles through the washes by item number: item 1 uses index
                    // 0, item 4 index 3 and item 5 index 0 again.
                    SvgBadge(e, bs, bs, Art.Box("0 0 100 100",
                            $"<path d='{Art.Blob(50, 50, 44, i * 13 + 2, .18, 7)}' fill='{Washes(c)[(i - 1) % 4]}' fill-opacity='.28'/>"),
                        c.P.Accent, i.ToString(), c.F(9));
                }, c.P.Ink, c.P.Accent);

        /// <summary>
        /// Passes 14 where the Celeste kit passes 8, and no further colour.
        /// </summary>
        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, c.P.Soft, c.P.Accent, 14);

        /// <summary>
        /// Tint borders with larger radii, 10 and 12, give the frames a softer look than the
        /// Celeste kit.
        /// </summary>
        public override IContainer QrFrame(IContainer x, Ctx c) =>
            x.Background(White).Border(.6f).BorderColor(c.P.Tint).CornerRadius(10).Padding(2.5f);
        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(.7f).BorderColor(c.P.Tint).CornerRadius(12);

        protected override string Ornament => "dots";
        public override string TicketDivider(Ctx c) => "dots";
    }

    // "Botánico": nombre del prescriptor en tono profundo y divisor de hojas.
    private sealed partial class BotanicoKit : ThemeKit
    {
        public override Look PrescriberName(Ctx c) => new(c.F(9), 7, c.P.Deep);
        public override string TicketDivider(Ctx c) => "leaf";
    }

    // "Menta y blanco": verde-azulado sobre blanco. La identidad propia del kit está en
    // las franjas laterales y los cuadros de la esquina superior.
    private sealed partial class MentaKit : ThemeKit
    {
        /// <summary>
        /// Both fills go through c.P.C rather than being used raw, so the palette handles them like
        /// its other colours.
        /// </summary>
        private static string Grey(Ctx c) => c.P.C("#EEF2F3");   // gris-menta exacto del diseño
        private static string RowFill(Ctx c) => c.P.C("#F4F6F7");

        /// <summary>
        /// The header adds this extra left inset so its box starts to the right of the vertical
        /// stripes drawn in Decor.
        /// </summary>
        public override float ExtraLeft(Ctx c) => c.F(12);

        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) =>
            PageSvg(l, (w, h) =>
            {
                // With u = c.F(1) the stripes are a light band from 0 to 9u, an accent stripe from
                // 11.5u to 14.5u and a 0.8-wide hairline at 16.5u covering the middle 84% of the
                // height.
                double u = c.F(1);
                // The two 12u squares overlap: the second starts 10u to the right of the first and
                // 6u lower, and its right edge lands on w − c.M, the right margin.
                return $"<rect x='0' y='0' width='{Art.N(9 * u)}' height='{Art.N(h)}' fill='{c.P.Light(.55)}'/>"
                     + $"<rect x='{Art.N(11.5 * u)}' y='0' width='{Art.N(3 * u)}' height='{Art.N(h)}' fill='{c.P.Accent}' fill-opacity='.85'/>"
                     + $"<rect x='{Art.N(16.5 * u)}' y='{Art.N(h * .08)}' width='.8' height='{Art.N(h * .84)}' fill='{c.P.Light(.4)}'/>"
                     + $"<rect x='{Art.N(w - c.M - 22 * u)}' y='{Art.N(c.M * .32)}' width='{Art.N(12 * u)}' height='{Art.N(12 * u)}' rx='2' fill='{c.P.Light(.7)}'/>"
                     + $"<rect x='{Art.N(w - c.M - 12 * u)}' y='{Art.N(c.M * .32 + 6 * u)}' width='{Art.N(12 * u)}' height='{Art.N(12 * u)}' rx='2' fill='{c.P.Accent}' fill-opacity='.85'/>";
            });

        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M).PaddingTop(c.M + c.F(6))
                .Background(Grey(c)).CornerRadius(10).Padding(c.F(10)).Row(r =>
                {
                    r.AutoItem().AlignMiddle().Element(e => LogoSlot(e, c, false));
                    r.RelativeItem().AlignMiddle().PaddingHorizontal(c.F(10)).Element(e =>
                        EstText(e, c, new(c.F(12.5f), 8, c.P.Ink), c.P.Muted, HA.Left));
                    // The title and number sit on an accent pill, which is why both texts are
                    // light here instead of using palette text colours.
                    r.AutoItem().AlignMiddle().Background(c.P.Accent).CornerRadius(6)
                        .PaddingHorizontal(c.F(8)).PaddingVertical(c.F(5)).Column(t =>
                        {
                            Apply(t.Item().AlignRight().Text(d.Cert ? "CERTIFICADO" : d.Title), new(c.F(7.8f), 8, White, .14f));
                            Apply(t.Item().AlignRight().PaddingTop(c.F(2)).Text("N.° " + d.Id), new(c.F(7.5f), 5, "#E6FFFFFF", .06f));
                        });
                });

    }

    #endregion
}
