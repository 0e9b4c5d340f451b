/*
 * Builds the header parts of the clinical PDFs with QuestPDF: the brand row, with the logo, the
 * institution text and the document title, and the patient data block. BrandRow places LogoSlot,
 * EstText and a title delegate from the caller according to the chosen logo position. LogoSlot
 * sizes its box through LogoBox and BaseLogo, and falls back to Monogram when no logo is loaded.
 * Every piece reads the shared Ctx for palette, style, the scaling function F, institution data
 * and logo, and styles its text with Look values passed to Apply and AlignText.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    #region Marca / paciente

    /// <summary>
    /// The title delegate receives the alignment to use, so the title sits against the outer edge:
    /// right-aligned when the logo is on the left, left-aligned when it is on the right, centred in
    /// the centred layout. onDark only reaches LogoSlot.
    /// </summary>
    private static void BrandRow(IContainer x, Ctx c, bool onDark, Look name, string sub,
        Action<IContainer, HA> docTitle)
    {
        // Posición editable del logo: centrado, logo a la derecha, o a la izquierda (por omisión).
        switch (c.D.LogoPosition)
        {
            // Centred layout stacks logo, institution text and title vertically instead of using a
            // row.
            case LogoPosition.Centro:
                x.Column(col =>
                {
                    col.Item().AlignCenter().Element(e => LogoSlot(e, c, onDark));
                    col.Item().PaddingTop(c.F(6)).Element(e => EstText(e, c, name, sub, HA.Center));
                    col.Item().AlignCenter().PaddingTop(c.F(7)).Element(e => docTitle(e, HA.Center));
                });
                break;
            case LogoPosition.Derecha:
                x.Row(r =>
                {
                    r.AutoItem().AlignMiddle().Element(e => docTitle(e, HA.Left));
                    // The relative item takes the width left between the two auto-sized items, so
                    // long institution text wraps here rather than pushing the logo or title.
                    r.RelativeItem().AlignMiddle().PaddingHorizontal(c.F(10)).Element(e => EstText(e, c, name, sub, HA.Right));
                    r.AutoItem().AlignMiddle().Element(e => LogoSlot(e, c, onDark));
                });
                break;
            default: // izquierda — la forma por omisión.
                x.Row(r =>
                {
                    r.AutoItem().AlignMiddle().Element(e => LogoSlot(e, c, onDark));
                    r.RelativeItem().AlignMiddle().PaddingHorizontal(c.F(10)).Element(e => EstText(e, c, name, sub, HA.Left));
                    r.AutoItem().AlignMiddle().Element(e => docTitle(e, HA.Right));
                });
                break;
        }
    }

    /// <summary>
    /// Stacks the institution name and then up to three smaller lines: identifiers, address and
    /// phone. Each line whose data is null is left out.
    /// </summary>
    private static void EstText(IContainer x, Ctx c, Look name, string sub, HA a)
    {
        x.Column(col =>
        {
            var e = c.E;
            AlignText(Apply(col.Item().Text(Up(e.Name, name.Upper)), name), a);
            // Null identifiers are dropped before joining, so with only Renipress set the line
            // reads "IPRESS …" with no separator. With neither set it is empty, and the check
            // below skips it.
            var ident = string.Join(" · ", new[]
            {
                e.Ruc == null ? null : "RUC " + e.Ruc,
                e.Renipress == null ? null : "IPRESS " + e.Renipress
            }.Where(s => s != null));
            // All secondary lines share this one 7.5 pt (scaled) look in the sub colour.
            var l = new Look(c.F(7.5f), 4, sub);
            if (ident.Length > 0) AlignText(Apply(col.Item().PaddingTop(2).Text(ident), l), a);
            if (e.Address != null) AlignText(Apply(col.Item().Text(e.Address), l), a);
            if (e.Phone != null) AlignText(Apply(col.Item().Text("Tel. " + e.Phone), l), a);
        });
    }

    /// <summary>
    /// Stacks the title above "N.° id" and picks colours and treatment by style. The default branch
    /// covers Clasico, Minimal and any other style value.
    /// </summary>
    private static void DocTitle(IContainer x, Ctx c, string title, string id, HA a)
    {
        var p = c.P;
        switch (c.Style)
        {
            case PdfStyle.Moderno: // pastilla de énfasis invertida
                x.Column(col =>
                {
                    // Moderno puts the title in accent text inside a white rounded pill, with the
                    // number below it in white.
                    Apply(Align(col.Item(), a).Background(White).CornerRadius(20)
                        .PaddingHorizontal(c.F(9)).PaddingVertical(c.F(3)).Text(title),
                        new Look(c.F(8f), 8, p.Accent, 0.06f));
                    Apply(Align(col.Item().PaddingTop(c.F(4)), a).Text("N.° " + id),
                        new Look(c.F(8.5f), 6, White, 0.05f));
                });
                break;
            case PdfStyle.Vibrante: // bloque invertido
                x.Background(p.Dark).CornerRadius(c.F(8))
                    .PaddingHorizontal(c.F(9)).PaddingVertical(c.F(5)).Column(col =>
                {
                    Apply(Align(col.Item(), a).Text(title),
                        new Look(c.F(8.5f), 9, White, 0.04f));
                    Apply(Align(col.Item().PaddingTop(1), a).Text("N.° " + id),
                        new Look(c.F(8f), 6, "#D9FFFFFF", 0.05f));
                });
                break;
            case PdfStyle.Elegante: // título espaciado en oro
                x.Column(col =>
                {
                    Apply(Align(col.Item(), a).Text(title),
                        new Look(c.F(8), 6, p.Gold, 0.2f));
                    Apply(Align(col.Item().PaddingTop(c.F(3)), a).Text("N.° " + id),
                        new Look(c.F(8), 3, White, 0.12f));
                });
                break;
            default: // Clásico / Minimal: versaletas
                x.Column(col =>
                {
                    Apply(Align(col.Item(), a).Text(title),
                        new Look(c.F(7), 6, c.P.Muted, 0.22f));
                    Apply(Align(col.Item().PaddingTop(c.F(2)), a).Text("N.° " + id),
                        new Look(c.F(9), 6, p.Accent, 0.04f));
                });
                break;
        }
    }

    /// <summary>Medida base (pt) del logo según el tamaño editable.</summary>
    private static float BaseLogo(Ctx c)
    {
        // Pequeno gives 30, Grande 58, and any other size 44. Ticket is checked before Small, so a
        // ticket uses 0.85 even if Small is also set. For example, the default size on a full page
        // gives 44 × 1.3 = 57.2 pt.
        var b = c.D.LogoSize switch
        {
            LogoSize.Pequeno => 30f,
            LogoSize.Grande => 58f,
            _ => 44f
        };
        return b * (c.Ticket ? 0.85f : c.Small ? 1f : 1.3f);
    }

    /// <summary>La caja del logo: aspecto real del PNG, con tope de ancho y sin ampliarlo más de 1,5 pt por píxel.</summary>
    private static (float W, float H) LogoBox(Ctx c)
    {
        // Traced with base 44 and a 4:1 logo: h = 44 × 4^-0.38 ≈ 26 and w = h × 4 ≈ 104, which
        // stays under the side cap of min(158.4, 34 % of usable width) on a 500 pt page. A 1:2
        // logo gets 2^0.3 ≈ 1.23 (below the 1.3 cap), so h ≈ 54 and w ≈ 27.
        float baseS = BaseLogo(c);
        var l = c.Logo;
        // Without a logo the box is a square of the base size, which the monogram then uses.
        if (l == null) return (baseS, baseS);
        double a = l.Aspect;
        double h = a >= 1
            ? baseS * Math.Pow(a, -0.38)                           // apaisado: se reduce la altura
            : baseS * Math.Min(1.3, Math.Pow(a, -0.3));            // vertical: algo más alto, con tope
        double w = h * a;
        // Tope de ancho: centrado, 4,6× la medida base; a la izquierda/derecha, 3,6×.
        double maxW = c.D.LogoPosition == LogoPosition.Centro
            ? Math.Min(baseS * 4.6, c.Usable * 0.7)
            : Math.Min(baseS * 3.6, c.Usable * 0.34);
        // When the width hits the cap, the height is recomputed from the aspect so the proportions
        // stay the same.
        if (w > maxW) { w = maxW; h = w / a; }
        // Limits enlargement to 1.5 pt per source pixel. For example, a 40×10 px logo in a 104 pt
        // box gives fit = 60/104 ≈ 0.58, so the box shrinks to 60×15 pt.
        double fit = Math.Min(l.Width * 1.5 / w, l.Height * 1.5 / h);
        if (fit < 1) { w *= fit; h *= fit; }
        return ((float)w, (float)h);
    }

    /// <summary>Coloca el logo PNG en su caja; sin logo, el monograma.</summary>
    private static void LogoSlot(IContainer x, Ctx c, bool onDark)
    {
        var (w, h) = LogoBox(c);
        var logo = c.Logo;
        // The monogram receives only the width, since without a logo the box is square.
        if (logo == null) { Monogram(x, c, w, onDark); return; }
        // Placa de contraste cuando el logo no se lee sobre el fondo.
        if (onDark ? !logo.NeedsDarkBackdrop : logo.NeedsDarkBackdrop)
        {
            // The plate is needed when a logo that wants a dark backdrop sits on a light header,
            // or the reverse. The padding is 16 % of the box height clamped to 3–8 pt (h = 26
            // gives 4.16), and it is added outside the w×h box, so the drawn footprint grows by
            // twice the padding.
            float pad = Math.Clamp(h * 0.16f, 3, 8);
            // The plate is white on a dark header and Deep otherwise. Elegante keeps near-square
            // corners, while the other styles round them to 1.4 × the padding.
            x = x.Background(onDark ? White : c.P.Deep)
                .CornerRadius(c.Style == PdfStyle.Elegante ? 2 : pad * 1.4f);
            // Elegante: contorno fino en oro.
            if (c.Style == PdfStyle.Elegante) x = x.Border(0.6f).BorderColor(c.P.Gold);
            x = x.Padding(pad);
        }
        // FitArea keeps the PNG's aspect ratio inside the fixed box.
        x.Width(w).Height(h).Image(c.LogoPng).FitArea();
    }

    /// <summary>Sin logo: ícono de EsSalud, las iniciales de la institución o, sin iniciales, una cruz.</summary>
    private static void Monogram(IContainer x, Ctx c, float size, bool onDark)
    {
        var p = c.P;
        // The emblem setting takes priority over initials and the cross.
        if (c.D.Emblem == NoLogoEmblem.Essaludnet)
        {
            // On a dark header the icon shrinks to 76 % on a white plate with 12 % padding per
            // side, so the outer size still equals size (0.12 + 0.76 + 0.12 = 1).
            if (onDark) x = x.Background(White).CornerRadius(size * 0.24f).Padding(size * 0.12f);
            x.Width(onDark ? size * 0.76f : size).Height(onDark ? size * 0.76f : size)
                .Svg(Art.EssaludnetIcon(c.Mono, "e"));
            return;
        }
        string initials = Initials(c.E.Name);
        // When the name yields no initials, the cross plate is drawn, with its ring and cross
        // colours swapped on a dark header.
        if (initials == null) // cruz sobre placa redondeada
        {
            var ring = onDark ? White : p.Accent;
            var cross = onDark ? p.Accent : White;
            x.Width(size).Height(size).Svg(
                $"<svg xmlns='http://www.w3.org/2000/svg' viewBox='-160 -160 320 320'>" +
                $"<rect x='-160' y='-160' width='320' height='320' rx='76' fill='{ring}'/>" +
                $"<path d='{CrossPath}' fill='{cross}'/>" +
                $"<path d='M-92 30 C-66 -2 -46 24 -28 10 C-10 -4 0 -38 24 -32 C46 -26 32 10 56 12 C76 14 88 -6 104 -10' " +
                $"fill='none' stroke='{(onDark ? p.Deep : p.C("#00477A"))}' stroke-width='16' stroke-linecap='round'/></svg>");
            return;
        }
        // Starts as a circle (radius half the side). Minimal overrides this with a rounded square.
        var shape = x.Width(size).Height(size).CornerRadius(size / 2);
        string ink;
        // Tickets always use the Clasico treatment, whatever the document style.
        switch (c.Ticket ? PdfStyle.Clasico : c.Style)
        {
            case PdfStyle.Elegante: shape = shape.Border(1).BorderColor(p.Gold).Background(onDark ? p.Deep : White); ink = p.Gold; break;
            case PdfStyle.Clasico: shape = shape.Border(1.2f).BorderColor(p.Accent).Background(White); ink = p.Accent; break;
            case PdfStyle.Minimal: shape = shape.CornerRadius(size * 0.28f).Background(p.Soft); ink = p.Accent; break;
            default:
                if (onDark) { shape = shape.Background(White); ink = p.Accent; }
                else        { shape = shape.BackgroundLinearGradient(-35, new QuestPDF.Infrastructure.Color[] { p.Accent, p.Shift }); ink = White; }
                break;
        }
        // Font size is 36 % of the box for two letters and 44 % for one. The weight still follows
        // c.Style, even on tickets.
        Apply(shape.AlignCenter().AlignMiddle().Text(initials),
            new Look(size * (initials.Length > 1 ? 0.36f : 0.44f),
                c.Style == PdfStyle.Vibrante ? 9 : 7, ink, 0.02f));
    }

    /// <summary>
    /// Splits on spaces, hyphens, commas, periods and slashes, and keeps only words that begin with
    /// a letter. It drops stop words unless that would leave nothing, then upper-cases the first
    /// letter of up to two words with the Pe culture. If none of its words are stop words, "Clínica
    /// San-Pablo" gives "CS". A blank name, or one like "123 / 456", returns null.
    /// </summary>
    internal static string Initials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var all = name.Split(new[] { ' ', '-', ',', '.', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0])).ToList();
        var words = all.Where(w => !NameStopWords.Contains(w)).ToList();
        if (words.Count == 0) words = all;
        return words.Count == 0 ? null : new string(words.Take(2).Select(w => char.ToUpper(w[0], Pe)).ToArray());
    }

    private static void PatientBlock(IContainer x, Ctx c, Patient pt, DateTime issued)
    {
        var p = c.P;
        // Each entry is label, value and relative column width. The document type itself serves as
        // the label of the document number.
        var fields = new List<(string, string, float)>
        {
            ("Paciente", pt.FullName, 3), (pt.DocumentType, pt.DocumentNumber, 1.6f)
        };
        // The label matches whatever is present: age 34 and sex "F" give "Edad · Sexo" / "34 años
        // · F", and only sex gives "Sexo" / "F".
        var age = string.Join(" · ", new[] { pt.AgeYears == null ? null : pt.AgeYears + " años", pt.Sex }
            .Where(s => s != null));
        if (age.Length > 0) fields.Add((pt.AgeYears != null && pt.Sex != null ? "Edad · Sexo"
            : pt.AgeYears != null ? "Edad" : "Sexo", age, 1.5f));
        if (pt.ClinicalRecord != null) fields.Add(("H. clínica", pt.ClinicalRecord, 1.4f));
        fields.Add(("Fecha", issued.ToString("dd/MM/yyyy HH:mm"), 1.9f)); // HH:mm de 24 horas, sin am/pm
        switch (c.Style)
        {
            // Clásico: su propia composición en columna.
            case PdfStyle.Clasico:
                // Clasico returns early with its own layout built from the raw patient, so the
                // field list above goes unused on that path.
                x.Column(col =>
                {
                    col.Item().Element(e => PatientClassic(e, c, pt, issued));
                });
                return;
            case PdfStyle.Moderno: // tinte suave
                x = x.Background(p.Soft).CornerRadius(8).PaddingHorizontal(c.F(10)).PaddingVertical(c.F(7));
                break;
            case PdfStyle.Vibrante: // tinte pálido
                x = x.Background(p.Tint).CornerRadius(10).PaddingHorizontal(c.F(11)).PaddingVertical(c.F(8));
                break;
            case PdfStyle.Elegante: // marco fino en oro
                x = x.Border(0.6f).BorderColor(p.Gold).CornerRadius(2).PaddingHorizontal(c.F(10)).PaddingVertical(c.F(7));
                break;
            case PdfStyle.Minimal: // flujo sin borde
                x = x.PaddingVertical(c.F(2));
                // A style not listed here leaves the container without a frame or padding.
                break;
        }
        // Etiqueta en versaletas pequeñas; valor a 9 pt.
        var label = c.Style == PdfStyle.Elegante ? new Look(c.F(6.3f), 6, p.Gold, 0.12f, true)
            : c.Style == PdfStyle.Vibrante ? new Look(c.F(6.3f), 8, p.Dark, 0.08f, true)
            : c.Style == PdfStyle.Minimal ? new Look(c.F(6.3f), 4, c.P.Muted, 0.14f, true)
            : new Look(c.F(6.3f), 7, p.Accent, 0.08f, true);
        var value = c.Style == PdfStyle.Minimal ? new Look(c.F(9), 4, c.P.Ink)
            : c.Style == PdfStyle.Elegante ? new Look(c.F(9), 6, p.Deep)
            : new Look(c.F(9), 7, c.P.Ink);
        x.Row(r =>
        {
            foreach (var (l, v, rel) in fields)
            {
                // Columns share the width in proportion to their weights, so the patient name (3)
                // gets about 1.6 times the date's share (1.9).
                r.RelativeItem(Math.Max(rel, 1f)).Column(col =>
                {
                    // Tickets centre both label and value, while the other layouts left-align
                    // them.
                    AlignText(Apply(col.Item().Text(l), label), c.Ticket ? HA.Center : HA.Left);
                    AlignText(Apply(col.Item().PaddingTop(c.F(2)).Text(v), value), c.Ticket ? HA.Center : HA.Left);
                });
            }
        });
    }

    #endregion
}
