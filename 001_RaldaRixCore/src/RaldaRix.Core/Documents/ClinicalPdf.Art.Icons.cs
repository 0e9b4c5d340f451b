/*
 * Builds SVG markup strings for the icons, emblems and page ornaments of the clinical PDF
 * documents. Each icon method assembles an inner fragment of shapes, gradients and paths and
 * passes it, with a viewBox, to Box. The geometry helpers Blob, SmoothClosed, Hex, Rosette and
 * Wave return bare path data meant for a d attribute, as Divider does with Wave and Hex. Branch
 * uses BranchPoint to place its leaves along its own base curve. MedEmblem reuses StethoHeart by
 * cutting out its inner content with Inner, so the parts share one drawing instead of nesting a
 * second svg element.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

/// <summary>
/// Documentos clínicos PDF (receta, certificado, solicitud).
/// </summary>
public static partial class ClinicalPdf
{
    /// <summary>
    /// Íconos e ilustraciones vectoriales (SVG) para los documentos PDF.
    /// Mono = escala de grises; full = marca a color.
    /// </summary>
    internal static partial class Art
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // Rastro de trazos con nodos en los extremos.
        static readonly (string D, double X, double Y)[] Traces =
        [
            ("M60 60 L49 49 L49 25", 49, 24),
            ("M60 60 L71 49 L94 49", 95, 49),
            ("M60 60 L60 78 L50 88 L50 96", 50, 97),
            ("M60 60 L47 73 L26 73", 25, 73),
            ("M60 70 L73 83", 74, 85),
        ];

        /// <summary>
        /// Draws a gradient plus sign with white traces radiating from its centre. The id argument
        /// prefixes the gradient id, so two icons in one page need different id values or their
        /// url(#...) references resolve to the same gradient.
        /// </summary>
        public static string EssaludnetIcon(bool mono, string id = "e")
        {
            string c0, c1, c2;
            if (mono) { c0 = "#8A8A8A"; c1 = "#4A4A4A"; c2 = "#1A1A1A"; }
            else { c0 = "#2EE6B6"; c1 = "#13B9D8"; c2 = "#1D4ED8"; }
            var sb = new StringBuilder();
            // userSpaceOnUse ties the gradient to viewBox coordinates (10,10)→(110,110), so the
            // colour runs diagonally across the whole plus rather than being scaled to each rect
            // separately.
            sb.Append($"<defs><linearGradient id='{id}g' gradientUnits='userSpaceOnUse' x1='10' y1='10' x2='110' y2='110'>" +
                      $"<stop offset='0' stop-color='{c0}'/><stop offset='.5' stop-color='{c1}'/><stop offset='1' stop-color='{c2}'/></linearGradient></defs>");
            // Plus sólido con gradiente
            sb.Append($"<rect x='38' y='8' width='44' height='104' rx='14' fill='url(#{id}g)'/>" +
                      $"<rect x='8' y='38' width='104' height='44' rx='14' fill='url(#{id}g)'/>");
            // Rastro de trazos (blanco) + nodos de extremo con gradiente
            sb.Append("<g fill='none' stroke='#fff' stroke-width='4.2' stroke-linecap='round' stroke-linejoin='round'>");
            // All trace lines are appended before any node, so the circles paint over the line
            // ends. The circles also inherit the group's white stroke, which outlines each
            // gradient-filled node.
            foreach (var (D, _, _) in Traces) sb.Append($"<path d='{D}'/>");
            // The end nodes take only X and Y from Traces. They sit at or one unit beyond each
            // trace's last point, for example (95,49) for the trace ending at 94 49.
            foreach (var (_, X, Y) in Traces) sb.Append($"<circle cx='{N(X)}' cy='{N(Y)}' r='5.2' fill='url(#{id}g)'/>");
            // The centre dot covers the shared start point (60,60) of the first four traces.
            // stroke='none' overrides the group stroke.
            sb.Append("<circle cx='60' cy='60' r='4.6' fill='#fff' stroke='none'/></g>");
            return Box("0 0 120 120", sb.ToString());
        }

        /// <summary>
        /// A square with rounded corners, holding a white cross and a wavy line drawn on top of it.
        /// The mono flag swaps the palette for greys, as in EssaludnetIcon.
        /// </summary>
        public static string RaldaRixIcon(bool mono, string id = "d")
        {
            string c0, c1, c2, ink;
            if (mono) { c0 = "#9A9A9A"; c1 = "#7A7A7A"; c2 = "#5A5A5A"; ink = "#1A1A1A"; }
            else { c0 = "#00C8D0"; c1 = "#13CFB0"; c2 = "#2AD69A"; ink = "#00477A"; }
            // This gradient keeps the default bounding-box units, so x1..x2 from 0 to 1 spans the
            // 512 square corner to corner. The translate(256 256) lets the cross and the line be
            // written in coordinates centred on zero.
            return Box("0 0 512 512",
                $"<defs><linearGradient id='{id}g' x1='0' y1='0' x2='1' y2='1'><stop offset='0' stop-color='{c0}'/><stop offset='.55' stop-color='{c1}'/><stop offset='1' stop-color='{c2}'/></linearGradient></defs>" +
                $"<rect width='512' height='512' rx='120' fill='url(#{id}g)'/><g transform='translate(256 256)'>" +
                "<path d='M-48 -132 H48 V-48 H132 V48 H48 V132 H-48 V48 H-132 V-48 H-48 Z' fill='#FFFFFF'/>" +
                $"<path d='M-92 30 C-66 -2 -46 24 -28 10 C-10 -4 0 -38 24 -32 C46 -26 32 10 56 12 C76 14 88 -6 104 -10' fill='none' stroke='{ink}' stroke-width='16' stroke-linecap='round' stroke-linejoin='round'/></g>");
        }

        /// <summary>
        /// Draws an outline figure whose lower loop is the same closed heart path used for the
        /// optional fill. When fill is given, the filled copy comes first in the group so the
        /// stroked outline stays on top.
        /// </summary>
        public static string StethoHeart(string color, double stroke = 2.6, string? fill = null)
        {
            // The filled heart sets stroke='none' so it does not double the outline drawn by the
            // group.
            var body = fill == null ? "" : $"<path d='M62 58 C56 44 33 42 31 61 C30 76 47 88 62 101 C77 88 94 76 93 61 C91 42 68 44 62 58 Z' fill='{fill}' stroke='none'/>";
            return Box("0 0 120 120",
                $"<g fill='none' stroke='{color}' stroke-width='{N(stroke)}' stroke-linecap='round' stroke-linejoin='round'>" +
                body +
                "<path d='M50 9 C47 22 52 31 62 35 C72 31 77 22 74 9'/><path d='M62 35 L62 58'/>" +
                "<path d='M62 58 C56 44 33 42 31 61 C30 76 47 88 62 101 C77 88 94 76 93 61 C91 42 68 44 62 58'/>" +
                "<path d='M62 101 C64 109 72 114 82 111'/><circle cx='90' cy='108' r='7.5'/><circle cx='90' cy='108' r='3' fill='" + color + "' stroke='none'/>" +
                $"</g><circle cx='50' cy='8' r='2.8' fill='{color}'/><circle cx='74' cy='8' r='2.8' fill='{color}'/>");
        }

        /// <summary>
        /// Layers, bottom to top: the optional disc, a solid ring of radius 56, a dotted ring of
        /// radius 50, a shrunken StethoHeart drawn in ink, and a small cross near the centre.
        /// </summary>
        public static string MedEmblem(string ring, string ink, string cross, string? disc = null)
        {
            // The disc radius is 57, one unit beyond the outer ring's centre line, so it fills
            // under the ring's stroke.
            var dec = disc == null ? "" : $"<circle cx='60' cy='60' r='57' fill='{disc}'/>";
            // The scale 0.62 maps StethoHeart's 120-unit box to about 74 units. The translate(22
            // 20) places it at x 22..96, roughly centred in the 120 emblem.
            return Box("0 0 120 120", dec +
                $"<circle cx='60' cy='60' r='56' fill='none' stroke='{ring}' stroke-width='2.2'/>" +
                $"<circle cx='60' cy='60' r='50' fill='none' stroke='{ring}' stroke-width='0.8' stroke-dasharray='1.2 3'/>" +
                $"<g transform='translate(22 20) scale(0.62)'>{Inner(StethoHeart(ink, 4))}</g>" +
                $"<path d='M57 64 h6 v6 h6 v6 h-6 v6 h-6 v-6 h-6 v-6 h6 Z' fill='{cross}'/>");
        }

        /// <summary>
        /// Returns what lies between the end of the first tag and the last closing svg tag. It
        /// expects a complete svg string such as a Box result. If no closing tag exists,
        /// LastIndexOf gives -1 and the range throws.
        /// </summary>
        public static string Inner(string svg)
        {
            var i = svg.IndexOf('>') + 1;
            return svg[i..svg.LastIndexOf("</svg>", StringComparison.Ordinal)];
        }

        /// <summary>
        /// Draws a vertical staff with a knob at the top, mirrored wings, and two sine strands that
        /// wind around the staff. The output uses a tall 100×200 viewBox.
        /// </summary>
        public static string Caduceus(string color, double stroke = 1.6)
        {
            var sb = new StringBuilder();
            sb.Append($"<g fill='none' stroke='{color}' stroke-width='{N(stroke)}' stroke-linecap='round' stroke-linejoin='round'>");
            sb.Append("<path d='M50 24 L50 194'/>");
            sb.Append($"<circle cx='50' cy='17' r='6' fill='{color}' fill-opacity='.15'/>");
            // s = -1 draws the left half and s = 1 the right half. The local function X mirrors
            // each offset about the staff at x = 50, so X(30) gives 20 or 80.
            foreach (var s in new[] { -1, 1 })
            {
                string X(double x) => N(50 + s * x);
                sb.Append($"<path d='M{X(3)} 40 C{X(14)} 26 {X(30)} 20 {X(47)} 22 C{X(40)} 28 {X(37)} 32 {X(36)} 36 C{X(30)} 38 {X(24)} 40 {X(20)} 44 C{X(14)} 45 {X(9)} 46 {X(3)} 48'/>");
                // Four feather strokes per wing, each starting further out and higher than the
                // last. For k = 3 the stroke starts at X(12), y 45.6 and ends at X(42.5), y 39.5.
                for (var k = 0; k < 4; k++)
                    sb.Append($"<path d='M{X(6 + k * 2)} {N(42 + k * 1.2)} C{X(16 + k * 6)} {N(34 + k * 2)} {X(26 + k * 5)} {N(28 + k * 3)} {X(38 + k * 1.5)} {N(26 + k * 4.5)}'/>");
            }
            // Two strands, the second shifted by π, so they cross the staff at the same heights
            // and bulge to opposite sides.
            for (var ph = 0; ph < 2; ph++)
            {
                var pts = new StringBuilder();
                // The loop runs y = 58, 60, …, 180, which is 62 points. Over those 122 units the
                // sine has a period of 41, giving just under three full waves.
                for (double y = 58; y <= 180; y += 2)
                {
                    var t = (y - 58) / 122;
                    // The amplitude shrinks linearly from 15 at the top (t = 0) to 6 at the bottom
                    // (t = 1), so the strands taper toward the foot of the staff.
                    var amp = 15 - 9 * t;
                    var x = 50 + amp * Math.Sin((y - 58) / 41 * 2 * Math.PI + ph * Math.PI);
                    pts.Append(pts.Length == 0 ? $"M{N(x)} {N(y)}" : $" L{N(x)} {N(y)}");
                }
                sb.Append($"<path d='{pts}'/>");
                // Each strand gets a small curl and a tinted ellipse on its own side, at x 39 for
                // the left strand and x 61 for the right.
                var wingX = ph == 0 ? 39 : 61;
                sb.Append($"<path d='M{N(50 + (ph == 0 ? -2 : 2))} 60 C{N(wingX)} 58 {N(wingX)} 52 {N(wingX + (ph == 0 ? -3 : 3))} 52'/>");
                sb.Append($"<ellipse cx='{N(wingX + (ph == 0 ? -4 : 4))}' cy='51.5' rx='4' ry='2.6' fill='{color}' fill-opacity='.18'/>");
            }
            sb.Append("</g>");
            return Box("0 0 100 200", sb.ToString());
        }

        /// <summary>
        /// Three open curves in a 200 box, with the second and third faded by stroke-opacity. No
        /// fill is used, so only the strokes show.
        /// </summary>
        public static string Curl(string color, double stroke = 1.4)
        {
            return Box("0 0 200 200",
                $"<g fill='none' stroke='{color}' stroke-width='{N(stroke)}' stroke-linecap='round'>" +
                "<path d='M8 196 C30 150 70 120 118 122 C160 124 178 156 160 176 C144 194 112 184 116 160 C120 136 156 132 172 150'/>" +
                "<path d='M40 198 C64 168 96 152 132 150' stroke-opacity='.55'/>" +
                "<path d='M120 40 C150 34 186 52 192 92 C196 120 180 140 160 140 C140 140 132 120 146 108' stroke-opacity='.75'/></g>");
        }

        /// <summary>
        /// A filled glyph built from straight and curved polygons in a 110×120 box, all painted in
        /// one colour by the group fill.
        /// </summary>
        public static string RxGlyph(string color) => Box("0 0 110 120",
            $"<g fill='{color}'><path d='M14 14 H30 V98 H14 Z'/><path d='M4 10 H42 V16 H4 Z'/><path d='M3 96 H44 V102 H3 Z'/>" +
            "<path d='M30 10 H56 C80 10 92 23 92 39 C92 56 79 67 56 67 H30 V60 H53 C68 60 75 51 75 39 C75 26 68 17 53 17 H30 Z'/>" +
            "<path d='M44 62 H60 L104 114 H88 Z'/><path d='M60 100 L94 70 L100 76 L66 106 Z'/></g>");

        /// <summary>
        /// Two rounded bars 40 units thick, crossing at the centre of the 120 box. radius rounds
        /// the corners of both bars.
        /// </summary>
        public static string Cross(string color, double radius = 10) => Box("0 0 120 120",
            $"<rect x='40' y='8' width='40' height='104' rx='{N(radius)}' fill='{color}'/><rect x='8' y='40' width='104' height='40' rx='{N(radius)}' fill='{color}'/>");

        /// <summary>
        /// Two concentric cross outlines, a heavier outer one and a thin inner one inset by 6
        /// units, with no fill.
        /// </summary>
        public static string OutlineCross(string color) => Box("0 0 120 120",
            "<g fill='none' stroke='" + color + "' stroke-linejoin='round'><path d='M42 6 H78 V42 H114 V78 H78 V114 H42 V78 H6 V42 H42 Z' stroke-width='2'/><path d='M48 12 H72 V48 H108 V72 H72 V108 H48 V72 H12 V48 H48 Z' stroke-width='.8'/></g>");

        /// <summary>
        /// Small line icons on a 24×24 grid, stroked and not filled. Any unknown name falls back to
        /// a plain circle of radius 8 instead of failing.
        /// </summary>
        public static string Icon(string name, string color)
        {
            string d = name switch
            {
                "pin" => "<path d='M12 21.5s-6.5-6-6.5-11.5a6.5 6.5 0 0 1 13 0c0 5.5-6.5 11.5-6.5 11.5z'/><circle cx='12' cy='10' r='2.4'/>",
                "phone" => "<path d='M5.5 3.5h3.2l1.8 4.6-2.2 1.4a11 11 0 0 0 6.2 6.2l1.4-2.2 4.6 1.8v3.2a2 2 0 0 1-2.2 2A16.5 16.5 0 0 1 3.5 5.7a2 2 0 0 1 2-2.2z'/>",
                "id" => "<rect x='3' y='5' width='18' height='14' rx='2.5'/><circle cx='8.5' cy='11' r='2'/><path d='M6 16c.6-1.4 1.5-2 2.5-2s1.9.6 2.5 2M14 10h4M14 13.5h4'/>",
                "clinic" => "<path d='M4 21V6.5L12 3l8 3.5V21M2.5 21h19'/><path d='M12 8.5v5M9.5 11h5M10 21v-3.5h4V21'/>",
                "doc" => "<path d='M6 3h8l4 4v14H6z'/><path d='M14 3v4h4M9 12h6M9 16h6'/>",
                "calendar" => "<rect x='3.5' y='5' width='17' height='15.5' rx='2'/><path d='M3.5 10h17M8 3v4M16 3v4'/>",
                _ => "<circle cx='12' cy='12' r='8'/>",
            };
            return Box("0 0 24 24", $"<g fill='none' stroke='{color}' stroke-width='1.7' stroke-linecap='round' stroke-linejoin='round'>{d}</g>");
        }

        // ── Decoración de página (blobs, filigranas, tramas) ──

        /// <summary>Blob orgánico suave (centro cx,cy, radio promedio, semilla para
        /// variedad, ondulación, cantidad de puntos) — trazado Catmull-Rom → Bézier.</summary>
        public static string Blob(double cx, double cy, double r, int seed, double wobble = 0.22, int points = 7)
        {
            // A fixed seed replays the same random sequence, so one seed gives a repeatable shape.
            // With r = 100 and wobble 0.22, each point's radius falls in [78, 122).
            var rnd = new Random(seed);
            var pts = new List<(double X, double Y)>();
            for (var i = 0; i < points; i++)
            {
                // The angle jitter of up to 0.35 rad is smaller than the 2π/7 ≈ 0.90 rad spacing
                // of the default seven points. The points therefore keep their order around the
                // centre and the outline does not cross itself.
                var ang = i * 2 * Math.PI / points + rnd.NextDouble() * 0.35;
                var rr = r * (1 - wobble + rnd.NextDouble() * wobble * 2);
                pts.Add((cx + rr * Math.Cos(ang), cy + rr * Math.Sin(ang)));
            }
            return SmoothClosed(pts);
        }

        /// <summary>
        /// Turns a closed ring of points into cubic Béziers that pass through every point
        /// (Catmull-Rom with the usual 1/6 tangent factor). It needs at least one point; an empty
        /// list throws on p[0].
        /// </summary>
        public static string SmoothClosed(IReadOnlyList<(double X, double Y)> p)
        {
            var sb = new StringBuilder("M" + N(p[0].X) + " " + N(p[0].Y));
            var n = p.Count;
            // The loop draws n segments, p[i] to p[i+1]. The last one wraps back to p[0], so the
            // curve closes smoothly before Z.
            for (var i = 0; i < n; i++)
            {
                // Adding n before the modulo keeps the index positive. For n = 7 and i = 0, p0 is
                // p[6].
                var p0 = p[(i - 1 + n) % n];
                var p1 = p[i];
                var p2 = p[(i + 1) % n];
                var p3 = p[(i + 2) % n];
                // The first control point leaves p1 along the direction from p0 to p2. The second
                // control point reaches p2 along the direction from p1 to p3, so neighbouring
                // segments share tangents at each point.
                var c1x = p1.X + (p2.X - p0.X) / 6;
                var c1y = p1.Y + (p2.Y - p0.Y) / 6;
                var c2x = p2.X - (p3.X - p1.X) / 6;
                var c2y = p2.Y - (p3.Y - p1.Y) / 6;
                sb.Append($" C{N(c1x)} {N(c1y)} {N(c2x)} {N(c2y)} {N(p2.X)} {N(p2.Y)}");
            }
            return sb.Append(" Z").ToString();
        }

        /// <summary>Hexágono plano (6 vértices) centrado en (cx,cy) radio r.</summary>
        public static string Hex(double cx, double cy, double r)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < 6; i++)
            {
                // With angles of 60·i − 90 degrees, i = 0 gives (cx, cy − r), so one vertex points
                // straight up in SVG's downward y axis.
                var a = Math.PI / 180 * (60 * i - 90);
                sb.Append(i == 0 ? "M" : " L").Append($"{N(cx + r * Math.Cos(a))} {N(cy + r * Math.Sin(a))}");
            }
            return sb.Append(" Z").ToString();
        }

        /// <summary>Roseta: número de lóbulos alrededor de un disco (mandala/ornamento).</summary>
        public static string Rosette(double cx, double cy, double r, double depth, int lobes)
        {
            var sb = new StringBuilder();
            // Eight samples per lobe. For 6 lobes that is 48 steps and 49 points, the last equal
            // to the first.
            var steps = lobes * 8;
            for (var i = 0; i <= steps; i++)
            {
                var a = i * 2 * Math.PI / steps;
                // The radius swings between r, at angles where cos(a·lobes) = 1, and r − depth
                // halfway between them. With lobes = 6, the full radius recurs every 60 degrees.
                var rr = r - depth * (0.5 - 0.5 * Math.Cos(a * lobes));
                sb.Append(i == 0 ? "M" : " L").Append($"{N(cx + rr * Math.Cos(a))} {N(cy + rr * Math.Sin(a))}");
            }
            return sb.Append(" Z").ToString();
        }

        /// <summary>Onda senoidal horizontal (<paramref name="vertical"/>=false) o vertical.</summary>
        public static string Wave(double from, double to, double at, double amp, double period, double phase, bool vertical = false)
        {
            var sb = new StringBuilder();
            // Samples about 16 times per period but never closer than 0.8 units. Divider's period
            // of 14 gives a step of 0.875, about 229 points over 0..200.
            var step = Math.Max(0.8, period / 16);
            // The 0.01 slack lets a final sample land on 'to' despite floating-point drift in the
            // repeated additions.
            for (var t = from; t <= to + 0.01; t += step)
            {
                // Phase and position are measured from 'from', so the wave starts at at +
                // amp·sin(phase) no matter where the range begins.
                var v = at + amp * Math.Sin((t - from) / period * 2 * Math.PI + phase);
                var (x, y) = vertical ? (v, t) : (t, v);
                sb.Append(sb.Length == 0 ? "M" : " L").Append($"{N(x)} {N(y)}");
            }
            return sb.ToString();
        }

        /// <summary>Hojas a lo largo de una rama (filigrana orgánica) +
        /// un trazo base.</summary>
        public static string Branch(string stroke, string fill, double sw = 1.2)
        {
            var sb = new StringBuilder($"<g fill='none' stroke='{stroke}' stroke-width='{N(sw)}' stroke-linecap='round' stroke-linejoin='round'>");
            // trazo base
            sb.Append("<path d='M4 116 C40 96 80 70 112 52 C140 36 170 22 196 6'/>");
            // Eight leaves at increasing positions along the branch, alternating sides through d =
            // ±1. Their lengths rise to 32 near the middle and fall to 17 near the tip.
            var leaves = new (double t, int d, double len)[] { (t: 0.12, d: 1, len: 26d), (0.22, -1, 30d), (0.34, 1, 32d), (0.46, -1, 32d),
                                 (0.58, 1, 30d), (0.70, -1, 27d), (0.82, 1, 22d), (0.92, -1, 17d) };
            foreach (var lf in leaves)
            {
                var mp = BranchPoint(lf.t);
                // Each leaf points 0.95 rad off the branch tangent, to the left or right of it
                // depending on d.
                var tip2 = mp.a + lf.d * 0.95;
                var ex = mp.x + lf.len * Math.Cos(tip2);
                var ey = mp.y + lf.len * Math.Sin(tip2);
                // (px, py) is the unit normal to the leaf axis. The two quadratic curves bulge by
                // bend on opposite sides of the midpoint; a leaf of length 26 bulges 8.32 each
                // way.
                var px = -Math.Sin(tip2);
                var py = Math.Cos(tip2);
                var bend = lf.len * 0.32;
                var mx = (mp.x + ex) / 2;
                var my = (mp.y + ey) / 2;
                sb.Append($"<path d='M{N(mp.x)} {N(mp.y)} Q{N(mx + px * bend)} {N(my + py * bend)} {N(ex)} {N(ey)} Q{N(mx - px * bend)} {N(my - py * bend)} {N(mp.x)} {N(mp.y)} Z' fill='{fill}'/>");
                // The midrib stops at 80% of the leaf length and is faded so it reads as a vein
                // inside the filled leaf.
                sb.Append($"<path d='M{N(mp.x)} {N(mp.y)} L{N(mp.x + (ex - mp.x) * 0.8)} {N(mp.y + (ey - mp.y) * 0.8)}' stroke-opacity='.6'/>");
            }
            return sb.Append("</g>").ToString();
        }

        /// <summary>Punto (x,y) + ángulo en un parámetro t∈[0,1] sobre el trazo base de Branch.</summary>
        internal static (double x, double y, double a) BranchPoint(double t)
        {
            // These control points are the two cubic segments of Branch's base path. They must
            // stay equal to that path string, or the leaves drift off the drawn line.
            var a = t < 0.5
                ? new[] { (4d, 116d), (40d, 96d), (80d, 70d), (112d, 52d) }
                : new[] { (112d, 52d), (140d, 36d), (170d, 22d), (196d, 6d) };
            // Maps t onto the local parameter of one half. t = 0.12 gives st = 0.24 on the first
            // segment, and t = 0.5 gives st = 0, the shared point (112, 52).
            var st = t < 0.5 ? t * 2 : (t - 0.5) * 2;
            var u = 1 - st;
            var x = u * u * u * a[0].Item1 + 3 * u * u * st * a[1].Item1 + 3 * u * st * st * a[2].Item1 + st * st * st * a[3].Item1;
            var y = u * u * u * a[0].Item2 + 3 * u * u * st * a[1].Item2 + 3 * u * st * st * a[2].Item2 + st * st * st * a[3].Item2;
            // The derivative of the cubic Bézier. Atan2 of its components gives the tangent angle
            // in radians, which Branch uses to orient the leaves.
            var vx = 3 * u * u * (a[1].Item1 - a[0].Item1) + 6 * u * st * (a[2].Item1 - a[1].Item1) + 3 * st * st * (a[3].Item1 - a[2].Item1);
            var vy = 3 * u * u * (a[1].Item2 - a[0].Item2) + 6 * u * st * (a[2].Item2 - a[1].Item2) + 3 * st * st * (a[3].Item2 - a[2].Item2);
            return (x, y, Math.Atan2(vy, vx));
        }

        /// <summary>Separador decorativo 200×10 (<c>kind</c> =
        /// diamond / dots / wave / heart / leaf / hex / deco / cross).</summary>
        public static string Divider(string color, string kind = "diamond")
        {
            // Every case draws in a 200×10 strip. Each line leaves a gap around x = 100 for a
            // centre ornament, whose half-width sets the gap, for example 86..114 for dots. Any
            // unrecognised kind falls to the diamond.
            switch (kind)
            {
                case "dots":
                    return Box("0 0 200 10",
                        $"<path d='M0 5 H86 M114 5 H200' stroke='{color}' stroke-width='.7'/><circle cx='93' cy='5' r='1.6' fill='{color}'/><circle cx='100' cy='5' r='2.4' fill='{color}'/><circle cx='107' cy='5' r='1.6' fill='{color}'/>");
                case "wave":
                    // An amplitude of 2.4 around y = 5 keeps the wave between 2.6 and 7.4, inside
                    // the 10-unit height.
                    return Box("0 0 200 10",
                        $"<path d='{Wave(0, 200, 5, 2.4, 14, 0, false)}' fill='none' stroke='{color}' stroke-width='.9'/>");
                case "heart":
                    return Box("0 0 200 10",
                        $"<path d='M0 5 H88 M112 5 H200' stroke='{color}' stroke-width='.7'/><path d='M100 9 C96 6 93 4.5 93 2.8 C93 1.4 95 .6 96.6 1.4 C98 2 99.4 3.2 100 4 C100.6 3.2 102 2 103.4 1.4 C105 .6 107 1.4 107 2.8 C107 4.5 104 6 100 9 Z' fill='{color}'/>");
                case "leaf":
                    return Box("0 0 200 10",
                        $"<path d='M0 5 H84 M116 5 H200' stroke='{color}' stroke-width='.7'/><path d='M88 5 Q100 -2 112 5 Q100 12 88 5 Z' fill='{color}' fill-opacity='.85'/>");
                case "hex":
                    return Box("0 0 200 10",
                        $"<path d='M0 5 H90 M110 5 H200' stroke='{color}' stroke-width='.7'/><path d='{Hex(100, 5, 4.6)}' fill='none' stroke='{color}' stroke-width='1'/><circle cx='100' cy='5' r='1.4' fill='{color}'/>");
                case "deco":
                    return Box("0 0 200 10",
                        $"<path d='M0 3.5 H84 M0 6.5 H84 M116 3.5 H200 M116 6.5 H200' stroke='{color}' stroke-width='.6'/><path d='M100 0 L106 5 L100 10 L94 5 Z M88 5 L91 2 L94 5 L91 8 Z M106 5 L109 2 L112 5 L109 8 Z' fill='{color}'/>");
                case "cross":
                    return Box("0 0 200 10",
                        $"<path d='M0 5 H90 M110 5 H200' stroke='{color}' stroke-width='.7'/><path d='M98.4 1 h3.2 v2.4 h2.4 v3.2 h-2.4 v2.4 h-3.2 v-2.4 h-2.4 v-3.2 h2.4 Z' fill='{color}'/>");
                default:
                    return Box("0 0 200 10",
                        $"<path d='M0 5 H90 M110 5 H200' stroke='{color}' stroke-width='.7'/><path d='M100 1 L104 5 L100 9 L96 5 Z' fill='{color}'/>");
            }
        }
    }
    private sealed partial record EmblemArt(string Svg, (float W, float H) Size, float OffsetY = 0);

    /// <summary>
    /// Holds the fields of one issued document. Cert is a flag, and Modality defaults to null when
    /// not given.
    /// </summary>
    private sealed record DocInfo(string Title, string Id, Prescriber Pr, string Url, string Note,
        bool Cert, DateTime Issued, string Place, string? Modality = null);
}
