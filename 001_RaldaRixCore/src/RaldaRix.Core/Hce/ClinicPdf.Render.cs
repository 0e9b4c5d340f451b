/*
 * Lays out a Sheet as a QuestPDF document. Draw builds a Cx from the palette, logo, paper and
 * compact settings, sets page size and margins, and connects the background watermark, header,
 * content column and footer. The header shows the full letterhead on the first page and a one-line
 * running head on later pages. Body stacks the notice, patient box, allergy box, form rows,
 * episodes and index. It holds each section heading back so it is placed together with the first
 * content that follows it, and pins the closing and signature to the bottom of the last page.
 * Sizes go through Cx.F, so paper and compact mode scale the measures together.
 */
using RaldaRix.Core.Documents;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Hce;

/// <summary>
/// Dibujo del papel: el PDF y las imágenes de la previsualización salen del
/// mismo documento.
/// </summary>
public static partial class ClinicPdf
{
    /// <summary>
    /// Degrees of tilt for the watermark; Watermark also uses its cosine to fit the text's
    /// horizontal span inside the page width.
    /// </summary>
    const float WatermarkAngle = 32;

    /// <summary>
    /// A null design falls back to PdfDesign.Default before the palette and logo are derived from
    /// it. The returned document is not yet rendered, so the PDF bytes and the page images come
    /// from this one layout.
    /// </summary>
    static IDocument Draw(Sheet s, PdfDesign design)
    {
        design ??= PdfDesign.Default;
        var c = new Cx
        {
            P = new PdfPalette(ClinicalPdf.AccentFor(design), design.Monochrome),
            Logo = LogoImage.From(design.Logo),
            Paper = s.Paper,
            Compact = s.Compact,
        };

        return QuestPDF.Fluent.Document
            .Create(doc => doc.Page(page =>
            {
                // Width, height and side margin come from Geometry: A5 when the sheet says so,
                // otherwise A4.
                page.Size(c.W, c.H);
                page.MarginHorizontal(c.M);
                page.MarginTop(c.Mt);
                // The bottom margin is a fixed constant, not scaled by paper or compact mode, and
                // SignatureRect uses the same value.
                page.MarginBottom(MarginBottom);
                page.PageColor(Colors.White);
                // Base style that every text below inherits: Lato at F(9), which is 9 pt on plain
                // A4, 8.28 pt on compact A4 and 8.1 pt on A5.
                page.DefaultTextStyle(t => t.FontSize(c.F(9)).FontFamily("Lato")
                    .FontColor(c.Body).LineHeight(1.22f));

                // Only sheets with a watermark text get a background layer, and QuestPDF repeats
                // the page background on every page.
                if (s.Watermark is { } mark)
                    page.Background().Element(e => Watermark(e, c, mark));

                page.Header().Element(e => Header(e, c, s));

                page.Content()
                    .PaddingTop(c.F(8)).PaddingBottom(4)
                    .Column(col => Body(col, c, s));

                // A5 footers get more height because the printed line moves onto its own third
                // line there.
                page.Footer().Height(c.Small ? FooterHeightSmall : FooterHeight).Element(e => Footer(e, c, s));
            }))
            .WithMetadata(new DocumentMetadata
            {
                Title = s.MetadataTitle,
                Author = s.Clinic,
                Creator = "RaldaRix",
                Producer = "RaldaRix",
            });
    }

    /// <summary>
    /// The font size is the smaller of two values: 16% of the page width, or the size at which the
    /// text spans 78% of the width. For the second, each character is counted as 0.8 of the font
    /// size and projected by the cosine of the tilt. For BORRADOR (8 characters) on A4, about 595
    /// pt wide, cos 32° ≈ 0.848. That gives 0.78 × 595 / (0.848 × 8 × 0.8) ≈ 85.5 pt, below the 95
    /// pt cap.
    /// </summary>
    static void Watermark(IContainer x, Cx c, string mark)
    {
        // Centrada y girada en diagonal.
        float size = Math.Min(c.W * 0.16f, c.W * 0.78f / (MathF.Cos(WatermarkAngle * MathF.PI / 180) * mark.Length * 0.8f));
        // Estimated run length with the same 0.8 factor. The chain moves to the page centre,
        // rotates, then steps back by half the length and about two thirds of the size, so the
        // word sits centred on the diagonal. Unconstrained lets it overflow its container.
        float length = mark.Length * size * 0.8f;

        x.TranslateX(c.W / 2).TranslateY(c.H / 2).Rotate(-WatermarkAngle)
            .TranslateX(-length / 2).TranslateY(-size * 0.62f).Unconstrained()
            .Text(mark).FontSize(size).ExtraBold().LetterSpacing(0.04f)
            .FontColor(c.P.Mono ? "#EDEDED" : "#EDF0F4");
    }

    // ── Encabezado ──────────────────────────────────────────────────────────

    static void Header(IContainer x, Cx c, Sheet s) =>
        x.Column(col =>
        {
            // ShowOnce limits the letterhead to the first page, and SkipOnce skips that first
            // occurrence, so the running head appears on every page after it.
            col.Item().ShowOnce().Element(e => Letterhead(e, c, s));
            col.Item().SkipOnce().Element(e => RunningHead(e, c, s));
        });

    static void Letterhead(IContainer x, Cx c, Sheet s) =>
        x.Column(col =>
        {
            col.Item().Row(row =>
            {
                // The logo is drawn only when both the logo and the PNG chosen for the current
                // palette exist.
                if (c.Logo is { } logo && c.LogoPng is { } png)
                {
                    float h = c.F(40);
                    // Height is F(40) and the width follows the aspect ratio, capped at 120 pt (80
                    // on A5). An aspect of 4 at 40 pt would ask for 160 and gets 120.
                    float w = (float)Math.Min(h * logo.Aspect, c.Small ? 80 : 120);
                    var cell = row.ConstantItem(w + c.F(10)).AlignMiddle()
                        .PaddingRight(c.F(10));
                    // Logos that ask for a dark backdrop sit in an Ink-coloured box with 3 pt
                    // padding; the rest are only limited to the logo height.
                    if (logo.NeedsDarkBackdrop)
                        cell.Background(c.Ink).Padding(3).Image(png).FitArea();
                    else
                        cell.MaxHeight(h).Image(png).FitArea();
                }
                row.RelativeItem().AlignMiddle().Column(t =>
                {
                    t.Item().Text(s.Clinic).FontSize(c.F(13)).Bold().FontColor(c.Ink).LineHeight(1.1f);
                    if (s.ClinicLine1 is not null)
                        t.Item().PaddingTop(1.5f).Text(s.ClinicLine1).FontSize(c.F(7.3f)).FontColor(c.Muted);
                    if (s.ClinicLine2 is not null)
                        t.Item().Text(s.ClinicLine2).FontSize(c.F(7.3f)).FontColor(c.Muted);
                });
                // Fixed right-hand column for title, number, date and flag, narrower on A5 so the
                // clinic block keeps room.
                row.ConstantItem(c.Small ? 132 : 178).AlignMiddle().Column(t =>
                {
                    t.Item().AlignRight().Text(s.Title).FontSize(c.F(8)).Bold().LetterSpacing(0.14f)
                        .FontColor(c.Accent);
                    t.Item().AlignRight().Text(s.Number).FontSize(c.F(13)).Bold().FontColor(c.Ink).LineHeight(1.15f);
                    if (s.DateLine is not null)
                        t.Item().AlignRight().Text(s.DateLine).FontSize(c.F(7.5f)).FontColor(c.Muted);
                    // The flag is upper-cased with the es-PE culture and drawn in the alert colour
                    // below the date.
                    if (s.Flag is not null)
                        t.Item().PaddingTop(2).AlignRight()
                            .Text(s.Flag.ToUpper(Pe)).FontSize(c.F(6.2f)).Bold()
                            .LetterSpacing(0.08f).FontColor(c.Alert);
                });
            });
            // A 1.6 pt accent bar under the letterhead closes the first-page header.
            col.Item().PaddingTop(c.F(7)).Height(1.6f).Background(c.Accent);
        });

    /// <summary>Identificación en la cabecera de las páginas siguientes.</summary>
    static void RunningHead(IContainer x, Cx c, Sheet s) =>
        x.BorderBottom(0.6f).BorderColor(c.Rule).PaddingBottom(4).Row(row =>
        {
            // ClampLines(1) keeps a long clinic name to one line, so the running head stays a
            // single row high.
            row.RelativeItem().Text(s.Clinic).FontSize(c.F(7.5f)).SemiBold().FontColor(c.Muted)
                .ClampLines(1);
            row.AutoItem().PaddingLeft(10)
                .Text(t =>
                {
                    t.DefaultTextStyle(z => z.FontSize(c.F(7.5f)));
                    // Titles are stored in capitals; lower-casing and then capitalising turns HOJA
                    // DE ATENCIÓN into Hoja de atención.
                    t.Span(Capital(s.Title.ToLower(Pe))).FontColor(c.Muted);
                    t.Span("  ·  ").FontColor(c.Rule);
                    t.Span(s.Number).SemiBold().FontColor(c.Ink);
                });
        });

    // ── Pie ─────────────────────────────────────────────────────────────────

    static void Footer(IContainer x, Cx c, Sheet s) =>
        x.Row(row =>
        {
            row.RelativeItem().BorderTop(0.5f).BorderColor(c.Hair).PaddingTop(3.5f).Column(col =>
            {
                // Footer text uses a fixed size that is not scaled through F, slightly smaller on
                // A5.
                float size = c.Small ? 6.0f : 6.4f;
                col.Item().Text(s.FooterLine).FontSize(size).FontColor(c.Muted).ClampLines(1);
                col.Item().Text(t =>
                {
                    t.DefaultTextStyle(z => z.FontSize(size).FontColor(c.Muted));
                    t.ClampLines(1);
                    t.Span("Página ");
                    // QuestPDF fills the current page and total page count at render time, giving
                    // text such as Página 2 de 5.
                    t.CurrentPageNumber();
                    t.Span(" de ");
                    t.TotalPages();
                    // On A4 the printed line shares the page-count line; on A5 it moves to the
                    // line below.
                    if (!c.Small)
                        t.Span("  ·  " + s.PrintedLine);
                });
                if (c.Small)
                    col.Item().Text(s.PrintedLine).FontSize(size).FontColor(c.Muted).ClampLines(1);
            });
            // An empty right-hand column of Reserved width (216 pt on A4, 172 on A5) keeps footer
            // text out of the corner. That corner is where SignatureRect places its
            // StampWidth-wide box.
            row.ConstantItem(c.Reserved);
        });

    // ── Cuerpo: ficha, fila por fila ────────────────────────────────────────

    static void Body(ColumnDescriptor col, Cx c, Sheet s)
    {
        // An annulment notice, when present, comes first as a boxed alert above the patient data.
        if (s.Notice is { } notice)
            col.Item().PaddingBottom(c.F(6)).Border(1).BorderColor(c.Alert).Background(c.AlertWash)
                .PaddingHorizontal(c.F(8)).PaddingVertical(c.F(5)).Text(notice)
                .FontSize(c.F(8.6f)).SemiBold().FontColor(c.Alert);
        col.Item().Element(e => PatientBox(e, c, s));
        if (s.Allergy is { } allergy)
            col.Item().PaddingTop(c.F(6)).Element(e => AllergyBox(e, c, allergy.Text, allergy.Alert));

        // Section and episode headings wait here until content arrives, so Emit can place them in
        // one block with that content.
        var pending = new List<Action<IContainer>>();
        if (s.Rows.Count > 0)
        {
            // Without a rows title, a small spacer separates the patient block from the first row.
            if (s.RowsTitle is not null) pending.Add(e => SectionTitle(e, c, s.RowsTitle));
            else col.Item().Height(c.F(4));
            // Each form row is emitted on its own, so only the first row of a section carries the
            // pending heading with it.
            foreach (var row in s.Rows) Emit(e => Form(e, c, row));
        }

        if (s.Episodes is { } episodes)
        {
            if (s.EpisodesTitle is not null) pending.Add(e => SectionTitle(e, c, s.EpisodesTitle));
            foreach (var ep in episodes)
            {
                // An episode head is pending too. If an episode has no rows, its head keeps
                // waiting and is grouped with the next heads and content.
                pending.Add(e => EpisodeHead(e, c, ep));
                foreach (var row in ep.Rows) Emit(x => Form(x, c, row));
            }
        }

        // A null or empty index skips both the table and its title, even though the title would
        // state a count of 0.
        if (s.Index is { Count: > 0 } index)
        {
            if (s.IndexTitle is not null) pending.Add(e => SectionTitle(e, c, s.IndexTitle));
            Emit(e => IndexTable(e, c, index));
        }

        // Final flush: headings still pending, such as an episodes title with no episodes, are
        // drawn on their own.
        Emit(null);

        void Emit(Action<IContainer>? content)
        {
            // Un título se imprime solo con la fila que lo abre: si entra sola,
            // se arrastra con ella; si no, pasa con ella a la página nueva.
            if (pending.Count == 0)
            {
                if (content is not null) col.Item().Element(content);
                return;
            }
            // The heads are copied before pending is cleared, so the group holds exactly the
            // headings gathered up to this content. F(84) is 84 pt on A4 and about 77 pt in
            // compact mode.
            var heads = pending.ToList();
            pending.Clear();
            col.Item().EnsureSpace(c.F(84)).Column(g =>
            {
                foreach (var head in heads) g.Item().Element(head);
                if (content is not null) g.Item().Element(content);
            });
        }

        // La constancia y la firma van al pie de la última página.
        col.Item().ExtendVertical().AlignBottom().ShowEntire().Element(e => Closing(e, c, s));
    }

    /// <summary>Filiación y contexto de la atención, como cuadros — no en prosa corrida.</summary>
    static void PatientBox(IContainer x, Cx c, Sheet s) =>
        x.Border(0.6f).BorderColor(c.Rule).Background(c.Wash)
            .PaddingHorizontal(c.F(9)).PaddingVertical(c.F(6)).Column(col =>
            {
                // The label is upper-cased with es-PE, so Apellidos y nombres prints in capitals.
                col.Item().Text(s.PatientLabel.ToUpper(Pe)).FontSize(c.F(6.2f))
                    .SemiBold().LetterSpacing(0.14f).FontColor(c.Muted);
                // An empty name prints as a dash, so the box keeps its large name line.
                col.Item().Text(s.PatientName.Length == 0 ? "—" : s.PatientName)
                    .FontSize(c.F(12.5f)).Bold().FontColor(c.Ink).LineHeight(1.15f);
                if (s.PatientCells.Count > 0)
                    col.Item().PaddingTop(c.F(5)).Element(e =>
                        Cells(e, c, s.PatientCells, s.PatientCells.Count));
                if (s.AttentionCells.Count > 0)
                {
                    // The hairline between patient and attention data is drawn only when there are
                    // attention cells.
                    col.Item().PaddingVertical(c.F(5)).LineHorizontal(0.5f).LineColor(c.Hair);
                    col.Item().Element(e => Cells(e, c, s.AttentionCells, s.AttentionCells.Count));
                }
                if (s.Filiation.Count > 0)
                    col.Item().PaddingTop(c.F(6)).Element(e => Filiation(e, c, s.Filiation));
            });

    /// <summary>
    /// En mayúsculas, salvo las etiquetas con subíndices (SpO₂): esas se
    /// dejan como están.
    /// </summary>
    static string Caps(string label) =>
        label.Any(ch => ch is >= '\u2080' and <= '\u2089') ? label : label.ToUpper(Pe);

    /// <summary>Datos pareados en filas de <paramref name="perRow"/> columnas; las que sobran se dibujan vacías.</summary>
    static void Cells(IContainer x, Cx c, IReadOnlyList<Cell> cells, int perRow)
    {
        // perRow is clamped to the range 1 to the cell count. Asking 5 per row for 3 cells lays
        // out 3 slots with no blanks, and zero or a negative value becomes 1.
        perRow = Math.Clamp(perRow, 1, Math.Max(1, cells.Count));
        x.Column(col =>
        {
            col.Spacing(c.F(4));
            // Chunk splits the list into runs of perRow: 7 cells at 5 per row give a row of 5 and
            // a row of 2.
            foreach (var line in cells.Chunk(perRow))
                col.Item().Row(row =>
                {
                    // El hueco de columna va en el espaciado de la fila, no en
                    // padding lateral dentro de cada ítem.
                    row.Spacing(c.F(8));
                    foreach (var cell in line)
                        row.RelativeItem(cell.Weight).Column(t =>
                        {
                            t.Item().Text(Caps(cell.Label)).FontSize(c.F(6f)).SemiBold()
                                .LetterSpacing(0.08f).FontColor(c.Muted);
                            t.Item().Text(text =>
                            {
                                text.Span(cell.Value).FontSize(c.F(9)).SemiBold().FontColor(c.Ink);
                                if (cell.Unit is not null)
                                    text.Span(" " + cell.Unit).FontSize(c.F(7)).FontColor(c.Muted);
                            });
                        });
                    // A short last row is padded with blank items so its columns line up with the
                    // rows above; 2 cells at 5 per row get 3 blanks.
                    for (var i = line.Length; i < perRow; i++) row.RelativeItem();
                });
        });
    }

    /// <summary>
    /// Los datos de filiación en dos columnas de la mitad de la hoja, no
    /// atravesando la página.
    /// </summary>
    static void Filiation(IContainer x, Cx c, IReadOnlyList<Cell> cells)
    {
        // The left side takes the extra cell when the count is odd: 5 cells give 3 on the left and
        // 2 on the right.
        int half = (cells.Count + 1) / 2;
        x.Row(row =>
        {
            row.Spacing(c.F(16));
            row.RelativeItem().Element(e => Side(e, cells.Take(half)));
            row.RelativeItem().Element(e => Side(e, cells.Skip(half)));
        });

        void Side(IContainer side, IEnumerable<Cell> list) =>
            side.Column(col =>
            {
                foreach (var cell in list)
                    col.Item().BorderBottom(0.4f).BorderColor(c.Hair).PaddingVertical(c.F(2.4f))
                        .Row(r =>
                        {
                            // Labels take a fixed F(104) column, so values start at the same x on
                            // both sides.
                            r.ConstantItem(c.F(104)).PaddingTop(1).Text(cell.Label.ToUpper(Pe))
                                .FontSize(c.F(6.2f)).SemiBold().LetterSpacing(0.06f).FontColor(c.Muted);
                            r.RelativeItem().Text(cell.Text).FontSize(c.F(8.8f)).FontColor(c.Ink);
                        });
            });
    }

    static void AllergyBox(IContainer x, Cx c, string text, bool alert)
    {
        // The alert state drives the border, label band and text colours; without it the box reads
        // as muted information.
        string bar = alert ? c.Alert : c.Rule;
        // In monochrome, alert and ink are both black, so the border is thickened to 1.5 pt to
        // keep the alert visible.
        x.Border(alert ? (c.P.Mono ? 1.5f : 1.1f) : 0.6f).BorderColor(bar)
            .Background(alert ? c.AlertWash : White)
            .Row(row =>
            {
                row.ConstantItem(c.F(66)).Background(alert ? c.Alert : c.Muted)
                    .PaddingVertical(c.F(4.5f))
                    .AlignCenter().AlignMiddle().Text(AllergiesLabel)
                    .FontSize(c.F(7.2f)).Bold().LetterSpacing(0.12f).FontColor(White);
                var value = row.RelativeItem()
                    .PaddingVertical(c.F(4.5f)).PaddingHorizontal(c.F(9))
                    .AlignMiddle()
                    .Text(text)
                    .FontSize(c.F(9));
                if (alert) value.Bold().FontColor(c.Alert);
                else value.FontColor(c.Muted);
            });
    }

    /// <summary>Cabecera de sección con línea de acento, el lenguaje del PDF clínico.</summary>
    static void SectionTitle(IContainer x, Cx c, string title) =>
        x.PaddingTop(c.F(12)).PaddingBottom(c.F(2)).Row(r =>
        {
            // The title is upper-cased, and the accent-coloured line after it fills the rest of
            // the row.
            r.AutoItem().Text(title.ToUpper(Pe)).FontSize(c.F(8)).Bold()
                .LetterSpacing(0.12f).FontColor(c.Accent);
            r.RelativeItem().PaddingLeft(8).AlignMiddle().LineHorizontal(0.8f).LineColor(c.Rule);
        });

    /// <summary>Fila de datos pareados: etiqueta de una columna, bloques apilados.</summary>
    static void Form(IContainer x, Cx c, FormRow row) =>
        x.EnsureSpace(c.F(30)).BorderBottom(0.5f).BorderColor(c.Hair)
            .PaddingVertical(c.F(c.Compact ? 3 : 3.5f)).Row(r =>
            {
                // LabelWidth depends on paper and mode: 74 pt on A5, 104 on compact A4, 98
                // otherwise.
                r.ConstantItem(c.LabelWidth).PaddingTop(c.F(1.6f)).PaddingRight(8)
                    .Text(row.Label.ToUpper(Pe)).FontSize(c.F(6.5f)).SemiBold()
                    .LetterSpacing(0.06f).FontColor(c.Muted).LineHeight(1.15f);
                r.RelativeItem().Column(col =>
                {
                    col.Spacing(c.F(2.4f));
                    foreach (var part in row.Parts)
                        col.Item().Element(e => DrawPart(e, c, part));
                });
            });

    static void DrawPart(IContainer x, Cx c, Part part)
    {
        // Each Part subtype has its own layout here; the matching Lines override writes the same
        // content as text.
        switch (part)
        {
            case TextPart t:
                x.Text(z =>
                {
                    // Small sets a muted default for the whole run, lead included; the lead span
                    // then re-colours itself to Ink.
                    if (t.Small) z.DefaultTextStyle(st => st.FontSize(c.F(7.2f)).FontColor(c.Muted));
                    if (t.Lead is not null) z.Span(t.Lead + ": ").SemiBold().FontColor(c.Ink);
                    var span = z.Span(t.Text);
                    if (t.Strong) span.SemiBold().FontColor(c.Ink);
                });
                break;
            case CellsPart cells:
                // On A5 a cells part is capped at 4 per row to fit the narrower page.
                x.Element(e => Cells(e, c, cells.Cells, c.Small ? Math.Min(cells.PerRow, 4) : cells.PerRow));
                break;
            case DxPart dx:
                x.Row(r =>
                {
                    // A missing code prints as a dash, so the code column never reads blank.
                    r.ConstantItem(c.F(44)).Text(dx.Code.Length == 0 ? "—" : dx.Code)
                        .SemiBold().FontColor(c.Ink);
                    r.RelativeItem().Text(dx.Text);
                    r.ConstantItem(c.F(78)).AlignRight().Text(dx.Type).FontSize(c.F(7.6f)).FontColor(c.Muted);
                });
                break;
            case RxPart rx:
                // ShowEntire keeps each prescription item on one page instead of splitting it
                // across two.
                x.ShowEntire().Column(col =>
                {
                    col.Item().Text(z =>
                    {
                        z.Span(rx.Head).Bold().FontColor(c.Ink);
                        if (rx.Tail.Length > 0)
                            z.Span("  ·  " + rx.Tail).FontColor(c.Body);
                    });
                    col.Item().PaddingLeft(c.F(11)).Text(z =>
                    {
                        z.Span("Cantidad: ").SemiBold().FontColor(c.Ink);
                        // An empty quantity prints as a dash after the Cantidad label.
                        z.Span(rx.Quantity.Length == 0 ? "—" : rx.Quantity);
                        if (rx.Detail.Length > 0)
                            z.Span("  ·  " + rx.Detail);
                    });
                });
                break;
            case ListPart list:
            {
                void Items(IContainer box) =>
                    box.Column(col =>
                    {
                        // Checkbox lists get wider spacing and larger text than bullet lists.
                        col.Spacing(c.F(list.Boxes ? 4 : 1.5f));
                        foreach (var item in list.Items)
                            col.Item().Row(r =>
                            {
                                // A 9.5-point empty bordered square serves as the checkbox.
                                if (list.Boxes)
                                    r.ConstantItem(c.F(16)).PaddingTop(c.F(1.2f))
                                        .Width(c.F(9.5f)).Height(c.F(9.5f)).Border(0.9f).BorderColor(c.Ink);
                                else
                                    r.ConstantItem(c.F(9)).Text("•").FontColor(c.Muted);
                                r.RelativeItem().Text(item).FontSize(c.F(list.Boxes ? 10 : 9));
                            });
                    });

                // Without a title the items fill the whole part; with one, the title takes a fixed
                // F(84) column on the left.
                if (list.Title is null)
                {
                    Items(x);
                    break;
                }
                x.Row(r =>
                {
                    r.ConstantItem(c.F(84)).Text(list.Title).SemiBold().FontColor(c.Ink);
                    r.RelativeItem().Element(Items);
                });
                break;
            }
            case NotePart note:
                x.Column(col =>
                {
                    col.Item().Text(note.Meta).FontSize(c.F(7.4f)).SemiBold().FontColor(c.Muted);
                    col.Item().Text(note.Text);
                });
                break;
        }
    }

    static void EpisodeHead(IContainer x, Cx c, Episode ep) =>
        x.PaddingTop(c.F(9)).Column(col =>
        {
            // El encabezado de cada atención: franja suave, filete de acento
            // (de alerta si está anulada) y el profesional a la derecha.
            col.Item().Background(c.Wash)
                .BorderLeft(2.4f).BorderColor(ep.Annulled is null ? c.Accent : c.Alert)
                .PaddingHorizontal(c.F(8)).PaddingVertical(c.F(4))
                .Row(r =>
                {
                    r.RelativeItem().Text(t =>
                    {
                        // An episode without a number reads Atención; ANULADA follows in the alert
                        // colour when the episode was annulled.
                        t.Span(ep.Number.Length == 0 ? "Atención" : ep.Number).Bold().FontColor(c.Ink);
                        t.Span("  ·  " + ep.Meta).FontColor(c.Body);
                        if (ep.Annulled is not null)
                            t.Span("  ·  ANULADA").Bold().FontColor(c.Alert);
                    });
                    // The professional column is fixed at 47% of Usable, the page width minus both
                    // margins.
                    if (ep.Professional is not null)
                        r.ConstantItem(c.Usable * 0.47f).AlignRight()
                            .Text(ep.Professional).FontSize(c.F(7.6f)).FontColor(c.Muted).AlignRight();
                });
            if (ep.Sensitive)
                col.Item().PaddingTop(c.F(3)).PaddingLeft(c.F(8))
                    .Text(SensitiveFlag).FontSize(c.F(6.6f)).Bold().LetterSpacing(0.08f)
                    .FontColor(c.Alert);
            if (ep.Annulled is not null)
                col.Item().PaddingTop(c.F(3)).PaddingLeft(c.F(8))
                    .Text(ep.Annulled).FontSize(c.F(8)).SemiBold().FontColor(c.Alert);
        });

    /// <summary>Documentos, análisis e imágenes del expediente.</summary>
    static void IndexTable(IContainer x, Cx c, IReadOnlyList<IndexRow> rows) =>
        x.Table(t =>
        {
            // Five columns: fixed widths for date, type, signed and code, and the title column
            // takes the rest.
            t.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(c.F(58));
                cols.ConstantColumn(c.F(86));
                cols.RelativeColumn();
                cols.ConstantColumn(c.F(46));
                cols.ConstantColumn(c.F(82));
            });
            // Table header rows repeat at the top of each page the table continues onto.
            t.Header(h =>
            {
                foreach (var title in new[] { "Fecha", "Tipo", "Título", "Firmado", "Código" })
                    h.Cell().BorderBottom(0.8f).BorderColor(c.Rule).PaddingVertical(c.F(3))
                        .Text(title.ToUpper(Pe)).FontSize(c.F(6.4f)).SemiBold()
                        .LetterSpacing(0.06f).FontColor(c.Muted);
            });
            // Cells fill left to right, five per row, in the column order defined above.
            foreach (var r in rows)
            {
                Cell().Text(r.Date);
                Cell().Text(r.Kind);
                Cell().Text(r.Title).FontColor(c.Ink);
                Cell().Text(r.Signed);
                Cell().Text(r.Code).FontSize(c.F(8));
            }

            // Shared style for every body cell: hairline rule, vertical padding and a right gap.
            IContainer Cell() =>
                t.Cell().BorderBottom(0.4f).BorderColor(c.Hair).PaddingVertical(c.F(2.6f))
                    .PaddingRight(6);
        });

    /// <summary>Constancia y firma: el papel es de la atención, no de una receta.</summary>
    static void Closing(IContainer x, Cx c, Sheet s) =>
        x.PaddingTop(c.F(9)).Row(r =>
        {
            r.RelativeItem().Column(col =>
            {
                // Closing lines come first, then F(28) of blank space for a handwritten signature
                // above the rule.
                foreach (var line in s.Closing)
                    col.Item().Text(line).FontSize(c.F(8)).FontColor(c.Body);
                col.Item().Height(c.F(28));
                col.Item().Width(c.Small ? 150 : 210).LineHorizontal(0.8f).LineColor(c.Ink);
                // The first signer line is the name, larger and semibold; further lines, such as
                // licence and specialty, are smaller.
                for (var i = 0; i < s.Signer.Count; i++)
                {
                    var line = col.Item().PaddingTop(i == 0 ? 3 : 0)
                        .Text(s.Signer[i]);
                    if (i == 0) line.FontSize(c.F(8.4f)).SemiBold().FontColor(c.Ink);
                    else line.FontSize(c.F(7.4f)).FontColor(c.Body);
                }
                // The caption sits a little lower when there are no signer lines under the rule.
                col.Item().PaddingTop(s.Signer.Count == 0 ? 3 : 1).PaddingBottom(4)
                    .Text(s.SignCaption).FontSize(c.F(6.6f)).LetterSpacing(0.08f).FontColor(c.Muted);
            });
            // A right gap of Reserved + 8 keeps the signature block clear of the same corner the
            // footer leaves empty.
            r.ConstantItem(c.Reserved + 8);
        });
}
