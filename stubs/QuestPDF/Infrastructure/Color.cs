// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using System.Globalization;
using SkiaSharp;

namespace QuestPDF.Infrastructure;

/// <summary>An ARGB colour, written by callers as "#RGB", "#RRGGBB" or "#AARRGGBB".</summary>
public readonly struct Color(uint argb)
{
    /// <summary>The colour as 0xAARRGGBB.</summary>
    public uint Hex { get; } = argb;

    internal SKColor Sk => new(Hex);

    public static implicit operator Color(string hex)
    {
        var s = hex.TrimStart('#');
        if (s.Length == 3) s = string.Concat(s.Select(ch => new string(ch, 2)));
        if (s.Length == 6) s = "FF" + s;
        // A four-digit "#ARGB" string throws here, whereas QuestPDF accepts it.
        if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            throw new ArgumentException($"Color no válido: '{hex}'.", nameof(hex));
        return new Color(v);
    }

    public override string ToString() => "#" + Hex.ToString("X8", CultureInfo.InvariantCulture);
}
