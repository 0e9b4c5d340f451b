/*
 * Lays out four reusable blocks of a clinical PDF with the QuestPDF fluent API: a labeled field,
 * the "Rp." prescription heading, one numbered medication line and the sick-leave period box. Each
 * method takes a caller-supplied IContainer and a Ctx and switches on c.Style, so one call draws
 * the same content with a different geometry, border and color per PdfStyle. The methods return
 * nothing and keep no state of their own; everything they read comes from the Ctx and the record
 * passed in. Where the block sits on the page is decided by the caller that hands over the
 * container.
 */
using RaldaRix.Core;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

/// <summary>
/// Composición estructural del PDF, compartida por certificado y receta. Cada
/// sección aplica un <b>diseño</b> distinto según el estilo elegido, con
/// geometrías y pesos propios.
/// </summary>
public static partial class ClinicalPdf
{
    /// <summary>
    /// Minimal stacks an uppercased caption above the value, Vibrante puts "label: text" inline
    /// behind a 3-point left bar, and every other style writes "label: text" inline with a semibold
    /// label.
    /// </summary>
    private static void Labeled(IContainer x, Ctx c, string label, string text)
    {
        var p = c.P;
        switch (c.Style)
        {
            case PdfStyle.Minimal:
                x.Column(col =>
                {
                    Apply(col.Item().Text(label.ToUpper(Pe)), new Look(c.F(6.3f), 4, c.P.Muted, .14f, false));
                    col.Item().PaddingTop(1).Text(text).FontColor(c.P.Body);
                });
                break;
            case PdfStyle.Vibrante:
                x.BorderLeft(3).BorderColor(p.Shift).PaddingLeft(c.F(7))
                    .Text(t =>
                    {
                        t.Span(label + ": ").Bold().FontColor(p.Dark);
                        t.Span(text);
                    });
                break;
            // Covers Clasico, Elegante, Moderno and any other value; only Moderno colors the label
            // with Accent, all the rest use Deep.
            default:
                x.Text(t =>
                {
                    t.Span(label + ": ").SemiBold().FontColor(c.Style == PdfStyle.Moderno ? p.Accent : p.Deep);
                    t.Span(text).FontColor(c.P.Body);
                });
                break;
        }
    }

    /// <summary>
    /// Each of the five named styles has its own case; there is no default branch, so a PdfStyle
    /// value outside these five draws nothing into x.
    /// </summary>
    private static void RxTitle(IContainer x, Ctx c)
    {
        var p = c.P;
        switch (c.Style)
        {
            case PdfStyle.Moderno:
                x.Row(r =>
                {
                    Apply(r.AutoItem().Text("Rp."), new Look(c.F(15), 8, p.Accent, 0f, false));
                    // The AutoItem shrinks to the width of "Rp.", so this RelativeItem takes the
                    // rest of the row, and the rule fades from p.Line into White across it.
                    r.RelativeItem().PaddingLeft(8).AlignMiddle()
                        .LineHorizontal(1).LineGradient(new[] { (Color)p.Line, (Color)White });
                });
                break;
            case PdfStyle.Clasico:
                Apply(x.Text("Rp.").Italic(), new Look(c.F(16), 7, p.Deep, 0f, false));
                break;
            case PdfStyle.Minimal:
                x.Row(r =>
                {
                    Apply(r.AutoItem().AlignBottom().Text("Rp."), new Look(c.F(17), 3, c.P.Ink, 0f, false));
                    // Both items are bottom-aligned, and the extra bottom padding lifts the
                    // smaller caption off the row's bottom edge so it sits beside the larger "Rp."
                    // rather than flush with the row bottom.
                    Apply(r.AutoItem().PaddingLeft(8).AlignBottom().PaddingBottom(c.F(3)).Text("PRESCRIPCIÓN"),
                        new Look(c.F(6.3f), 4, c.P.Muted, .18f, false));
                });
                break;
            case PdfStyle.Elegante:
                x.Column(col =>
                {
                    Apply(col.Item().Text("Rp."), new Look(c.F(15), 7, p.Deep, .02f, false));
                    // A short underline of fixed width 22 (not passed through c.F) in Gold below
                    // the heading.
                    col.Item().PaddingTop(2).Width(22).LineHorizontal(1.2f).LineColor(p.Gold);
                });
                break;
            case PdfStyle.Vibrante:
                x.Row(r =>
                {
                    // A pill: accent background with rounded corners and white "Rp.", followed by
                    // a plain "Medicamentos" caption.
                    Apply(r.AutoItem().Background(p.Accent).CornerRadius(6)
                        .PaddingHorizontal(c.F(9)).PaddingVertical(c.F(2))
                        .Text("Rp."), new Look(c.F(12), 9, White, 0f, false));
                    Apply(r.AutoItem().PaddingLeft(8).AlignMiddle()
                        .Text("Medicamentos"), new Look(c.F(8.5f), 8, p.Dark, .02f, false));
                });
                break;
        }
    }

    /// <summary>
    /// Renders one prescription line; idx is printed exactly as given, so the caller decides where
    /// numbering starts.
    /// </summary>
    private static void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
    {
        var p = c.P;
        // The same detail string feeds every style. With Dose "1 tablet", Frequency "every 8 h",
        // Duration "7 days" and an empty Route it becomes "Cantidad: <quantity>  ·  1 tablet,
        // every 8 h, por 7 days." because Trim only removes the outer space left by the empty
        // Route; empty middle fields still leave their commas.
        var detail = $"Cantidad: {Clinical.QuantityText.ForDocument(it.Quantity)}  ·  {it.Dose}, {it.Frequency}, por {it.Duration}. {it.Route}".Trim();

        switch (c.Style)
        {
            // Clasico: a hairline under each entry, a "℞ n." prefix before the bold medication,
            // and the detail indented a further step.
            case PdfStyle.Clasico:
                x.BorderBottom(.4f).BorderColor(c.P.Hair)
                  .PaddingBottom(c.F(5)).PaddingLeft(c.F(10))
                  .Column(col =>
                {
                    col.Item().Text(t =>
                    {
                        t.Span($"℞  {idx}.  ").Bold().FontColor(c.P.Deep);
                        t.Span(it.Medication).Bold();
                    });
                    col.Item().PaddingLeft(c.F(10)).Text(detail).FontSize(c.F(9)).FontColor(c.P.Muted);
                });
                break;
            case PdfStyle.Minimal:
                // A fixed-width column keeps the numbers aligned, and the medication and detail
                // stack in the remaining width.
                x.BorderBottom(.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(6)).Row(r =>
                {
                    r.ConstantItem(c.F(22)).Text($"{idx}").FontSize(c.F(9)).Light().FontColor(c.P.Muted);
                    r.RelativeItem().Column(col =>
                    {
                        col.Item().Text(it.Medication).SemiBold().FontColor(c.P.Ink);
                        col.Item().PaddingTop(1).Text(detail).FontSize(c.F(9.5f)).FontColor(c.P.Body);
                    });
                });
                break;
            case PdfStyle.Elegante:
                // Elegante: the divider uses a PdfColor.Mix of Gold and White rather than a
                // palette color directly.
                x.BorderBottom(.5f).BorderColor(PdfColor.Mix(p.Gold, White, 0.45)).PaddingBottom(c.F(6)).Row(r =>
                {
                    r.ConstantItem(c.F(24)).AlignBottom().AlignCenter()
                        .Text($"{idx}").FontSize(c.F(13)).Bold().Italic().FontColor(p.Gold);
                    r.RelativeItem().Column(col =>
                    {
                        col.Item().Text(it.Medication).SemiBold().FontSize(c.F(11)).FontColor(p.Ink);
                        col.Item().PaddingTop(1).Text(detail).FontSize(c.F(9.2f)).FontColor(p.Muted);
                    });
                    // Small italic copy of idx at the right edge, colored with another
                    // PdfColor.Mix of Gold and White.
                    r.ConstantItem(c.F(14)).AlignBottom().Text($"{idx}").FontSize(c.F(8)).Italic().FontColor(PdfColor.Mix(p.Gold, White, 0.55));
                });
                break;
            case PdfStyle.Vibrante:
                // Vibrante: each entry is a rounded card on the Soft background with no border,
                // the number in ExtraBold accent.
                x.Background(p.Soft).CornerRadius(10).Padding(c.F(8)).Row(r =>
                {
                    r.ConstantItem(c.F(28)).AlignMiddle()
                        .Text($"{idx}").FontSize(c.F(11)).ExtraBold().FontColor(p.Accent);
                    r.RelativeItem().Column(col =>
                    {
                        col.Item().PaddingLeft(4).Text(it.Medication).SemiBold().FontSize(c.F(10.5f)).FontColor(p.Dark);
                        col.Item().PaddingTop(1).PaddingLeft(4).Text(detail).FontSize(c.F(9)).FontColor(PdfColor.Mix(p.Dark, White, 0.3));
                    });
                });
                break;
            // Catches Moderno and any style not listed above.
            default: // Moderno
                x.Border(.7f).BorderColor(p.Line).CornerRadius(7).Padding(c.F(7)).Row(r =>
                {
                    // The number sits in a 19×19 accent square centered inside a 24-wide column;
                    // no corner radius is applied to that square.
                    r.ConstantItem(c.F(24)).AlignMiddle().AlignCenter()
                        .Width(c.F(19)).Height(c.F(19)).Background(p.Accent)
                        .Text($"{idx}").FontSize(c.F(9)).Bold().FontColor(White);
                    r.RelativeItem().PaddingLeft(6).Column(col =>
                    {
                        col.Item().Text(it.Medication).SemiBold().FontSize(c.F(10.5f)).FontColor(c.P.Ink);
                        col.Item().PaddingTop(1.5f).Text(detail).FontSize(c.F(9.2f)).FontColor(c.P.Muted);
                    });
                });
                break;
        }
    }

    /// <summary>
    /// Shows From, To and Days side by side; Days is printed as stored and is not derived from the
    /// two dates here.
    /// </summary>
    private static void PeriodBox(IContainer x, Ctx c, SickLeave sl)
    {
        var p = c.P;
        (string label, string value, bool total)[] cells =
        {
            ("Desde", sl.From.ToString("dd/MM/yyyy"), false),
            ("Hasta", sl.To.ToString("dd/MM/yyyy"), false),
            ("Total", $"{sl.Days} día(s)", true),
        };

        switch (c.Style)
        {
            // Vibrante: tres tarjetas con fondo sólido (el día total en acento).
            case PdfStyle.Vibrante:
                x.Row(r =>
                {
                    // Gap between the three cards.
                    r.Spacing(c.F(8));
                    foreach (var (label, value, total) in cells)
                        r.RelativeItem().CornerRadius(12).Background(total ? p.Accent : p.Tint)
                            .Padding(c.F(10))
                            .Column(col =>
                            {
                                // The label on the total card uses a fixed color string while the
                                // other two cards take p.Dark.
                                Apply(col.Item().Text(label.ToUpper(Pe)), new Look(c.F(7), 8, total ? "#E6FFFFFF" : p.Dark, .1f, false));
                                Apply(col.Item().Text(value), new Look(c.F(15), 9, total ? White : p.Dark, 0f, false));
                            });
                });
                break;
            // Clásico: los tres campos pegados y divididos por filetes, con borde.
            case PdfStyle.Clasico:
                x.Border(.6f).BorderColor(p.Deep).Row(r =>
                {
                    // An index loop rather than foreach, because only cells after the first get a
                    // left divider: three cells give two dividers inside the outer border.
                    for (var i = 0; i < cells.Length; i++)
                    {
                        var cell = r.RelativeItem();
                        if (i > 0) cell = cell.BorderLeft(.6f).BorderColor(p.Deep);
                        cell.PaddingVertical(c.F(8)).Column(col =>
                        {
                            Apply(col.Item().AlignCenter().Text(cells[i].label.ToUpper(Pe)), new Look(c.F(7), 6, c.P.Muted, .16f, false));
                            Apply(col.Item().AlignCenter().Text(cells[i].value), new Look(c.F(14), 7, cells[i].total ? p.Accent : c.P.Ink, 0f, false));
                        });
                    }
                });
                break;
            // Minimalista: sólo filetes superior e inferior; tipografía fina y espaciada.
            case PdfStyle.Minimal:
                // Minimal: only top and bottom hairlines, no side borders or dividers between the
                // cells.
                x.BorderTop(.5f).BorderBottom(.5f).BorderColor(c.P.Hair).PaddingVertical(c.F(10)).Row(r =>
                {
                    foreach (var cell in cells)
                        r.RelativeItem().Column(col =>
                        {
                            Apply(col.Item().Text(cell.label.ToUpper(Pe)), new Look(c.F(6.3f), 4, c.P.Muted, .16f, false));
                            Apply(col.Item().Text(cell.value), new Look(c.F(17), 3, cell.total ? p.Accent : c.P.Ink, 0f, false));
                        });
                });
                break;
            // Elegante: cuadro con fino filete dorado; el total sobre fondo oscuro.
            case PdfStyle.Elegante:
                x.Border(.7f).BorderColor(p.Gold).CornerRadius(2).Row(r =>
                {
                    for (var i = 0; i < cells.Length; i++)
                    {
                        var cell = r.RelativeItem();
                        if (i > 0) cell = cell.BorderLeft(.5f).BorderColor(PdfColor.Mix(p.Gold, White, 0.4));
                        // The total cell gets a Deep background and its value turns White, while
                        // the date cells stay on white with Deep text.
                        cell.Background(cells[i].total ? p.Deep : White).PaddingVertical(c.F(9)).Column(col =>
                        {
                            Apply(col.Item().AlignCenter().Text(cells[i].label.ToUpper(Pe)), new Look(c.F(6.5f), 6, p.Gold, .2f, false));
                            Apply(col.Item().PaddingTop(1).AlignCenter().Text(cells[i].value), new Look(c.F(14), 6, cells[i].total ? White : p.Deep, 0f, false));
                        });
                    }
                });
                break;
            // Moderno (por defecto): tarjeta suave con el día total en acento.
            default:
                // Moderno and any unlisted style: one soft card with a border holding three
                // equal-width cells.
                x.Background(p.Soft).Border(.8f).BorderColor(p.Line).CornerRadius(10).Padding(c.F(11)).Row(r =>
                {
                    foreach (var cell in cells)
                        r.RelativeItem().Column(col =>
                        {
                            // Unlike the other styles, the label keeps its original casing here
                            // instead of being uppercased.
                            Apply(col.Item().Text(cell.label), new Look(c.F(7.5f), 4, c.P.Muted, 0f, false));
                            Apply(col.Item().Text(cell.value), new Look(c.F(14), 8, cell.total ? p.Accent : c.P.Ink, 0f, false));
                        });
                });
                break;
        }
    }
}
