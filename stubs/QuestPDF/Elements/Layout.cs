// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Items stacked top to bottom; an item that does not fit whole continues on the next page.</summary>
internal sealed class Column : Element
{
    internal readonly List<Container> Items = [];
    internal float Spacing;
    int next; // first item not yet drawn whole

    internal override Plan Measure(Size space, Ctx c)
    {
        float used = 0, width = 0;
        var placed = false;
        for (var i = next; i < Items.Count; i++)
        {
            var gap = placed ? Spacing : 0;
            var p = Items[i].Measure(new Size(space.Width, Math.Max(0, space.Height - used - gap)), c);
            if (p.Kind == Fit.Empty) continue;
            if (p.Wraps) return placed ? Plan.Partial(width, used) : Plan.Wrap;
            used += gap + p.H;
            width = Math.Max(width, p.W);
            placed = true;
            if (p.Kind == Fit.Partial) return Plan.Partial(width, used);
        }
        return placed ? Plan.Full(width, used) : Plan.Empty;
    }

    internal override void Draw(Size space, Ctx c)
    {
        float used = 0;
        var placed = false;
        for (var i = next; i < Items.Count; i++)
        {
            var gap = placed ? Spacing : 0;
            var avail = new Size(space.Width, Math.Max(0, space.Height - used - gap));
            var p = Items[i].Measure(avail, c);
            if (p.Wraps) break;
            if (p.Kind == Fit.Empty) { Items[i].Draw(new Size(space.Width, 0), c); next = i + 1; continue; }
            DrawAt(Items[i], 0, used + gap, new Size(space.Width, p.H), c);
            used += gap + p.H;
            placed = true;
            if (p.Kind == Fit.Partial) break;
            next = i + 1;
        }
        if (next >= Items.Count) next = 0;
    }
}

/// <summary>Items side by side: constant widths, auto (natural) widths, and relative shares of the rest. Items split across pages together.</summary>
internal sealed class Row : Element
{
    internal readonly List<(char Kind, float Size, Container Slot)> Items = []; // Kind: 'c' constant, 'r' relative, 'a' auto
    internal float Spacing;
    bool[] done = [];

    float[] Widths(Size space, Ctx c)
    {
        var widths = new float[Items.Count];
        float fixedW = Spacing * Math.Max(0, Items.Count - 1), weights = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var (kind, size, slot) = Items[i];
            if (kind == 'c') widths[i] = size;
            else if (kind == 'a')
            {
                var p = slot.Measure(new Size(Huge, space.Height), c);
                widths[i] = p.Wraps ? 0 : p.W;
            }
            else { weights += size; continue; }
            fixedW += widths[i];
        }
        var rest = space.Width >= Huge / 2 ? 0 : Math.Max(0, space.Width - fixedW);
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == 'r') widths[i] = weights > 0 ? rest * Items[i].Size / weights : 0;
        return widths;
    }

    internal override Plan Measure(Size space, Ctx c)
    {
        if (done.Length != Items.Count) done = new bool[Items.Count];
        var widths = Widths(space, c);
        float h = 0;
        bool partial = false, any = false;
        for (var i = 0; i < Items.Count; i++)
        {
            if (done[i]) continue;
            var p = Items[i].Slot.Measure(new Size(widths[i], space.Height), c);
            if (p.Wraps) return Plan.Wrap;
            if (p.Kind == Fit.Empty) continue;
            any = true;
            h = Math.Max(h, p.H);
            partial |= p.Kind == Fit.Partial;
        }
        var w = widths.Sum() + Spacing * Math.Max(0, Items.Count - 1);
        return partial ? Plan.Partial(w, h) : any || Items.Any(i => i.Kind == 'c') ? Plan.Full(w, h) : Plan.Empty;
    }

    internal override void Draw(Size space, Ctx c)
    {
        var row = Measure(space, c);
        if (row.Wraps) return;
        var widths = Widths(space, c);
        float x = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            if (!done[i])
            {
                var cell = new Size(widths[i], row.H);
                var complete = Items[i].Slot.Measure(cell, c).Done;
                DrawAt(Items[i].Slot, x, 0, cell, c);
                done[i] = complete;
            }
            x += widths[i] + Spacing;
        }
        if (row.Kind != Fit.Partial) Array.Clear(done);
    }
}

/// <summary>Layers drawn over one another in the same box; the primary layer sets the size.</summary>
internal sealed class Layers : Element
{
    internal readonly List<Container> Items = [];
    internal Container? Primary;

    /// <summary>
    /// A Layers element with no primary layer measures as empty in this stub and so takes no space,
    /// unlike QuestPDF, which rejects a Layers element that does not have exactly one primary
    /// layer.
    /// </summary>
    internal override Plan Measure(Size space, Ctx c) => Primary?.Measure(space, c) ?? Plan.Empty;

    internal override void Draw(Size space, Ctx c)
    {
        foreach (var layer in Items) layer.Draw(space, c);
    }
}

/// <summary>A table of constant and relative columns, filled row by row; the header repeats on every page and rows do not split.</summary>
internal sealed class Table : Element
{
    internal readonly List<(bool Constant, float Size)> Columns = [];
    internal readonly List<Container> HeaderCells = [];
    internal readonly List<Container> Cells = [];
    int next; // first row not yet drawn

    float[] Widths(float width)
    {
        var rest = Math.Max(0, width - Columns.Where(k => k.Constant).Sum(k => k.Size));
        var weights = Columns.Where(k => !k.Constant).Sum(k => k.Size);
        return Columns.Select(k => k.Constant ? k.Size : weights > 0 ? rest * k.Size / weights : 0).ToArray();
    }

    List<Container[]> Rows(List<Container> cells) => cells.Chunk(Math.Max(1, Columns.Count)).ToList();

    static float RowHeight(Container[] row, float[] widths, Ctx c)
    {
        float h = 0;
        for (var i = 0; i < row.Length; i++)
        {
            var p = row[i].Measure(new Size(widths[i], Huge), c);
            if (!p.Wraps) h = Math.Max(h, p.H);
        }
        return h;
    }

    /// <summary>The header height, the rows that fit from <see cref="next"/> and their heights.</summary>
    (float Header, List<float> Heights, bool All) Fill(Size space, Ctx c)
    {
        var widths = Widths(space.Width);
        var header = Rows(HeaderCells).Sum(r => RowHeight(r, widths, c));
        var rows = Rows(Cells);
        var heights = new List<float>();
        var used = header;
        for (var i = next; i < rows.Count; i++)
        {
            var h = RowHeight(rows[i], widths, c);
            if (used + h > space.Height + Eps) break;
            heights.Add(h);
            used += h;
        }
        return (header, heights, next + heights.Count >= rows.Count);
    }

    internal override Plan Measure(Size space, Ctx c)
    {
        var (header, heights, all) = Fill(space, c);
        if (heights.Count == 0 && !all) return Plan.Wrap;
        var h = header + heights.Sum();
        return all ? Plan.Full(space.Width, h) : Plan.Partial(space.Width, h);
    }

    internal override void Draw(Size space, Ctx c)
    {
        var (_, heights, all) = Fill(space, c);
        if (heights.Count == 0 && !all) return;
        var widths = Widths(space.Width);
        float y = 0;
        void DrawRow(Container[] row, float h)
        {
            float x = 0;
            for (var i = 0; i < row.Length; i++)
            {
                DrawAt(row[i], x, y, new Size(widths[i], h), c);
                x += widths[i];
            }
            y += h;
        }
        foreach (var row in Rows(HeaderCells)) DrawRow(row, RowHeight(row, widths, c));
        var rows = Rows(Cells);
        foreach (var h in heights) DrawRow(rows[next++], h);
        if (next >= rows.Count) next = 0;
    }
}

/// <summary>Items flowed left to right in lines, with spacing and line alignment; it does not split across pages.</summary>
internal sealed class Inlined : Element
{
    internal readonly List<Container> Items = [];
    internal float Spacing, VerticalSpacing, AlignX;

    List<List<(Container Item, Plan P)>> Lines(float width, Ctx c)
    {
        var lines = new List<List<(Container, Plan)>> { new() };
        float x = 0;
        foreach (var item in Items)
        {
            var p = item.Measure(new Size(width, Huge), c);
            if (p.Kind is Fit.Empty or Fit.Wrap) continue;
            if (lines[^1].Count > 0 && x + Spacing + p.W > width + Eps) { lines.Add([]); x = 0; }
            x += (lines[^1].Count > 0 ? Spacing : 0) + p.W;
            lines[^1].Add((item, p));
        }
        return lines.Where(l => l.Count > 0).ToList();
    }

    static float LineWidth(List<(Container, Plan P)> line, float spacing) => line.Sum(i => i.P.W) + spacing * (line.Count - 1);

    internal override Plan Measure(Size space, Ctx c)
    {
        var lines = Lines(space.Width, c);
        if (lines.Count == 0) return Plan.Empty;
        var h = lines.Sum(l => l.Max(i => i.P.H)) + VerticalSpacing * (lines.Count - 1);
        return h > space.Height + Eps ? Plan.Wrap : Plan.Full(lines.Max(l => LineWidth(l, Spacing)), h);
    }

    internal override void Draw(Size space, Ctx c)
    {
        float y = 0;
        foreach (var line in Lines(space.Width, c))
        {
            var x = (space.Width - LineWidth(line, Spacing)) * AlignX;
            foreach (var (item, p) in line)
            {
                DrawAt(item, x, y, new Size(p.W, p.H), c);
                x += p.W + Spacing;
            }
            y += line.Max(i => i.P.H) + VerticalSpacing;
        }
    }
}
