/*
 * Renders prescriptions and sick-leave certificates with ClinicalPdf across styles and paper
 * sizes, reads the text back with PdfText, and checks page count and key content. It also checks
 * PNG page and thumbnail sizes, the signature box, paper choice, the accent colour and logo
 * decoding. Hex colour parsing, verification ids and day counting are covered too. Rx and Leave
 * build a fresh document from the same fixed establishment, prescriber and patient each time. Text
 * is compared in PdfText.Squash form, because the extracted text has its spaces removed.
 */
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using SkiaSharp;

namespace RaldaRix.Tests.Documents;

public sealed class ClinicalPdfTests
{
    private static readonly Establishment Est = new("CLÍNICA SAN JUAN", "20123456789", "00012345", "Jr. Dos de Mayo 456, Huánuco", "(062) 512345");
    private static readonly Prescriber Doc = new("DRA. MARÍA ELENA QUISPE HUAMÁN", "045678", "023456", "Medicina Interna", "Médico Cirujano", "CMP");
    private static readonly Patient Pt = new("JUAN CARLOS PÉREZ ROJAS", "DNI", "45678912", 42, "M", "HC-0001");

    /// <summary>
    /// A new instance per call, so no test can change another's input.
    /// </summary>
    private static Prescription Rx() => new()
    {
        VerificationId = "AB12C-D34EF", Prescriber = Doc, Establishment = Est, Patient = Pt,
        DiagnosisCie10 = "J02.9", DiagnosisText = "Faringitis aguda",
        Items = [new("Amoxicilina", "500 mg", "Cápsula", "21 cápsulas", "1 cápsula", "cada 8 horas", "7 días", "Vía oral")],
        Instructions = "Tomar con alimentos.", IssuedAt = new DateTime(2026, 12, 10, 9, 30, 0), Place = "Huánuco",
    };

    private static SickLeave Leave() => new()
    {
        VerificationId = "AB12C-D34EF", Prescriber = Doc, Establishment = Est, Patient = Pt,
        From = new DateOnly(2026, 12, 10), To = new DateOnly(2026, 12, 12),
        DiagnosisCie10 = "J02.9", DiagnosisText = "Faringitis aguda", IssuedAt = new DateTime(2026, 12, 10, 9, 30, 0),
    };

    private static PdfDesign Design(PdfStyle style, PaperFormat paper) => PdfDesign.Default with { Style = style, Paper = paper };

    [Theory]
    [InlineData(PdfStyle.Clasico, PaperFormat.Auto)]
    [InlineData(PdfStyle.Aurora, PaperFormat.A4)]
    [InlineData(PdfStyle.Suizo, PaperFormat.Ticket58)]
    public void Prescription_pdf_carries_the_patient_the_drug_and_its_quantity(PdfStyle style, PaperFormat paper)
    {
        // With Auto paper a prescription comes out on one page in every listed style.
        var (pages, text) = PdfText.Read(ClinicalPdf.Render(Rx(), "https://verifica.example", Design(style, paper)));

        Assert.Equal(1, pages);
        Assert.Contains(PdfText.Squash(Pt.FullName), text);
        Assert.Contains("AMOXICILINA", text.ToUpperInvariant());
        // The quantity appears as the document writes it, for example "21 (veintiuna) cápsulas".
        Assert.Contains(PdfText.Squash(QuantityText.ForDocument("21 cápsulas")), text);
        Assert.Contains("AB12C-D34EF", text);
    }

    [Theory]
    [InlineData(PdfStyle.Aurora, PaperFormat.A4)]
    [InlineData(PdfStyle.Suizo, PaperFormat.A4)]
    [InlineData(PdfStyle.Clasico, PaperFormat.Ticket80)]
    public void Sick_leave_pdf_states_the_days_in_words_and_the_range(PdfStyle style, PaperFormat paper)
    {
        // A null verification URL is accepted.
        var (_, text) = PdfText.Read(ClinicalPdf.Render(Leave(), null, Design(style, paper)));

        Assert.Contains(PdfText.Squash(Pt.FullName), text);
        // 10 to 12 December, counting both ends, is three days, written in words and as a
        // two-digit figure.
        Assert.Contains("TRES(03)DÍAS", text);
        Assert.Contains("del10al12dediciembrede2026", text);
    }

    /// <summary>
    /// Every style is paired with A4 and with Ticket80, so each new style adds two cases.
    /// </summary>
    public static TheoryData<PdfStyle, PaperFormat> EveryDesign()
    {
        var data = new TheoryData<PdfStyle, PaperFormat>();
        foreach (var s in Enum.GetValues<PdfStyle>())
        {
            data.Add(s, PaperFormat.A4);
            data.Add(s, PaperFormat.Ticket80);
        }
        return data;
    }

    [Theory]
    [MemberData(nameof(EveryDesign))]
    public void Every_design_renders_both_documents(PdfStyle style, PaperFormat paper)
    {
        // The digital signature is switched on for two styles only, so both signed and unsigned
        // layouts are rendered.
        var design = Design(style, paper) with { DigitalSignature = style is PdfStyle.Gala or PdfStyle.Menta };
        Assert.Equal(1, PdfText.Read(ClinicalPdf.Render(Rx(), "https://verifica.example", design)).Pages);
        Assert.Equal(1, PdfText.Read(ClinicalPdf.Render(Leave(), "https://verifica.example", design)).Pages);
    }

    [Fact]
    public void Png_pages_and_design_thumbnails_come_at_the_paper_size()
    {
        // At 72 ppp, RenderImages gives one PNG per page, sized in points.
        var page = Assert.Single(ClinicalPdf.RenderImages(Leave(), null, Design(PdfStyle.Gala, PaperFormat.A4), 72));
        Assert.True(PdfText.IsPng(page));
        var (w, h) = PdfText.PngSize(page);
        Assert.InRange(w, 595, 596);   // A4 a 72 ppp: un píxel por punto
        Assert.InRange(h, 842, 842);

        // For a prescription, Auto resolves to A5 here, as PaperFor(true) does below.
        var thumb = ClinicalPdf.RenderPreviewPng(Design(PdfStyle.Menta, PaperFormat.Auto), prescription: true);
        Assert.True(PdfText.IsPng(thumb));
        var (tw, th) = PdfText.PngSize(thumb);
        Assert.InRange(tw, 419, 420);   // la receta sale en A5
        Assert.InRange(th, 595, 596);
    }

    [Fact]
    public void Signature_rect_is_the_bottom_right_box_or_the_whole_ticket_width()
    {
        var a4 = ClinicalPdf.SignatureRect(false, Design(PdfStyle.Clasico, PaperFormat.Auto));
        // The rectangle is [left, bottom, right, top] in points, compared to two decimals: 170
        // wide and 62 high.
        Assert.Equal(170f, a4[2] - a4[0], 2);
        Assert.Equal(62f, a4[3] - a4[1], 2);
        // On a 595-point-wide A4 page, the box lies in the right half and above the bottom edge.
        Assert.True(a4[0] > 595 / 2f && a4[2] < 595 && a4[1] > 0);

        var ticket = ClinicalPdf.SignatureRect(true, Design(PdfStyle.Clasico, PaperFormat.Ticket80));
        // 80 mm is about 226.8 pt, so the box spans the ticket between 10-point margins, still 62
        // high.
        Assert.Equal(new[] { 10f, 10f, 217f, 72f }, ticket);
    }

    [Fact]
    public void Paper_auto_means_A5_for_a_prescription_and_A4_for_a_certificate()
    {
        Assert.Equal(PaperFormat.A5, ClinicalPdf.PaperFor(true));
        Assert.Equal(PaperFormat.A4, ClinicalPdf.PaperFor(false));
        // An explicit paper overrides the per-document default.
        Assert.Equal(PaperFormat.Ticket58, ClinicalPdf.PaperFor(false, PdfDesign.Default with { Paper = PaperFormat.Ticket58 }));
    }

    [Fact]
    public void Accent_comes_from_the_chosen_colour_then_the_logo_then_the_style_always_readable()
    {
        var yellow = ClinicalPdf.AccentFor(PdfDesign.Default with { AccentHex = "ff0" });
        // 4.5:1 is the WCAG AA contrast threshold for normal text.
        Assert.True(ContrastOnWhite(yellow) >= 4.5);
        Assert.Equal(yellow.Substring(1, 2), yellow.Substring(3, 2));   // sigue siendo amarillo, más oscuro

        var logo = Logo(new SKColor(0xC0, 0x39, 0x2B));
        // With no chosen colour, the logo's colour comes before the style's own accent.
        Assert.Equal("#C0392B", ClinicalPdf.AccentFor(PdfDesign.Default with { Logo = logo }));
        Assert.Equal("#1F4E79", ClinicalPdf.AccentFor(PdfDesign.Default));
    }

    [Fact]
    public void Logo_is_decoded_with_its_dominant_colour_or_refused()
    {
        var red = LogoImage.From(Logo(new SKColor(0xC0, 0x39, 0x2B)))!;
        // The decoded size matches the 300×120 surface drawn by Logo.
        Assert.Equal((300, 120), (red.Width, red.Height));
        Assert.Equal("#C0392B", red.Dominant);
        Assert.False(red.NeedsDarkBackdrop);
        Assert.True(PdfText.IsPng(red.Faded) && PdfText.IsPng(red.Gray));

        var white = LogoImage.From(Logo(SKColors.White))!;
        // A white logo has no dominant colour and is flagged to be drawn on a dark backdrop.
        Assert.True(white.NeedsDarkBackdrop);
        Assert.Null(white.Dominant);

        // Bytes that are not an image give null rather than an exception, and an empty logo is not
        // usable.
        Assert.Null(LogoImage.From([1, 2, 3]));
        Assert.False(ClinicalPdf.IsUsableLogo([]));
    }

    [Theory]
    [InlineData("#abc", "#AABBCC")]
    [InlineData("1f4e79", "#1F4E79")]
    [InlineData("#12345", null)]
    [InlineData("azul", null)]
    public void Colours_are_read_as_six_digit_hex(string text, string? expected)
        => Assert.Equal(expected, PdfColor.Normalize(text));

    [Fact]
    public void Verification_ids_are_two_groups_of_five_and_point_to_v()
    {
        var id = VerificationIds.New();
        // The alphabet is digits and capitals without I, L, O and U, as in Crockford base32.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{5}-[0-9A-HJKMNP-TV-Z]{5}$", id);
        Assert.NotEqual(id, VerificationIds.New());
        // The trailing slash on the base URL is not doubled.
        Assert.Equal("https://verifica.example/v/" + id, VerificationIds.Url("https://verifica.example/", id));
    }

    [Fact]
    public void Sick_leave_counts_the_first_and_the_last_day()
        => Assert.Equal(3, Leave().Days);

    /// <summary>
    /// WCAG contrast of a "#RRGGBB" colour against white: (1 + 0.05) / (L + 0.05), where L is the
    /// colour's relative luminance.
    /// </summary>
    private static double ContrastOnWhite(string hex)
    {
        // Converts an sRGB channel to linear light, using the WCAG 2.x 0.03928 threshold.
        static double Lin(int v) { var c = v / 255.0; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        int r = Convert.ToInt32(hex[1..3], 16), g = Convert.ToInt32(hex[3..5], 16), b = Convert.ToInt32(hex[5..7], 16);
        return 1.05 / (0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b) + 0.05);
    }

    /// <summary>Un logo de prueba: un círculo y una barra del color dado sobre fondo transparente.</summary>
    private static byte[] Logo(SKColor c)
    {
        using var surface = SKSurface.Create(new SKImageInfo(300, 120));
        surface.Canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { Color = c, IsAntialias = true };
        surface.Canvas.DrawCircle(60, 60, 56, paint);
        // The circle nearly fills the 120-pixel height and the bar is 50×40; on the transparent
        // background these are the only opaque pixels, so their colour is the dominant one.
        surface.Canvas.DrawRect(120, 40, 170, 40, paint);
        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
