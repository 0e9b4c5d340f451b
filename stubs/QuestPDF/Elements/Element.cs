// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>How an element fits the space offered: not at all, in part (the rest goes on the next page), whole, or it takes nothing.</summary>
internal enum Fit { Wrap, Partial, Full, Empty }

/// <summary>The answer of <see cref="Element.Measure"/>: the fit and the size taken.</summary>
internal readonly record struct Plan(Fit Kind, float W, float H)
{
    internal static Plan Wrap => new(Fit.Wrap, 0, 0);
    internal static Plan Empty => new(Fit.Empty, 0, 0);
    internal static Plan Full(float w, float h) => new(Fit.Full, w, h);
    internal static Plan Partial(float w, float h) => new(Fit.Partial, w, h);
    internal bool Wraps => Kind == Fit.Wrap;
    internal bool Done => Kind is Fit.Full or Fit.Empty;
}

/// <summary>What elements share while a page is laid out and drawn.</summary>
internal sealed class Ctx
{
    internal SKCanvas Canvas = null!;
    internal int Page;
    internal int TotalPages;
    internal TextStyle Style = TextStyle.Default;
}

/// <summary>
/// A node of the layout tree, in two passes: <see cref="Measure"/> says what fits in the space offered
/// (and changes nothing); <see cref="Draw"/> draws at the canvas origin what fits in the space given
/// and moves its paging state on. An element drawn to its end resets itself, so it can repeat
/// (headers and footers on every page).
/// </summary>
internal abstract class Element
{
    /// <summary>A height or width with no limit.</summary>
    internal const float Huge = 1e6f;
    internal const float Eps = 0.01f;

    internal abstract Plan Measure(Size space, Ctx c);
    internal abstract void Draw(Size space, Ctx c);

    /// <summary>Draws <paramref name="e"/> moved by (x, y).</summary>
    internal static void DrawAt(Element e, float x, float y, Size space, Ctx c)
    {
        c.Canvas.Save();
        c.Canvas.Translate(x, y);
        e.Draw(space, c);
        c.Canvas.Restore();
    }
}

/// <summary>A slot with at most one child; the base of every wrapper.</summary>
internal class Container : Element, IContainer
{
    internal Element? Child;

    internal T Set<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }

    internal override Plan Measure(Size space, Ctx c) => Child?.Measure(space, c) ?? Plan.Empty;
    internal override void Draw(Size space, Ctx c) => Child?.Draw(space, c);
}
