/*
 * Maps each style to its display name, its own accent color and a selector family, in one fixed
 * array. The family list is built from that array, one filter per family in selector order. The
 * lookups search by enum value and throw if it is missing. Paper formats get their interface names
 * and a ticket check.
 */
namespace RaldaRix.Core.Documents;

/// <summary>Familias del selector de estilos.</summary>
public enum PdfFamily { Clasicos, Modernos, Vivos, Naturales }

/// <summary>Un estilo del catálogo: nombre visible, acento propio y familia.</summary>
public sealed record PdfStyleInfo(PdfStyle Style, string Name, string Accent, PdfFamily Family);

/// <summary>Una familia del selector con sus variantes.</summary>
public sealed record PdfFamilyInfo(PdfFamily Family, string Name, string Hint, IReadOnlyList<PdfStyleInfo> Variants);

/// <summary>Catálogo de los 20 estilos de recetas y certificados, y nombres de los papeles.</summary>
public static class PdfStyles
{
    /// <summary>
    /// Must stay above Families: static initializers run in text order, so moving this array below
    /// it would leave it null when Of runs and make the type fail to initialize. It lists each of
    /// the 20 PdfStyle values once.
    /// </summary>
    static readonly PdfStyleInfo[] All =
    [
        new(PdfStyle.Clasico, "Clásico", "#1F4E79", PdfFamily.Clasicos),
        new(PdfStyle.Elegante, "Elegante", "#7A1F3D", PdfFamily.Clasicos),
        new(PdfStyle.Notarial, "Notarial", "#1E3A5F", PdfFamily.Clasicos),
        new(PdfStyle.Diploma, "Diploma", "#7C5A1E", PdfFamily.Clasicos),
        new(PdfStyle.ArtDeco, "Art déco", "#0F4C4A", PdfFamily.Clasicos),
        new(PdfStyle.Moderno, "Moderno", "#0F766E", PdfFamily.Modernos),
        new(PdfStyle.Minimal, "Minimal", "#334155", PdfFamily.Modernos),
        new(PdfStyle.Suizo, "Suizo", "#C8102E", PdfFamily.Modernos),
        new(PdfStyle.Lateral, "Lateral", "#1D4ED8", PdfFamily.Modernos),
        new(PdfStyle.Diagonal, "Diagonal", "#C2410C", PdfFamily.Modernos),
        new(PdfStyle.Vibrante, "Vibrante", "#7C3AED", PdfFamily.Vivos),
        new(PdfStyle.Aurora, "Aurora", "#4F46E5", PdfFamily.Vivos),
        new(PdfStyle.Circuito, "Circuito", "#0E7490", PdfFamily.Vivos),
        new(PdfStyle.Latido, "Latido", "#BE123C", PdfFamily.Vivos),
        new(PdfStyle.Gala, "Gala", "#5B21B6", PdfFamily.Vivos),
        new(PdfStyle.Botanico, "Botánico", "#2F6B3A", PdfFamily.Naturales),
        new(PdfStyle.Acuarela, "Acuarela", "#0E7C9B", PdfFamily.Naturales),
        new(PdfStyle.Celeste, "Celeste", "#1E6FB8", PdfFamily.Naturales),
        new(PdfStyle.Menta, "Menta", "#0F7F63", PdfFamily.Naturales),
        new(PdfStyle.Oleaje, "Oleaje", "#0B5E8E", PdfFamily.Naturales),
    ];

    /// <summary>Las familias en el orden del selector.</summary>
    public static IReadOnlyList<PdfFamilyInfo> Families { get; } =
    [
        new(PdfFamily.Clasicos, "Clásicos", "Sobrios, de membrete tradicional", Of(PdfFamily.Clasicos)),
        new(PdfFamily.Modernos, "Modernos", "Limpios, con bloques y filetes", Of(PdfFamily.Modernos)),
        new(PdfFamily.Vivos, "Vivos", "Color y formas que se notan", Of(PdfFamily.Vivos)),
        new(PdfFamily.Naturales, "Naturales", "Tonos suaves, hojas y agua", Of(PdfFamily.Naturales)),
    ];

    /// <summary>
    /// Keeps the array's order, so Clasicos yields Clásico, Elegante, Notarial, Diploma, Art déco.
    /// A family with no styles gets an empty array.
    /// </summary>
    static PdfStyleInfo[] Of(PdfFamily f) => All.Where(s => s.Family == f).ToArray();

    /// <summary>
    /// First throws InvalidOperationException for a value not in All, such as an out-of-range cast;
    /// every named PdfStyle is listed, so named values succeed.
    /// </summary>
    public static PdfStyleInfo Info(PdfStyle style) => All.First(s => s.Style == style);

    /// <summary>
    /// Each of the four PdfFamily values appears once in Families, so named values are found.
    /// </summary>
    public static PdfFamilyInfo Family(PdfFamily family) => Families.First(f => f.Family == family);

    /// <summary>
    /// For example, ArtDeco gives "Art déco".
    /// </summary>
    public static string DisplayName(PdfStyle style) => Info(style).Name;

    /// <summary>Nombre del papel para la interfaz.</summary>
    public static string FormatName(PaperFormat paper) => paper switch
    {
        PaperFormat.A4 => "A4",
        PaperFormat.A5 => "A5",
        PaperFormat.Ticket80 => "Ticket 80 mm",
        PaperFormat.Ticket58 => "Ticket 58 mm",
        _ => "Automático (A5 receta, A4 certificado)",
    };

    /// <summary>¿Es papel térmico de ticket?</summary>
    public static bool IsTicket(PaperFormat paper) => paper is PaperFormat.Ticket80 or PaperFormat.Ticket58;
}
