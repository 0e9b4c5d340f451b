/*
 * Draws a 24×24 stroke icon inline as SVG, in the text colour. Render passes the name through
 * Strokes, a fixed table that turns each icon name into SVG markup built with the P, C and R
 * helpers, and then wraps that markup in Svg. A name that is not in the table falls back to a
 * centred circle of radius 9. Svg is internal so SpecialtyIcon can wrap its own strokes in the
 * same frame.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Ícono de trazo, en línea (SVG de 24×24 con el color del texto). Un nombre
/// que no está en la lista dibuja un círculo neutro.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// An empty or unknown name does not throw; it falls into the default branch and draws the
    /// neutral circle.
    /// </summary>
    [Parameter] [EditorRequired] public string Name { get; set; } = "";

    /// <summary>
    /// Appended after the fixed "i " class. A null value leaves just "i ", so the base icon styles
    /// always apply.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// The markup string is rebuilt on each render by concatenating helper outputs. For example,
    /// "plus" yields two path elements, and "search" yields one circle and one path.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) => Svg(builder, Class, Strokes(Name));

    /// <summary>
    /// El <c>svg</c> de trazo de 24×24 con <paramref name="strokes"/> dentro; también lo usa
    /// <see cref="SpecialtyIcon"/> para sus íconos propios. Secuencias 0 a 9.
    /// </summary>
    internal static void Svg(RenderTreeBuilder builder, string? cssClass, string strokes)
    {
        // The sequence numbers are fixed at 0 to 9 and the function opens its own element. Icon
        // and SpecialtyIcon can call it directly from their BuildRenderTree because each renders
        // nothing else.
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "viewBox", "0 0 24 24");
        // With no fill and a stroke of currentColor, only outlines are drawn, in the colour the
        // CSS sets on the surrounding text.
        builder.AddAttribute(2, "fill", "none");
        builder.AddAttribute(3, "stroke", "currentColor");
        builder.AddAttribute(4, "stroke-width", "2");
        builder.AddAttribute(5, "stroke-linecap", "round");
        builder.AddAttribute(6, "stroke-linejoin", "round");
        // Hidden from screen readers. Any meaning must come from the text next to the icon, as
        // with " Buscar el código CIE-10" in CieHelp.
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddAttribute(8, "class", "i " + cssClass);
        // The strokes are inserted as raw markup without escaping, so the string must already be
        // well-formed SVG. In this class it comes only from the fixed table in Strokes.
        builder.AddMarkupContent(9, strokes);
        builder.CloseElement();
    }

    /// <summary>Trazos SVG de cada ícono.</summary>
    private static string Strokes(string name) => name switch
    {
        "activity" => P("M22 12h-4l-3 9L9 3l-3 9H2"),
        "alert" => P("M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h16.9a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z") + P("M12 9v4") + P("M12 17h.01"),
        "arrow" => P("M5 12h14") + P("m12 5 7 7-7 7"),
        "bed" => P("M2 4v16") + P("M2 8h18a2 2 0 0 1 2 2v10") + P("M2 17h20") + P("M6 8v9"),
        "bell" => P("M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9") + P("M10.3 21a1.9 1.9 0 0 0 3.4 0"),
        "brain" => P("M12 5a3 3 0 1 0-6 .1 4 4 0 0 0-2.5 5.8A4 4 0 0 0 6 18a4 4 0 0 0 6 1V5Z") + P("M12 5a3 3 0 1 1 6 .1 4 4 0 0 1 2.5 5.8A4 4 0 0 1 18 18a4 4 0 0 1-6 1"),
        "calendar" => R(3, 4, 18, 18, 2) + P("M16 2v4") + P("M8 2v4") + P("M3 10h18"),
        "camera" => P("M14.5 4h-5L7 7H4a2 2 0 0 0-2 2v9a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V9a2 2 0 0 0-2-2h-3l-2.5-3Z") + C(12, 13, 3),
        "chat" => P("M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z"),
        "check" => P("M20 6 9 17l-5-5"),
        "chevron" => P("m9 18 6-6-6-6"),
        "clipboard" => R(8, 2, 8, 4, 1) + P("M16 4h2a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h2"),
        "clock" => C(12, 12, 10) + P("M12 6v6l4 2"),
        "copy" => R(8, 8, 14, 14, 2) + P("M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2"),
        "download" => P("M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4") + P("m7 10 5 5 5-5") + P("M12 15V3"),
        "external" => P("M15 3h6v6") + P("M10 14 21 3") + P("M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6"),
        "file" => P("M15 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V7Z") + P("M14 2v4a2 2 0 0 0 2 2h4"),
        "folder" => P("M20 20a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-7.9a2 2 0 0 1-1.7-.9l-.8-1.2A2 2 0 0 0 7.9 3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2Z"),
        "grid" => R(3, 3, 7, 7, 1) + R(14, 3, 7, 7, 1) + R(14, 14, 7, 7, 1) + R(3, 14, 7, 7, 1),
        "headphones" => P("M3 14h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-7a9 9 0 0 1 18 0v7a2 2 0 0 1-2 2h-1a2 2 0 0 1-2-2v-3a2 2 0 0 1 2-2h3"),
        "heart" => P("M19 14c1.5-1.5 3-3.2 3-5.5A5.5 5.5 0 0 0 16.5 3c-1.8 0-3 .5-4.5 2-1.5-1.5-2.7-2-4.5-2A5.5 5.5 0 0 0 2 8.5c0 2.3 1.5 4 3 5.5l7 7Z"),
        "history" => P("M3 12a9 9 0 1 0 9-9 9.8 9.8 0 0 0-6.7 2.7L3 8") + P("M3 3v5h5") + P("M12 7v5l4 2"),
        "hospital" => P("M12 6v4") + P("M14 14h-4") + P("M14 18h-4") + P("M14 8h-4") + P("M18 12h2a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2v-9a2 2 0 0 1 2-2h2") + P("M18 22V4a2 2 0 0 0-2-2H8a2 2 0 0 0-2 2v18"),
        "idcard" => R(2, 5, 20, 14, 2) + C(8, 12, 2) + P("M14 10h4") + P("M14 14h4"),
        "image" => R(3, 3, 18, 18, 2) + C(9, 9, 2) + P("m21 15-3.1-3.1a2 2 0 0 0-2.8 0L6 21"),
        "info" => C(12, 12, 10) + P("M12 16v-4") + P("M12 8h.01"),
        "key" => C(7.5, 15.5, 5.5) + P("m21 2-9.6 9.6") + P("m15.5 7.5 3 3L22 7l-3-3"),
        "keyboard" => R(2, 4, 20, 16, 2) + P("M6 8h.01") + P("M10 8h.01") + P("M14 8h.01") + P("M18 8h.01") + P("M7 16h10"),
        "link" => P("M10 13a5 5 0 0 0 7.5.5l3-3a5 5 0 0 0-7-7l-1.7 1.7") + P("M14 11a5 5 0 0 0-7.5-.5l-3 3a5 5 0 0 0 7 7l1.7-1.7"),
        "lock" => R(3, 11, 18, 11, 2) + P("M7 11V7a5 5 0 0 1 10 0v4"),
        "mail" => R(2, 4, 20, 16, 2) + P("m22 7-8.97 5.7a1.94 1.94 0 0 1-2.06 0L2 7"),
        "message" => P("M7.9 20A9 9 0 1 0 4 16.1L2 22Z"),
        "mic" => R(9, 2, 6, 13, 3) + P("M19 10v2a7 7 0 0 1-14 0v-2") + P("M12 19v3"),
        "monitor" => R(2, 3, 20, 14, 2) + P("M8 21h8") + P("M12 17v4"),
        "nfc" => P("M6 8.3a6 6 0 0 1 0 7.4") + P("M10 5.5a10 10 0 0 1 0 13") + P("M14 3a14 14 0 0 1 0 18") + P("M2.5 10.5a2 2 0 0 1 0 3"),
        "notes" => P("M15 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V7Z") + P("M8 13h8") + P("M8 17h8") + P("M8 9h2"),
        "palette" => C(13.5, 6.5, .5) + C(17.5, 10.5, .5) + C(8.5, 7.5, .5) + C(6.5, 12.5, .5) + P("M12 2a10 10 0 0 0 0 20c.9 0 1.7-.8 1.7-1.7 0-.4-.2-.8-.4-1.1-.3-.3-.4-.7-.4-1.1a1.6 1.6 0 0 1 1.6-1.7h2A5.6 5.6 0 0 0 22 11c0-5-4.5-9-10-9z"),
        "paperclip" => P("m21.4 11-9.2 9.2a6 6 0 0 1-8.5-8.5l8.6-8.6a4 4 0 0 1 5.7 5.7l-8.6 8.6a2 2 0 0 1-2.8-2.8l8.5-8.5"),
        "pen" => P("M12 20h9") + P("M16.5 3.5a2.1 2.1 0 0 1 3 3L7 19l-4 1 1-4Z"),
        "pin" => P("M20 10c0 6-8 12-8 12s-8-6-8-12a8 8 0 0 1 16 0Z") + C(12, 10, 3),
        "plus" => P("M5 12h14") + P("M12 5v14"),
        "printer" => P("M6 9V2h12v7") + P("M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2") + R(6, 14, 12, 8, 0),
        "replay" => P("M3 12a9 9 0 1 0 3-6.7L3 8") + P("M3 3v5h5"),
        "rx" => P("M6 20V4h5a4 4 0 0 1 0 8H6") + P("m11 12 8 8") + P("m19 12-8 8"),
        "save" => P("M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z") + P("M17 21v-8H7v8") + P("M7 3v5h8"),
        "screen-share" => R(2, 3, 20, 14, 2) + P("M8 21h8") + P("M12 17v4") + P("m9 10 3-3 3 3") + P("M12 7v6"),
        "search" => C(11, 11, 8) + P("m21 21-4.3-4.3"),
        "send" => P("M14.5 21.7a.5.5 0 0 0 .9 0L22 2.6a.5.5 0 0 0-.6-.6L2.3 8.6a.5.5 0 0 0 0 .9l8 3.2a2 2 0 0 1 1.1 1.1z") + P("m21.9 2.1-11 11"),
        "share" => C(18, 5, 3) + C(6, 12, 3) + C(18, 19, 3) + P("m8.6 13.5 6.8 4") + P("m15.4 6.5-6.8 4"),
        "shield" => P("M20 13c0 5-3.5 7.5-7.7 9a1 1 0 0 1-.7 0C7.5 20.5 4 18 4 13V6a1 1 0 0 1 1-1c2 0 4.5-1.2 6.2-2.7a1.2 1.2 0 0 1 1.6 0C14.5 3.8 17 5 19 5a1 1 0 0 1 1 1z") + P("m9 12 2 2 4-4"),
        "signal" => P("M2 20h.01") + P("M7 20v-4") + P("M12 20v-8") + P("M17 20V8") + P("M22 4v16"),
        "sliders" => P("M4 21v-7") + P("M4 10V3") + P("M12 21v-9") + P("M12 8V3") + P("M20 21v-5") + P("M20 12V3") + P("M2 14h4") + P("M10 8h4") + P("M18 16h4"),
        "sparkle" => P("M12 3l1.9 5.8L20 10.5l-6.1 1.7L12 18l-1.9-5.8L4 10.5l6.1-1.7Z") + P("M20 3v4") + P("M22 5h-4"),
        "stethoscope" => P("M11 2v2") + P("M5 2v2") + P("M5 3H4a2 2 0 0 0-2 2v4a6 6 0 0 0 12 0V5a2 2 0 0 0-2-2h-1") + P("M8 15a6 6 0 0 0 12 0v-3") + C(20, 10, 2),
        "stop" => R(6, 6, 12, 12, 2),
        "swap" => P("m16 3 4 4-4 4") + P("M20 7H4") + P("m8 21-4-4 4-4") + P("M4 17h16"),
        "timer" => P("M10 2h4") + P("M12 14l3-3") + C(12, 14, 8),
        "trash" => P("M3 6h18") + P("M19 6v14c0 1-1 2-2 2H7c-1 0-2-1-2-2V6") + P("M8 6V4c0-1 1-2 2-2h4c1 0 2 1 2 2v2"),
        "upload" => P("M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4") + P("m17 8-5-5-5 5") + P("M12 3v12"),
        "user" => P("M19 21v-2a4 4 0 0 0-4-4H9a4 4 0 0 0-4 4v2") + C(12, 7, 4),
        "users" => P("M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2") + C(9, 7, 4) + P("M22 21v-2a4 4 0 0 0-3-3.9") + P("M16 3.1a4 4 0 0 1 0 7.8"),
        "video" => P("m16 13 5.2 3.5a.5.5 0 0 0 .8-.4V7.9a.5.5 0 0 0-.8-.4L16 11") + R(2, 6, 14, 12, 2),
        "x" => P("M18 6 6 18") + P("m6 6 12 12"),
        "zap" => P("M13 2 3 14h9l-1 8 10-12h-9l1-8z"),
        "zoom-in" => C(11, 11, 8) + P("m21 21-4.3-4.3") + P("M11 8v6") + P("M8 11h6"),
        "zoom-out" => C(11, 11, 8) + P("m21 21-4.3-4.3") + P("M8 11h6"),
        _ => C(12, 12, 9),
    };

    /// <summary>
    /// The path data is placed between double quotes without escaping, so it must contain no double
    /// quote. The literal path strings in the table meet this.
    /// </summary>
    private static string P(string d) => "<path d=\"" + d + "\"></path>";

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal mark whatever the server culture. For
    /// example, C(13.5, 6.5, .5) gives cx="13.5" cy="6.5" r="0.5" rather than "13,5" under a comma
    /// culture, which SVG would not parse as intended.
    /// </summary>
    private static string C(double cx, double cy, double r) =>
        FormattableString.Invariant($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\"></circle>");

    /// <summary>
    /// Builds a rectangle with rounded corners. For example, R(3, 4, 18, 18, 2) gives x="3" y="4"
    /// width="18" height="18" rx="2", and an rx of 0, as in the printer icon, leaves square
    /// corners.
    /// </summary>
    private static string R(double x, double y, double w, double h, double rx) =>
        FormattableString.Invariant($"<rect x=\"{x}\" y=\"{y}\" width=\"{w}\" height=\"{h}\" rx=\"{rx}\"></rect>");
}
