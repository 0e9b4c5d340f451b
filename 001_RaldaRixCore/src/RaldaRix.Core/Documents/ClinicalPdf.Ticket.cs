/*
 * Builds the two ticket-style clinical PDFs, a prescription and a sick-leave certificate, each as
 * a QuestPDF document. Both public builders pass a body callback to Page. Page lays out Head, then
 * that body, then Verify in one column, and puts the signer's Sign block in the footer. Head
 * prints the establishment's identity, the document title and number, and the professional's
 * credentials, closing with a divider. Every size goes through c.F and text styling goes through
 * Look, so scale and palette come from the Ctx.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

/// <summary>Ticket (Receta y Licencia) con el sello del firmante en el pie.</summary>
public static partial class ClinicalPdf
{
    private static partial class Ticket
    {
        /// <summary>
        /// Lays out the patient block, an optional diagnosis, the Rx glyph header, the numbered
        /// items and optional instructions, in that order, inside the shared Page frame.
        /// </summary>
        public static IDocument Prescription(Ctx c, DocInfo d, Prescription rx) =>
            Page(c, d, col =>
            {
                Patient(col, c, rx.Patient, rx.IssuedAt);

                // The field appears if either the code or the text is present; Trim drops the
                // stray space when one side is null, so code "J06.9" with null text prints
                // "J06.9".
                if (rx.DiagnosisCie10 != null || rx.DiagnosisText != null)
                    col.Item().PaddingTop(c.F(3)).Element(e =>
                        Field(e, c, "Dx (CIE-10)", $"{rx.DiagnosisCie10} {rx.DiagnosisText}".Trim()));

                // Rx symbol + Prescription label.
                col.Item().PaddingTop(c.F(6)).Element(e => Divider(e, c));

                col.Item().PaddingTop(c.F(5)).Row(r =>
                {
                    var h = c.F(15);
                    // Width is height times 110/120, which keeps the glyph's proportions; if h
                    // were 12, the box would be 11 wide and 12 tall.
                    r.AutoItem().Width(h * 110f / 120f).Height(h).Svg(Art.RxGlyph(c.P.Ink));
                    r.RelativeItem().PaddingLeft(c.F(5)).AlignMiddle()
                        .Text("PRESCRIPCIÓN")
                        .Apply(new Look(c.F(7f), 7, c.P.Ink, 0.18f));
                });

                var idx = 1;
                foreach (var it in rx.Items)
                {
                    // Copying the counter into i gives each Element lambda its own item number
                    // starting at 1; capturing idx instead would show the final count if the
                    // lambda ran after the loop.
                    var i = idx++;
                    col.Item().PaddingTop(c.F(5)).Element(e => Item(e, c, i, it));
                }

                if (rx.Instructions != null)
                    col.Item().PaddingTop(c.F(6)).Element(e => Field(e, c, "Indicaciones", rx.Instructions));
            });

        public static IDocument SickLeave(Ctx c, DocInfo d, SickLeave sl) =>
            Page(c, d, col =>
            {
                Patient(col, c, sl.Patient, sl.IssuedAt);
                col.Item().PaddingTop(c.F(6)).Element(e => Divider(e, c));

                // Justified certificate sentence built from spans so that only the key words are
                // bold.
                col.Item().PaddingTop(c.F(5)).Text(t =>
                {
                    t.Justify();
                    t.Span("El médico que suscribe ");
                    t.Span("CERTIFICA").Bold();
                    t.Span(" que el/la paciente ha sido evaluado(a) y requiere descanso médico por ");
                    // Days is written three ways: in words (uppercased with the Pe culture), as
                    // two digits, and with singular or plural; 3 gives "(03) DÍAS" and 1 gives
                    // "(01) DÍA".
                    t.Span($"{ClinicalPdf.InWords(sl.Days).ToUpper(Pe)} ({sl.Days:00}) {(sl.Days == 1 ? "DÍA" : "DÍAS")}").Bold();
                    t.Span(", " + ClinicalPdf.RangeText(sl.From, sl.To) + ".");
                });

                // summary: days tile as solid block
                col.Item().PaddingTop(c.F(6)).Border(0.8f).BorderColor(c.P.Ink).Row(r =>
                {
                    // Three label/value tiles; index 2, the day count, is drawn inverted with
                    // white text on an ink background and a larger value font.
                    var tiles = new[]
                    {
                        ("DESDE",  sl.From.ToString("dd/MM/yy")),
                        ("HASTA",  sl.To.ToString("dd/MM/yy")),
                        ("DÍAS",   sl.Days.ToString()),
                    };
                    for (var i = 0; i < tiles.Length; i++)
                    {
                        var (label, value) = tiles[i];
                        var t = r.RelativeItem();
                        // Only tiles after the first get a left border, so rules fall between
                        // tiles while the row's outer Border draws the edges.
                        if (i > 0) t = t.BorderLeft(0.6f).BorderColor(c.P.Ink);
                        if (i == 2) t = t.Background(c.P.Ink);
                        var fg = i == 2 ? White : c.P.Ink;
                        var big = i == 2;
                        t.PaddingVertical(c.F(4)).Column(cc =>
                        {
                            cc.Item().AlignCenter().Text(label).Apply(new Look(c.F(6f), 7, fg, 0.12f));
                            cc.Item().AlignCenter().Text(value).Apply(new Look(c.F(big ? 13f : 9.5f), 8, fg, 0f));
                        });
                    }
                });

                if (sl.DiagnosisCie10 != null || sl.DiagnosisText != null)
                    col.Item().PaddingTop(c.F(6)).Element(e =>
                        Field(e, c, "Diagnóstico (CIE-10)",
                              $"{sl.DiagnosisCie10} {sl.DiagnosisText}".Trim()));

                if (sl.Observations != null)
                    col.Item().PaddingTop(c.F(3)).Element(e =>
                        Field(e, c, "Observaciones", sl.Observations));

                col.Item().PaddingTop(c.F(5)).Text("Se expide el presente a solicitud del interesado para los fines que estime conveniente.")
                   .FontSize(c.F(6.8f)).FontColor(c.P.Muted);
            });

        /// <summary>
        /// ContinuousSize gives one page of width c.W whose height grows with the content, so a
        /// ticket never breaks across pages.
        /// </summary>
        private static IDocument Page(Ctx c, DocInfo d, Action<ColumnDescriptor> body) =>
            Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.ContinuousSize(c.W);
                    page.Margin(c.M);
                    page.PageColor(QuestPDF.Helpers.Colors.White);
                    page.DefaultTextStyle(t => t.FontSize(c.F(9)).FontFamily(new[]{"Lato"}).FontColor(c.P.Ink).LineHeight(1.1f));

                    page.Content().Column(col =>
                    {
                        Head(col, c, d);
                        body(col);
                        Verify(col, c, d);
                    });

                    // The footer holds the signer's seal, so it sits below all body content on the
                    // single page.
                    page.Footer().Element(e => Sign(e, c, d));

                    // When DebugSignatureRect is set, an overlay for the signature rectangle is
                    // drawn in the foreground, above the content.
                    if (DebugSignatureRect)
                        page.Foreground().Element(e => SigRectOverlay(e, c));
                });
            }).WithMetadata(new DocumentMetadata { Title = d.Title, Creator = "RaldaRix", Producer = "RaldaRix" });

        private static void Head(ColumnDescriptor col, Ctx c, DocInfo d)
        {
            var p = c.P; var e = c.E;

            col.Item().AlignCenter().Element(x => LogoSlot(x, c, onDark: false));

            col.Item().PaddingTop(c.F(5)).AlignCenter()
               .Text(e.Name.ToUpper(Pe)).Apply(new Look(c.F(10.5f), 8, p.Ink, 0.04f)).AlignCenter();
            // Joins only the identifiers that are present with " · "; with Ruc alone the line is
            // "RUC x", and with neither the string is empty and the check below skips the line.
            var idLine = string.Join(" · ", new[]
            {
                e.Ruc      == null ? null : $"RUC {e.Ruc}",
                e.Renipress == null ? null : $"IPRESS {e.Renipress}",
            }.Where(s => s != null))!;
            if (idLine.Length > 0)
                col.Item().AlignCenter().Text(idLine).FontSize(c.F(7.5f)).FontColor(p.Body).AlignCenter();
            if (e.Address != null)
                col.Item().AlignCenter().Text(e.Address).FontSize(c.F(7.5f)).FontColor(p.Body).AlignCenter();
            if (e.Phone != null)
                col.Item().AlignCenter().Text("Tel. " + e.Phone).FontSize(c.F(7.5f)).FontColor(p.Body).AlignCenter();

            col.Item().PaddingTop(c.F(6)).Element(x => Divider(x, c));

            // Document title — inverted pill or plain type, per theme
            if (c.Kit.TicketInverted(c))
            {
                // Inverted themes print the title in white on an ink band; certificate titles use
                // a smaller size (8 instead of 10, or 8.5 instead of 10.5 in the plain style).
                col.Item().PaddingTop(c.F(6)).Background(p.Ink).PaddingVertical(c.F(4))
                   .AlignCenter()
                   .Text(d.Title)
                   .Apply(new Look(c.F(d.Cert ? 8f : 10f), 8, White, 0.16f)).AlignCenter();
            }
            else
            {
                col.Item().PaddingTop(c.F(6)).AlignCenter()
                   .Text(d.Title).Apply(new Look(c.F(d.Cert ? 8.5f : 10.5f), 8, p.Ink, 0.20f)).AlignCenter();
            }
            col.Item().PaddingTop(c.F(2)).AlignCenter()
               .Text("N.° " + d.Id).Apply(new Look(c.F(8), 6, p.Ink, 0.08f));

            col.Item().PaddingTop(c.F(6)).AlignCenter().Text(d.Pr.FullName.ToUpper(Pe)).Apply(new Look(c.F(9f), 8, p.Ink, 0f)).AlignCenter();
            // Credentials line is profession, college and CMP, with " · RNE …" appended only when
            // an RNE is present.
            col.Item().AlignCenter()
               .Text($"{d.Pr.Profession} · {d.Pr.College} {d.Pr.Cmp}" +
                     (d.Pr.Rne == null ? "" : " · RNE " + d.Pr.Rne)).FontSize(c.F(7.5f))
               .FontColor(p.Body).AlignCenter();
            // Specialty gets its own muted line and is left out entirely when null.
            if (d.Pr.Specialty != null)
                col.Item().AlignCenter().Text(d.Pr.Specialty).FontSize(c.F(7.5f)).FontColor(p.Muted).AlignCenter();

            col.Item().PaddingTop(c.F(6)).Element(x => Divider(x, c));
        }
    }
}
