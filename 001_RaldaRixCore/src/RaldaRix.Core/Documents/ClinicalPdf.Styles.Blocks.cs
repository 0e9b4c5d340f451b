/*
 * Draws three blocks of the clinical PDF with QuestPDF: the page header, the patient
 * identification box and one prescription line. Each method takes a container and the shared Ctx,
 * reads its palette and style settings, and writes elements into that container without returning
 * anything. Header and RxLine switch on a style or item-design value and fall back to a default
 * layout for any other value. PatientBox lays out fixed patient rows and then a row of label/value
 * columns supplied by the caller. Text styling goes through Look values, and the header hands its
 * content to BrandRow, DocTitle, LogoSlot and EstText.
 */
using RaldaRix.Core.Settings;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

// Bloques de estilo del lienzo QuestPDF, extraídos de ClinicalPdf.
public static partial class ClinicalPdf
{
    /// <summary>Encabezado según plantilla. <paramref name="id"/> rotula el número del documento.</summary>
    static void Header(IContainer c, Ctx ctx, string title, string id)
    {
        // m is the horizontal padding of the Vibrante and Moderno bands. pad is their vertical
        // padding: 17 for Vibrante, 15 otherwise, plus ctx.ExtraLeft, so a nonzero ExtraLeft also
        // makes the band taller.
        float m = ctx.F(17), pad = (ctx.Style == PdfStyle.Vibrante ? 17f : 15f) + ctx.ExtraLeft;
        var p = ctx.P;
        switch (ctx.Style)
        {
            case PdfStyle.Vibrante:
                // The primary layer sets the band's size, and the SVG layer is drawn at that size.
                // Its circles are placed relative to the real width and height: for a 500×80 band,
                // the first circle sits at x=480, y=12 with radius 68.
                c.Background(p.Accent).Layers(l =>
                {
                    // Formas de fondo del estilo vibrante.
                    l.Layer().Svg(_ => "<svg xmlns='http://www.w3.org/2000/svg' width='" + F2(_.Width) + "' height='" + F2(_.Height) + "'>" +
                        "<circle cx='" + F2(_.Width - 20) + "' cy='" + F2(_.Height * .15f) + "' r='" + F2(_.Height * .85f) + "' fill='" + p.Shift + "' fill-opacity='0.55'/>" +
                        "<circle cx='" + F2(_.Width * .45f) + "' cy='" + F2(_.Height + 6) + "' r='" + F2(_.Height * .35f) + "' fill='#FFFFFF' fill-opacity='0.10'/></svg>");
                    // Only this layer adds ExtraLeft to the left padding, on top of its share in
                    // pad.
                    l.PrimaryLayer().PaddingLeft(m + ctx.ExtraLeft).PaddingRight(m).PaddingVertical(pad)
                        .Element(e => BrandRow(e, ctx, true, new Look(ctx.F(13), 8, White), "#EBFFFFFF", (t, a) => DocTitle(t, ctx, title, id, a)));
                });
                break;
            case PdfStyle.Moderno:
                c.Column(col =>
                {
                    // Moderno puts the brand row in a dark band, followed by a double gold rule: a
                    // 1.6 line, a 1.6 gap, then a 0.5 line.
                    col.Item().Background(p.Deep).PaddingHorizontal(m).PaddingVertical(pad)
                        .Element(e => BrandRow(e, ctx, true, new Look(ctx.F(12), 6, White, .08f, Upper: true), "#C8FFFFFF", (t, a) => DocTitle(t, ctx, title, id, a)));
                    col.Item().LineHorizontal(1.6f).LineColor(p.Gold);
                    col.Item().Height(1.6f);
                    col.Item().LineHorizontal(.5f).LineColor(p.Gold);
                });
                break;
            case PdfStyle.Minimal:
                // Minimal draws no coloured band; it pads with ctx.M from the page edges and
                // closes with a thin hairline rule.
                c.PaddingLeft(ctx.M + ctx.ExtraLeft).PaddingRight(ctx.M).PaddingTop(ctx.M).Column(col =>
                {
                    col.Item()
                        .Element(e => BrandRow(e, ctx, false, new Look(ctx.F(12), 6, ctx.P.Ink), ctx.P.Muted, (t, a) => DocTitle(t, ctx, title, id, a)));
                    col.Item().PaddingTop(ctx.F(12)).LineHorizontal(.5f).LineColor(ctx.P.Hair);
                });
                break;
            default:
                c.PaddingLeft(ctx.M + ctx.ExtraLeft).PaddingRight(ctx.M).PaddingTop(ctx.M).Column(col =>
                {
                    var name = new Look(ctx.F(13), 7, p.Deep, .05f, Upper: true);
                    // With a centred logo, the logo and the name are stacked. Otherwise a
                    // three-cell row uses equal fixed-width side cells, so the name stays centred
                    // whichever side holds the logo.
                    if (ctx.D.LogoPosition == LogoPosition.Centro)
                    {
                        col.Item().AlignCenter().Element(e => LogoSlot(e, ctx, false));
                        col.Item().PaddingTop(ctx.F(6)).Element(e => EstText(e, ctx, name, ctx.P.Muted, HA.Center));
                    }
                    else
                    {
                        // Only the width from LogoBox is used; it sizes both side cells.
                        var (logoW, _) = LogoBox(ctx);
                        col.Item().Row(r =>
                        {
                            // An empty ConstantItem still reserves logoW. A position other than
                            // Izquierda or Derecha therefore leaves both side cells blank.
                            if (ctx.D.LogoPosition == LogoPosition.Izquierda) { r.ConstantItem(logoW).AlignMiddle().Element(e => LogoSlot(e, ctx, false)); }
                            else r.ConstantItem(logoW);
                            r.RelativeItem().PaddingHorizontal(ctx.F(8)).AlignMiddle().Element(e => EstText(e, ctx, name, ctx.P.Muted, HA.Center));
                            if (ctx.D.LogoPosition == LogoPosition.Derecha) r.ConstantItem(logoW).AlignMiddle().Element(e => LogoSlot(e, ctx, false));
                            else r.ConstantItem(logoW);
                        });
                    }
                    col.Item().PaddingTop(ctx.F(10)).LineHorizontal(1.2f).LineColor(p.Accent);
                    col.Item().Height(1.6f);
                    col.Item().LineHorizontal(.4f).LineColor(p.Accent);
                    // In the default style the title and the number are printed here, under the
                    // double accent rule.
                    col.Item().PaddingTop(ctx.F(9)).AlignCenter().Text(title).Apply(new Look(ctx.F(10.5f), 7, p.Accent, .22f));
                    col.Item().PaddingTop(2).AlignCenter().Text("N.° " + id).Apply(new Look(ctx.F(8), 4, ctx.P.Muted, .08f));
                });
                break;
        }
    }

    /// <summary>Cuadro de identificación del paciente con cuadrícula de los campos <paramref name="fields"/>.</summary>
    static void PatientBox(IContainer c, Ctx ctx, Patient pt, DateTime issued, List<(string, string, float)> fields)
    {
        var p = ctx.P;
        // Labels are small, muted and flagged Upper. Values are larger in the ink colour.
        var label = new Look(ctx.F(6), 6, p.Muted, .08f, Upper: true);
        var value = new Look(ctx.F(8.5f), 5, p.Ink);
        c.Column(outer =>
        {
            outer.Item().Column(col =>
            {
                col.Item().BorderBottom(.4f).BorderColor(ctx.P.Hair).PaddingVertical(ctx.F(3)).Row(r =>
                {
                    r.RelativeItem(3).Text(t =>
                    {
                        t.Span("Paciente: ").SemiBold().FontColor(p.Deep);
                        t.Span(pt.FullName);
                    });
                    r.RelativeItem(2).AlignRight().Text(t =>
                    {
                        t.Span(pt.DocumentType + ": ").SemiBold().FontColor(p.Deep);
                        t.Span(pt.DocumentNumber);
                    });
                });
                col.Item().BorderBottom(.4f).BorderColor(ctx.P.Hair).PaddingVertical(ctx.F(3)).Row(r =>
                {
                    r.RelativeItem(1).Text(t =>
                    {
                        // Age, sex and record number are each skipped when absent. The trailing
                        // spaces are the only gap between them on the shared line.
                        if (pt.AgeYears is { } age) { t.Span("Edad: ").SemiBold().FontColor(p.Deep); t.Span($"{age} años     "); }
                        if (pt.Sex != null) { t.Span("Sexo: ").SemiBold().FontColor(p.Deep); t.Span(pt.Sex + "     "); }
                        if (pt.ClinicalRecord != null) { t.Span("H. C.: ").SemiBold().FontColor(p.Deep); t.Span(pt.ClinicalRecord); }
                    });
                    r.AutoItem().AlignRight().Text(t =>
                    {
                        t.Span("Fecha: ").SemiBold().FontColor(p.Deep);
                        // Day/month/year with 24-hour time, for example 05/03/2024 14:07.
                        t.Span(issued.ToString("dd/MM/yyyy HH:mm"));
                    });
                });
            });
            // Each tuple becomes one column: Item1 is the label, Item2 the value and Item3 the
            // relative width. Widths 2, 1, 1 give half, a quarter and a quarter of the space left
            // after spacing.
            outer.Item().PaddingTop(ctx.F(8)).Row(r =>
            {
                r.Spacing(ctx.F(8));
                for (int i = 0; i < fields.Count; i++)
                {
                    var f = fields[i];
                    // Right alignment applies only when there are at least two fields. With three
                    // fields, i=2 is last; with one field, i=0 is not, so it stays left-aligned.
                    bool last = i == fields.Count - 1 && i > 0;
                    r.RelativeItem(f.Item3).Column(col =>
                    {
                        var l = col.Item().Text(Up(f.Item1, label.Upper)).Apply(label);
                        // In Vibrante the first field's value is enlarged and drawn in the dark
                        // colour; all other values use the plain value style.
                        var v = col.Item().PaddingTop(1).Text(f.Item2).Apply(i == 0 && ctx.Style == PdfStyle.Vibrante
                            ? value with { Size = ctx.F(10.5f), Weight = 8, Color = p.Dark } : value);
                        if (last) { l.AlignRight(); v.AlignRight(); }
                    });
                }
            });
        });
    }

    /// <summary>Línea de prescripción según el diseño <paramref name="ri"/>: presentación, cantidad y detalle.</summary>
    static void RxLine(IContainer c, Ctx ctx, int idx, PrescriptionItem it, Settings.DocTemplate.RxItemDesign ri, string detail)
    {
        var p = ctx.P;
        // Shared by the three designs; only the default design prefixes the index here, while the
        // others draw their own marker.
        void Title(IContainer t, string color, bool numbered)
        {
            t.Text(x =>
            {
                // Dci is uppercased with the Pe culture, then joined to the concentration.
                x.Span((numbered ? idx + ". " : "") + it.Dci.ToUpper(Pe) + " " + it.Concentration).Bold().FontColor(color);
                x.Span("  ·  " + it.PharmaceuticalForm).FontColor(ctx.P.Body);
                // The brand is appended only when present.
                if (it.Brand != null) x.Span("  (" + it.Brand + ")").FontColor(ctx.P.Muted);
            });
        }
        switch (ri)
        {
            case Settings.DocTemplate.RxItemDesign.Numerado:
                c.Row(r =>
                {
                    // The index is padded to two digits: 3 prints as "03", and 123 still prints as
                    // "123".
                    r.ConstantItem(ctx.F(20)).Text(idx.ToString("00")).Apply(new Look(ctx.F(8.5f), 6, p.Accent));
                    r.RelativeItem().Column(col =>
                    {
                        Title(col.Item(), ctx.P.Ink, false);
                        // When Dense, the detail is appended to the quantity line. Otherwise the
                        // next line prints it separately. Both checks read ctx.Dense, so the
                        // detail appears exactly once.
                        col.Item().PaddingTop(1).Text("Cantidad: " + RaldaRix.Core.Clinical.QuantityText.ForDocument(it.Quantity) + (ctx.Dense ? "  ·  " + detail : "")).FontColor(ctx.P.Muted);
                        if (!ctx.Dense) col.Item().Text(detail).FontColor(ctx.P.Muted);
                    });
                });
                break;
            case Settings.DocTemplate.RxItemDesign.Marcador:
                c.Row(r =>
                {
                    float my = ctx.F(17);
                    // A square of side my with corner radius my/2 renders as a circle. The cell is
                    // F(8) wider than the circle, which leaves a gap before the text.
                    r.ConstantItem(my + ctx.F(8)).AlignTop().Width(my).Height(my).CornerRadius(my / 2).Border(.7f).BorderColor(p.Gold)
                        .AlignCenter().AlignMiddle().Text(idx.ToString()).Apply(new Look(ctx.F(8), 6, p.Deep));
                    r.RelativeItem().Column(col =>
                    {
                        Title(col.Item(), ctx.P.Ink, false);
                        col.Item().PaddingTop(1).Text("Cantidad: " + RaldaRix.Core.Clinical.QuantityText.ForDocument(it.Quantity) + (ctx.Dense ? "  ·  " + detail : "")).FontColor(ctx.P.Muted);
                        if (!ctx.Dense) col.Item().Text(detail).FontColor(ctx.P.Muted);
                    });
                });
                break;
            default:
                // The default design shows the numbered title, then the quantity and detail
                // indented by F(12) in the body colour.
                c.Column(col =>
                {
                    Title(col.Item(), ctx.P.Ink, true);
                    col.Item().PaddingLeft(ctx.F(12)).Text(t =>
                    {
                        t.Span("Cantidad: ").SemiBold();
                        t.Span(RaldaRix.Core.Clinical.QuantityText.ForDocument(it.Quantity));
                        if (ctx.Dense) t.Span("  ·  " + detail).FontColor(ctx.P.Body);
                    });
                    if (!ctx.Dense) col.Item().PaddingLeft(ctx.F(12)).Text(detail).FontColor(ctx.P.Body);
                });
                break;
        }
    }
}
