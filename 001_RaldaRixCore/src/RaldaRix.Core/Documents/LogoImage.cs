using System.Runtime.InteropServices;
using SkiaSharp;

namespace RaldaRix.Core.Documents;

/// <summary>
/// Logo del establecimiento listo para el PDF: decodificado y acotado en tamaño, con sus
/// variantes en gris y atenuadas (marca de agua), su color dominante y si necesita fondo oscuro.
/// </summary>
public sealed class LogoImage
{
    const int MaxSide = 1200;        // px: de sobra para 58 pt a 300 ppp
    const double FadedAlpha = 0.08;  // opacidad de la marca de agua

    LogoImage(int width, int height, byte[] png, byte[] gray, byte[] faded, byte[] fadedGray, bool dark, string? dominant)
        => (Width, Height, Png, Gray, Faded, FadedGray, NeedsDarkBackdrop, Dominant) = (width, height, png, gray, faded, fadedGray, dark, dominant);

    public int Width { get; }
    public int Height { get; }
    /// <summary>Ancho / alto.</summary>
    public double Aspect => (double)Width / Height;
    public byte[] Png { get; }
    public byte[] Gray { get; }
    public byte[] Faded { get; }
    public byte[] FadedGray { get; }
    /// <summary>Logo claro sobre transparente (p. ej. blanco): solo se ve sobre un fondo oscuro.</summary>
    public bool NeedsDarkBackdrop { get; }
    /// <summary>Color dominante con saturación (#RRGGBB), o null si el logo es gris o negro.</summary>
    public string? Dominant { get; }

    /// <summary>El logo procesado, o null si los bytes no son una imagen usable (o está vacía).</summary>
    public static LogoImage? From(byte[]? bytes)
    {
        if (bytes is not { Length: > 0 }) return null;
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null) return null; // no es una imagen
        using var decoded = SKBitmap.Decode(codec);
        if (decoded is null || decoded.Width < 4 || decoded.Height < 4) return null;

        var scale = Math.Min(1.0, (double)MaxSide / Math.Max(decoded.Width, decoded.Height));
        int w = Math.Max(1, (int)Math.Round(decoded.Width * scale)), h = Math.Max(1, (int)Math.Round(decoded.Height * scale));
        var info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bmp = new SKBitmap(info);
        if (!decoded.ScalePixels(bmp, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None))) return null;
        var px = bmp.GetPixelSpan().ToArray();

        int opaque = 0, clear = 0;
        double lum = 0;
        var buckets = new (int N, double R, double G, double B)[12];
        for (var i = 0; i < px.Length; i += 4)
        {
            byte r = px[i], g = px[i + 1], b = px[i + 2], a = px[i + 3];
            if (a < 200) clear++;
            if (a < 24) continue;
            opaque++;
            lum += (0.299 * r + 0.587 * g + 0.114 * b) / 255;
            int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            if (max < 40 || max - min < 0.25 * max || (max > 240 && min > 200)) continue; // gris, negro o casi blanco
            var hue = Hue(r, g, b, max, min);
            ref var k = ref buckets[(int)(hue / 30) % 12];
            k = (k.N + 1, k.R + r, k.G + g, k.B + b);
        }
        if (opaque == 0) return null; // totalmente transparente

        var best = buckets.MaxBy(k => k.N);
        string? dominant = best.N >= opaque * 0.03 ? PdfColor.Hex(best.R / best.N, best.G / best.N, best.B / best.N) : null;
        var dark = clear > px.Length / 4 * 0.1 && lum / opaque > 0.85;

        var gray = (byte[])px.Clone();
        for (var i = 0; i < gray.Length; i += 4)
            gray[i] = gray[i + 1] = gray[i + 2] = (byte)Math.Round(0.299 * px[i] + 0.587 * px[i + 1] + 0.114 * px[i + 2]);
        return new LogoImage(w, h, Encode(px, info), Encode(gray, info), Encode(Fade(px), info), Encode(Fade(gray), info), dark, dominant);
    }

    static double Hue(int r, int g, int b, int max, int min)
    {
        double d = max - min;
        var h = max == r ? (g - b) / d : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        return (h * 60 + 360) % 360;
    }

    static byte[] Fade(byte[] px)
    {
        var f = (byte[])px.Clone();
        for (var i = 3; i < f.Length; i += 4) f[i] = (byte)Math.Round(f[i] * FadedAlpha);
        return f;
    }

    static byte[] Encode(byte[] px, SKImageInfo info)
    {
        using var bmp = new SKBitmap(info);
        Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
