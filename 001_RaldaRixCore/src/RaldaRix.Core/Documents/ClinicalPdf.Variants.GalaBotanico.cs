/*
 * Defines three page themes for the clinical PDF as sealed ThemeKit subclasses nested in
 * ClinicalPdf: a lateral-line kit, a gala prescription kit in deep and gold, and a botanical kit
 * with green blobs and a branch. Each kit overrides only the hooks it restyles, such as header,
 * page decoration, item rows, patient band, leave period, QR and signature frames and ticket
 * options, and inherits the rest. The members shown here keep no fields and read every colour and
 * size from the Ctx passed in. Layout uses QuestPDF's fluent containers, and artwork is inline SVG
 * built by the Art helpers.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    // ══════════════ Línea lateral ══════════════
    private sealed partial class LateralKit : ThemeKit
    {
        /// <summary>
        /// Each item row gets a hairline underneath, and its number sits in a small square badge
        /// with a corner radius of 2, accent fill and white text.
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(0.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it, c.F(24), (e, i) =>
                e.Width(c.F(15)).Height(c.F(15)).CornerRadius(2).Background(c.P.Accent).AlignCenter().AlignMiddle().Text(i.ToString()).Apply(new Look(c.F(8), 8, White)),
                c.P.Ink, c.P.Accent);

        /// <summary>
        /// A zero-height container leaves the certificate title slot empty for this theme.
        /// </summary>
        protected override void CertTitle(IContainer x, Ctx c, DocInfo d) => x.Height(0);

        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, c.P.Soft, c.P.Accent);

        public override IContainer QrFrame(IContainer x, Ctx c) => x.Border(0.6f).BorderColor(c.P.Line).Padding(2);

        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(0.7f).BorderColor(c.P.Line).CornerRadius(2);

        /// <summary>
        /// The divider is picked by a string key; this kit uses "line" and the gala kit uses
        /// "diamond".
        /// </summary>
        public override string TicketDivider(Ctx c) => "line";
        public override bool TicketInverted(Ctx c) => true;
    }

    // ══════════ Receta de Gala ══════════
    private sealed class GalaKit : ThemeKit
    {
        protected override string TitleColor(Ctx c) => c.P.Deep;
        protected override string LabelColor(Ctx c) => c.P.Gold;
        protected override string OrnamentColor(Ctx c) => c.P.Gold;

        /// <summary>
        /// In monochrome output a fixed light grey replaces the gold tint, because mixing gold with
        /// white would bring colour back in.
        /// </summary>
        private static string GoldLight(Ctx c) => c.P.Mono ? "#DADADA" : PdfColor.Mix(c.P.Gold, White, 0.45d);

        // Franja profunda al pie con un filete dorado encima.
        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d)
        {
            // The 5 pt deep band is drawn first, at the very bottom of the page.
            l.Layer().AlignBottom().Height(5).Background(c.P.Deep);
            // PaddingBottom(7) lifts the 0.8 pt gold line above the 5 pt band, leaving a 2 pt gap
            // between them.
            l.Layer().AlignBottom().PaddingBottom(7).Height(0.8f).Background(c.P.Gold);
        }

        /// <summary>
        /// The watermark is a rosette, a ring and an outlined cross drawn in a 100×100 viewBox,
        /// faded to 0.1 and anchored at the page centre.
        /// </summary>
        public override EmblemArt Emblem(Ctx c) => new(
            Faint(Art.Box("0 0 100 100",
                $"<path d='{Art.Rosette(50, 50, 48, 4, 28)}' fill='none' stroke='{c.P.Gold}' stroke-width='.9'/><circle cx='50' cy='50' r='38' fill='none' stroke='{c.P.Deep}' stroke-width='.6'/>" +
                $"<path d='M45 30 h10 v15 h15 v10 h-15 v15 h-10 v-15 h-15 v-10 h15 Z' fill='none' stroke='{c.P.Deep}' stroke-width='.8'/>"), 0.1),
            new(0.5f, 0.5f), 0);

        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.Column(col =>
            {
                // s is the seal diameter; the header's bottom padding and the seal's offsets are
                // both fractions of it.
                float s = c.F(54);
                col.Item().Background(c.P.Deep).Layers(l =>
                {
                    // The SVG callback receives the band's measured size, so the hatching always
                    // fills the band exactly.
                    l.Layer().Svg(size =>
                    {
                        var d2 = new System.Text.StringBuilder();
                        // Lines run from (k,0) to (k−h,h), so k must go past the right edge up to
                        // w+h for the corner to fill. With w=500 and h=100, k runs 310, 317 … 597,
                        // which gives 42 strokes.
                        for (double k = size.Width * 0.62d; k < size.Width + size.Height; k += 7)
                            d2.Append($"<path d='M{Art.N(k)} 0 L{Art.N(k - size.Height)} {Art.N(size.Height)}' stroke='{c.P.Gold}' stroke-opacity='.22' stroke-width='.6'/>");
                        // This is the mirror pass, fainter at .12, running leftward from 38% of
                        // the width until k reaches −h. The central strip between 38% and 62%
                        // stays free of hatching at the top edge.
                        for (double k = size.Width * 0.38d; k > -size.Height; k -= 7)
                            d2.Append($"<path d='M{Art.N(k)} 0 L{Art.N(k + size.Height)} {Art.N(size.Height)}' stroke='{c.P.Gold}' stroke-opacity='.12' stroke-width='.6'/>");
                        return Art.Svg(size.Width, size.Height, d2.ToString());
                    });
                    // The seal below rises 0.6·s above its slot, across the gold rules and into
                    // this band. The bottom padding of 0.58·s plus a small margin keeps the text
                    // clear of it.
                    l.PrimaryLayer().PaddingHorizontal(c.M).PaddingTop(c.F(18)).PaddingBottom(s * 0.58f + c.F(4)).Column(t =>
                    {
                        t.Item().AlignCenter().Text(c.E.Name.ToUpper(Pe)).Apply(new Look(c.F(14), 7, White, 0.16f)).AlignCenter();
                        // A part is dropped only when it is null. With only a RUC set the line
                        // reads "RUC …", and with nothing set it is empty and the row at 75 is
                        // skipped.
                        string meta = string.Join("   ·   ", new[]
                            { c.E.Ruc == null ? null : "RUC " + c.E.Ruc,
                              c.E.Renipress == null ? null : "IPRESS " + c.E.Renipress,
                              c.E.Address }.Where(z => z != null));
                        if (meta.Length > 0) t.Item().PaddingTop(c.F(3)).AlignCenter().Text(meta).Apply(new Look(c.F(7), 4, GoldLight(c), 0.05f)).AlignCenter();
                        // Certificates get a fixed heading; other documents use their own title,
                        // and both are followed by the document number.
                        t.Item().PaddingTop(c.F(7)).AlignCenter().Text((d.Cert ? "CERTIFICADO" : d.Title) + "   ·   N.° " + d.Id)
                            .Apply(new Look(c.F(8), 7, GoldLight(c), 0.28f));
                    });
                });
                // Doble filete dorado.
                col.Item().LineHorizontal(1.6f).LineColor(c.P.Gold);
                // A 1.4 pt spacer separates the thick and thin rules, which together form the
                // double gold line.
                col.Item().Height(1.4f);
                col.Item().LineHorizontal(0.5f).LineColor(c.P.Gold);

                // Sello emblemático, mitad fuera.
                col.Item().Height(s * 0.42f).AlignCenter().Unconstrained().TranslateX(-s / 2).TranslateY(-s * 0.6f).Width(s).Height(s).Layers(l =>
                {
                    // Rosette, deep disc with a white edge, then an inner gold ring, stacked in
                    // that order behind the seal content.
                    l.Layer().Svg(Art.Box("0 0 100 100",
                        $"<path d='{Art.Rosette(50, 50, 49, 4, 22)}' fill='{c.P.Gold}'/><circle cx='50' cy='50' r='41' fill='{c.P.Deep}' stroke='#fff' stroke-width='1.2'/>" +
                        $"<circle cx='50' cy='50' r='36' fill='none' stroke='{c.P.Gold}' stroke-width='.8'/>"));
                    l.PrimaryLayer().AlignCenter().AlignMiddle().Element(e =>
                    {
                        // The centre is chosen in a fixed order: logo image first, then the
                        // Essaludnet icon when that emblem is configured, then the name's
                        // initials, and "Rx" when there are no initials.
                        if (c.Logo is { } logo)
                        {
                            float inner = s * 0.62f;
                            // The logo sits in a white circle 62% of the seal wide, with 14%
                            // padding so the round clip does not cut the image.
                            e.Width(inner).Height(inner).CornerRadius(inner / 2).Background(White).Padding(inner * 0.14f).Image(c.LogoPng!).FitArea();
                        }
                        else if (c.D.Emblem == NoLogoEmblem.Essaludnet)
                            e.Width(s * 0.42f).Height(s * 0.42f).Svg(Art.EssaludnetIcon(c.Mono, "gs"));
                        else
                            e.Text(Initials(c.E.Name) ?? "Rx").Apply(new Look(s * 0.27f, 6, GoldLight(c), 0.04f));
                    });
                });
            });

        public override float ContentPad(Ctx c) => c.F(8);

        // Cinta paciente con filetes dorados arriba y abajo y etiquetas espaciadas.
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            ThemeKit.PatientBand(x.BorderTop(0.6f).BorderBottom(0.6f).BorderColor(c.P.Gold), c, pt, issued, White, 0,
                new Look(c.F(6.3f), 7, c.P.Gold, 0.14f, true),
                new Look(c.F(9), 6, c.P.Deep));

        /// <summary>
        /// The row's hairline is gold mixed halfway toward white. The number badge is a circle with
        /// deep fill and light-gold text.
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(0.5f).BorderColor(PdfColor.Mix(c.P.Gold, White, 0.5d)).PaddingBottom(c.F(5)), c, idx, it, c.F(24), (e, i) =>
                ThemeKit.CircleBadge(e, c, c.F(16), c.P.Deep, GoldLight(c), i.ToString()),
                c.P.Deep, c.P.Deep);

        // Título de prescripción con el símbolo Rx y un filete dorado.
        public override void RxTitle(IContainer x, Ctx c) =>
            x.Row(r =>
            {
                r.AutoItem().Element(e => RxGlyph(e, c, c.P.Deep, c.F(20)));
                // The rule is aligned to the bottom and raised by a small padding, so it sits near
                // the base of the Rx glyph instead of at its centre.
                r.RelativeItem().PaddingLeft(c.F(8)).AlignBottom().PaddingBottom(c.F(4)).LineHorizontal(0.6f).LineColor(c.P.Gold);
            });

        /// <summary>
        /// The cells use a white fill with deep text, plus three gold shades that are passed
        /// through to PeriodCells.
        /// </summary>
        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, White, c.P.Deep, 2,
                PdfColor.Mix(c.P.Gold, White, 0.3d), c.P.Gold, GoldLight(c));

        // Cierre: hilo dorado con rombo central.
        public override void FooterRule(IContainer x, Ctx c) =>
            x.Row(r =>
            {
                // Both relative items share the leftover width equally, which keeps the diamond
                // centred whatever the page width.
                r.RelativeItem().AlignMiddle().LineHorizontal(0.5f).LineColor(c.P.Gold);
                // A 7×7 diamond with 5 pt of space on each side, drawn from a 10×10 viewBox.
                r.AutoItem().PaddingHorizontal(5).Width(7).Height(7).Svg(Art.Box("0 0 10 10", "<path d='M5 0 L10 5 L5 10 L0 5 Z' fill='" + c.P.Gold + "'/>"));
                r.RelativeItem().AlignMiddle().LineHorizontal(0.5f).LineColor(c.P.Gold);
            });

        public override IContainer QrFrame(IContainer x, Ctx c) => x.Border(0.6f).BorderColor(c.P.Gold).Padding(2);
        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(0.7f).BorderColor(c.P.Gold).CornerRadius(2);
        public override string LinkColor(Ctx c) => c.P.Deep;
        public override string SigLineColor(Ctx c) => c.P.Gold;
        /// <summary>
        /// The prescriber's name is shown in deep with slight letter spacing; the last argument is
        /// set to true.
        /// </summary>
        public override Look PrescriberName(Ctx c) => new(c.F(9), 7, c.P.Deep, 0.06f, true);

        public override string TicketDivider(Ctx c) => "diamond";
        public override bool TicketInverted(Ctx c) => true;
    }

    // ══════════ Botánico — manchas verdes y rama orgánica ══════════
    private sealed partial class BotanicoKit : ThemeKit
    {
        /// <summary>
        /// The beige hex value is passed through the palette's C member, not used directly.
        /// </summary>
        private static string Beige(Ctx c) => c.P.C("#F5EFE3");
        private static string Sage(Ctx c) => c.P.Light(0.84d);

        /// <summary>
        /// PageSvg supplies the page width and height. Blob radii and offsets scale with the width,
        /// and some centres lie off the page, such as x = −0.02·w or y = h + 0.02·w, so those blobs
        /// appear clipped at the edges.
        /// </summary>
        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) => PageSvg(l, (w, h) =>
            // Mancha verde grande por la derecha.
            $"<path d='{Art.Blob(w * 0.97d, w * 0.02d, w * 0.26d, 11, 0.22d, 7)}' fill='{Sage(c)}' fill-opacity='.75'/>" +
            $"<path d='{Art.Blob(w * 0.8d, w * 0.1d, w * 0.12d, 5, 0.22d, 7)}' fill='{Beige(c)}' fill-opacity='.9'/>" +
            $"<g transform='translate({Art.N(w * 0.8d)} {Art.N(w * 0.2d)}) scale({Art.N(w * 0.0014d)}) rotate(-62)' opacity='.7'>{Art.Branch(c.P.Accent, Sage(c), 1.4d)}</g>" +
            // Manchas en la esquina inferior izquierda.
            $"<path d='{Art.Blob(-w * 0.02d, h - w * 0.02d, w * 0.22d, 23, 0.22d, 7)}' fill='{Beige(c)}'/>" +
            $"<path d='{Art.Blob(w * 0.1d, h + w * 0.02d, w * 0.12d, 9, 0.22d, 7)}' fill='{Sage(c)}' fill-opacity='.6'/>");

        /// <summary>
        /// The faint branch watermark uses a 200×130 viewBox and is anchored right of centre and
        /// above the middle, at (0.6, 0.39).
        /// </summary>
        public override EmblemArt Emblem(Ctx c) => new(
            Faint(Art.Box("0 0 200 130", Art.Branch(c.P.Accent, Sage(c), 1.2d)), 0.1d), new(0.6f, 0.39f), 0);

        // Encabezado: fila de marca con bloque de título, divisor de hoja al final.
        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.PaddingHorizontal(c.M).PaddingTop(c.M + c.F(2)).Column(col =>
            {
                // The brand row draws the entity block and calls back into TitleBlock to place the
                // document title.
                col.Item().Element(e => BrandRow(e, c, false, new Look(c.F(15), 3, c.P.Deep, 0.02f), c.P.Muted,
                    (t, a) => TitleBlock(t, c, d, a)));
                // The leaf divider spans 36% of the usable width and is left-aligned under the
                // header.
                col.Item().PaddingTop(c.F(8)).AlignLeft().Width(c.Usable * 0.36f).Height(c.F(6))
                    .Svg(Art.Divider(c.P.Accent, "leaf"));
            });

        /// <summary>
        /// The patient fields go in beige boxes using this kit's Label and Value looks; 12 is
        /// passed as the numeric style argument.
        /// </summary>
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            ThemeKit.PatientBoxes(x, c, pt, issued, Beige(c), null, 12, Label(c), Value(c));

        // Número en círculo beige con borde salvia.
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(0.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it, c.F(24), (e, i) =>
                ThemeKit.CircleBadge(e, c, c.F(17), Beige(c), c.P.Accent, i.ToString(), Sage(c)),
                c.P.Ink, c.P.Accent);

        /// <summary>
        /// The "leaf" key selects the ornament drawn by the base kit, matching the header divider.
        /// </summary>
        protected override string Ornament => "leaf";

        // Periodo de descanso en celdas beige.
        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, Beige(c), c.P.Accent, 12);

        // QR en tarjeta blanca redondeada con borde salvia.
        public override IContainer QrFrame(IContainer x, Ctx c) =>
            x.Background(White).Border(0.6f).BorderColor(Sage(c)).CornerRadius(8).Padding(2);

        // Firma en tarjeta redondeada.
        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(0.7f).BorderColor(Sage(c)).CornerRadius(10);
    }
}
