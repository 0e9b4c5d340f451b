// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Elements;

/// <summary>
/// Scaling shared by images and SVG: by default the full width offered (height from the aspect
/// ratio), or with <see cref="FitArea"/> the largest size inside the space, centred.
/// </summary>
internal abstract class Picture : Element
{
    internal bool FitArea;

    /// <summary>The natural size in points.</summary>
    protected abstract SKSize Natural { get; }

    protected SKRect Place(Size space)
    {
        var n = Natural;
        if (n.Width <= 0 || n.Height <= 0) return SKRect.Empty;
        bool freeW = space.Width >= Huge / 2, freeH = space.Height >= Huge / 2;
        float scale = FitArea || freeW
            ? Math.Min(freeW ? float.MaxValue : space.Width / n.Width, freeH ? float.MaxValue : space.Height / n.Height)
            : space.Width / n.Width;
        if (scale == float.MaxValue) scale = 1;
        float w = n.Width * scale, h = n.Height * scale;
        if (!FitArea) return SKRect.Create(0, 0, w, h);
        return SKRect.Create(freeW ? 0 : (space.Width - w) / 2, freeH ? 0 : (space.Height - h) / 2, w, h);
    }

    internal override Plan Measure(Size space, Ctx c)
    {
        var r = Place(space);
        return r.Height > space.Height + Eps ? Plan.Wrap : Plan.Full(r.Width, r.Height);
    }
}

/// <summary>An encoded image (PNG, JPEG).</summary>
internal sealed class Image(byte[] data) : Picture
{
    SKImage? image;
    SKImage Decoded => image ??= SKImage.FromEncodedData(data) ?? throw new ArgumentException("Imagen no válida.");

    protected override SKSize Natural => new(Decoded.Width, Decoded.Height);

    internal override void Draw(Size space, Ctx c)
    {
        var r = Place(space);
        using var paint = new SKPaint { IsAntialias = true };
        c.Canvas.DrawImage(Decoded, r, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
    }
}

/// <summary>An SVG drawn through Svg.Skia; the markup may be made at draw time for the size given. <see cref="Opacity"/> fades it.</summary>
internal sealed class Svg(string? markup, Func<Size, string>? make) : Picture
{
    internal float Opacity = 1;
    SKSvg? svg;

    static SKSvg Load(string markup) => SKSvg.CreateFromSvg(markup);

    protected override SKSize Natural => (svg ??= Load(markup!)).Picture?.CullRect.Size ?? SKSize.Empty;

    internal override Plan Measure(Size space, Ctx c) => make is null
        ? base.Measure(space, c)
        : Plan.Full(space.Width >= Huge / 2 ? 0 : space.Width, space.Height >= Huge / 2 ? 0 : space.Height);

    internal override void Draw(Size space, Ctx c)
    {
        if (make is null) { Paint(c.Canvas, (svg ??= Load(markup!)).Picture, Place(space)); return; }
        using var drawn = Load(make(space));
        Paint(c.Canvas, drawn.Picture, SKRect.Create(0, 0, space.Width, space.Height));
    }

    void Paint(SKCanvas canvas, SKPicture? picture, SKRect target)
    {
        if (picture is null || target.IsEmpty) return;
        var cull = picture.CullRect;
        if (cull.Width <= 0 || cull.Height <= 0) return;
        var matrix = SKMatrix.CreateScale(target.Width / cull.Width, target.Height / cull.Height)
            .PostConcat(SKMatrix.CreateTranslation(target.Left, target.Top));
        matrix = SKMatrix.CreateTranslation(-cull.Left, -cull.Top).PostConcat(matrix);
        if (Opacity < 1)
        {
            using var fade = new SKPaint { Color = SKColors.Black.WithAlpha((byte)(Opacity * 255)) };
            canvas.SaveLayer(target, fade);
            canvas.DrawPicture(picture, in matrix);
            canvas.Restore();
        }
        else canvas.DrawPicture(picture, in matrix);
    }
}

/// <summary>A horizontal line across the width given, in one colour or a gradient.</summary>
internal sealed class Line(float thickness) : Element
{
    internal Color Color = "#000000";
    internal Color[]? Gradient;

    internal override Plan Measure(Size space, Ctx c) => thickness > space.Height + Eps
        ? Plan.Wrap
        : Plan.Full(space.Width >= Huge / 2 ? 0 : space.Width, thickness);

    internal override void Draw(Size space, Ctx c)
    {
        var rect = new SKRect(0, 0, space.Width, thickness);
        using var paint = new SKPaint { IsAntialias = true, Color = Color.Sk };
        if (Gradient is { Length: > 0 }) paint.Shader = Box.GradientShader(rect, 0, Gradient);
        c.Canvas.DrawRect(rect, paint);
    }
}
