namespace RaldaRix.Core.Documents;

/// <summary>
/// Paleta de un documento derivada de un solo acento: tonos oscuros para títulos, tintes
/// claros para fondos y filetes, grises de texto. En monocromo todo pasa a grises de la
/// misma luminosidad (impresoras en blanco y negro, tickets térmicos).
/// </summary>
public sealed class PdfPalette
{
    const string White = "#FFFFFF", Black = "#000000";

    public PdfPalette(string accentHex, bool mono)
    {
        Mono = mono;
        var a = PdfColor.Normalize(accentHex) ?? "#1F4E79";
        Accent = C(a);
        Shift = C(PdfColor.Shift(a, PdfColor.ShiftDirection(a) * 32, 0.08));
        Dark = C(PdfColor.Mix(a, Black, 0.3));
        Deep = C(PdfColor.Mix(a, Black, 0.5));
        Gold = C("#A07A2C");
        Ink = C(PdfColor.Mix("#1E293B", a, 0.08));
        Body = C("#374151");
        Muted = C("#6B7280");
        Line = C(PdfColor.Mix(a, White, 0.72));
        Hair = C(PdfColor.Mix(a, White, 0.84));
        Soft = C(PdfColor.Mix(a, White, 0.94));
        Tint = C(PdfColor.Mix(a, White, 0.86));
    }

    public bool Mono { get; }
    /// <summary>Acento (contraste AA sobre blanco).</summary>
    public string Accent { get; }
    /// <summary>Segundo tono de la familia (el acento con el tono girado) para degradados.</summary>
    public string Shift { get; }
    public string Dark { get; }
    public string Deep { get; }
    /// <summary>Dorado de filetes y etiquetas (diseños elegantes).</summary>
    public string Gold { get; }
    /// <summary>Tinta de los datos.</summary>
    public string Ink { get; }
    /// <summary>Texto corrido.</summary>
    public string Body { get; }
    /// <summary>Etiquetas y notas.</summary>
    public string Muted { get; }
    /// <summary>Bordes.</summary>
    public string Line { get; }
    /// <summary>Filetes finos.</summary>
    public string Hair { get; }
    /// <summary>Fondo muy claro.</summary>
    public string Soft { get; }
    /// <summary>Tinte claro del acento.</summary>
    public string Tint { get; }

    /// <summary>Un color fijo del diseño: tal cual, o su gris en monocromo.</summary>
    public string C(string hex)
    {
        var h = PdfColor.Normalize(hex) ?? hex;
        if (!Mono) return h;
        var (r, g, b) = PdfColor.Rgb(h);
        var y = 0.299 * r + 0.587 * g + 0.114 * b;
        return PdfColor.Hex(y, y, y);
    }

    /// <summary>El acento aclarado hacia el blanco en <paramref name="amount"/> (0..1).</summary>
    public string Light(double amount) => PdfColor.Mix(Accent, White, amount);
}
