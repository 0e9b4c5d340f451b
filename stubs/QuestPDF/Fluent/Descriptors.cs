// Stands in for the QuestPDF layout library (not served by the package registry); draws through SkiaSharp.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    readonly Column column;
    internal ColumnDescriptor(Column column) => this.column = column;

    public void Spacing(float value) => column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Container();
        column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    readonly Row row;
    internal RowDescriptor(Row row) => this.row = row;

    public void Spacing(float value) => row.Spacing = value;
    public IContainer RelativeItem(float size = 1) => Add('r', size);
    public IContainer ConstantItem(float size) => Add('c', size);
    public IContainer AutoItem() => Add('a', 0);

    IContainer Add(char kind, float size)
    {
        var slot = new Container();
        row.Items.Add((kind, size, slot));
        return slot;
    }
}

public sealed class LayersDescriptor
{
    readonly Layers layers;
    internal LayersDescriptor(Layers layers) => this.layers = layers;

    public IContainer Layer()
    {
        var slot = new Container();
        layers.Items.Add(slot);
        return slot;
    }

    /// <summary>
    /// Calling this twice only replaces the primary layer in this stub, and both slots stay in the
    /// drawn layers; QuestPDF instead rejects a Layers element with more than one primary layer.
    /// </summary>
    public IContainer PrimaryLayer() => layers.Primary = (Container)Layer();
}

public sealed class InlinedDescriptor
{
    readonly Inlined inlined;
    internal InlinedDescriptor(Inlined inlined) => this.inlined = inlined;

    public void Spacing(float value) => inlined.Spacing = value;
    public void VerticalSpacing(float value) => inlined.VerticalSpacing = value;
    public void AlignLeft() => inlined.AlignX = 0;
    public void AlignCenter() => inlined.AlignX = 0.5f;
    public void AlignRight() => inlined.AlignX = 1;

    public IContainer Item()
    {
        var slot = new Container();
        inlined.Items.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor
{
    readonly Table table;
    internal TableDescriptor(Table table) => this.table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(table));
    /// <summary>Header cells, repeated at the top of every page.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(table.HeaderCells));
    /// <summary>The next cell, in row order.</summary>
    public IContainer Cell() => new TableCellDescriptor(table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly Table table;
    internal TableColumnsDefinitionDescriptor(Table table) => this.table = table;

    public void ConstantColumn(float width) => table.Columns.Add((true, width));
    public void RelativeColumn(float size = 1) => table.Columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    readonly List<Container> cells;
    internal TableCellDescriptor(List<Container> cells) => this.cells = cells;

    public IContainer Cell()
    {
        var slot = new Container();
        cells.Add(slot);
        return slot;
    }
}

public sealed class ImageDescriptor
{
    readonly Elements.Image image;
    internal ImageDescriptor(Elements.Image image) => this.image = image;

    /// <summary>The largest size inside the space, keeping the aspect ratio.</summary>
    public ImageDescriptor FitArea() { image.FitArea = true; return this; }
}

public sealed class SvgImageDescriptor
{
    readonly Elements.Svg svg;
    internal SvgImageDescriptor(Elements.Svg svg) => this.svg = svg;

    /// <summary>The largest size inside the space, keeping the aspect ratio.</summary>
    public SvgImageDescriptor FitArea() { svg.FitArea = true; return this; }
    /// <summary>Draws the image at this opacity (0–1).</summary>
    public SvgImageDescriptor FadeOut(float opacity) { svg.Opacity = opacity; return this; }
}

public sealed class LineDescriptor
{
    readonly Line line;
    internal LineDescriptor(Line line) => this.line = line;

    public LineDescriptor LineColor(Color color) { line.Color = color; return this; }
    public LineDescriptor LineGradient(params Color[] colors) { line.Gradient = colors; return this; }
}
