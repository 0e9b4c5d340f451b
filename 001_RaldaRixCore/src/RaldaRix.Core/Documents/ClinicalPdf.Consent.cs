/*
 * Builds the informed-consent PDF with QuestPDF. BuildConsent copies the design with the consent
 * paper size and packs it into a Ctx, which every helper then reads for sizes (through c.F) and
 * colors (through c.P). The single page is assembled from three parts: a header from
 * ConsentHeader, a body from ConsentBody, whose text lines are formatted by ConsentTextLines, and
 * a footer from ConsentFooter. IsHeading decides which text lines are styled as titles, and it is
 * also used by SplitForColumns, which balances lines between two columns using the same row
 * estimate as LineCost. SealSvg assembles a seal drawing from the Art helpers.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

/// <summary>Generación de los PDF clínicos con QuestPDF.</summary>
public static partial class ClinicalPdf
{
    /// <summary>Sello: roseta dorada, núcleo con borde punteado y cruz blanca; con <paramref name="tails"/>
    /// lleva además las dos cintas.</summary>
    private static string SealSvg(Ctx c, string ribbon, string gold, string core, bool tails)
    {
        var s = new System.Text.StringBuilder();
        // The ribbons are appended before the rosette so the rosette is painted over their upper
        // ends.
        if (tails)
        {
            s.Append($"<path d='M30 62 L18 118 L32 108 L42 118 L50 70 Z' fill='{ribbon}'/>");
            // The second ribbon is a mirror of the first, and its fill comes from PdfColor.Mix of
            // the ribbon color with black.
            s.Append($"<path d='M70 62 L82 118 L68 108 L58 118 L50 70 Z' fill='{PdfColor.Mix(ribbon, "#000000", .18)}'/>");
        }
        s.Append($"<path d='{Art.Rosette(50, 50, 48, 5, 24)}' fill='{gold}'/>");
        s.Append($"<circle cx='50' cy='50' r='38' fill='{core}' stroke='#fff' stroke-opacity='.7' stroke-width='1'/>");
        s.Append($"<circle cx='50' cy='50' r='33' fill='none' stroke='{gold}' stroke-width='1.2' stroke-dasharray='1.5 2.2'/>");
        s.Append("<path d='M45 33 h10 v12 h12 v10 h-12 v12 h-10 v-12 h-12 v-10 h12 Z' fill='#fff'/>");
        // With ribbons the viewBox grows from 100 to 120 units tall, because the ribbon paths
        // reach y=118 below the rosette.
        return Art.Box(tails ? "0 0 100 120" : "0 0 100 100", s.ToString());
    }

    internal static IDocument BuildConsent(ConsentRecord r, PdfDesign design, bool preview)
    {
        // El acta usa su propio tamaño de papel.
        var d2 = design with { Paper = ConsentPdf.PaperFor(design) };
        // Density is changed right after the Ctx is created, before any page content is described,
        // so every later size computed through c.F sees the compact value on small paper.
        var c = new Ctx
        {
            D = d2, P = new PdfPalette(AccentFor(d2), d2.Monochrome),
            Logo = LogoImage.From(d2.Logo), E = r.Establishment,
            IsPrescription = false, Preview = preview, Paper = d2.Paper, Kit = Kits.For(d2.Style)
        };
        if (c.Small) c.Density = 0.92f;   // todo algo más compacto
        var info = new DocInfo("CONSTANCIA DE CONSENTIMIENTO", ConsentPdf.Number(r.Id), r.Prescriber,
            "", "", false, r.AcceptedAtLima, r.Place);

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(c.W, c.H);
                // Horizontal and top margins are zero so the background layers can reach the page
                // edges; the content and footer add their own padding of c.M + c.ExtraLeft.
                page.MarginHorizontal(0f); page.MarginTop(0f); page.MarginBottom(c.Mb);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(t => t.FontSize(c.F(9f)).FontFamily("Lato").FontColor(c.P.Ink));

                // Layers are painted in declaration order: page content first, then the watermark,
                // then the kit's decoration.
                page.Background().Layers(l =>
                {
                    l.PrimaryLayer();
                    Watermark(l, c);
                    c.Kit.Decor(l, c, info);
                });
                page.Header().Element(e => ConsentHeader(e, c, info));
                page.Content().PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M).PaddingVertical(c.F(9f))
                    .Column(col => ConsentBody(col, c, r));
                page.Footer().PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M).Element(e => ConsentFooter(e, c, r));
            });
        }).WithMetadata(new DocumentMetadata
        {
            Title = "Constancia de consentimiento informado para teleconsulta",
            Creator = "RaldaRix", Producer = "RaldaRix"
        });
    }

    /// <summary>Cabecera de la constancia: con el kit temático, fila de marca con título y número y un filete
    /// en degradado; con los demás kits, la cabecera común.</summary>
    private static void ConsentHeader(QuestPDF.Infrastructure.IContainer x, Ctx c, DocInfo d)
    {
        // Only ThemeKit gets the brand-row header; every other kit falls back to the shared Header
        // with the title and number.
        if (c.Kit is not ThemeKit)
        {
            Header(x, c, d.Title, d.Id);
            return;
        }
        x.PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M).PaddingTop(c.M).Column(col =>
        {
            col.Item().Element(e => BrandRow(e, c, false,
                new Look(c.F(12.5f), 7, c.P.Deep), c.P.Muted,
                (t, a) => t.Column(cc =>
                {
                    cc.Item().Align(a).Text(d.Title).Apply(new Look(c.F(8.5f), 8, c.P.Accent, .20f));
                    cc.Item().PaddingTop(c.F(2)).Align(a).Text($"N.° {d.Id}").Apply(new Look(c.F(8f), 5, c.P.Muted, .08f));
                })));
            // The thin rule fades from accent to line color and then to "#00FFFFFF", which has
            // zero alpha in QuestPDF's ARGB hex, so it vanishes at the right end.
            col.Item().PaddingTop(c.F(10)).Height(1.2f).BackgroundLinearGradient(0f, [c.P.Accent, c.P.Line, "#00FFFFFF"]);
        });
    }

    /// <summary>Cuerpo de la constancia: datos del paciente y de la aceptación, las casillas marcadas,
    /// la declaración y el texto del consentimiento.</summary>
    private static void ConsentBody(QuestPDF.Fluent.ColumnDescriptor col, Ctx c, ConsentRecord r)
    {
        var p = c.P;
        col.Spacing(c.F(5));

        col.Item().Column(s => s.Item().Element(e => ConsentSection(e, c, "Datos de la aceptación")));
        // Browser acceptances have no patient data, so a fixed identity label is shown; otherwise
        // PatientName is assumed present, the document type defaults to "DNI" and the number to an
        // empty string.
        if (r.InBrowser)
            col.Item().Element(e => c.Kit.Labeled(e, c, "Paciente", ConsentPdf.BrowserIdentity));
        else
            col.Item().Element(e => c.Kit.Patient(e, c,
                new Patient(r.PatientName!, r.DocumentType ?? "DNI", r.DocumentNumber ?? ""),
                r.AcceptedAtLima));

        col.Item().Element(e => ConsentSection(e, c, "Casillas marcadas por el paciente"));
        col.Item().Column(tx =>
        {
            tx.Spacing(c.F(3.5f));
            foreach (var b in r.Boxes)
                tx.Item().Element(e => ConsentBoxRow(e, c, b));
        });

        col.Item().PaddingTop(c.F(1)).Text(ConsentPdf.Statement(r))
           .FontSize(c.F(8f)).FontColor(p.Body).LineHeight(1.3f).Justify();

        var body = col.Item();
        // ScaleToFit is applied only on larger paper; on small paper the consent text keeps its
        // size and is not shrunk to the remaining space.
        if (!c.Small) body = body.ScaleToFit();
        body.Column(tx => ConsentTextLines(tx, c, ConsentPdf.Observed(r)));
    }

    private static float ConsentTextSize(Ctx c) => c.F(6);

    private static void ConsentTextLines(QuestPDF.Fluent.ColumnDescriptor tx, Ctx c,
                                         System.Collections.Generic.IReadOnlyList<string> lines)
    {
        var p = c.P;
        var size = ConsentTextSize(c);
        tx.Spacing(c.F(0.8f));
        foreach (var line in lines)
        {
            // An empty line adds a small fixed-height spacer instead of an empty text block.
            if (line.Length == 0) { tx.Item().Height(c.F(2)); continue; }
            var heading = IsHeading(line);
            var e = tx.Item();
            if (heading)
            {
                e.PaddingTop(c.F(1.5f)).Text(line).Apply(new Look(size, 7, c.Strong, .06f));
                continue;
            }
            // A line starting with "- " becomes a bullet row: the marker goes in a fixed-width
            // cell and the text after the two-character prefix goes in the remaining width.
            if (line.StartsWith("- ", System.StringComparison.Ordinal))
                e.Row(rr =>
                {
                    rr.ConstantItem(c.F(6)).Text("•").FontSize(size).FontColor(p.Accent);
                    rr.RelativeItem().Text(line[2..]).FontSize(size).FontColor(p.Body)
                      .LineHeight(1.2f);
                });
            else
                e.Text(line).FontSize(size).FontColor(p.Body).LineHeight(1.2f);
        }
    }

    /// <summary>Una línea corta escrita en mayúsculas (sin contar lo que va entre paréntesis) es un título.</summary>
    internal static bool IsHeading(string line)
    {
        // Lines of 70 characters or more, empty lines and bullet lines are never titles.
        if (line.Length >= 70 || line.Length == 0 || line.StartsWith("- ", System.StringComparison.Ordinal))
            return false;
        // Only the text before the first '(' is checked. For example, in "CONSENTIMIENTO (versión
        // 2)" the part checked is "CONSENTIMIENTO ", so the line is a title. A line that starts
        // with '(' leaves nothing to check and fails the three-capital test.
        var txt = line.Split('(')[0];                 // lo entre paréntesis no cuenta
        if (txt.Count(char.IsUpper) < 3) return false;
        // Characters that are not letters, such as digits, spaces and punctuation, are ignored;
        // every letter must be uppercase.
        return txt.All(ch => !char.IsLetter(ch) || char.IsUpper(ch));
    }

    /// <summary>Reparte las líneas en dos columnas de carga parecida, estimando los renglones de cada
    /// línea por su longitud.</summary>
    internal static (System.Collections.Generic.List<string> Left, System.Collections.Generic.List<string> Right)
        SplitForColumns(System.Collections.Generic.IReadOnlyList<string> lines, int charsPerLine)
    {
        // Each line's estimated row count is its length divided by charsPerLine, rounded up; an
        // empty line counts as 0.4. The same formula is used by LineCost.
        var cost = new System.Func<string, double>(l => l.Length == 0 ? 0.4 : System.Math.Ceiling(l.Length / (double)charsPerLine));
        var total = System.Linq.Enumerable.Sum(lines, cost);
        double acc = 0;
        var cut = lines.Count;
        // The first line whose running total reaches half stays on the left. Example with
        // charsPerLine 50 and lengths 100, 0, 50, 150: the costs are 2, 0.4, 1 and 3, the total is
        // 6.4 and half is 3.2. The running sums are 2, 2.4 and 3.4, so cut = 3.
        for (var k = 0; k < lines.Count; k++)
        {
            acc += cost(lines[k]);
            if (acc < total / 2.0) continue;
            cut = k + 1;
            break;
        }
        // un título no cierra la columna izquierda: pasa a la derecha con su texto
        if (cut > 0 && cut < lines.Count && IsHeading(lines[cut - 1])) cut--;
        return (System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(lines, cut)),
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(lines, cut)));
    }

    private static void ConsentSection(QuestPDF.Infrastructure.IContainer x, Ctx c, string title)
    {
        x.PaddingTop(c.F(3)).Row(r =>
        {
            // The title is uppercased with the Pe culture. The Elegante style colors it gold; the
            // other styles use the accent color.
            r.AutoItem().Text(title.ToUpper(Pe))
             .Apply(new Look(c.F(6.5f), 7, c.Style == PdfStyle.Elegante ? c.P.Gold : c.P.Accent, .14f));
            r.RelativeItem().PaddingLeft(c.F(6)).AlignMiddle()
             .LineHorizontal(.5f).LineColor(c.P.Hair);
        });
    }

    private static void ConsentBoxRow(QuestPDF.Infrastructure.IContainer x, Ctx c, ConsentBox b)
    {
        var p = c.P;
        var s = c.F(9f);
        // Accepted is three-state: only true counts as checked, while false and null both get an
        // empty box and muted text.
        bool on = b.Accepted == true;
        x.Row(r =>
        {
            r.ConstantItem(s + c.F(6)).PaddingTop(c.F(1)).Width(s).Height(s).Svg(CheckboxSvg(on, p.Accent, p.Line));
            r.RelativeItem().Text(b.Text).FontSize(c.F(8.3f)).FontColor(on ? p.Ink : p.Muted).LineHeight(1.3f);
            // The state column is 96 units wide when Accepted is null and 64 otherwise, so the
            // text from BoxState has room in either case.
            r.ConstantItem(c.F(b.Accepted == null ? 96 : 64)).AlignTop().AlignRight().Column(t =>
            {
                t.Item().AlignRight().Text(ConsentPdf.BoxState(b).ToUpper(Pe))
                 .Apply(new Look(c.F(6.3f), 8, on ? p.Accent : p.Muted, .1f));
                t.Item().AlignRight().Text(b.Required ? "Necesaria" : "Opcional")
                 .FontSize(c.F(6.3f)).FontColor(p.Muted);
            });
        });
    }

    /// <summary>
    /// A checked box is a filled rounded square with a white check stroke; an unchecked box is only
    /// an outline in the line color.
    /// </summary>
    private static string CheckboxSvg(bool on, string color, string line)
        => on
           ? "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 12 12'>" +
             $"<rect x='.6' y='.6' width='10.8' height='10.8' rx='2' fill='{color}'/>" +
             "<path d='M3 6.2 5.2 8.4 9.2 3.8' fill='none' stroke='#FFFFFF' stroke-width='1.6' stroke-linecap='round' stroke-linejoin='round'/></svg>"
           : "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 12 12'>" +
             $"<rect x='.6' y='.6' width='10.8' height='10.8' rx='2' fill='none' stroke='{line}' stroke-width='1.2'/></svg>";

    private static void ConsentFooter(QuestPDF.Infrastructure.IContainer x, Ctx c, ConsentRecord r)
    {
        var p = c.P;
        x.Column(col =>
        {
            col.Item().Element(e => c.Kit.FooterRule(e, c));
            col.Item().PaddingTop(c.F(6)).Row(row =>
            {
                row.RelativeItem().AlignBottom().Column(left =>
                {
                    left.Item().Element(e => PrescriberBlock(e, c, r.Prescriber, HA.Left, true));
                    if (c.D.ShowBrandMark) left.Item().PaddingTop(c.F(5)).Element(e => BrandMark(e, c, HA.Left));
                });
                // The right column takes 42% of the usable width, and the prescriber block on the
                // left takes the rest; both are aligned to the bottom of the row.
                row.ConstantItem(c.Usable * 0.42f).AlignBottom().Column(right =>
                {
                    right.Item().AlignRight().Text(ConsentPdf.GeneratedLine(r)).FontSize(c.F(7f)).FontColor(p.Muted).AlignRight();
                    right.Item().AlignRight()
                         .Text($"Constancia N.° {ConsentPdf.Number(r.Id)} · Documento sin firma electrónica")
                         .FontSize(c.F(6.5f)).Italic().FontColor(p.Muted).AlignRight();
                });
            });
        });
    }

    /// <summary>Renglones estimados de una línea de texto; una línea vacía cuenta como 0,4.</summary>
    internal static double LineCost(string l, int cpl)
        => l.Length == 0 ? 0.4 : System.Math.Ceiling(l.Length / (double)cpl);
}
