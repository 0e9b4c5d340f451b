// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>Space kept free around the child.</summary>
internal sealed class Padding(float left, float top, float right, float bottom) : Container
{
    Size Inner(Size s) => new(Math.Max(0, s.Width - left - right), Math.Max(0, s.Height - top - bottom));

    internal override Plan Measure(Size space, Ctx c)
    {
        var p = base.Measure(Inner(space), c);
        // Padding takes its space even around an empty child (e.g. a signature line: PaddingTop + BorderTop).
        if (p.Kind == Fit.Empty && left + top + right + bottom > 0)
            p = top + bottom > space.Height + Eps ? Plan.Wrap : Plan.Full(0, 0);
        return p.Wraps ? p : p with { W = p.W + left + right, H = p.H + top + bottom };
    }

    internal override void Draw(Size space, Ctx c)
    {
        if (Child is not null) DrawAt(Child, left, top, Inner(space), c);
    }
}

/// <summary>Width, Height, MinHeight, MaxHeight. A fixed height whose content does not fit draws it whole (overflowing) instead of failing.</summary>
internal sealed class Constrained : Container
{
    internal float? MinW, MaxW, MinH, MaxH;

    Size Inner(Size s) => new(Math.Min(s.Width, MaxW ?? s.Width), Math.Min(s.Height, MaxH ?? s.Height));
    bool FixedHeight => MinH is not null && MinH == MaxH;

    internal override Plan Measure(Size space, Ctx c)
    {
        if (MinH > space.Height + Eps) return Plan.Wrap;
        var p = base.Measure(Inner(space), c);
        // When MinH equals MaxH, a child that wraps or fits only in part is reported as placed
        // whole with height 0, which the next lines raise to MinH. QuestPDF instead lets such
        // content end the layout with a DocumentLayoutException.
        if (FixedHeight && p.Kind != Fit.Full) p = Plan.Full(p.W, 0);
        if (p.Wraps || (p.Kind == Fit.Empty && MinW is null && MinH is null)) return p;
        float w = Math.Max(p.W, MinW ?? 0), h = Math.Max(p.H, MinH ?? 0);
        return new(p.Kind == Fit.Empty ? Fit.Full : p.Kind, Math.Min(w, MaxW ?? w), Math.Min(h, MaxH ?? h));
    }

    internal override void Draw(Size space, Ctx c)
    {
        if (Child is null) return;
        var inner = Inner(space);
        var p = Child.Measure(inner, c);
        // The child is measured again with unlimited height and given that height, so it draws to
        // its end past the fixed box in one go rather than keeping a part for the next page.
        if (FixedHeight && p.Kind is Fit.Wrap or Fit.Partial)
            inner = new(inner.Width, Math.Max(inner.Height, Child.Measure(new Size(inner.Width, Huge), c).H));
        Child.Draw(inner, c);
    }
}

/// <summary>Places the child, at its own size, left/centre/right and top/middle/bottom in the space.</summary>
internal sealed class Align : Container
{
    internal float? X, Y;

    internal override void Draw(Size space, Ctx c)
    {
        if (Child is null) return;
        var p = Child.Measure(space, c);
        if (p.Wraps) return;
        float w = X is null ? space.Width : p.W, h = Y is null ? space.Height : p.H;
        DrawAt(Child, (space.Width - w) * (X ?? 0), (space.Height - h) * (Y ?? 0), new Size(w, h), c);
    }
}

/// <summary>Takes the whole height offered.</summary>
internal sealed class ExtendVertical : Container
{
    internal override Plan Measure(Size space, Ctx c)
    {
        var p = base.Measure(space, c);
        if (p.Wraps || space.Height >= Huge / 2) return p;
        return new(p.Kind == Fit.Empty ? Fit.Full : p.Kind, p.W, space.Height);
    }
}

/// <summary>Takes no space; the child is drawn at its natural size from the origin.</summary>
internal sealed class Unconstrained : Container
{
    internal override Plan Measure(Size space, Ctx c) => Plan.Full(0, 0);

    internal override void Draw(Size space, Ctx c)
    {
        var p = base.Measure(new Size(Huge, Huge), c);
        base.Draw(new Size(p.W, p.H), c);
    }
}

/// <summary>Moves, rotates (degrees, clockwise) or turns left the drawing of the child.</summary>
internal sealed class Transform(float dx, float dy, float degrees, bool left = false) : Container
{
    internal override Plan Measure(Size space, Ctx c)
    {
        if (!left) return base.Measure(space, c);
        var p = base.Measure(new Size(space.Height, space.Width), c);
        return p with { W = p.H, H = p.W };
    }

    internal override void Draw(Size space, Ctx c)
    {
        c.Canvas.Save();
        c.Canvas.Translate(dx, dy);
        if (left)
        {
            c.Canvas.Translate(0, space.Height);
            c.Canvas.RotateDegrees(-90);
            space = new Size(space.Height, space.Width);
        }
        else if (degrees != 0) c.Canvas.RotateDegrees(degrees);
        base.Draw(space, c);
        c.Canvas.Restore();
    }
}

/// <summary>Shrinks the child (never enlarges it) until it fits whole.</summary>
internal sealed class ScaleToFit : Container
{
    float Scale(Size space, Ctx c)
    {
        if (base.Measure(space, c).Done) return 1;
        float lo = 0.05f, hi = 1;
        for (var i = 0; i < 12; i++)
        {
            var mid = (lo + hi) / 2;
            if (base.Measure(new Size(space.Width / mid, space.Height / mid), c).Done) lo = mid; else hi = mid;
        }
        return lo;
    }

    internal override Plan Measure(Size space, Ctx c)
    {
        var s = Scale(space, c);
        var p = base.Measure(new Size(space.Width / s, space.Height / s), c);
        return p.Wraps ? p : p with { W = p.W * s, H = p.H * s };
    }

    internal override void Draw(Size space, Ctx c)
    {
        var s = Scale(space, c);
        c.Canvas.Save();
        c.Canvas.Scale(s);
        base.Draw(new Size(space.Width / s, space.Height / s), c);
        c.Canvas.Restore();
    }
}

/// <summary>ShowOnce, SkipOnce, ShowEntire and EnsureSpace: rules on where the child may go.</summary>
internal sealed class Paging : Container
{
    internal enum Rule { ShowOnce, SkipOnce, ShowEntire, EnsureSpace }
    internal Rule Kind;
    internal float MinSpace;
    bool flag; // ShowOnce: already drawn whole; SkipOnce: already skipped once

    internal override Plan Measure(Size space, Ctx c)
    {
        if ((Kind == Rule.ShowOnce && flag) || (Kind == Rule.SkipOnce && !flag)) return Plan.Empty;
        var p = base.Measure(space, c);
        if (p.Kind == Fit.Partial && (Kind == Rule.ShowEntire || (Kind == Rule.EnsureSpace && space.Height < MinSpace)))
            return Plan.Wrap;
        return p;
    }

    internal override void Draw(Size space, Ctx c)
    {
        if (Kind == Rule.SkipOnce && !flag) { flag = true; return; }
        if (Kind == Rule.ShowOnce && flag) return;
        var done = base.Measure(space, c).Done;
        base.Draw(space, c);
        if (Kind == Rule.ShowOnce && done) flag = true;
    }
}

/// <summary>Background (colour or linear gradient), borders and rounded corners of one box; the child is clipped to the rounded box.</summary>
internal sealed class Box : Container
{
    internal Color? Fill;
    internal float GradientAngle;
    internal Color[]? Gradient;
    internal float Left, Top, Right, Bottom;
    internal Color Stroke = "#000000";
    internal float Radius;

    internal override void Draw(Size space, Ctx c)
    {
        var canvas = c.Canvas;
        var rect = new SKRect(0, 0, space.Width, space.Height);
        using (var paint = new SKPaint { IsAntialias = Radius > 0, Style = SKPaintStyle.Fill })
        {
            if (Gradient is { Length: > 0 }) paint.Shader = GradientShader(rect, GradientAngle, Gradient);
            else if (Fill is { } f) paint.Color = f.Sk;
            else paint.Color = SKColors.Transparent;
            if (paint.Shader is not null || paint.Color.Alpha > 0)
            {
                if (Radius > 0) canvas.DrawRoundRect(rect, Radius, Radius, paint);
                else canvas.DrawRect(rect, paint);
            }
        }
        canvas.Save();
        if (Radius > 0) canvas.ClipRoundRect(new SKRoundRect(rect, Radius, Radius), antialias: true);
        base.Draw(space, c);
        canvas.Restore();
        DrawBorder(canvas, rect);
    }

    void DrawBorder(SKCanvas canvas, SKRect rect)
    {
        if (Left + Top + Right + Bottom <= 0) return;
        using var paint = new SKPaint { IsAntialias = true, Color = Stroke.Sk };
        if (Left == Top && Top == Right && Right == Bottom)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = Left;
            var r = SKRect.Inflate(rect, -Left / 2, -Left / 2);
            var radius = Math.Max(0, Radius - Left / 2);
            if (Radius > 0) canvas.DrawRoundRect(r, radius, radius, paint);
            else canvas.DrawRect(r, paint);
            return;
        }
        if (Top > 0) canvas.DrawRect(new SKRect(0, 0, rect.Right, Top), paint);
        if (Bottom > 0) canvas.DrawRect(new SKRect(0, rect.Bottom - Bottom, rect.Right, rect.Bottom), paint);
        if (Left > 0) canvas.DrawRect(new SKRect(0, 0, Left, rect.Bottom), paint);
        if (Right > 0) canvas.DrawRect(new SKRect(rect.Right - Right, 0, rect.Right, rect.Bottom), paint);
    }

    /// <summary>A linear gradient across <paramref name="rect"/>: 0° runs left to right, 90° top to bottom.</summary>
    internal static SKShader GradientShader(SKRect rect, float degrees, Color[] colors)
    {
        if (colors.Length == 1) colors = [colors[0], colors[0]];
        var a = degrees * MathF.PI / 180;
        float dx = MathF.Cos(a), dy = MathF.Sin(a);
        var half = (Math.Abs(rect.Width * dx) + Math.Abs(rect.Height * dy)) / 2;
        var mid = new SKPoint(rect.MidX, rect.MidY);
        return SKShader.CreateLinearGradient(
            new SKPoint(mid.X - dx * half, mid.Y - dy * half), new SKPoint(mid.X + dx * half, mid.Y + dy * half),
            colors.Select(k => k.Sk).ToArray(), null, SKShaderTileMode.Clamp);
    }
}
