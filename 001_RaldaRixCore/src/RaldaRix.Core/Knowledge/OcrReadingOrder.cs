namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Una línea reconocida con el cuadro que ocupa en la página.
/// </summary>
public readonly record struct ScannedLine(double Left, double Top, double Right, double Bottom, string Text);

/// <summary>
/// Ordena las líneas de una página de dos columnas como se leen: en cada tramo, primero las de
/// la columna izquierda y luego las de la derecha. Una línea que cruza el canal central cierra
/// el tramo y va en su sitio. Una página de una sola columna queda en su orden.
/// </summary>
public static class OcrReadingOrder
{
    // Líneas mínimas en cada columna para tratar la página como de dos.
    private const int MinLinesPerColumn = 3;

    /// <param name="pageWidth">La anchura de la página, en las mismas unidades que los cuadros de las líneas.</param>
    public static string Join(IReadOnlyList<ScannedLine> lines, double pageWidth)
    {
        // Blank lines are dropped before detection, so they never count toward the column minimums
        // or cross the gutter.
        var source = lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).ToList();
        if (source.Count == 0)
        {
            return "";
        }
        var gutter = Gutter(source, pageWidth);
        if (!gutter.HasValue)
        {
            return string.Join('\n', source.Select(l => l.Text.Trim()));
        }
        var gap = gutter.Value;
        var ordered = new List<ScannedLine>(source.Count);
        var left = new List<ScannedLine>();
        var right = new List<ScannedLine>();
        void Flush()
        {
            ordered.AddRange(left);
            ordered.AddRange(right);
            left.Clear();
            right.Clear();
        }
        foreach (var line in source)
        {
            // A line that ends or starts exactly on the gutter belongs to that column. Only lines
            // spanning the gutter close the stretch.
            if (line.Right <= gap)
            {
                left.Add(line);
            }
            else if (line.Left >= gap)
            {
                right.Add(line);
            }
            else
            {
                // Pending left and right lines are written before the spanning line, so a
                // full-width heading stays between the blocks it separates.
                Flush();
                ordered.Add(line);
            }
        }
        Flush();
        return string.Join('\n', ordered.Select(l => l.Text.Trim()));
    }

    /// <summary>
    /// La posición del canal entre las dos columnas, o null si la página no tiene dos.
    ///
    /// Se busca, entre el 35 % y el 65 % del ancho, la vertical que cruzan menos líneas. Cada
    /// columna ha de tener sus líneas, y las dos tienen que acompañarse en altura al menos la
    /// mitad de lo que ocupa la más corta.
    /// </summary>
    private static double? Gutter(List<ScannedLine> lines, double pageWidth)
    {
        if (pageWidth <= 0 || lines.Count < MinLinesPerColumn * 2)
        {
            return null;
        }
        double? gap = null;
        var nearest = int.MaxValue;
        // There are 31 candidates, from 35% to 65% in 1% steps. With width 600, x runs 210, 216 …
        // 390. The strict < keeps the leftmost of equal counts.
        for (var i = 0; i <= 30; i++)
        {
            var x = pageWidth * (0.35 + 0.01 * i);
            // The comparisons are strict, so a line ending exactly at x does not cross it.
            var crossed = lines.Count(l => l.Left < x && l.Right > x);
            if (crossed < nearest)
            {
                nearest = crossed;
                gap = x;
            }
        }
        // Como mucho una de cada cinco líneas puede cruzar el canal.
        if (!gap.HasValue || nearest > lines.Count / 5)
        {
            // This is integer division: 6 to 9 lines tolerate one crossing, and 14 lines tolerate
            // two.
            return null;
        }
        var gapX = gap.Value;
        var leftHalf = lines.Where(l => l.Right <= gapX).ToList();
        var rightHalf = lines.Where(l => l.Left >= gapX).ToList();
        if (leftHalf.Count < MinLinesPerColumn || rightHalf.Count < MinLinesPerColumn)
        {
            return null;
        }
        // This is negative when the columns' vertical spans do not overlap. With left 100–500 and
        // right 300–700 it is 200, against a shorter span of 400, which just passes.
        var acompana = Math.Min(leftHalf.Max(l => l.Bottom), rightHalf.Max(l => l.Bottom))
             - Math.Max(leftHalf.Min(l => l.Top), rightHalf.Min(l => l.Top));
        var menor = Math.Min(leftHalf.Max(l => l.Bottom) - leftHalf.Min(l => l.Top),
                              rightHalf.Max(l => l.Bottom) - rightHalf.Min(l => l.Top));
        return menor > 0 && acompana >= menor * 0.5 ? gapX : null;
    }
}
