using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Layout;

namespace RaldaRix.Shared;

/// <summary>
/// La raíz de la interfaz, la que monta el programa anfitrión
/// (<c>&lt;Routes @rendermode="InteractiveServer" /&gt;</c>): las páginas de esta
/// biblioteca con <see cref="MainLayout"/> por defecto, y una sola vez la cápsula de
/// la llamada (<see cref="CallDock"/>) y el punto fijo que graba la teleconsulta.
/// </summary>
public sealed class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        builder.AddComponentParameter(2, "Found", (RenderFragment<RouteData>)(route => b =>
        {
            b.OpenComponent<RouteView>(3);
            b.AddComponentParameter(4, "RouteData", route);
            b.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            b.CloseComponent();
            b.OpenComponent<FocusOnNavigate>(6);
            b.AddComponentParameter(7, "RouteData", route);
            b.AddComponentParameter(8, "Selector", "h1");
            b.CloseComponent();
        }));
        builder.AddComponentParameter(9, "NotFound", (RenderFragment)(b =>
        {
            b.OpenComponent<LayoutView>(10);
            b.AddComponentParameter(11, "Layout", typeof(MainLayout));
            b.AddComponentParameter(12, "ChildContent", (RenderFragment)(c =>
                c.AddMarkupContent(13, "<div class=\"page-head\"><h1>No encontramos esa página</h1><p class=\"muted\"><a href=\"\">Volver al inicio</a></p></div>")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<CallDock>(14);
        builder.CloseComponent();
        builder.OpenComponent<TeleconsultRecorderHost>(15);
        builder.CloseComponent();
    }
}
