/*
 * Builds the footer of the clinical PDFs with QuestPDF, plus shared layout helpers used elsewhere
 * in the partial class. Footer draws a style-specific rule, then takes one of two branches on
 * c.D.DigitalSignature. Signed documents get a verification row whose QR image and printed link
 * both come from d.Url, followed by the prescriber and an electronic-signature box. Unsigned
 * documents get the note, the document number and a physical signature line with an optional seal
 * spot. Per-style differences come from c.Kit and c.Style, and every size passes through c.F so
 * the layout scales as one.
 */
using RaldaRix.Core.Signing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

/// <summary>Render QuestPDF — PDFs clínicos (recetas, certificados, comunicados) multi-estilo.</summary>
public static partial class ClinicalPdf
{
    /// <summary>
    /// The rule is always added first, so each style's separator sits above both branches; the
    /// pieces that follow depend on d, the prescriber d.Pr and the flags in c.D.
    /// </summary>
    private static void Footer(IContainer x, Ctx c, DocInfo d)
    {
        var p = c.P; var k = c.Kit;
        x.Column(col =>
        {
            col.Item().Element(e => k.FooterRule(e, c));
            if (c.D.DigitalSignature) // doc firmado → bloque de verificación + QR (+ firmante)
            {
                k.VerifyRow(col.Item().PaddingTop(c.F(6)), c).Row(r =>
                {
                    // The QR is 54 points wide when c.Small is set and 60 otherwise. It is a
                    // constant item, so the text column beside it takes all the remaining width.
                    var qrSz = c.Small ? 54f : 60f;   // QR de verificación portable
                    k.QrFrame(r.ConstantItem(qrSz), c).Image(PdfSignEngine.QrPng(d.Url));
                    r.RelativeItem().PaddingLeft(8).AlignMiddle().Column(t =>
                    {
                        t.Item().Text(k.FooterNote(c, d)).FontSize(c.F(8)).SemiBold().FontColor(p.Ink);
                        // Modality is optional; the property pattern binds it only when it is
                        // non-null, so null simply skips the line in both branches.
                        if (d.Modality is { } mo) t.Item().Element(e => ModalityText(e, c, mo));
                        t.Item().Text("Documento firmado electrónicamente con el certificado digital del médico. Verifique su autenticidad escaneando el QR o en:").FontSize(c.F(7)).FontColor(p.Muted);
                        t.Item().Text(d.Url).FontSize(c.F(7.5f)).SemiBold().FontColor(k.LinkColor(c));
                    });
                });
                // Prescriptor + marca a la izquierda, cuadro de firma electrónica a la derecha
                col.Item().PaddingTop(c.F(6)).Row(r =>
                {
                    r.RelativeItem().AlignBottom().Column(left =>
                    {
                        left.Item().Element(e => PrescriberBlock(e, c, d.Pr, HA.Left));
                        if (c.D.ShowBrandMark) left.Item().PaddingTop(c.F(5)).Element(e => BrandMark(e, c, HA.Left));
                    });
                    // The signature box has the fixed width SigBoxWidth and height SigBoxHeight,
                    // and the prescriber column on the left takes the rest of the row.
                    r.ConstantItem(SigBoxWidth).Column(sig =>
                    {
                        Apply(sig.Item().PaddingBottom(2).Text("FIRMA ELECTRÓNICA"), new Look(6, 6, p.Muted, 0.16f));
                        var sigBox = k.SigBox(sig.Item().Height(SigBoxHeight), c);
                        // The placeholder text appears only in preview; otherwise the box is drawn
                        // with no content inside it.
                        if (c.Preview)
                            sigBox.AlignCenter().AlignMiddle().Text("Aquí va su firma electrónica")
                                .FontSize(7).Italic().FontColor(p.C("#94A3B8"));
                    });
                });
            }
            else
            {
                col.Item().PaddingTop(c.F(6)).Column(t =>
                {
                    t.Item().Text(d.Note).FontSize(c.F(8)).SemiBold().FontColor(p.Ink);
                    if (d.Modality is { } mo) t.Item().Element(e => ModalityText(e, c, mo));
                    // If d.Id is null, C# string concatenation yields an empty segment rather than
                    // throwing, so the line still renders.
                    t.Item().Text("N.° " + d.Id + " · Documento sin firma electrónica")
                        .FontSize(c.F(6.5f)).Italic().FontColor(p.Muted);
                });
                // Sello + marca + firma física (formato tradicional profesional)
                col.Item().PaddingTop(c.F(4)).Row(r =>
                {
                    r.RelativeItem().AlignBottom().Column(left =>
                    {
                        // The dashed seal spot is drawn only when c.Cert is true, right-aligned
                        // and inset from the signature column.
                        if (c.Cert) left.Item().AlignRight().PaddingRight(c.F(14)).Element(e => SealSpot(e, c));
                        if (c.D.ShowBrandMark) left.Item().PaddingTop(c.F(4)).Element(e => BrandMark(e, c, HA.Left));
                    });
                    // The fixed 190-point column starts with a blank block of c.F(40) height,
                    // which leaves room above the line for a handwritten signature and stamp.
                    r.ConstantItem(190).Column(sig =>
                    {
                        sig.Item().Height(c.F(40));
                        sig.Item().LineHorizontal(0.8f).LineColor(k.SigLineColor(c));
                        sig.Item().PaddingTop(3).Element(e => PrescriberBlock(e, c, d.Pr, HA.Center));
                        Apply(sig.Item().PaddingTop(2).AlignCenter().Text("Firma y sello"), new Look(c.F(6.5f), 4, p.Muted, 0.1f));
                    });
                });
            }
        });
    }


    // ═════════ Piezas de layout compartidas (membrete, bloque del prescriptor) ═════════
    private static void ModalityText(IContainer x, Ctx c, string text, HA align = HA.Left) =>
        Apply(Align(x, align).Text(text), new Look(c.F(7f), 6, c.P.Ink)).Italic();

    /// <summary>Mini-sello circular punteado con el rótulo "SELLO".</summary>
    private static void SealSpot(IContainer x, Ctx c)
    {
        // The SVG viewBox of 100 units is scaled into this square. A radius of 48 leaves 2 units
        // of margin, which is more than half the 1.6 stroke, so the dashed ring is not clipped.
        var sz = c.F(46);
        x.Width(sz).Height(sz).Layers(l =>
        {
            l.Layer().Svg($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'><circle cx='50' cy='50' r='48' fill='none' stroke='{c.P.Line}' stroke-width='1.6' stroke-dasharray='3 4'/></svg>");
            Apply(l.PrimaryLayer().AlignCenter().AlignMiddle().Text("SELLO"), new Look(c.F(5.5f), 6, c.P.Line, 0.3f));
        });
    }

    /// <summary>Marca propia real (ícono ilustrado + rótulo) — discreta.</summary>
    private static void BrandMark(IContainer x, Ctx c, HA a)
    {
        Align(x, a).Row(r =>
        {
            var sz = c.F(7.5f);
            // The icon square uses the same c.F(7.5) scale as the label, so it stays proportional
            // to the text. c.Mono is passed through to the icon art.
            r.AutoItem().AlignMiddle().Width(sz).Height(sz)
                .Svg(Art.RaldaRixIcon(c.Mono, "bm"));
            Apply(r.AutoItem().AlignMiddle().PaddingLeft(3).Text("Emitido con RaldaRix"), new Look(c.F(6), 4, c.P.Muted, 0.04f));
        });
    }

    /// <summary>Regla del pie por estilo.</summary>
    private static void FooterRule(IContainer x, Ctx c)
    {
        var p = c.P;
        // Each PdfStyle draws a different separator; any style not listed falls to the thin
        // hairline in c.P.Hair.
        switch (c.Style)
        {
            // Clásico: doble filo en color de acento
            case PdfStyle.Clasico:
                x.Column(col =>
                {
                    col.Item().LineHorizontal(0.4f).LineColor(p.Accent);
                    // A 1.4-point gap separates the thin 0.4 line from the thicker 1-point line,
                    // which produces the double edge.
                    col.Item().Height(1.4f);
                    col.Item().LineHorizontal(1).LineColor(p.Accent);
                });
                break;
            // Elegante: rombo dorado central entre líneas (sello clásico)
            case PdfStyle.Elegante:
                x.Row(r =>
                {
                    r.RelativeItem().AlignMiddle().LineHorizontal(0.5f).LineColor(p.Gold);
                    r.AutoItem().PaddingHorizontal(5).Width(7).Height(7)
                        .Svg($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 10 10'><path d='M5 0 L10 5 L5 10 L0 5 Z' fill='{p.Gold}'/></svg>");
                    r.RelativeItem().AlignMiddle().LineHorizontal(0.5f).LineColor(p.Gold);
                });
                break;
            // Vibrante: sin regla
            case PdfStyle.Vibrante:
                // Height(0) gives the container content of zero height, so no rule is drawn and no
                // vertical space is taken.
                x.Height(0);
                break;
            // Moderno: línea en degradé (blanco→línea→blanco)
            case PdfStyle.Moderno:
                // White at both ends and p.Line in the middle makes the line fade out toward the
                // margins.
                x.LineHorizontal(1).LineGradient(new Color[] { White, p.Line, White });
                break;
            // Resto: línea fina
            default:
                x.LineHorizontal(0.5f).LineColor(c.P.Hair);
                break;
        }
    }

    /// <summary>Estilo del nombre del prescriptor según el estilo del documento.</summary>
    private static Look LegacyPrescriberName(Ctx c) => c.Style switch
    {
        PdfStyle.Elegante => new Look(c.F(9f), 7, c.P.Deep, 0.06f, true),
        PdfStyle.Clasico => new Look(c.F(9), 7, c.P.Deep),
        PdfStyle.Vibrante => new Look(c.F(9.5f), 8, c.P.Dark),
        _ => new Look(c.F(9), 7, c.P.Ink),
    };

    /// <summary>Prescriptor (nombre bajo la línea de firma / línea de firma).</summary>
    private static void PrescriberBlock(IContainer x, Ctx c, Prescriber pr, HA a, bool withSpecialty = true)
    {
        x.Column(t =>
        {
            // The kit chooses the name Look per style, and its Upper flag decides whether Up
            // upper-cases pr.FullName.
            var nm = c.Kit.PrescriberName(c);
            AlignText(Apply(t.Item().Text(Up(pr.FullName, nm.Upper)), nm), a);
            // The RNE suffix is appended only when pr.Rne is non-null. For example, Profession
            // "Médico", College "CMP", Cmp "12345" and Rne "6789" give "Médico · CMP 12345 · RNE
            // 6789".
            AlignText(t.Item().Text($"{pr.Profession} · {pr.College} {pr.Cmp}{(pr.Rne is { } ne ? " · RNE " + ne : "")}")
                .FontSize(c.F(7.5f)).FontColor(c.P.Body), a);
            // Specialty is shown only if the caller leaves withSpecialty true and the prescriber
            // actually has one.
            if (withSpecialty && pr.Specialty is not null)
                AlignText(t.Item().Text(pr.Specialty).FontSize(c.F(7.5f)).FontColor(c.P.Muted), a);
        });
    }

    /// <summary>Lámina de fondo SVG generada al tamaño de la página.</summary>
    private static void PageSvg(this LayersDescriptor l, Func<double, double, string> body) =>
        l.Layer().Svg(size => Art.Svg(size.Width, size.Height, body(size.Width, size.Height)));

    /// <summary>Gradiente lineal SVG orientado según un ángulo.</summary>
    private static string Grad(string id, double angleDeg, params string[] stops)
    {
        // El gradiente de CSS (to bottom right, to top...) viaja por el ángulo.
        var rad = angleDeg * System.Math.PI / 180.0;
        // The angle becomes a direction vector of half-length 0.5 centred on (0.5, 0.5) in
        // bounding-box units. At 0° this gives x1=0, y1=0.5, x2=1, y2=0.5, which runs left to
        // right. At 90° it gives y1=0 and y2=1, which runs top to bottom because SVG's y axis
        // points down.
        var dx = System.Math.Cos(rad) / 2.0;
        var dy = System.Math.Sin(rad) / 2.0;
        var s = new System.Text.StringBuilder(
            $"<linearGradient id='{id}' x1='{Art.N(0.5 - dx)}' y1='{Art.N(0.5 - dy)}' x2='{Art.N(0.5 + dx)}' y2='{Art.N(0.5 + dy)}'>");
        // Stops are spread evenly, so three stops land at offsets 0, 0.5 and 1. A single stop is
        // placed at 0, which avoids dividing by zero.
        for (int i = 0; i < stops.Length; i++)
            s.Append($"<stop offset='{Art.N(stops.Length == 1 ? 0d : (double)i / (stops.Length - 1))}' stop-color='{stops[i]}'/>");
        return s.Append("</linearGradient>").ToString();
    }

    /// <summary>Membrete centrado, con el logo al centro o a un lado.</summary>
    private static void CenteredLetterhead(ColumnDescriptor col, Ctx c, Look name)
    {
        // A centred logo is stacked above the establishment text; any other position puts the logo
        // and text side by side in one row.
        if (c.D.LogoPosition == LogoPosition.Centro)
        {
            col.Item().AlignCenter().Element(e => LogoSlot(e, c, false));
            col.Item().PaddingTop(c.F(6)).Element(e => EstText(e, c, name, c.P.Muted, HA.Center));
        }
        else
        {
            // LogoBox supplies the slot width lw. An empty constant item of that same width on the
            // opposite side keeps the text centred on the page, whichever side holds the logo.
            var (lw, lh) = LogoBox(c);
            col.Item().Row(r =>
            {
                if (c.D.LogoPosition == LogoPosition.Izquierda)
                    r.ConstantItem(lw).AlignMiddle().Element(e => LogoSlot(e, c, false));
                else
                    r.ConstantItem(lw);
                r.RelativeItem().PaddingHorizontal(c.F(8)).AlignMiddle().Element(e => EstText(e, c, name, c.P.Muted, HA.Center));
                if (c.D.LogoPosition == LogoPosition.Derecha) r.ConstantItem(lw).AlignMiddle().Element(e => LogoSlot(e, c, false));
                else r.ConstantItem(lw);
            });
        }
    }

    /// <summary>Numeral romano del apartado (1–10; el resto en cifras).</summary>
    private static string Roman(int n) => n switch
    {
        1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V",
        6 => "VI", 7 => "VII", 8 => "VIII", 9 => "IX", 10 => "X",
        _ => n.ToString(),
    };
}
