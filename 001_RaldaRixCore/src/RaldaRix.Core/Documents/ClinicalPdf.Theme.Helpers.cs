using RaldaRix.Core.Clinical;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    /// <summary>
    /// Explora los estilos o distintas formas de actualizar el PDF.
    /// </summary>
    private abstract partial class ThemeKit : Kit
    {
        /// <summary>
        /// Imprime los datos del paciente en cajas separadas, cada una con un
        /// título breve y el valor debajo.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan los campos.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="pt">Paciente cuyo nombre y edad se muestran.</param>
        /// <param name="issued">Fecha de la receta para calcular la edad.</param>
        /// <param name="fill">Color de cada caja de paciente.</param>
        /// <param name="border">Color opcional del borde de 0,6 de cada caja.</param>
        /// <param name="radius">Radio de las esquinas de las cajas.</param>
        /// <param name="label">Estilo del título de cada caja del paciente.</param>
        /// <param name="value">Estilo del dato mostrado en la caja.</param>
        protected static void PatientBoxes(IContainer x, Ctx c, Patient pt, DateTime issued, string fill, string? border, float radius, Look label, Look value)
        {
            // The same callback lays out every row EachRow hands it. Each field becomes one box,
            // weighted by its width value.
            EachRow(x, c, pt, issued, c.F(5), (r, fields) =>
            {
                r.Spacing(c.F(5));
                foreach (var (l, v, w) in fields)
                {
                    var box = r.RelativeItem(w).Background(fill);
                    // A border is drawn only when a colour is given; the radius applies either
                    // way.
                    if (border != null) box = box.Border(0.6f).BorderColor(border);
                    box.CornerRadius(radius).PaddingVertical(c.F(4)).PaddingHorizontal(c.F(6)).Column(col =>
                    {
                        Apply(col.Item().Text(Up(l, label.Upper)), label);
                        Apply(col.Item().PaddingTop(1).Text(v), value);
                    });
                }
            });
        }

        /// <summary>
        /// Imprime al paciente como una banda con fondo; si hay más de un dato,
        /// el último se alinea a la derecha.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan los campos.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="pt">Paciente cuyo nombre y edad se muestran.</param>
        /// <param name="issued">Fecha de la receta para calcular la edad.</param>
        /// <param name="fill">Color de fondo de la banda.</param>
        /// <param name="radius">Radio de las esquinas de la banda.</param>
        /// <param name="label">Estilo del título de cada dato del paciente.</param>
        /// <param name="value">Estilo del dato mostrado.</param>
        protected static void PatientBand(IContainer x, Ctx c, Patient pt, DateTime issued, string fill, float radius, Look label, Look value)
        {
            // Background, radius and padding wrap the whole EachRow output, so all rows share a
            // single band.
            EachRow(x.Background(fill).CornerRadius(radius).PaddingVertical(c.F(6)).PaddingHorizontal(c.F(9)), c, pt, issued, c.F(5), (r, fields) =>
            {
                r.Spacing(c.F(8));
                for (int i = 0; i < fields.Count; i++)
                {
                    var (l, v, w) = fields[i];
                    // The last field is right-aligned only when there are at least two, so a lone
                    // field stays on the left.
                    var last = i == fields.Count - 1 && i > 0;
                    r.RelativeItem(w).Column(col =>
                    {
                        var a = Apply(col.Item().Text(Up(l, label.Upper)), label);
                        var b = Apply(col.Item().PaddingTop(1).Text(v), value);
                        if (last) { a.AlignRight(); b.AlignRight(); }
                    });
                }
            });
        }

        /// <summary>
        /// Separa cada dato con una línea inferior fina bajo el título y el
        /// valor; la fila se ordena con <see cref="EachRow"/>.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan los campos.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="pt">Paciente cuyo nombre y edad se muestran.</param>
        /// <param name="issued">Fecha de la receta para calcular la edad.</param>
        /// <param name="label">Estilo del título de cada dato del paciente.</param>
        /// <param name="value">Estilo del dato mostrado.</param>
        /// <param name="line">Color de la línea inferior de 0,6.</param>
        protected static void PatientLines(IContainer x, Ctx c, Patient pt, DateTime issued, Look label, Look value, string line)
        {
            EachRow(x, c, pt, issued, c.F(5), (r, fields) =>
            {
                r.Spacing(c.F(9));
                foreach (var (l, v, w) in fields)
                    r.RelativeItem(w).BorderBottom(0.6f).BorderColor(line).PaddingBottom(c.F(3)).Column(col =>
                    {
                        Apply(col.Item().Text(Up(l, label.Upper)), label);
                        Apply(col.Item().PaddingTop(1).Text(v), value);
                    });
            });
        }

        /// <summary>
        /// Formulario: cada dato queda sobre una línea continua, como los
        /// espacios para llenar a mano; debajo va una segunda fila de campos.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan los campos.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="pt">Paciente cuyo nombre y edad se muestran.</param>
        /// <param name="issued">Fecha de la receta para calcular la edad.</param>
        /// <param name="label">Estilo del título de cada dato del paciente.</param>
        /// <param name="value">Estilo del dato mostrado.</param>
        /// <param name="line">Color de la línea continua bajo cada dato.</param>
        protected static void PatientForm(IContainer x, Ctx c, Patient pt, DateTime issued, Look label, Look value, string line)
        {
            x.Column(col =>
            {
                // The first entry must exist and is printed as the name under a fixed label. Its
                // own label and all width values are ignored here: the name takes weight 2 and the
                // rest take 1.
                var f = Fields(pt, issued);
                col.Item().Row(r =>
                {
                    r.Spacing(c.F(10));
                    r.RelativeItem(2).Column(cc =>
                    {
                        Apply(cc.Item().Text("NOMBRE Y APELLIDOS"), label);
                        Apply(cc.Item().PaddingTop(c.F(6)).Text(f[0].Item2), value);
                        // The fill-in line is the top border of a small item placed under the
                        // value.
                        cc.Item().BorderTop(0.6f).BorderColor(line).Height(c.F(2));
                    });
                    foreach (var (l, v, _) in f.Skip(1))
                        r.RelativeItem().Column(cc =>
                        {
                            Apply(cc.Item().Text(Up(l, label.Upper)), label);
                            Apply(cc.Item().PaddingTop(c.F(6)).Text(v), value);
                            cc.Item().BorderTop(0.6f).BorderColor(line).Height(c.F(2));
                        });
                });
                col.Item().PaddingTop(c.F(5)).Row(r =>
                {
                    r.Spacing(c.F(10));
                    // The second row always carries blank signature, DNI and date spaces. F(26) of
                    // height is left above each line for handwriting.
                    foreach (var l in new[] { "Firma del paciente", "DNI", "Fecha" })
                        r.RelativeItem().Column(cc =>
                        {
                            Apply(cc.Item().Text(Up(l, label.Upper)), label);
                            cc.Item().PaddingTop(c.F(26)).BorderTop(0.6f).BorderColor(c.P.Muted);
                        });
                });
            });
        }

        /// <summary>
        /// Antepone a cada dato una casilla dibujada en SVG; los dos primeros
        /// datos van en una fila (el primero al doble de ancho) y el resto en otra.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan los campos.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="pt">Paciente cuyo nombre y edad se muestran.</param>
        /// <param name="issued">Fecha de la receta para calcular la edad.</param>
        /// <param name="box">Color del borde y de la marca de cada casilla.</param>
        /// <param name="label">Estilo del título de cada dato del paciente.</param>
        /// <param name="value">Estilo del dato mostrado.</param>
        protected static void PatientChecks(IContainer x, Ctx c, Patient pt, DateTime issued, string box, Look label, Look value)
        {
            x.Column(col =>
            {
                var f = Fields(pt, issued);
                var rows = new List<List<(string, string, float)>>
                {
                    // The first two fields go in the top row and any others in the second row.
                    f.Take(2).ToList(), f.Skip(2).ToList()
                };
                foreach (var row in rows)
                    col.Item().PaddingBottom(c.F(4)).Row(r =>
                    {
                        r.Spacing(c.F(10));
                        for (int i = 0; i < row.Count; i++)
                        {
                            var (l, v, _) = row[i];
                            // A 2:1 width split applies only to a row of exactly two fields;
                            // otherwise widths are equal.
                            var w = row.Count == 2 ? (i == 0 ? 2 : 1) : 1;
                            r.RelativeItem(w).Row(rr =>
                            {
                                var h = c.F(7.0f);
                                // The box is h square in a slot F(6) wider. The SVG viewBox is 10
                                // units, so the stroke scales with h.
                                rr.ConstantItem(h + c.F(6)).PaddingTop(c.F(0.5f)).Width(h).Height(h)
                                    .Svg($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 10 10'><rect x='.7' y='.7' width='8.6' height='8.6' rx='1.6' fill='none' stroke='{box}' stroke-width='1.4'/><rect x='3' y='3' width='4' height='4' rx='.8' fill='{box}'/></svg>");
                                rr.RelativeItem().Column(cc =>
                                {
                                    Apply(cc.Item().Text(Up(l, label.Upper)), label);
                                    Apply(cc.Item().Text(v), value);
                                });
                            });
                        }
                    });
            });
        }

        /// <summary>
        /// Dibuja el símbolo ℞ como SVG de <see cref="Art.RxGlyph"/>, con el
        /// color y el alto dados y una proporción de 110 a 120.
        /// </summary>
        /// <param name="x">Contenedor donde se dibuja el glifo.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="color">Color del glifo ℞.</param>
        /// <param name="h">Alto del ℞ en puntos PDF.</param>
        protected static void RxGlyph(IContainer x, Ctx c, string color, float h)
            => x.Width(h * 110f / 120f).Height(h).Svg(Art.RxGlyph(color));

        /// <summary>
        /// Pinta un producto con un rótulo a la izquierda: primero el nombre
        /// genérico y la concentración en negrita, la forma y la marca; luego la
        /// cantidad y el detalle de dosis, en la misma fila cuando <c>c.Dense</c>
        /// y si no en una fila aparte.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan los campos.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="idx">Número del producto para la numeración visible.</param>
        /// <param name="it">Producto de la receta.</param>
        /// <param name="badgeW">Ancho del recuadro antes de nombrar el producto.</param>
        /// <param name="badge">Pinta el rótulo numerado del producto.</param>
        /// <param name="nameColor">Color del nombre del producto.</param>
        /// <param name="qtyColor">Color de la etiqueta de la cantidad.</param>
        protected static void ItemRow(IContainer x, Ctx c, int idx, PrescriptionItem it, float badgeW, Action<IContainer, int> badge, string nameColor, string qtyColor)
        {
            x.Row(r =>
            {
                // The badge column has a fixed width so product names line up across items.
                r.ConstantItem(badgeW).AlignTop().Element(e => badge(e, idx));
                r.RelativeItem().Column(col =>
                {
                    col.Item().Text(t =>
                    {
                        t.Span(it.Dci.ToUpper(Pe) + " " + it.Concentration).Bold().FontColor(nameColor);
                        t.Span("  ·  " + it.PharmaceuticalForm).FontColor(c.P.Body);
                        if (it.Brand != null) t.Span("  (" + it.Brand + ")").FontColor(c.P.Muted);
                    });
                    // Trim removes only outer spaces. For example, "1 tab", "c/8h", "5 días" and
                    // "VO" give "1 tab, c/8h, por 5 días. VO".
                    var detail = $"{it.Dose}, {it.Frequency}, por {it.Duration}. {it.Route}".Trim();
                    col.Item().PaddingTop(1).Text(t =>
                    {
                        t.Span("Cantidad: ").SemiBold().FontColor(qtyColor);
                        t.Span(QuantityText.ForDocument(it.Quantity)).FontColor(c.P.Ink);
                        // When Dense, the detail shares the quantity line; otherwise it goes on
                        // the next line.
                        if (c.Dense) t.Span("  ·  " + detail).FontColor(c.P.Body);
                    });
                    if (!c.Dense) col.Item().Text(detail).FontColor(c.P.Body);
                });
            });
        }

        /// <summary>
        /// Dibuja un rótulo circular con texto centrado y borde opcional.
        /// </summary>
        /// <param name="x">Contenedor donde se dibuja el recuadro.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="d">Diámetro del círculo en puntos PDF.</param>
        /// <param name="fill">Color del fondo del recuadro.</param>
        /// <param name="fg">Color del texto del recuadro.</param>
        /// <param name="text">Texto visible del elemento.</param>
        /// <param name="border">Color de la línea del recuadro (opcional).</param>
        protected static void CircleBadge(IContainer x, Ctx c, float d, string fill, string fg, string text, string? border = null)
        {
            // A radius of d/2 makes the box a circle. The text size is half the diameter, so d =
            // 16 gives 8 points.
            var badge = x.Width(d).Height(d).CornerRadius(d / 2);
            badge = border == null ? badge.Background(fill) : badge.Background(fill).Border(0.8f).BorderColor(border);
            Apply(badge.AlignCenter().AlignMiddle().Text(text), new Look(d * 0.5f, 8, fg));
        }

        /// <summary>
        /// Pinta un texto centrado sobre una ilustración SVG que ocupa todo el
        /// recuadro; el color de la ilustración va dentro del propio SVG.
        /// </summary>
        /// <param name="x">Contenedor donde se dibuja el recuadro.</param>
        /// <param name="w">Ancho del recuadro en puntos PDF.</param>
        /// <param name="h">Alto del recuadro en puntos PDF.</param>
        /// <param name="svg">XML completo del SVG que se dibuja.</param>
        /// <param name="fg">Color del texto del recuadro.</param>
        /// <param name="text">Texto visible del elemento.</param>
        /// <param name="size">Tamaño de fuente del rótulo, en puntos.</param>
        protected static void SvgBadge(IContainer x, float w, float h, string svg, string fg, string text, float size)
            => x.Width(w).Height(h).Layers(l =>
            {
                // The SVG fills the background layer. The text sits on the primary layer above it.
                l.Layer().Svg(svg);
                Apply(l.PrimaryLayer().AlignCenter().AlignMiddle().Text(text), new Look(size, 8, fg));
            });

        /// <summary>
        /// Desde · Hasta · Total del reposo; los días del total van en singular
        /// o plural y solo esa fila se marca como total.
        /// </summary>
        /// <param name="sl">Reposo médico que se describe.</param>
        protected static (string, string, bool)[] PeriodData(SickLeave sl) => new[]
        {
            ("Desde", sl.From.ToString("dd/MM/yyyy"), false),
            ("Hasta", sl.To.ToString("dd/MM/yyyy"), false),
            ("Total", $"{sl.Days} {(sl.Days == 1 ? "día" : "días")}", true)
        };

        /// <summary>
        /// Periodo de reposo como tres cuadros separados en una fila; el cuadro
        /// del total lleva su propio fondo y color de texto.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan las celdas.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="sl">Reposo médico que se describe.</param>
        /// <param name="fill">Color de fondo de los cuadros Desde y Hasta.</param>
        /// <param name="totalFill">Color de fondo del último cuadro (Total).</param>
        /// <param name="radius">Radio de las esquinas de los cuadros.</param>
        /// <param name="border">Color opcional del borde de los cuadros, salvo el del total.</param>
        /// <param name="labelColor">Color de las etiquetas Desde y Hasta.</param>
        /// <param name="totalFg">Color de las letras en el último (Total); blanco si falta.</param>
        protected static void PeriodCells(IContainer x, Ctx c, SickLeave sl, string fill, string totalFill, float radius = 0, string? border = null,
            string? labelColor = null, string? totalFg = null)
            => x.Row(r =>
            {
                r.Spacing(c.F(6));
                var cells = PeriodData(sl);
                for (int i = 0; i < cells.Length; i++)
                {
                    var (label, value, total) = cells[i];
                    // The total cell always uses totalFill and never gets the border.
                    var cell = r.RelativeItem().Background(total ? totalFill : fill);
                    if (border != null && !total)
                        cell = cell.Border(0.6f).BorderColor(border);
                    cell.CornerRadius(radius).PaddingVertical(c.F(7)).PaddingHorizontal(c.F(9))
                        .Column(col =>
                        {
                            // In the total cell the label and the value share one colour: totalFg,
                            // or White when it is null. Other values use Ink.
                            var textColor = total ? totalFg ?? White : c.P.Ink;
                            Apply(col.Item().Text(label.ToUpper(Pe)), new Look(c.F(6.3f), 7,
                                total ? textColor : labelColor ?? c.P.Muted, 0.14f));
                            Apply(col.Item().PaddingTop(1).Text(value), new Look(c.F(13), 8, textColor));
                        });
                }
            });

        /// <summary>
        /// Periodo como tabla con bordes: tres columnas, cada una con su
        /// encabezado y su valor; el valor del total va tintado.
        /// </summary>
        /// <param name="x">Contenedor sobre el que se pintan las celdas.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="sl">Reposo médico que se describe.</param>
        /// <param name="line">Color de los bordes y separadores.</param>
        /// <param name="totalColor">Color del valor del total.</param>
        /// <param name="head">Fondo opcional de los encabezados.</param>
        protected static void PeriodTable(IContainer x, Ctx c, SickLeave sl, string line, string totalColor, string? head = null)
            => x.Border(0.7f).BorderColor(line).Row(r =>
            {
                var cells = PeriodData(sl);
                for (int i = 0; i < cells.Length; i++)
                {
                    var (label, value, total) = cells[i];
                    // borde izquierdo para las celdas, para se destacar de las otras
                    var cell = r.RelativeItem();
                    // A left border is added only from the second cell on, so it never doubles the
                    // outer border.
                    if (i > 0) cell = cell.BorderLeft(0.5f).BorderColor(line);
                    cell.Column(col =>
                    {
                        var headCell = col.Item().BorderBottom(0.5f).BorderColor(line);
                        // The heading background is painted only when head is given.
                        if (head != null) headCell = headCell.Background(head);
                        Apply(headCell.PaddingVertical(c.F(3)).AlignCenter().Text(label.ToUpper(Pe)),
                            new Look(c.F(6.3f), 7, c.P.Muted, 0.2f));
                        Apply(col.Item().PaddingVertical(c.F(6)).AlignCenter().Text(value),
                            new Look(c.F(13), 7, total ? totalColor : c.P.Ink));
                    });
                }
            });

        /// <summary>
        /// Fila de datos de contacto del establecimiento (dirección, teléfono,
        /// RUC e IPRESS), cada uno con su icono; el nombre se antepone cuando se pide.
        /// </summary>
        /// <param name="x">Contenedor donde se dibuja el texto.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="icon">Color de los iconos.</param>
        /// <param name="text">Color del texto.</param>
        /// <param name="a">Alineación horizontal de la fila o del bloque.</param>
        /// <param name="withName">Antepone el nombre del establecimiento.</param>
        protected static void ContactRow(IContainer x, Ctx c, string icon, string text, HA a, bool withName = false)
            => x.Inlined(i =>
            {
                // Items wrap onto further lines; the vertical spacing is the gap between wrapped
                // lines.
                i.Spacing(c.F(10)); i.VerticalSpacing(c.F(2));
                if (a == HA.Center) i.AlignCenter(); else if (a == HA.Right) i.AlignRight(); else i.AlignLeft();
                var e = c.E;
                var data = new List<(string, string)>();
                // The order is fixed: name, address, phone, RUC, IPRESS. Null fields are skipped,
                // but the name is added whenever it is requested.
                if (withName) data.Add(("clinic", e.Name));
                if (e.Address != null) data.Add(("pin", e.Address));
                if (e.Phone != null) data.Add(("phone", e.Phone));
                if (e.Ruc != null) data.Add(("id", "RUC " + e.Ruc));
                if (e.Renipress != null) data.Add(("clinic", "IPRESS " + e.Renipress));
                foreach (var (ic, tx) in data)
                    i.Item().Row(r =>
                    {
                        // Each icon is an F(8) square vertically centred on its text.
                        var s = c.F(8);
                        r.AutoItem().AlignMiddle().Width(s).Height(s)
                            .Svg(Art.Icon(ic, icon));
                        Apply(r.AutoItem().AlignMiddle().PaddingLeft(c.F(3))
                            .Text(tx), new Look(c.F(7), 4, text));
                    });
            });

        /// <summary>
        /// Dibuja el nombre del establecimiento con su subtítulo.
        /// </summary>
        /// <param name="x">Contenedor donde se dibuja el texto.</param>
        /// <param name="c">Contexto de estilo de la receta.</param>
        /// <param name="name">Estilo del nombre.</param>
        /// <param name="sub">Texto del subtítulo o las abreviaturas.</param>
        /// <param name="a">Alineación horizontal de la fila o del bloque.</param>
        protected static void Clinic(IContainer x, Ctx c, Look name, string sub, HA a)
            => EstText(x, c, name, sub, a);
    }
}
