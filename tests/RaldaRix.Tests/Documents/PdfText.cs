using UglyToad.PdfPig;

namespace RaldaRix.Tests.Documents;

/// <summary>Lee de vuelta un PDF con PdfPig: el texto de sus páginas sin espacios (el espaciado de letras parte las palabras).</summary>
internal static class PdfText
{
    public static (int Pages, string Text) Read(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // Page texts are joined without a separator, and Squash then drops whitespace so
        // letter-spaced words still compare equal.
        var text = string.Concat(doc.GetPages().Select(p => p.Text));
        return (doc.NumberOfPages, Squash(text));
    }

    public static string Squash(string s) => string.Concat(s.Where(ch => !char.IsWhiteSpace(ch)));

    /// <summary>
    /// Only the first four of the eight signature bytes are looked at. PngSize reads big-endian
    /// width and height from bytes 16–23, after the signature and the IHDR length and type.
    /// </summary>
    public static bool IsPng(byte[] b) => b.Length > 8 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G';

    /// <summary>Ancho y alto de un PNG (cabecera IHDR).</summary>
    public static (int W, int H) PngSize(byte[] b)
        => ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
}
