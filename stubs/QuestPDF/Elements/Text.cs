// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using System.Collections.Concurrent;
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>One span of a text block: plain text, or the page number / page count, with its own style.</summary>
internal sealed class Span
{
    internal string Text = "";
    internal PageNumber Number;
    internal readonly TextStyle Style = new();
}

internal enum PageNumber { None, Current, Total }

/// <summary>Faces from the system (fontconfig) by family, weight and slant, with a per-character fallback for glyphs the face lacks.</summary>
internal static class Fonts
{
    static readonly ConcurrentDictionary<(string, int, bool), SKTypeface> Faces = new();
    static readonly ConcurrentDictionary<(SKTypeface, int), SKTypeface> Fallbacks = new();
    static readonly ConcurrentDictionary<(SKTypeface, float, bool, bool), SKFont> Sized = new();

    internal static SKTypeface Face(string[] families, int weight, bool italic) =>
        Faces.GetOrAdd((string.Join(",", families), weight, italic), _ =>
        {
            var style = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            foreach (var family in families.Append("DejaVu Sans"))
                if (SKFontManager.Default.MatchFamily(family, style) is { } face) return face;
            return SKTypeface.Default;
        });

    /// <summary>The face that draws <paramref name="rune"/>: <paramref name="face"/> itself, or a system face that has the glyph.</summary>
    internal static SKTypeface For(SKTypeface face, int rune) => rune < 32 ? face : Fallbacks.GetOrAdd((face, rune), _ =>
    {
        using var font = new SKFont(face);
        return font.ContainsGlyph(rune) ? face
            : SKFontManager.Default.MatchCharacter(null, face.FontStyle, null, rune)
              ?? SKFontManager.Default.MatchFamily("DejaVu Sans", face.FontStyle) ?? face;
    });

    /// <summary>A sized font; bold and italic are synthesised only where the face found lacks them.</summary>
    internal static SKFont Font(SKTypeface face, float size, int weight, bool italic)
    {
        bool embolden = weight >= 600 && face.FontWeight < weight - 150, skew = italic && face.FontSlant == SKFontStyleSlant.Upright;
        return Sized.GetOrAdd((face, size, embolden, skew), _ => new SKFont(face, size)
        {
            Embolden = embolden, SkewX = skew ? -0.2f : 0, Subpixel = true, Edging = SKFontEdging.Antialias, Hinting = SKFontHinting.None,
        });
    }
}

/// <summary>
/// A block of styled spans, wrapped greedily at spaces and line breaks (a word longer than the line
/// breaks between characters), aligned or justified, clamped to a number of lines with an ellipsis.
/// It splits across pages between lines.
/// </summary>
internal sealed class TextBlock : Element
{
    internal readonly List<Span> Spans = [];
    internal TextStyle? BlockStyle;
    internal float AlignX;
    internal bool Justify;
    internal int? Clamp;
    int next; // first line not yet drawn
    readonly Dictionary<(float, int, int), List<Line>> cache = [];

    sealed record Run(SKFont Font, SKColor Color, float Spacing, float Asc, float Below);
    sealed record Atom(string Text, Run Run, float W, char Kind); // Kind: 'w' word, 's' space, 'n' line break

    sealed class Line
    {
        internal readonly List<(Atom A, float X)> Items = [];
        internal float W, Asc, H;
        internal bool End; // ends a paragraph (not justified)
        internal void Add(Atom a) { Items.Add((a, W)); W += a.W; }
    }

    static float Width(string text, Run r) => r.Font.MeasureText(text) + r.Spacing * text.EnumerateRunes().Count();

    List<Atom> Atoms(Ctx c)
    {
        var atoms = new List<Atom>();
        var block = c.Style.Under(BlockStyle);
        foreach (var span in Spans)
        {
            var s = block.Under(span.Style);
            // When the context carries no total page count yet, the total prints as 999 in this
            // stub, whereas QuestPDF lays the document out first so that it can print the actual
            // number of pages.
            var text = span.Number switch
            {
                PageNumber.Current => c.Page.ToString(),
                PageNumber.Total => c.TotalPages > 0 ? c.TotalPages.ToString() : "999",
                _ => span.Text.Replace("\r\n", "\n"),
            };
            float size = s.Size ?? 12;
            int weight = s.Weight ?? 400;
            bool italic = s.Italic ?? false;
            var face = Fonts.Face(s.Families ?? ["Lato"], weight, italic);
            Run MakeRun(SKTypeface f)
            {
                var font = Fonts.Font(f, size, weight, italic);
                var m = font.Metrics;
                var lineH = size * (s.Height ?? 1.2f);
                var asc = (lineH - (m.Descent - m.Ascent)) / 2 - m.Ascent;
                return new Run(font, (s.Color ?? "#000000").Sk, (s.Spacing ?? 0) * size, asc, lineH - asc);
            }
            var primary = MakeRun(face);
            var piece = new StringBuilder();
            char kind = ' ';
            var run = primary;
            void Flush()
            {
                if (piece.Length > 0) atoms.Add(new Atom(piece.ToString(), run, Width(piece.ToString(), run), kind));
                piece.Clear();
            }
            foreach (var rune in text.EnumerateRunes())
            {
                var k = rune.Value == '\n' ? 'n' : rune.Value is ' ' or '\t' ? 's' : 'w';
                if (k == 'n') { Flush(); atoms.Add(new Atom("", primary, 0, 'n')); kind = ' '; continue; }
                var r = k == 'w' && Fonts.For(face, rune.Value) is var f && f != face ? MakeRun(f) : primary;
                if (k != kind || r.Font != run.Font) { Flush(); kind = k; run = r; }
                piece.Append(rune.ToString());
            }
            Flush();
        }
        return atoms;
    }

    List<Line> Layout(float width, Ctx c)
    {
        var key = Spans.Any(s => s.Number != PageNumber.None) ? (width, c.Page, c.TotalPages) : (width, 0, 0);
        if (cache.TryGetValue(key, out var known)) return known;
        var atoms = Atoms(c);
        var lines = new List<Line>();
        var cur = new Line();
        var pending = new List<Atom>();
        Run? last = atoms.Count > 0 ? atoms[0].Run : null;
        void Close(bool end)
        {
            cur.End = end;
            if (cur.Items.Count == 0 && last is not null) { cur.Asc = last.Asc; cur.H = last.Asc + last.Below; }
            else if (cur.Items.Count > 0)
            {
                cur.Asc = cur.Items.Max(i => i.A.Run.Asc);
                cur.H = cur.Asc + cur.Items.Max(i => i.A.Run.Below);
            }
            lines.Add(cur);
            cur = new Line();
        }
        void Place(List<Atom> word, float ww)
        {
            if (ww <= width + Eps || cur.Items.Count > 0) { word.ForEach(cur.Add); return; }
            foreach (var a in word)
                foreach (var rune in a.Text.EnumerateRunes())
                {
                    var ch = new Atom(rune.ToString(), a.Run, Width(rune.ToString(), a.Run), 'w');
                    if (cur.Items.Count > 0 && cur.W + ch.W > width + Eps) Close(false);
                    cur.Add(ch);
                }
        }
        for (var i = 0; i < atoms.Count;)
        {
            var a = atoms[i];
            last = a.Run;
            if (a.Kind == 'n') { Close(true); pending.Clear(); i++; continue; }
            if (a.Kind == 's') { if (cur.Items.Count > 0) pending.Add(a); i++; continue; }
            var word = new List<Atom>();
            while (i < atoms.Count && atoms[i].Kind == 'w') word.Add(atoms[i++]);
            float ww = word.Sum(w => w.W), sw = pending.Sum(p => p.W);
            if (cur.Items.Count > 0 && cur.W + sw + ww > width + Eps) Close(false);
            else pending.ForEach(cur.Add);
            pending.Clear();
            Place(word, ww);
        }
        if (cur.Items.Count > 0 || lines.Count == 0 || atoms[^1].Kind == 'n') Close(true);
        if (atoms.Count == 0) lines.Clear();
        if (Clamp is int n && lines.Count > n) ClampTo(lines, n, width);
        return cache[key] = lines;
    }

    static void ClampTo(List<Line> lines, int n, float width)
    {
        lines.RemoveRange(n, lines.Count - n);
        if (n == 0) return;
        var line = lines[^1];
        if (line.Items.Count == 0) return;
        var run = line.Items[^1].A.Run;
        var dots = new Atom("…", run, Width("…", run), 'w');
        while (line.Items.Count > 0 && (line.W + dots.W > width + Eps || line.Items[^1].A.Kind == 's'))
        {
            var (a, x) = line.Items[^1];
            line.Items.RemoveAt(line.Items.Count - 1);
            line.W = x;
            var runes = a.Text.EnumerateRunes().ToList();
            if (a.Kind == 'w' && runes.Count > 1 && line.W + dots.W <= width + Eps)
            {
                var shorter = string.Concat(runes.Take(runes.Count - 1));
                line.Add(a with { Text = shorter, W = Width(shorter, a.Run) });
            }
        }
        line.Add(dots);
        line.End = true;
    }

    /// <summary>The lines from <see cref="next"/> that fit in <paramref name="height"/>.</summary>
    int Fitting(List<Line> lines, float height)
    {
        float used = 0;
        var i = next;
        while (i < lines.Count && used + lines[i].H <= height + Eps) used += lines[i++].H;
        return i - next;
    }

    internal override Plan Measure(Size space, Ctx c)
    {
        var lines = Layout(space.Width, c);
        if (lines.Count == 0) return Plan.Empty;
        var count = Fitting(lines, space.Height);
        if (count == 0) return Plan.Wrap;
        var part = lines.Skip(next).Take(count).ToList();
        var w = part.Max(l => l.W);
        var h = part.Sum(l => l.H);
        return next + count == lines.Count ? Plan.Full(w, h) : Plan.Partial(w, h);
    }

    static void Paint(SKCanvas canvas, SKPaint paint, string text, Run run, float x, float baseline)
    {
        paint.Color = run.Color;
        if (run.Spacing == 0) { canvas.DrawText(text, x, baseline, SKTextAlign.Left, run.Font, paint); return; }
        foreach (var rune in text.EnumerateRunes())
        {
            var s = rune.ToString();
            canvas.DrawText(s, x, baseline, SKTextAlign.Left, run.Font, paint);
            x += run.Font.MeasureText(s) + run.Spacing;
        }
    }

    internal override void Draw(Size space, Ctx c)
    {
        var lines = Layout(space.Width, c);
        var count = Fitting(lines, space.Height);
        float y = 0;
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var line in lines.Skip(next).Take(count))
        {
            var spaces = line.Items.Count(i => i.A.Kind == 's');
            var stretch = Justify && !line.End && spaces > 0 ? (space.Width - line.W) / spaces : 0;
            var x0 = stretch > 0 ? 0 : (space.Width - line.W) * AlignX;
            // Consecutive pieces of one run go out as one string, spaces included, so the PDF text keeps them.
            var baseline = y + line.Asc;
            var extra = 0f;
            var text = new StringBuilder();
            Run? run = null;
            float start = 0;
            void Flush()
            {
                if (run is not null && text.Length > 0) Paint(c.Canvas, paint, text.ToString(), run, x0 + start, baseline);
                text.Clear();
            }
            foreach (var (a, x) in line.Items)
            {
                if (a.Run != run || (stretch > 0 && text.Length > 0 && text[^1] == ' ')) { Flush(); run = a.Run; start = x + extra; }
                text.Append(a.Text);
                if (a.Kind == 's') extra += stretch;
            }
            Flush();
            y += line.H;
        }
        next += count;
        if (next >= lines.Count) next = 0;
    }
}
