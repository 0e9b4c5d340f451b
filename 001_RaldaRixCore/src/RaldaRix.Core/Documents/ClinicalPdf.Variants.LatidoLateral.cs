/*
 * Three sealed theme kits restyle the clinical PDF built with QuestPDF by overriding ThemeKit
 * hooks. The per-page Decor layers draw the background art. The Header, Patient, Item, Period and
 * footer hooks each take a container and a Ctx, and render their part through shared helpers such
 * as Apply, LogoSlot and PatientBand. LateralKit reserves a left rail: Ribbon sets its width,
 * ExtraLeft adds a gap, Decor paints inside it and Header pads past it.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    /// <summary>Swiss: title left, metadata right, heavy rule.</summary>
    sealed partial class SuizoKit : ThemeKit
    {
        protected override string TitleColor(Ctx c) => c.P.Ink;
        public override Look PrescriberName(Ctx c) => new(c.F(9.5f), 8, c.P.Ink);
        public override string TicketDivider(Ctx c) => "line";
        public override bool TicketInverted(Ctx c) => true;

        public override void Header(IContainer x, Ctx c, DocInfo d) => x.PaddingHorizontal(c.M).PaddingTop(c.M).Column(col =>
        {
            // The two-line title depends on d.Cert, so a certificate reads "Certificado de" /
            // "descanso médico" and a prescription reads "Receta" / "médica".
            var (w1, w2) = d.Cert ? ("Certificado de", "descanso médico") : ("Receta", "médica");
            col.Item().Row(r =>
            {
                // Either branch leads the row. The logo slot appears when a logo exists or the
                // emblem is Essaludnet. Otherwise a solid accent square of F(20) sits in a slot
                // F(20)+F(10) wide, so the extra F(10) is the gap before the title.
                if (c.Logo != null || c.D.Emblem == NoLogoEmblem.Essaludnet)
                    r.AutoItem().PaddingRight(c.F(10)).Element(e => LogoSlot(e, c, false));
                else
                    r.ConstantItem(c.F(20) + c.F(10)).Height(c.F(20)).Width(c.F(20)).Background(c.P.Accent);
                r.RelativeItem().Column(t =>
                {
                    // Both title lines share one size: F(19) for a certificate and F(25) for a
                    // prescription.
                    var h = d.Cert ? c.F(19) : c.F(25);
                    Apply(t.Item().Text(w1), new Look(h, 9, c.P.Ink, -.02f)).LineHeight(.95f);
                    Apply(t.Item().Text(w2), new Look(h, 3, c.P.Ink, -.02f)).LineHeight(.95f);
                });
                // The metadata column is fixed at 36% of c.Usable and right-aligned, and the title
                // takes the remaining width.
                r.ConstantItem(c.Usable * .36f).Column(t =>
                {
                    Apply(t.Item().AlignRight().Text(c.E.Name), new Look(c.F(8.5f), 8, c.P.Ink)).AlignRight();
                    // The RUC and IPRESS parts are dropped when null. If both are null, the joined
                    // string is empty and the next line skips it.
                    var dataLine = string.Join(" · ", new[] { c.E.Ruc == null ? null : $"RUC {c.E.Ruc}", c.E.Renipress == null ? null : $"IPRESS {c.E.Renipress}" }.Where(s => s != null));
                    if (dataLine.Length > 0) t.Item().AlignRight().Text(dataLine).FontSize(c.F(7)).FontColor(c.P.Muted).AlignRight();
                    if (c.E.Address != null) t.Item().AlignRight().Text(c.E.Address).FontSize(c.F(7)).FontColor(c.P.Muted).AlignRight();
                    if (c.E.Phone != null) t.Item().AlignRight().Text("Tel. " + c.E.Phone).FontSize(c.F(7)).FontColor(c.P.Muted).AlignRight();
                    Apply(t.Item().PaddingTop(c.F(4)).AlignRight().Text("N.° " + d.Id), new Look(c.F(10), 8, c.P.Accent, .02f));
                });
            });
            // The 2.2-point ink rule closes the header across its full width.
            col.Item().PaddingTop(c.F(10)).LineHorizontal(2.2f).LineColor(c.P.Ink);
        });
    }

    /// <summary>Latido: cardiology signature — stethoscope-heart mark with soft corner circles.</summary>
    sealed class LatidoKit : ThemeKit
    {
        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d)
        {
            // Both circles are centred at negative y, so only their lower arcs show at the
            // top-right corner. For w = 600 the first circle is at (612, -36) with r = 180.
            PageSvg(l, (w, h) =>
                  $"<circle cx='{Art.N(w * 1.02)}' cy='{Art.N(-w * .06)}' r='{Art.N(w * .30)}' fill='{c.P.Soft}'/>" +
                  $"<circle cx='{Art.N(w * .84)}' cy='{Art.N(-w * .10)}' r='{Art.N(w * .16)}' fill='{c.P.Light(.88)}' fill-opacity='.7'/>");
            // The curl is a square 40% of page width, shifted right by 7% of W and down by 10% of
            // H from the right-middle anchor, and faded to half opacity.
            l.Layer().AlignRight().AlignMiddle()
                .TranslateX(c.W * .07f).TranslateY(c.H * .10f)
                .Width(c.W * .40f).Height(c.W * .40f)
                .Svg(Faint(Art.Curl(c.P.Accent, 1.2), .5));
        }

        /// <summary>
        /// The watermark emblem is the stethoscope-heart at 0.06 opacity.
        /// </summary>
        public override EmblemArt Emblem(Ctx c) => new(Faint(Art.StethoHeart(c.P.Accent, 2), .06), (.5f, .5f));

        public override void Header(IContainer x, Ctx c, DocInfo d) => x.PaddingHorizontal(c.M).PaddingTop(c.M).Column(col =>
        {
            col.Item().Row(r =>
            {
                var markSize = c.F(50);
                // The slot is markSize+F(8) wide but the mark only markSize, leaving F(8) before
                // the name column.
                r.ConstantItem(markSize + c.F(8)).Height(markSize).Width(markSize).Svg(Art.StethoHeart(c.P.Accent, 2.4));
                r.RelativeItem().AlignMiddle().Column(t =>
                {
                    Apply(t.Item().Text(d.Pr.FullName),
                        new Look(c.F(d.Pr.FullName.Length > 30 ? 13 : 16), 8, c.P.Accent, -.01f));
                    // Specialty falls back to profession, then to an empty string, which
                    // suppresses the line.
                    var spec = d.Pr.Specialty ?? d.Pr.Profession ?? "";
                    if (spec.Length > 0) Apply(t.Item().PaddingTop(c.F(2)).Text(spec.ToUpper(Pe)),
                        new Look(c.F(6.8f), 6, c.P.Muted, .34f));
                    // The RNE suffix appears only when Rne is not null.
                    Apply(t.Item().PaddingTop(c.F(2)).Text(d.Pr.College + " " + d.Pr.Cmp + (d.Pr.Rne == null ? "" : "  ·  RNE " + d.Pr.Rne)),
                        new Look(c.F(7.5f), 5, c.P.Body, .04f));
                });
                r.AutoItem().AlignMiddle().Column(t =>
                {
                    if (c.Logo != null || c.D.Emblem == NoLogoEmblem.Essaludnet)
                        t.Item().AlignRight().PaddingBottom(c.F(5)).Element(e => LogoSlot(e, c, false));
                    t.Item().Element(e => TitleBlock(e, c, d, HA.Right));
                });
            });
            col.Item().PaddingTop(c.F(9)).Element(e => ContactRow(e, c, c.P.Accent, c.P.Body, HA.Left, withName: true));
            col.Item().PaddingTop(c.F(7)).LineHorizontal(.5f).LineColor(c.P.Line);
        });

        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            PatientBand(x, c, pt, issued, c.P.Soft, 6f,
                new Look(c.F(6.3f), 7, c.P.Accent, .1f, true), Value(c));

        public override void RxTitle(IContainer x, Ctx c) => RxGlyph(x, c, c.P.Accent, c.F(28));

        /// <summary>
        /// Every item gets a bottom hairline and an accent number such as "3." in an F(18) slot.
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.BorderBottom(.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it,
                c.F(18), (e, i) => Apply(e.Text($"{i}."), new Look(c.F(10.5f), 8, c.P.Accent)),
                c.P.Ink, c.P.Accent);

        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, c.P.Soft, c.P.Accent, 6f);

        /// <summary>
        /// The footer rule is a thick F(30) accent stub followed by a thin line filling the rest of
        /// the row.
        /// </summary>
        public override void FooterRule(IContainer x, Ctx c) => x.Row(r =>
        {
            r.ConstantItem(c.F(30)).AlignMiddle().LineHorizontal(1.4f).LineColor(c.P.Accent);
            r.RelativeItem().AlignMiddle().LineHorizontal(.5f).LineColor(c.P.Line);
        });

        public override IContainer QrFrame(IContainer x, Ctx c) =>
            x.Background(White).Border(.6f).BorderColor(c.P.Line).CornerRadius(5).Padding(2);

        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(.7f).BorderColor(c.P.Line).CornerRadius(6);

        public override Look PrescriberName(Ctx c) => new(c.F(9), 8, c.P.Accent);
        protected override string Ornament => "heart";
        public override string TicketDivider(Ctx c) => "heart";
    }

    /// <summary>Lateral: EsSalud ribbon — vertical accent bar with a bold cross on the left rail.</summary>
    sealed partial class LateralKit : ThemeKit
    {
        /// <summary>
        /// The ribbon is 30 points on small pages and 44 otherwise. ExtraLeft adds 4 or 6, giving
        /// 34 or 50.
        /// </summary>
        static float Ribbon(Ctx c) => c.Small ? 30f : 44f;
        public override float Margin(Ctx c) => c.Small ? 24f : 40f;
        public override float ExtraLeft(Ctx c) => Ribbon(c) + (c.Small ? 4f : 6f);

        public override EmblemArt Emblem(Ctx c) => new(Faint(Art.OutlineCross(c.P.Accent), .12), (.42f, .42f));

        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d)
        {
            float rw = Ribbon(c);
            // The ribbon is filled with a gradient from Accent to Dark at a 90-degree angle.
            l.Layer().AlignLeft().Width(rw).BackgroundLinearGradient(90, new Color[] { c.P.Accent, c.P.Dark });
            // A 1-point divider line sits 2.5 points right of the ribbon edge.
            l.Layer().AlignLeft().PaddingLeft(rw + 2.5f).Width(1).Background(c.P.Line);          // divider
            // The white cross is 42% of the ribbon width, about 18.5 points for a 44-point ribbon,
            // and inset F(22) from the top.
            l.Layer().AlignLeft().Width(rw).PaddingTop(c.F(22)).AlignTop().AlignCenter()
                .Width(rw * .42f).Height(rw * .42f).Svg(Art.Cross(White, 12));
            // The small translucent dot mirrors the cross near the bottom at 16% of the ribbon
            // width.
            l.Layer().AlignLeft().Width(rw).PaddingBottom(c.F(22)).AlignBottom().AlignCenter()
                .Width(rw * .16f).Height(rw * .16f)
                .Svg(Art.Box("0 0 10 10", "<circle cx='5' cy='5' r='4' fill='#fff' fill-opacity='.8'/>"));
            // The establishment name is upper-cased with the Pe culture and rotated to run up the
            // rail. Its size is 30% of the ribbon width (13.2 at 44) and its letter spacing scales
            // with the ribbon too.
            Apply(l.Layer().AlignLeft().Width(rw).AlignCenter().AlignMiddle().RotateLeft()
                .Text(c.E.Name.ToUpper(Pe)), new Look(rw * .30f, 7, White, rw * .012f));
        }

        /// <summary>
        /// The left padding adds ExtraLeft to the margin so header content clears the ribbon and
        /// divider drawn in Decor.
        /// </summary>
        public override void Header(IContainer x, Ctx c, DocInfo d) =>
            x.PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M).PaddingTop(c.M).Column(col =>
            {
                col.Item().Row(r =>
                {
                    r.RelativeItem().AlignMiddle().Element(e =>
                        EstText(e, c, new Look(c.F(13), 8, c.P.Ink), c.P.Muted, HA.Left));
                    r.AutoItem().AlignMiddle().Element(e => LogoSlot(e, c, false));
                });
                col.Item().PaddingTop(c.F(10)).Row(r =>
                {
                    // Unlike Suizo, the title is a single line: F(13) for a certificate and F(15)
                    // for a prescription.
                    Apply(r.RelativeItem().AlignBottom().Text(d.Cert ? "Certificado de descanso médico" : "Receta médica"),
                        new Look(c.F(d.Cert ? 13 : 15), 3, c.P.Accent, .01f));
                    Apply(r.AutoItem().AlignBottom().Text("N.° " + d.Id),
                        new Look(c.F(8.5f), 7, c.P.Ink, .06f));
                });
                col.Item().PaddingTop(c.F(5)).Row(r =>
                {
                    // An F(36) accent segment leads a hairline that fills the rest of the row,
                    // echoing the footer style.
                    r.ConstantItem(c.F(36)).LineHorizontal(1.6f).LineColor(c.P.Accent);
                    r.RelativeItem().AlignMiddle().LineHorizontal(.5f).LineColor(c.P.Hair);
                });
            });

        /// <summary>
        /// Patient data is laid out as labelled lines separated by hairlines rather than a filled
        /// band.
        /// </summary>
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            PatientLines(x, c, pt, issued, Label(c), Value(c), c.P.Hair);
    }
}
