namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    // ---------------------------------------------------------------------
    // Aurora — orbes radiales de la paleta anclados a las esquinas
    // ---------------------------------------------------------------------
    // Color: radiales generados con la paleta (acento, cromática desplazada
    // y terciario armonizado) ancladas a las esquinas superior-derecha e
    // inferior, desvaneciendo al blanco hacia el centro. Forma: panel
    // blanco. Ticket: puntos equidistantes.
    private sealed class AuroraKit : ThemeKit
    {
        /// <summary>
        /// Three-stop fade: full opacity at the centre, 35% of it at .55, and transparent at the
        /// edge. Opacity multiplies every stop. With op 0.34 that gives 0.34 then 0.119, or 0.187
        /// then 0.065 in mono.
        /// </summary>
        private struct OrbGradient
        {
            public double Opacity;

            public string Radial(string id, string col, double op)
                => $"<radialGradient id='{id}'><stop offset='0' stop-color='{col}' stop-opacity='{Art.N(op * Opacity)}'/>" +
                   $"<stop offset='.55' stop-color='{col}' stop-opacity='{Art.N(op * Opacity * .35)}'/>" +
                   $"<stop offset='1' stop-color='{col}' stop-opacity='0'/></radialGradient>";
        }

        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d)
            => PageSvg(l, (w, h) =>
            {
                PdfPalette p = c.P;
                // Monochrome output dims every orb to 55%.
                var g = new OrbGradient { Opacity = c.Mono ? 0.55 : 1 };
                // The ids g1–g3 must match the url(#…) fills, and g2 and g3 each feed two circles.
                // The centres sit on or past the page edge, so only part of each orb shows. Every
                // size follows w, including the bottom orbs' radii. On a 595-wide page the first
                // orb is centred at (583.1, −23.8) with r = 333.2.
                return $"<defs>{g.Radial("g1", p.Accent, 0.34)}{g.Radial("g2", p.Shift, 0.36)}{g.Radial("g3", Third(c), 0.30)}</defs>" +
                       $"<circle cx='{Art.N(w * 0.98)}' cy='{Art.N(-w * 0.04)}' r='{Art.N(w * 0.56)}' fill='url(#g1)'/>" +
                       $"<circle cx='{Art.N(w * 0.66)}' cy='{Art.N(-w * 0.10)}' r='{Art.N(w * 0.36)}' fill='url(#g2)'/>" +
                       $"<circle cx='{Art.N(w * 1.04)}' cy='{Art.N(w * 0.30)}' r='{Art.N(w * 0.30)}' fill='url(#g3)'/>" +
                       $"<circle cx='{Art.N(-w * 0.08)}' cy='{Art.N(h * 1.01)}' r='{Art.N(w * 0.46)}' fill='url(#g2)'/>" +
                       $"<circle cx='{Art.N(w * 0.22)}' cy='{Art.N(h * 1.06)}' r='{Art.N(w * 0.30)}' fill='url(#g3)'/>";
            });

        // Tercer tono de la familia: el acento corrido hacia el lado opuesto
        // al de la cromática y más armonizado, así los tres orbes nunca caen
        // sobre un mismo punto de la rueda.
        private static string Third(Ctx c)
            => c.Mono ? "#B5B5B5"
                      : PdfColor.Shift(c.P.Accent, -PdfColor.ShiftDirection(c.P.Accent) * 55, 0.14);

        public override void Header(IContainer x, Ctx c, DocInfo d)
            => x.PaddingHorizontal(c.M).PaddingTop(c.M + c.F(4))
                .Element(e => BrandRow(e, c, onDark: false,
                    new Look(c.F(15), 3, c.P.Ink, 0.02f), c.P.Muted, (t, a) => t.Column(col =>
                {
                    // The pill reads CERTIFICADO for certificates instead of the document title.
                    col.Item().Align(a).CornerRadius(20).BackgroundLinearGradient(-15, [c.P.Accent, c.P.Shift])
                        .PaddingHorizontal(c.F(10)).PaddingVertical(c.F(3.5f))
                        .Text(d.Cert ? "CERTIFICADO" : d.Title).Apply(new Look(c.F(7.8f), 8, White, 0.14f));
                    col.Item().PaddingTop(c.F(4)).Align(a).Text($"N.° {d.Id}").Apply(new Look(c.F(8.5f), 6, c.P.Ink, 0.05f));
                })));

        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued)
            => PatientBoxes(x, c, pt, issued, White, c.P.Tint, 10, Label(c), Value(c));

        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
            => ItemRow(x.Background(White).Border(.6f).BorderColor(c.P.Tint).CornerRadius(10).Padding(c.F(7)),
                c, idx, it, c.F(24), (e, i) =>
                {
                    float b = c.F(16);
                    // A corner radius of b / 2 turns the square badge into a circle.
                    e.Width(b).Height(b).CornerRadius(b / 2).BackgroundLinearGradient(-35, [c.P.Accent, c.P.Shift])
                        .AlignCenter().AlignMiddle().Text(i.ToString()).Apply(new Look(c.F(8), 8, White));
                }, c.P.Ink, c.P.Accent);

        public override void Period(IContainer x, Ctx c, SickLeave sl)
            => PeriodCells(x, c, sl, White, c.P.Accent, 12, c.P.Tint, null, null);

        /// <summary>
        /// The rule fades to white at both ends.
        /// </summary>
        public override void FooterRule(IContainer x, Ctx c)
            => x.LineHorizontal(1).LineGradient([White, c.P.Line, White]);

        public override IContainer QrFrame(IContainer x, Ctx c)
            => x.Background(White).Border(.6f).BorderColor(c.P.Tint).CornerRadius(8).Padding(2);

        public override IContainer SigBox(IContainer box, Ctx c)
            => box.Background(White).Border(.7f).BorderColor(c.P.Tint).CornerRadius(10);

        protected override string Ornament => "dots";

        public override string TicketDivider(Ctx c) => "dots";
    }

    // ---------------------------------------------------------------------
    // Circuito — el bisturí se convierte en traza de PCB (tema HighTech)
    // ---------------------------------------------------------------------
    // Color: la franja del bisturí se sustituye en cada página por una traza
    // de circuito impreso en cobre sobre solder mask con puntos de cobre
    // expuesto. Forma: los bordes de grupo (periodo, firma) se vuelven trazas
    // angulares. Tipografía: monoespaciada para todo lo numérico y los
    // códigos (etiquetas de IC). Ticket: cinta de PCB con ruteo ortogonal.
    private sealed partial class CircuitoKit : ThemeKit
    {
        private static string Mint(Ctx c) => c.P.C("#2EE6B6");
        private static string Aqua(Ctx c) => c.P.C("#13B9D8");

        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d)
        {
            // Gradient band across the top of the page, 4.5 scaled units tall.
            l.Layer().AlignTop().Height(c.F(4.5f)).BackgroundLinearGradient(0, [Mint(c), Aqua(c), c.P.Accent]);
            PageSvg(l, (w, h) =>
            {
                // Trazas distribuidas por el borde real del trazado del
                // bisturí, todas normalizadas a 202 unidades.
                string s = Bisturi(w) + Art.CircuitGroup($"translate({Art.N(w * 0.675)} 0) scale(.8 .8)",
                    Art.Line(9, 86, 80, 86)) +
                    Art.CircuitGroup($"translate({Art.N(w * 0.805)} 0) scale(1.08 .95)",
                        Art.Line(22, 95, 38, 95) + Art.Line(38, 95, 48, 95)) +
                    Art.CircuitGroup($"translate({Art.N(w * 0.395)} {Art.N(h * 0.018)}) scale(2.2)",
                        Art.Line(6, 2, 0, 2) + Art.Line(0, 2, 2, 2) + Art.Line(13, 2, 15, 0) +
                        Art.Line(15, 0, 24, 0) + Art.Line(24, 0, 24, 22)) +
                    Art.CircuitGroup($"translate(0 {Art.N(h - (h * 0.022 + 50))}) scale(2.6)",
                        Art.Line(2, 18, 24, 18) + Art.Line(24, 6, 30, 0) + Art.Line(30, 0, 50, 0)) +
                    Art.CircuitGroup($"translate({Art.N(w - 61)} {Art.N(h * 0.016)}) scale(2.2)",
                        Art.Line(0, 2, 2, 0) + Art.Line(2, 0, 22, 0) + Art.Line(22, 0, 24, 2)) +
                    Art.CircuitGroup($"translate({Art.N(w - 12)} {Art.N(h * 0.016)}) scale(2.2)",
                        Art.Line(2, 12, 2, 10) + Art.Line(2, 10, 0, 8) + Art.Line(0, 8, 0, 0)) +
                    Art.CircuitGroup($"translate({Art.N(w - 8)} {Art.N(h * 0.06)}) scale(2 2.2)",
                        Art.Line(4, 24, 0, 24) + Art.Line(0, 24, 0, 0));
                // Nodes use the same 202-unit layout as the traces. For a 595 width, 45/202 of it
                // is about 132.6.
                float nodeX = (float)(45f / 202 * w);
                // The lower node stays at least 52 + h·0.016 above the bottom. For h = 842, h·0.05
                // = 42.1, so 52 applies and cy ≈ 776.5.
                string nodes = $"<circle cx='{Art.N(nodeX)}' cy='{Art.N(h * .063 - 1.4)}' r='1.4' fill='{Aqua(c)}' stroke='#02222A' stroke-width='.4'/>" +
                               $"<circle cx='{Art.N(nodeX)}' cy='{Art.N(h - ((h * .05 > 52 ? h * .05 : 52) + h * .016))}' r='1.4' fill='{White}' stroke='#02222A' stroke-width='.4'/>" +
                               $"<circle cx='{Art.N(w - 8)}' cy='{Art.N(h * .086)}' r='1.1' fill='{Mint(c)}' stroke='#02222A' stroke-width='.3'/>";
                return s + nodes;
            });
        }
    }
}
