using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Doki — el robot médico de RaldaRix — dibujado en SVG con cuerpo, visor de laringoscopio y espejo
/// estilo años 50, estetoscopio y cruz médica en el pecho. Pensado para estar <b>hermoso quieto</b>:
/// «flota» siempre y puede hablar / escuchar / saludar sobrepuesto, sin cambiar de imagen.
/// El color lo marca CSS (<c>color</c> en <c>.doki</c>, con <c>currentColor</c>) para conectarse con
/// el acento de cada vista (cyan, gold, verde…); también se puede fijar uno distinto.
/// Vive en <c>RaldaRix.Shared</c> para usarse desde cualquier página vía <c>_Imports</c>.
/// </summary>
public class DokiRobot : ComponentBase
{
    /// <summary>
    /// Scoped-CSS marker. The same value is written into every element of the markup strings below,
    /// and the component's stylesheet selectors depend on it. Change it everywhere or styling stops
    /// applying.
    /// </summary>
    private const string Scope = "b-09sd7hnzgs";

    /// <summary>
    /// The shadow sits outside the "doki-float" group, so any transform on that group moves the
    /// figure but leaves the shadow in place.
    /// </summary>
    private const string Shadow =
        "<ellipse class=\"doki-shadow\" cx=\"60\" cy=\"134\" rx=\"22\" ry=\"4\" b-09sd7hnzgs></ellipse>\r\n    ";

    /// <summary>
    /// Coordinates use the 120×140 viewBox. SVG paints in document order, so later shapes cover
    /// earlier ones. The raised arm has its own "doki-wave" group so it can be animated apart from
    /// the body.
    /// </summary>
    private const string Figure =
        "<g class=\"doki-float\" b-09sd7hnzgs><line x1=\"60\" y1=\"22\" x2=\"60\" y2=\"11\" class=\"doki-line\" b-09sd7hnzgs></line>\r\n        " +
        "<circle cx=\"60\" cy=\"8\" r=\"4.5\" class=\"doki-bulb\" b-09sd7hnzgs></circle>\r\n        " +
        "<rect x=\"27\" y=\"21\" width=\"66\" height=\"50\" rx=\"20\" class=\"doki-shell\" b-09sd7hnzgs></rect>\r\n        " +
        "<path d=\"M31 33 Q60 19 89 33\" class=\"doki-band\" b-09sd7hnzgs></path>\r\n        " +
        "<circle cx=\"41\" cy=\"27.5\" r=\"7.5\" class=\"doki-mirror\" b-09sd7hnzgs></circle>\r\n        " +
        "<circle cx=\"41\" cy=\"27.5\" r=\"3\" class=\"doki-mirror-in\" b-09sd7hnzgs></circle>\r\n        " +
        "<rect x=\"35\" y=\"38\" width=\"50\" height=\"25\" rx=\"12.5\" class=\"doki-visor\" b-09sd7hnzgs></rect>\r\n        " +
        "<g class=\"doki-eyes\" b-09sd7hnzgs><path d=\"M44 53 q5.5 -7 11 0\" class=\"doki-eye\" b-09sd7hnzgs></path>\r\n            " +
        "<path d=\"M65 53 q5.5 -7 11 0\" class=\"doki-eye\" b-09sd7hnzgs></path></g>\r\n        " +
        "<circle cx=\"41\" cy=\"58\" r=\"2.2\" class=\"doki-cheek\" b-09sd7hnzgs></circle>\r\n        " +
        "<circle cx=\"79\" cy=\"58\" r=\"2.2\" class=\"doki-cheek\" b-09sd7hnzgs></circle>\r\n        " +
        "<rect x=\"54\" y=\"56\" width=\"12\" height=\"4\" rx=\"2\" class=\"doki-mouth\" b-09sd7hnzgs></rect>\r\n        " +
        "<circle cx=\"60\" cy=\"8\" r=\"8\" class=\"doki-ring\" b-09sd7hnzgs></circle>\r\n        " +
        "<rect x=\"52\" y=\"70\" width=\"16\" height=\"6\" rx=\"3\" class=\"doki-neck\" b-09sd7hnzgs></rect>\r\n        " +
        "<ellipse cx=\"27\" cy=\"94\" rx=\"6\" ry=\"12\" transform=\"rotate(14 27 94)\" class=\"doki-shell\" b-09sd7hnzgs></ellipse>\r\n        " +
        "<g class=\"doki-wave\" b-09sd7hnzgs><ellipse cx=\"94\" cy=\"90\" rx=\"6\" ry=\"12\" transform=\"rotate(-24 94 90)\" class=\"doki-shell\" b-09sd7hnzgs></ellipse></g>\r\n        " +
        "<path d=\"M38 75 H82 Q88 75 88.6 81 L91 113 Q91.6 123 81 123 H39 Q28.4 123 29 113 L31.4 81 Q32 75 38 75 Z\" class=\"doki-shell\" b-09sd7hnzgs></path>\r\n        " +
        "<rect x=\"56\" y=\"88\" width=\"8\" height=\"21\" rx=\"2\" class=\"doki-cross\" b-09sd7hnzgs></rect>\r\n        " +
        "<rect x=\"49.5\" y=\"94.5\" width=\"21\" height=\"8\" rx=\"2\" class=\"doki-cross\" b-09sd7hnzgs></rect>\r\n        " +
        "<path d=\"M42 76 C39 90 44 99 51 97\" class=\"doki-steth\" b-09sd7hnzgs></path>\r\n        " +
        "<path d=\"M78 76 C82 92 80 104 73 110\" class=\"doki-steth\" b-09sd7hnzgs></path>\r\n        " +
        "<circle cx=\"71\" cy=\"113\" r=\"5\" class=\"doki-chest\" b-09sd7hnzgs></circle>\r\n        " +
        "<ellipse cx=\"60\" cy=\"127\" rx=\"16\" ry=\"3.2\" class=\"doki-jet\" b-09sd7hnzgs></ellipse></g>";

    /// <summary>Clase extra, p. ej. <c>"hero"</c> o <c>"float"</c>; la combina con los estados de movimiento.</summary>
    [Parameter] public string Class { get; set; }

    /// <summary>Tamaño en píxeles (alto); el ancho se escala solo para conservar la proporción del dibujo.</summary>
    [Parameter] public int Size { get; set; } = 96;

    /// <summary>Quito la animación de flotar (a veces un ícono debe quedarse quieto hasta que pasa algo).</summary>
    [Parameter] public bool Still { get; set; }

    /// <summary>«Está hablando»: se mueve la boca.</summary>
    [Parameter] public bool Talking { get; set; }

    /// <summary>«Está escuchando»: pulso suave alrededor del cuerpo.</summary>
    [Parameter] public bool Listening { get; set; }

    /// <summary>
    /// Opcional: color en hexadecimal para el acento. Si queda vacío,
    /// el color lo da CSS (<c>color</c> en <c>.doki</c>).
    /// </summary>
    [Parameter] public string Color { get; set; }

    /// <summary>
    /// A null style is left off the element, so an invalid or missing Color lets the CSS colour
    /// apply.
    /// </summary>
    private string AccentStyle => IsHex(Color) ? "--doki-accent:" + Color : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // When a flag is off, its slot leaves extra spaces in the class list. A null Class adds
        // nothing.
        builder.AddAttribute(1, "class", "doki " + (Still ? "still" : "") + " " + (Talking ? "talking" : "") + " "
            + (Listening ? "listening" : "") + " " + Class);
        builder.AddAttribute(2, "style", AccentStyle);
        builder.AddAttribute(3, "viewBox", "0 0 120 140");
        builder.AddAttribute(4, "width", Size);
        // Keeps the 120:140 ratio with integer division, which truncates. For example, 96 gives
        // 112 and 92 gives 107 (12880/120 = 107.33).
        builder.AddAttribute(5, "height", Size * 140 / 120);
        builder.AddAttribute(6, "role", "img");
        builder.AddAttribute(7, "aria-label", "Doki, el robot médico de RaldaRix");
        // A value-less attribute renders as the bare scope marker.
        builder.AddAttribute(8, Scope);
        builder.AddMarkupContent(9, Shadow);
        builder.AddMarkupContent(10, Figure);
        builder.CloseElement();
    }

    // Solo #RRGGBB: nada de nombres CSS.
    // Si llega algo que no sea hex, no pongo nada y el color lo da CSS.
    private static bool IsHex(string c) =>
        c is not null && c.Length == 7 && c[0] == '#' &&
        c.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
}
