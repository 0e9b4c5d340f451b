/*
 * Draws an icon for a specialty name. Names in the Known set get their own SVG strokes, drawn
 * through Icon.Svg, and every other name is handed to the generic Icon component with the same
 * Class. Known and Strokes must list the same names, because a name in Known with no Strokes case
 * gets the empty default stroke string passed to Icon.Svg.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Ícono por especialidad. Nombres reconocidos → trazo propio; el resto,
/// al <see cref="Icon"/> genérico.
/// </summary>
public class SpecialtyIcon : ComponentBase
{
    /// <summary>Íconos de trazo propio.</summary>
    private static readonly HashSet<string> Known =
    [
        "stethoscope", "baby", "venus", "clipboard", "heart", "bone", "face",
        "wind", "apple", "droplet", "pill", "tooth", "thermometer", "scale",
        "kidney", "book", "search", "message", "send",
    ];

    /// <summary>
    /// An extra CSS class, passed unchanged to whichever branch draws the icon.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Looked up with the set's default string comparer, which is ordinal and case-sensitive, so a
    /// name that differs only in case goes to the generic icon.
    /// </summary>
    [Parameter] [EditorRequired] public string Name { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Known keeps any name without its own strokes from reaching the empty default case of
        // Strokes.
        if (Known.Contains(Name))
        {
            // Name only selects one of the fixed stroke strings; it is never inserted into the SVG
            // markup itself.
            Icon.Svg(builder, Class, Strokes(Name));
            // Returning here keeps the fallback component from also being rendered.
            return;
        }

        // Any name outside Known is delegated to Icon, which receives it unchanged.
        builder.OpenComponent<Icon>(10);
        // Fixed sequence numbers let the renderer match this component frame across renders, so a
        // change of Name or Class updates the parameters rather than recreating Icon.
        builder.AddComponentParameter(11, "Name", Name);
        builder.AddComponentParameter(12, "Class", Class);
        // Class is passed even when null, so Icon receives the parameter either way.
        builder.CloseComponent();
    }

    /// <summary>Trazos SVG de cada ícono propio.</summary>
    private static string Strokes(string name) => name switch
    {
        "stethoscope" => "<path d=\"M11 2v2\"></path><path d=\"M5 2v2\"></path><path d=\"M5 3H4a2 2 0 0 0-2 2v4a6 6 0 0 0 12 0V5a2 2 0 0 0-2-2h-1\"></path><path d=\"M8 15a6 6 0 0 0 12 0v-3\"></path><circle cx=\"20\" cy=\"10\" r=\"2\"></circle>",
        "baby" => "<path d=\"M9 12h.01\"></path><path d=\"M15 12h.01\"></path><path d=\"M10 16c.5.3 1.2.5 2 .5s1.5-.2 2-.5\"></path><path d=\"M19 6.3a9 9 0 0 1 1.8 3.9 2 2 0 0 1 0 3.6 9 9 0 0 1-17.6 0 2 2 0 0 1 0-3.6A9 9 0 0 1 12 3c2 0 3.5 1.1 3.5 2.5s-.9 2.5-2 2.5c-.8 0-1.5-.4-1.5-1\"></path>",
        "venus" => "<circle cx=\"12\" cy=\"9\" r=\"6\"></circle><path d=\"M12 15v7\"></path><path d=\"M9 19h6\"></path>",
        "clipboard" => "<rect width=\"8\" height=\"4\" x=\"8\" y=\"2\" rx=\"1\"></rect><path d=\"M16 4h2a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h2\"></path><path d=\"M9 14h6\"></path><path d=\"M12 11v6\"></path>",
        "heart" => "<path d=\"M19 14c1.5-1.5 3-3.2 3-5.5A5.5 5.5 0 0 0 16.5 3c-1.8 0-3 .5-4.5 2-1.5-1.5-2.7-2-4.5-2A5.5 5.5 0 0 0 2 8.5c0 2.3 1.5 4 3 5.5l7 7Z\"></path><path d=\"M3.2 12h6.3l.5-1 2 4.5 2-7 1.5 3.5h5.3\"></path>",
        "bone" => "<path d=\"M17 10c.7-.7 1.7 0 2.5 0a2.5 2.5 0 1 0 0-5 .5.5 0 0 1-.5-.5 2.5 2.5 0 1 0-5 0c0 .8.7 1.8 0 2.5l-7 7c-.7.7-1.7 0-2.5 0a2.5 2.5 0 0 0 0 5c.3 0 .5.2.5.5a2.5 2.5 0 1 0 5 0c0-.8-.7-1.8 0-2.5Z\"></path>",
        "face" => "<path d=\"M3 7V5a2 2 0 0 1 2-2h2\"></path><path d=\"M17 3h2a2 2 0 0 1 2 2v2\"></path><path d=\"M21 17v2a2 2 0 0 1-2 2h-2\"></path><path d=\"M7 21H5a2 2 0 0 1-2-2v-2\"></path><path d=\"M8 14s1.5 2 4 2 4-2 4-2\"></path><path d=\"M9 9h.01\"></path><path d=\"M15 9h.01\"></path>",
        "wind" => "<path d=\"M12.8 19.6A2 2 0 1 0 14 16H2\"></path><path d=\"M17.5 8a2.5 2.5 0 1 1 2 4H2\"></path><path d=\"M9.8 4.4A2 2 0 1 1 11 8H2\"></path>",
        "apple" => "<path d=\"M12 20.9c1.5 0 2.8 1.1 4 1.1 3 0 6-8 6-12.2A4.9 4.9 0 0 0 17 5c-2.2 0-4 1.4-5 2-1-.6-2.8-2-5-2a4.9 4.9 0 0 0-5 4.8C2 14 5 22 8 22c1.3 0 2.5-1.1 4-1.1Z\"></path><path d=\"M10 2c1 .5 2 2 2 5\"></path>",
        "droplet" => "<path d=\"M12 22a7 7 0 0 0 7-7c0-2-1-3.9-3-5.5s-3.5-4-4-6.5c-.5 2.5-2 4.9-4 6.5C6 11.1 5 13 5 15a7 7 0 0 0 7 7z\"></path>",
        "pill" => "<path d=\"m10.5 20.5 10-10a4.95 4.95 0 1 0-7-7l-10 10a4.95 4.95 0 1 0 7 7Z\"></path><path d=\"m8.5 8.5 7 7\"></path>",
        "tooth" => "<path d=\"M7 3C4.5 3 3 5 3 7.5c0 2 1 3.5 1.5 5.5.5 2.5.8 8 2.8 8 1.7 0 1.7-5 4.7-5s3 5 4.7 5c2 0 2.3-5.5 2.8-8 .5-2 1.5-3.5 1.5-5.5C21 5 19.5 3 17 3c-2 0-3 1-5 1S9 3 7 3Z\"></path>",
        "thermometer" => "<path d=\"M14 4v10.5a4 4 0 1 1-4 0V4a2 2 0 0 1 4 0Z\"></path>",
        "scale" => "<path d=\"m16 16 3-8 3 8c-.9.7-1.9 1-3 1s-2.1-.3-3-1Z\"></path><path d=\"m2 16 3-8 3 8c-.9.7-1.9 1-3 1s-2.1-.3-3-1Z\"></path><path d=\"M7 21h10\"></path><path d=\"M12 3v18\"></path><path d=\"M3 7h2c2 0 5-1 7-2 2 1 5 2 7 2h2\"></path>",
        "kidney" => "<path d=\"M9 3C5 3 3 7 3 11s2 8 6 8c2.5 0 3-2 3-4 0-1.5-1.5-2-1.5-4S12 9 12 7.5 11 3 9 3Z\"></path><path d=\"M12 13h3a3 3 0 0 1 3 3v5\"></path>",
        "book" => "<path d=\"M4 19.5v-15A2.5 2.5 0 0 1 6.5 2H20v20H6.5a2.5 2.5 0 0 1 0-5H20\"></path><path d=\"M8 7h8\"></path><path d=\"M8 11h6\"></path>",
        "search" => "<circle cx=\"11\" cy=\"11\" r=\"8\"></circle><path d=\"m21 21-4.3-4.3\"></path>",
        "message" => "<path d=\"M7.9 20A9 9 0 1 0 4 16.1L2 22Z\"></path>",
        "send" => "<path d=\"M14.5 21.7a.5.5 0 0 0 .9 0L22 2.6a.5.5 0 0 0-.6-.6L2.3 8.6a.5.5 0 0 0 0 .9l8 3.2a2 2 0 0 1 1.1 1.1z\"></path><path d=\"m21.9 2.1-11 11\"></path>",
        _ => "",
    };
}
