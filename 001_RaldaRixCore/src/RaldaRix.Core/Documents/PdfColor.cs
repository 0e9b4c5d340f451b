using System.Globalization;

namespace RaldaRix.Core.Documents;

/// <summary>Aritmética de colores hex (#RRGGBB): lectura, contraste WCAG, mezcla y giro de tono.</summary>
public static class PdfColor
{
    /// <summary>Lee <c>#RGB</c> o <c>#RRGGBB</c> (con o sin #) y lo devuelve como <c>#RRGGBB</c> en mayúsculas.</summary>
    public static bool TryParse(string? text, out string? hex)
    {
        hex = null;
        var s = (text ?? "").Trim().TrimStart('#');
        if (s.Length == 3) s = string.Concat(s.Select(ch => $"{ch}{ch}"));
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) return false;
        hex = "#" + s.ToUpperInvariant();
        return true;
    }

    /// <summary>El color como <c>#RRGGBB</c>, o null si no es un color.</summary>
    public static string? Normalize(string? text) => TryParse(text, out var hex) ? hex : null;

    /// <summary>
    /// Oscurece el color (hacia el negro, sin cambiar el tono) hasta que su contraste con el
    /// blanco llegue a <paramref name="ratio"/> (4,5 = WCAG AA para texto).
    /// </summary>
    public static string EnsureContrast(string hex, double ratio)
    {
        var c = Normalize(hex) ?? "#000000";
        for (var t = 0.0; t <= 1.0; t += 0.02)
        {
            var m = Mix(c, "#000000", t);
            if (1.05 / (Luminance(m) + 0.05) >= ratio) return m;
        }
        return "#000000";
    }

    /// <summary>Mezcla: <paramref name="t"/> = 0 da <paramref name="a"/>, 1 da <paramref name="b"/>.</summary>
    public static string Mix(string a, string b, double t)
    {
        var (r1, g1, b1) = Rgb(a);
        var (r2, g2, b2) = Rgb(b);
        t = Math.Clamp(t, 0, 1);
        return Hex(r1 + (r2 - r1) * t, g1 + (g2 - g1) * t, b1 + (b2 - b1) * t);
    }

    /// <summary>
    /// Gira el tono <paramref name="hueDeg"/> grados (misma saturación y luminosidad) y lo
    /// aclara hacia el blanco en <paramref name="amount"/> (0..1).
    /// </summary>
    public static string Shift(string hex, double hueDeg, double amount)
    {
        var (h, s, l) = Hsl(hex);
        var rotated = FromHsl(((h + hueDeg) % 360 + 360) % 360, s, l);
        return Mix(rotated, "#FFFFFF", amount);
    }

    /// <summary>
    /// Hacia dónde gira el tono un color de la familia: +1 (sentido del arcoíris) o −1, el lado
    /// que no lo lleva al amarillo-verdoso apagado.
    /// </summary>
    public static int ShiftDirection(string hex)
    {
        var (h, _, _) = Hsl(hex);
        return h is >= 30 and < 180 ? -1 : 1;
    }

    /// <summary>Luminancia relativa WCAG (0 = negro, 1 = blanco).</summary>
    internal static double Luminance(string hex)
    {
        var (r, g, b) = Rgb(hex);
        static double Lin(double v) { v /= 255; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
    }

    internal static (double R, double G, double B) Rgb(string hex)
    {
        var s = Normalize(hex) ?? "#000000";
        int v = int.Parse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ((v >> 16) & 255, (v >> 8) & 255, v & 255);
    }

    internal static string Hex(double r, double g, double b)
    {
        static int B(double v) => (int)Math.Round(Math.Clamp(v, 0, 255));
        return $"#{B(r):X2}{B(g):X2}{B(b):X2}";
    }

    static (double H, double S, double L) Hsl(string hex)
    {
        var (r, g, b) = Rgb(hex);
        r /= 255; g /= 255; b /= 255;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), l = (max + min) / 2, d = max - min;
        if (d == 0) return (0, 0, l);
        var s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        var h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        return (h * 60, s, l);
    }

    static string FromHsl(double h, double s, double l)
    {
        double c = (1 - Math.Abs(2 * l - 1)) * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = l - c / 2;
        var (r, g, b) = h < 60 ? (c, x, 0.0) : h < 120 ? (x, c, 0.0) : h < 180 ? (0.0, c, x)
            : h < 240 ? (0.0, x, c) : h < 300 ? (x, 0.0, c) : (c, 0.0, x);
        return Hex((r + m) * 255, (g + m) * 255, (b + m) * 255);
    }
}
