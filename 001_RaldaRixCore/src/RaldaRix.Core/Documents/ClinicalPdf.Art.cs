namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    /// <summary>Utilidades SVG para los dibujos del PDF.</summary>
    internal static partial class Art
    {
        /// <summary>
        /// Formats numbers for SVG attributes: rounds to two decimals and drops trailing zeros, so
        /// 5.0 gives "5" and 3.14159 gives "3.14", formatted through Inv.
        /// </summary>
        public static string N(double v) => Math.Round(v, 2).ToString("0.##", Inv);

        /// <summary>SVG con el viewBox en unidades del lienzo (<paramref name="w"/>×<paramref name="h"/>) y el tamaño de salida
        /// igual al lienzo.</summary>
        public static string Svg(double w, double h, string body)
            => $"<svg xmlns='http://www.w3.org/2000/svg' width='{N(w)}' height='{N(h)}' viewBox='0 0 {N(w)} {N(h)}'>{body}</svg>";

        /// <summary>SVG con sólo el viewBox (el tamaño lo pone quien lo usa).</summary>
        public static string Box(string viewBox, string body)
            => $"<svg xmlns='http://www.w3.org/2000/svg' viewBox='{viewBox}'>{body}</svg>";
    }
}
