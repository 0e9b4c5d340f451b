/*
 * Renders the desktop-app download page by building the Blazor render tree in code rather than in
 * markup. A static feature table drives a comparison grid with one row per entry. In each row the
 * app column is always checked, and the web column shows a check or a dash depending on the
 * entry's flag. The injected platform host chooses the closing block: a confirmation naming the
 * current platform, or a Microsoft Store download button. Every icon goes through one helper,
 * which gives each Icon component its own sequence space.
 */
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

[Route("/descargar")]
public class Descargar : ComponentBase
{
    /// <summary>
    /// Each tuple holds the label text, the icon name passed to Icon, and whether the web version
    /// also offers the feature; array order is the row order on screen.
    /// </summary>
    private static readonly (string Label, string Icon, bool Web)[] Features =
    [
        ("Dictar la receta por voz", "mic", false),
        ("Leer una receta con foto (IA médica)", "camera", false),
        ("Firmar con certificado digital o DNIe", "pen", false),
        ("Doki · Soporte médico IA en su PC, también por voz", "brain", false),
        ("Funciona sin internet", "zap", false),
        ("Receta y descanso sin certificado digital", "file", true),
        ("Verificar documentos firmados", "shield", true)
    ];

    [Inject] private IPlatformHost Host { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to source positions, not counters, so they
        // match on every render for Blazor's diffing; new output needs its own unused numbers.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Descargar la app · RaldaRix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dl-stage");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "eyebrow");
        AddIcon(builder, 8, "monitor");
        builder.AddContent(9, " App de escritorio");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        builder.AddMarkupContent(11, "<h1>Todo RaldaRix, en su computadora</h1>\n");
        builder.AddMarkupContent(12, "<p class=\"muted dl-lead\">La web es para probar y verificar. La app hace lo que la web gratuita no puede, sin internet y sin que sus datos salgan de su equipo.</p>\n\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "dl-compare");
        // Every iteration reuses sequences 15 to 32, which works because each row has the same
        // shape; with no keys set, rows are matched by position across renders.
        foreach (var (label, icon, web) in Features)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "dl-row");

            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "dl-feat");
            AddIcon(builder, 19, icon);
            builder.AddContent(20, " ");
            builder.AddContent(21, label);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");

            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "dl-yes");
            builder.AddAttribute(25, "title", "App");
            AddIcon(builder, 26, "check");
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n");

            builder.OpenElement(28, "span");
            // The web flag sets both the class and the content: true gives dl-yes with a check,
            // false gives dl-no with a dash.
            builder.AddAttribute(29, "class", web ? "dl-yes" : "dl-no");
            builder.AddAttribute(30, "title", "Web");
            if (web)
            {
                AddIcon(builder, 31, "check");
            }
            else
            {
                builder.AddMarkupContent(32, "<span>—</span>");
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        // The header row is emitted after the loop, so it is the last child of dl-compare in the
        // tree.
        builder.AddMarkupContent(33, "<div class=\"dl-row dl-head\"><span></span><b>App</b><b>Web</b></div>");
        builder.CloseElement();

        // Both conditions must hold, so a dev preview that can sign locally still gets the Store
        // button.
        if (Host.CanSignLocally && !Host.IsDevPreview)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "alert ok");
            builder.AddAttribute(36, "style", "margin-top:20px");
            AddIcon(builder, 37, "check");
            builder.AddContent(38, " ");
            builder.OpenElement(39, "div");
            builder.AddMarkupContent(40, "Ya está usando la app de ");
            // Only the "WinUI" name is mapped, to "Windows"; any other platform name is shown as
            // given.
            builder.AddContent(41, Host.PlatformName == "WinUI" ? "Windows" : Host.PlatformName);
            builder.AddContent(42, ".");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "dl-store");
            builder.OpenElement(45, "a");
            builder.AddAttribute(46, "class", "btn primary big glow");
            builder.AddAttribute(47, "href", "https://apps.microsoft.com/detail/STORE_PRODUCT_ID?hl=es-PE&gl=PE");
            builder.AddAttribute(48, "target", "_blank");
            builder.AddAttribute(49, "rel", "noopener");
            AddIcon(builder, 50, "download");
            builder.AddContent(51, " Descargar en Microsoft Store");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n");
            builder.AddMarkupContent(53, "<span class=\"small muted\">Gratis, para Windows 10 y 11. Se instala y se actualiza desde la Store, sin avisos de seguridad.</span>");
            builder.CloseElement();
        }

        builder.AddMarkupContent(54, "<p class=\"small muted\" style=\"margin-top:22px\"><a href=\"privacidad\">Política de privacidad</a></p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Wrapping the Icon in a region keeps its inner sequences 0 and 1 from colliding with the
    /// caller's numbers, and the whole region fills the single slot the caller passes; for example,
    /// AddIcon(builder, 19, icon) occupies only slot 19.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
