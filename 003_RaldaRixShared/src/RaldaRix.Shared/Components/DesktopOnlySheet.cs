/*
 * Shows a sheet saying that a feature works only in the Windows app. It offers two ways out: type
 * the data by hand (OnWrite) or go to the relative "descargar" link. The sheet is always passed
 * Open = true, so the parent shows or hides it by whether it renders this component at all.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Aviso de que una función (el dictado por voz…) sólo está en la aplicación de
/// Windows, con la salida de escribir lo mismo a mano.
/// </summary>
public class DesktopOnlySheet : ComponentBase
{
    /// <summary>La función pedida: <c>voz</c> u otra.</summary>
    [Parameter] public string Feature { get; set; } = "";
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnWrite { get; set; }

    /// <summary>
    /// "voz" gives "El dictado por voz", an empty value gives "Esta función", and any other value
    /// is quoted as it stands. For example, "firma" gives "«firma»", and the title becomes "«firma»
    /// funciona en la aplicación de escritorio".
    /// </summary>
    private string What => Feature switch
    {
        "voz" => "El dictado por voz",
        "" => "Esta función",
        _ => "«" + Feature + "»",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ImmersiveSheet>(0);
        builder.AddComponentParameter(1, "Open", true);
        // OnClose is passed straight to the sheet, so closing is handled by the parent, not by
        // this component.
        builder.AddComponentParameter(2, "OnClose", OnClose);
        builder.AddComponentParameter(3, "Kicker", "Aplicación de Windows");
        builder.AddComponentParameter(4, "Title", What + " funciona en la aplicación de escritorio");
        // The fragment draws into its own builder, so its sequence numbers 6 to 21 are separate
        // from those of the outer ImmersiveSheet call.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(6, "<p>En el navegador no hay acceso al micrófono ni al certificado del equipo. Descargue RaldaRix para Windows o escriba los datos aquí mismo.</p>");
            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "actions");
            b.OpenElement(9, "button");
            b.AddAttribute(10, "type", "button");
            b.AddAttribute(11, "class", "btn primary");
            // The button only raises OnWrite and does not close the sheet. Any closing after
            // choosing to type must be done by the parent.
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnWrite.InvokeAsync()));
            b.OpenComponent<Icon>(13);
            b.AddComponentParameter(14, "Name", "keyboard");
            b.CloseComponent();
            b.AddContent(15, " Escribir");
            b.CloseElement();
            b.OpenElement(16, "a");
            b.AddAttribute(17, "class", "btn ghost");
            b.AddAttribute(18, "href", "descargar");
            b.OpenComponent<Icon>(19);
            b.AddComponentParameter(20, "Name", "download");
            b.CloseComponent();
            b.AddContent(21, " Descargar");
            b.CloseElement();
            b.CloseElement();
        }));
        builder.CloseComponent();
    }
}
