using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

// Piezas que las demás partes de ClinicalPdf llaman y que no estaban en ninguna.
public static partial class ClinicalPdf
{
    /// <summary>Alineación horizontal de un bloque o de un texto.</summary>
    private enum HA { Left, Center, Right }

    internal static partial class Art
    {
        /// <summary>Grupo SVG de trazas de circuito (cobre aqua, sin relleno) con su transformación.</summary>
        public static string CircuitGroup(string transform, string body)
            => $"<g transform='{transform}' fill='none' stroke='#13B9D8' stroke-opacity='.55' stroke-width='.7' stroke-linecap='round' stroke-linejoin='round'>{body}</g>";

        /// <summary>Un segmento recto de (x1,y1) a (x2,y2).</summary>
        public static string Line(double x1, double y1, double x2, double y2)
            => $"<path d='M{N(x1)} {N(y1)} L{N(x2)} {N(y2)}'/>";
    }

    /// <summary>Clásico: el paciente como renglones de formulario (nombre y documento; edad, sexo, H. C. y fecha).</summary>
    private static void PatientClassic(IContainer x, Ctx c, Patient pt, DateTime issued)
        => PatientBox(x, c, pt, issued, []);

    private sealed partial class CircuitoKit
    {
        /// <summary>
        /// La franja del bisturí hecha traza de PCB: un bus a lo ancho de la cabecera con un
        /// quiebre a 45° y una almohadilla en cada extremo (unidades normalizadas a 202 de ancho).
        /// </summary>
        private static string Bisturi(double w)
        {
            // k rescales the 202-unit drawing to width w; for example, w = 404 gives k = 2. The
            // circle sits outside the scaled group, so its centre is multiplied by k here while
            // its radius stays 1.2.
            double k = w / 202;
            return Art.CircuitGroup($"scale({Art.N(k)})",
                Art.Line(0, 9, 30, 9) + Art.Line(30, 9, 36, 3) + Art.Line(36, 3, 120, 3) + Art.Line(120, 3, 124, 7) + Art.Line(124, 7, 150, 7))
                + $"<circle cx='{Art.N(150 * k)}' cy='{Art.N(7 * k)}' r='1.2' fill='none' stroke='#13B9D8' stroke-opacity='.7' stroke-width='.5'/>";
        }
    }

    private sealed partial class SuizoKit
    {
        /// <summary>La frase que certifica: días en letras y en cifras, y el rango de fechas.</summary>
        private static void CertText(IContainer x, Ctx c, SickLeave sl) => x.Text(t =>
        {
            t.DefaultTextStyle(s => s.FontSize(c.F(9.6f)).FontColor(c.P.Body).LineHeight(1.45f));
            t.Span("Que el/la paciente arriba identificado(a) ha sido evaluado(a) y, por su estado de salud, requiere descanso médico por ");
            // Days appear in words and as at least two digits, so 5 becomes "CINCO (05) DÍAS".
            // Only exactly 1 takes the singular.
            t.Span($"{InWords(sl.Days).ToUpper(Pe)} ({sl.Days:00}) {(sl.Days == 1 ? "DÍA" : "DÍAS")}").Bold().FontColor(c.P.Ink);
            t.Span(", ");
            t.Span(RangeText(sl.From, sl.To)).SemiBold().FontColor(c.P.Ink);
            t.Span(".");
        });
    }
}
