/*
 * Two theme kits restyle a clinical PDF built with QuestPDF by overriding ThemeKit hooks for the
 * patient block, labeled sections, prescription rows, sick-leave periods, QR and signature frames,
 * footer text and divider names. MentaKit draws rounded, lightly bordered boxes with accent rules
 * and a faint caduceus, and hands layout to shared base helpers. OleajeKit paints page-wide SVG
 * waves at the top and bottom in Decor. It sizes its header from the same WaveH value so the
 * header text starts below the top wave. The bottom waves follow BottomMargin.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    private sealed partial class MentaKit : ThemeKit
    {
        /// <summary>
        /// The first Look (size 7 with letter spacing, dark color) styles the small captions and
        /// the second (size 9, ink color) styles the values.
        /// </summary>
        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            PatientChecks(x, c, pt, issued, c.P.Accent, new Look(c.F(7f), 7, c.P.Dark, 0.04f, true), new Look(c.F(9f), 5, c.P.Ink));

        public override void Labeled(IContainer x, Ctx c, string label, string text)
        {
            // Labels beginning with "Diagn" keep the base rendering. The ordinal check is
            // case-sensitive, so a label starting "diagn" gets the boxed style.
            if (label.StartsWith("Diagn", StringComparison.Ordinal)) { base.Labeled(x, c, label, text); return; }
            // The caduceus sits in a background layer, and the primary layer carries the text.
            x.Border(0.8f).BorderColor(c.P.Light(0.45)).CornerRadius(6f).Layers(l =>
            {
                // The icon takes 19 wide plus 10 right padding, so 29 from the edge. That fits
                // inside the 44 right padding of the text layer, so the text never overlaps the
                // icon.
                l.Layer().AlignRight().AlignMiddle().PaddingRight(c.F(10f)).Width(c.F(19f)).Height(c.F(38f))
                    .Svg(Faint(Art.Caduceus(c.P.Accent), 0.42)).FitArea();
                l.PrimaryLayer().MinHeight(c.F(46f)).PaddingVertical(c.F(7f)).PaddingLeft(c.F(9f)).PaddingRight(c.F(44f))
                    .Column(col => { col.Item().Text(label.ToUpper(Pe)).Apply(Label(c)); col.Item().PaddingTop(c.F(2f)).Text(text).FontColor(c.P.Body); });
            });
        }

        /// <summary>
        /// Each row gets a 3pt accent bar on the left and a two-digit index: 3 prints "03", 12
        /// prints "12", and 100 still prints "100".
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.Background(RowFill(c)).BorderLeft(3f).BorderColor(c.P.Accent).PaddingVertical(c.F(5f)).PaddingHorizontal(c.F(7f)),
                c, idx, it, c.F(22f),
                (e, i) => e.Text(i.ToString("00")).Apply(new Look(c.F(10f), 8, c.P.Accent)), c.P.Ink, c.P.Accent);

        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, RowFill(c), c.P.Accent, radius: 6f);

        /// <summary>
        /// Certificates show their number in the footer. Other documents show the note after
        /// "Fecha: ".
        /// </summary>
        public override string FooterNote(Ctx c, DocInfo d) => d.Cert ? "Certificado N.° " + d.Id : "Fecha: " + d.Note;

        public override IContainer QrFrame(IContainer x, Ctx c) =>
            x.Background(White).Border(0.6f).BorderColor(c.P.Light(0.45)).CornerRadius(4f).Padding(2f);

        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(0.8f).BorderColor(c.P.Light(0.45)).CornerRadius(6f);

        protected override string Ornament => "cross";
        public override string TicketDivider(Ctx c) => "dots";
    }

    private sealed class OleajeKit : ThemeKit
    {
        /// <summary>
        /// The wave height is 64 on small pages and 94 otherwise, and dense layouts scale it by
        /// 0.8, so a normal dense page gets 75.2.
        /// </summary>
        private static float WaveH(Ctx c) => (c.Small ? 64 : 94) * (c.Dense ? 0.8f : 1f);

        /// <summary>
        /// Decor reuses this margin as the height scale of the bottom waves, so changing it also
        /// reshapes them.
        /// </summary>
        public override float BottomMargin(Ctx c) => c.Small ? 40 : 58;
        public override bool AlwaysEmblem(Ctx c) => true;

        protected override bool CertNumber => true;

        public override EmblemArt Emblem(Ctx c) => new(Faint(Art.Caduceus(c.P.Accent, stroke: 1.3), 0.075), (0.34f, 0.68f), 0.03f);

        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d)
        {
            // The back top wave is translucent and the front one uses a gradient, and both are
            // filled from y=0. With h=94, the back wave reaches 86.48 at the right edge and the
            // front wave reaches 54.52. The bottom pair mirrors them upward from the page height
            // hh, measured in multiples of mb.
            float h = WaveH(c), mb = BottomMargin(c);
            l.PageSvg((w, hh) =>
                $"<defs>{Grad("wf", 0, c.P.Dark, c.P.Accent, c.P.Shift)}" +
                $"{Grad("wb", 180, c.P.Dark, c.P.Accent)}</defs>" +
                $"<path d='M0 0 H{Art.N(w)} V{Art.N(h*0.92)} C{Art.N(w*0.78)} {Art.N(h*1.18)} {Art.N(w*0.52)} {Art.N(h*0.42)} {Art.N(w*0.26)} {Art.N(h*0.70)} C{Art.N(w*0.14)} {Art.N(h*0.84)} {Art.N(w*0.05)} {Art.N(h*0.86)} 0 {Art.N(h*0.78)} Z' fill='{c.P.Shift}' fill-opacity='.35'/>" +
                $"<path d='M0 0 H{Art.N(w)} V{Art.N(h*0.58)} C{Art.N(w*0.74)} {Art.N(h*0.98)} {Art.N(w*0.46)} {Art.N(h*0.22)} {Art.N(w*0.20)} {Art.N(h*0.58)} C{Art.N(w*0.10)} {Art.N(h*0.72)} {Art.N(w*0.04)} {Art.N(h*0.70)} 0 {Art.N(h*0.62)} Z' fill='url(#wf)'/>" +
                $"<path d='M0 {Art.N(hh)} V{Art.N(hh-mb*0.86)} C{Art.N(w*0.24)} {Art.N(hh-mb*1.10)} {Art.N(w*0.50)} {Art.N(hh-mb*0.36)} {Art.N(w*0.78)} {Art.N(hh-mb*0.66)} C{Art.N(w*0.88)} {Art.N(hh-mb*0.78)} {Art.N(w*0.95)} {Art.N(hh-mb*0.80)} {Art.N(w)} {Art.N(hh-mb*0.74)} V{Art.N(hh)} Z' fill='{c.P.Shift}' fill-opacity='.35'/>" +
                $"<path d='M0 {Art.N(hh)} V{Art.N(hh-mb*0.52)} C{Art.N(w*0.28)} {Art.N(hh-mb*0.86)} {Art.N(w*0.56)} {Art.N(hh-mb*0.18)} {Art.N(w*0.82)} {Art.N(hh-mb*0.46)} C{Art.N(w*0.92)} {Art.N(hh-mb*0.56)} {Art.N(w*0.97)} {Art.N(hh-mb*0.56)} {Art.N(w)} {Art.N(hh-mb*0.50)} V{Art.N(hh)} Z' fill='url(#wb)'/>");
        }

        public override void Header(IContainer x, Ctx c, DocInfo d)
        {
            x.Column(col =>
            {
                float h = WaveH(c);
                // With h=94 this slot is 48.88 tall with 9.4 of top padding, which centers the
                // logo or the fallback cross on the wave.
                col.Item().Height(h * 0.52f).PaddingTop(h * 0.1f).AlignCenter().Element(e =>
                {
                    if (c.Logo is { } logo)
                    {
                        // White chip on the wave, sized to the wave (not to the letterhead logo size).
                        float lh = h * 0.26f, lw = (float)Math.Min(lh * logo.Aspect, c.W * 0.32);
                        e.Background(White).CornerRadius(lh * 0.3f).Padding(lh * 0.14f).Width(lw).Height(lw / (float)logo.Aspect).Image(c.LogoPng!).FitArea();
                    }
                    else e.Width(c.F(19f)).Height(c.F(19f)).Svg(Art.Box("0 0 40 40",
                        "<circle cx='20' cy='20' r='18' fill='none' stroke='#fff' stroke-width='1.6'/><path d='M16.5 9 h7 v7.5 h7.5 v7 h-7.5 v7.5 h-7 v-7.5 h-7.5 v-7 h7.5 Z' fill='#fff'/>"));
                });
                // The 0.52h slot plus this 0.42h padding starts the text at 0.94h, just below the
                // back wave's 0.92h right edge.
                col.Item().PaddingHorizontal(c.M).PaddingTop(h * 0.42f).Column(t =>
                {
                    // Names longer than 30 characters drop from 14 to 11.5 in size and use tighter
                    // letter spacing so they stay on one line more often.
                    t.Item().AlignCenter().Text(d.Pr.FullName.ToUpper(Pe)).Apply(new Look(c.F(d.Pr.FullName.Length > 30 ? 11.5f : 14f), 8, c.P.Dark, d.Pr.FullName.Length > 30 ? 0.06f : 0.12f)).AlignCenter();
                    // Specialty wins over Profession, and the role line is left out when both are
                    // null.
                    string? role = d.Pr.Specialty ?? d.Pr.Profession;
                    if (role != null) t.Item().PaddingTop(c.F(2f)).AlignCenter().Text(role.ToUpper(Pe)).Apply(new Look(c.F(6.8f), 6, c.P.Accent, 0.36f));
                    // Null parts are dropped before joining. This entity line is added even when
                    // the result is empty, unlike the address line below.
                    string entity = string.Join("  ·  ", new[] { c.E.Name, c.E.Ruc is null ? null : "RUC " + c.E.Ruc, c.E.Renipress is null ? null : "IPRESS " + c.E.Renipress }.Where(z => z != null));
                    t.Item().PaddingTop(c.F(4f)).AlignCenter().Text(entity).Apply(new Look(c.F(7f), 4, c.P.Muted)).AlignCenter();
                    string addr = string.Join("  ·  ", new[] { c.E.Address, c.E.Phone is null ? null : "Tel. " + c.E.Phone }.Where(z => z != null));
                    if (addr.Length > 0) t.Item().AlignCenter().Text(addr).Apply(new Look(c.F(7f), 4, c.P.Muted)).AlignCenter();
                    // Only non-certificate documents get the centered title and number between two
                    // rules.
                    if (!d.Cert)
                        t.Item().PaddingTop(c.F(8f)).Row(r =>
                        {
                            r.RelativeItem().AlignMiddle().LineHorizontal(0.6f).LineColor(c.P.Line);
                            r.AutoItem().PaddingHorizontal(c.F(8f)).Text(d.Title + "  ·  N.° " + d.Id).Apply(new Look(c.F(8f), 7, c.P.Accent, 0.20f));
                            r.RelativeItem().AlignMiddle().LineHorizontal(0.6f).LineColor(c.P.Line);
                        });
                });
            });
        }

        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued) =>
            PatientBoxes(x, c, pt, issued, c.P.Soft, border: null, radius: 6f, Label(c), Value(c));

        public override void RxTitle(IContainer x, Ctx c) =>
            x.Row(r =>
            {
                // The Rx glyph is followed by a colon aligned to its bottom.
                r.AutoItem().Element(e => RxGlyph(e, c, c.P.Dark, c.F(24f)));
                r.AutoItem().AlignBottom().PaddingLeft(1f).Text(":").Apply(new Look(c.F(20f), 7, c.P.Dark));
            });

        /// <summary>
        /// Rows sit on a very light tint of the palette, and the index is shown unpadded inside an
        /// accent circle.
        /// </summary>
        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it) =>
            ItemRow(x.Background(c.P.Light(0.965)).CornerRadius(6f).Padding(c.F(6f)),
                c, idx, it, c.F(24f),
                (e, i) => CircleBadge(e, c, c.F(16f), c.P.Accent, White, i.ToString()), c.P.Ink, c.P.Accent);

        public override void Period(IContainer x, Ctx c, SickLeave sl) =>
            PeriodCells(x, c, sl, c.P.Soft, c.P.Accent, radius: 8f);

        public override IContainer QrFrame(IContainer x, Ctx c) =>
            x.Background(White).Border(0.6f).BorderColor(c.P.Line).CornerRadius(5f).Padding(2f);

        public override IContainer SigBox(IContainer box, Ctx c) =>
            box.Background(White).Border(0.7f).BorderColor(c.P.Line).CornerRadius(6f);

        public override Look PrescriberName(Ctx c) => new(c.F(9f), 8, c.P.Dark);

        /// <summary>
        /// The ornament and the ticket divider are given as string keys rather than drawn here.
        /// </summary>
        protected override string Ornament => "wave";
        public override string TicketDivider(Ctx c) => "wave";
    }
}
