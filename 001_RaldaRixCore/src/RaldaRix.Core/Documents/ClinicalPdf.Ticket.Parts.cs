/*
 * Lays out the narrow ticket form of a clinical PDF: a patient block, numbered prescription items,
 * a verification block and a signature area. All sizes are scaled through c.F and colours come
 * from c.P. Verify and Sign both branch on c.D.DigitalSignature. With it, they draw a square QR of
 * the document URL and a bordered electronic-signature box; without it, they print the document
 * number marked as unsigned and a blank line for a hand signature and stamp. Divider draws the
 * separator whose kind the kit's TicketDivider returns.
 */
namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    // Ticket: cabecera, paciente, ítems y bloque de firma que pega firma
    // electrónica (QR) o sello físico, con la misma marca al pie que los
    // formatos amplios.
    private static partial class Ticket
    {
        private static void Patient(ColumnDescriptor col, Ctx c, Patient pt, DateTime issued)
        {
            // The name is passed with bold set, so its value is semibold while the label stays
            // bold like every other label.
            col.Item().PaddingTop(c.F(5)).Element(e => Field(e, c, "Paciente", pt.FullName, bold: true));
            // The subline grows only with the fields that are present; with AgeYears 40 and Sex
            // null it ends in " · 40 años".
            string sub = pt.DocumentType + " " + pt.DocumentNumber;
            if (pt.AgeYears is not null) sub += $" · {pt.AgeYears} años";
            if (pt.Sex is not null) sub += " · " + pt.Sex;
            col.Item().Text(sub).FontSize(c.F(8.5f));
            // The clinical record line is skipped entirely when absent rather than printed empty.
            if (pt.ClinicalRecord is not null)
                col.Item().Text("H. clínica: " + pt.ClinicalRecord).FontSize(c.F(8.5f));
            col.Item().Text($"Fecha: {issued:dd/MM/yyyy HH:mm}").FontSize(c.F(8.5f));
        }

        /// <summary>
        /// The label span is always bold; the value becomes semibold only when bold is true.
        /// </summary>
        private static void Field(IContainer x, Ctx c, string label, string value, bool bold = false)
            => x.Text(t =>
            {
                t.Span(label + ": ").FontSize(c.F(8.5f)).Bold();
                TextSpanDescriptor v = t.Span(value).FontSize(c.F(8.5f));
                if (bold) v.SemiBold();
            });

        private static void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
            => x.Row(r =>
            {
                // The index sits in a fixed-width column, so item text lines up across rows.
                r.ConstantItem(c.F(14)).Text($"{idx}.").Apply(new Look(c.F(9), 8, c.P.Ink));
                r.RelativeItem().Column(col =>
                {
                    col.Item().Text(t =>
                    {
                        // The DCI is upper-cased using the Pe culture and followed by the
                        // concentration in the same bold span.
                        t.Span(it.Dci.ToUpper(Pe) + " " + it.Concentration).Bold();
                        t.Span(" · " + it.PharmaceuticalForm);
                        if (it.Brand is not null) t.Span(" (" + it.Brand + ")").FontColor(c.P.Muted);
                    });
                    col.Item().Text(t =>
                    {
                        t.Span("Cant.: ").SemiBold();
                        t.Span(Clinical.QuantityText.ForDocument(it.Quantity));
                    });
                    // Trim removes the trailing space left when Route is empty.
                    col.Item().Text($"{it.Dose}, {it.Frequency}, por {it.Duration}. {it.Route}".Trim())
                        .FontSize(c.F(8.2f)).FontColor(c.P.Body);
                });
            });

        private static void Verify(ColumnDescriptor col, Ctx c, DocInfo d)
        {
            PdfPalette p = c.P;
            // The divider separates the items from the verification block.
            col.Item().PaddingTop(c.F(8)).Element(e => Divider(e, c));
            if (c.D.DigitalSignature)
            {
                // El QR de verificación se acota de forma cuadrada: si se
                // estira a lo ancho, el lector deja de reconocer su patrón.
                var qrSide = Math.Min(c.Usable * .56f, 112);
                // Width and height share one value so the QR stays square; e.g. Usable 180 gives
                // 100.8, while Usable 220 gives 123.2, capped at 112.
                col.Item().PaddingTop(c.F(6)).AlignCenter()
                    .Width(qrSide).Height(qrSide)
                    .Image(Signing.PdfSignEngine.QrPng(d.Url));
                col.Item().PaddingTop(c.F(3)).AlignCenter()
                    .Text(d.Note).Apply(new Look(c.F(7.5f), 7, p.Ink)).AlignCenter();
                // The modality line appears only when the document carries one.
                if (d.Modality is { } mod)
                {
                    col.Item().Element(e => ModalityText(e, c, mod, HA.Center));
                }
                col.Item().AlignCenter().Text("Firmado electrónicamente con el certificado digital del médico. " +
                    "Verifique escaneando el QR o en:").FontSize(c.F(6.8f)).FontColor(p.Muted).AlignCenter();
                // The URL is printed so the document can be checked without scanning.
                col.Item().AlignCenter().Text(d.Url).Apply(new Look(c.F(7.2f), 7, p.Ink)).AlignCenter();
            }
            else
            {
                col.Item().PaddingTop(c.F(5)).AlignCenter()
                    .Text(d.Note).Apply(new Look(c.F(7.5f), 7, p.Ink)).AlignCenter();
                if (d.Modality is { } mod)
                {
                    col.Item().Element(e => ModalityText(e, c, mod, HA.Center));
                }
                // Unsigned tickets show only the id, with no QR or URL to verify against.
                col.Item().AlignCenter().Text("N.° " + d.Id + " · Documento sin firma electrónica")
                    .FontSize(c.F(6.8f)).Italic().FontColor(p.Muted).AlignCenter();
            }
            if (c.D.ShowBrandMark)
            {
                col.Item().PaddingTop(c.F(5)).Element(e => BrandMark(e, c, HA.Center));
            }
            // This spacer leaves room below the last line of the ticket.
            col.Item().Height(c.F(6));
        }

        private static void Sign(IContainer x, Ctx c, DocInfo d)
        {
            PdfPalette p = c.P;
            x.Column(col =>
            {
                if (c.D.DigitalSignature)
                {
                    col.Item().AlignCenter().Text("FIRMA ELECTRÓNICA")
                        .Apply(new Look(6, 7, p.Muted, .18f));
                    // The box height is SigBoxHeight, not scaled by c.F, and the box gets content
                    // only in preview.
                    IContainer FirmaBox = col.Item().PaddingTop(2).Height(SigBoxHeight).Border(.6f).BorderColor(p.Line);
                    if (c.Preview)
                    {
                        FirmaBox.AlignCenter().AlignMiddle().Text("Aquí va su firma electrónica")
                            .FontSize(6.5f).Italic().FontColor(p.C("#94A3B8"));
                    }
                }
                else
                {
                    // This scaled blank space above the line is left for a hand signature and
                    // stamp.
                    col.Item().Height(c.F(40));
                    col.Item().PaddingHorizontal(c.F(12)).LineHorizontal(.8f).LineColor(p.Ink);
                    col.Item().PaddingTop(3).AlignCenter().Text("Firma y sello")
                        .Apply(new Look(c.F(7), 6, p.Ink, .1f));
                }
            });
        }

        // Separador entre bloques del ticket, según el estilo del kit.
        public static void Divider(IContainer x, Ctx c)
        {
            // Kinds other than the three named cases fall through to the ornament drawing in
            // default.
            string kind = c.Kit.TicketDivider(c);
            string ink = c.P.Ink;
            switch (kind)
            {
                case "line":
                    x.LineHorizontal(.6f).LineColor(ink);
                    return;
                case "double":
                    x.Column(col =>
                    {
                        col.Item().LineHorizontal(1).LineColor(ink);
                        col.Item().Height(1.5f);
                        col.Item().LineHorizontal(.4f).LineColor(ink);
                    });
                    return;
                // The dashed path runs along y=2, the vertical middle of the 4-unit strip.
                case "dashed":
                    x.Height(4).Svg(size => Art.Svg(size.Width, 4,
                        $"<path d='M0 2 H{Art.N(size.Width)}' stroke='{ink}' stroke-width='.8' stroke-dasharray='3 2.2'/>"));
                    return;
                default:
                    x.Height(c.F(7)).Svg(size =>
                    {
                        float h = size.Height, w = size.Width;
                        // The ornament band is 20 times the strip height; with h 7 it is 140 wide.
                        float bw = h * 20;
                        string b = Art.Inner(Art.Divider(ink, kind));
                        // The side lines stop 40% into the band, and the group maps a 200×10
                        // drawing onto bw×h. The white rect spans 70–130 of that drawing, hiding
                        // the line ends behind the centre ornament.
                        return Art.Svg(w, h,
                            $"<path d='M0 {Art.N(h / 2)} H{Art.N((w - bw) / 2f + bw * .4)} M{Art.N((w + bw) / 2f - bw * .4)} {Art.N(h / 2)} H{Art.N(w)}' stroke='{ink}' stroke-width='.7'/>" +
                            $"<g transform='translate({Art.N((w - bw) / 2)} 0) scale({Art.N(bw / 200)} {Art.N(h / 10)})'>" +
                            $"<rect x='70' y='0' width='60' height='10' fill='#fff'/>{b}</g>");
                    });
                    return;
            }
        }
    }
}
