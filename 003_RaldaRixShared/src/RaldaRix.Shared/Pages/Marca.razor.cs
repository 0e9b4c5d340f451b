/*
 * Renders a brand-asset page from a fixed table of four logo variants, writing the render tree in
 * C#. Every image source and download link goes through Path, which puts the shared library's
 * static-asset folder in front of the file name. Each variant becomes a card that displays its
 * animated file and offers a download for the still file. When the two names differ, the card adds
 * a second button for the animated one. Dark variants reuse the same files and differ only by a
 * CSS class.
 */
using RaldaRix.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

[Route("/marca")]
public class Marca : ComponentBase
{
    /// <summary>
    /// Still and Animated are bare file names inside the asset folder. Dark defaults to false, so
    /// only entries that pass true get the dark card class.
    /// </summary>
    private sealed record Variant(string Name, string Use, string Still, string Animated, bool Dark = false);
    /// <summary>
    /// The order of the array is the order of the cards. The two dark entries repeat the files of
    /// the first two, so no extra assets are needed for them.
    /// </summary>
    private static readonly Variant[] Variants =
    [
        new("Ícono", "Redes sociales, app, favicon", "norrevik-icono.svg", "norrevik-icono-animado.svg"),
        new("Robot NORREVIK", "Mascota: avisos, bienvenida, soporte", "norrevik-robot.svg", "norrevik-robot-animado.svg"),
        new("Ícono sobre oscuro", "Fondos oscuros y videos", "norrevik-icono.svg", "norrevik-icono-animado.svg", true),
        new("Robot sobre oscuro", "Fondos oscuros y videos", "norrevik-robot.svg", "norrevik-robot-animado.svg", true),
    ];
    /// <summary>
    /// The result is the fixed folder prefix joined directly to the name. For example, "a.svg"
    /// becomes that prefix ending in "/brand/a.svg". With no leading slash, it resolves against the
    /// document's base href.
    /// </summary>
    private static string Path(string file) => "_content/RaldaRix.Shared/brand/" + file;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Marca NORREVIK · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mk");

        // The hero names its two animated files directly rather than reading them from Variants.
        // Changing the table does not change the hero.
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "mk-hero");
        builder.OpenElement(7, "img");
        builder.AddAttribute(8, "class", "mk-hero-icon");
        builder.AddAttribute(9, "src", Path("norrevik-icono-animado.svg"));
        builder.AddAttribute(10, "alt", "NORREVIK");
        builder.CloseElement();
        builder.OpenElement(11, "img");
        builder.AddAttribute(12, "class", "mk-hero-icon");
        builder.AddAttribute(13, "src", Path("norrevik-robot-animado.svg"));
        builder.AddAttribute(14, "alt", "Robot NORREVIK");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "<h1>Nuestra marca</h1>");
        builder.AddMarkupContent(16, "<p class=\"muted mk-lead\">La cruz médica de NORREVIK con circuitos: salud y tecnología en un solo trazo. Se usa como ícono o como robot, sin texto. NORREVIK es una empresa privada, sin relación con EsSalud (Seguro Social de Salud del Perú).</p>");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mk-grid");
        // Sequence numbers 19–48 are reused on each pass, one set per card position.
        foreach (Variant v in Variants)
        {
            builder.OpenElement(19, "article");
            // Light cards get "mk-card " with a trailing space, and dark cards get "mk-card dark".
            builder.AddAttribute(20, "class", "mk-card " + (v.Dark ? "dark" : ""));

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "mk-stage");
            builder.OpenElement(23, "img");
            builder.AddAttribute(24, "src", Path(v.Animated));
            builder.AddAttribute(25, "alt", v.Name);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "mk-info");
            builder.OpenElement(28, "b");
            builder.AddContent(29, v.Name);
            builder.CloseElement();
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "small muted");
            builder.AddContent(32, v.Use);
            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "mk-dl");
            builder.OpenElement(35, "a");
            builder.AddAttribute(36, "class", "btn small");
            builder.AddAttribute(37, "href", Path(v.Still));
            // AddAttribute with only a name adds a valueless attribute. The download attribute
            // makes the browser save the linked file instead of opening it.
            builder.AddAttribute(38, "download");
            builder.OpenComponent<Icon>(39);
            builder.AddComponentParameter(40, "Name", "download");
            builder.CloseComponent();
            builder.AddContent(41, " SVG");
            builder.CloseElement();
            // For all four entries as listed, the still and animated names differ, so both buttons
            // appear. An entry using the same file for both would show only the SVG button.
            if (v.Animated != v.Still)
            {
                builder.OpenElement(42, "a");
                builder.AddAttribute(43, "class", "btn small ghost");
                builder.AddAttribute(44, "href", Path(v.Animated));
                builder.AddAttribute(45, "download");
                builder.OpenComponent<Icon>(46);
                builder.AddComponentParameter(47, "Name", "sparkle");
                builder.CloseComponent();
                builder.AddContent(48, " Animado");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(49, "<p class=\"small muted mk-note\">Los archivos SVG se ven nítidos a cualquier tamaño. La versión animada se mueve sola en páginas web y presentaciones, y se queda quieta si el equipo pide reducir el movimiento.</p>");
        builder.CloseElement();
    }
}
