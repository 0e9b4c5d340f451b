using System.IO;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>El PDF que la clínica le imprimió a un paciente se manda a WhatsApp desde el mismo lugar donde
/// se imprimió. Primero se ofrece el menú de compartir del sistema; si no lo hay y se puede, se abre la
/// carpeta con el archivo elegido para arrastrarlo a la conversación del paciente; si no, se pide abrir el
/// PDF y compartirlo desde ahí. Los archivos subidos nunca llegan aquí.</summary>
public class DocShareButton : ComponentBase
{
    [Parameter, EditorRequired] public PatientDocument Document { get; set; } = default!;

    /// <summary>Solo el icono; si no, también se escribe «WhatsApp».</summary>
    [Parameter] public bool IconOnly { get; set; }

    /// <summary>El mensaje que dejó el intento de envío.</summary>
    [Parameter] public EventCallback<string> OnSaid { get; set; }

    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", "btn small wa-doc");
        __builder.AddAttribute(3, "disabled", _busy);
        __builder.AddAttribute(4, "title", "Enviar este PDF por WhatsApp");
        __builder.AddAttribute(5, "aria-label", "Enviar por WhatsApp: " + Document.Title);
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Share));
        __builder.OpenComponent<WhatsAppIcon>(7);
        __builder.CloseComponent();
        if (!IconOnly)
        {
            __builder.AddMarkupContent(8, "<span>WhatsApp</span>");
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Only generated documents of kind Orden get the button. Uploaded files never do.
    /// </summary>
    public static bool Offers(PatientDocument d) =>
        !d.Uploaded && d.Kind is PatientDocumentKind.Orden;

    /// <summary>
    /// Fallbacks go in order: the system share sheet, then revealing the folder, then asking the
    /// user to open the PDF. Both catches end in a message, so _busy is always cleared. The text
    /// goes to the parent through OnSaid; this button shows nothing itself.
    /// </summary>
    private async Task Share()
    {
        _busy = true;
        string said;
        try
        {
            var path = await Clinic.Store.GetDocumentPathAsync(Clinic.Actor, Document.Id);
            // A null path means the document record exists but its file is gone from the HCE
            // folder.
            if (path == null) said = "El archivo ya no está en la carpeta de la HCE.";
            else if (await Host.ShareFileAsync(path, Document.Title)) said = "Elija WhatsApp y el contacto del paciente.";
            else if (Host.CanRevealFolder)
            {
                await Host.RevealAsync(path);
                said = "Se abrió la carpeta con el PDF seleccionado: arrástrelo a la conversación de WhatsApp del paciente.";
            }
            else said = "Abra el PDF y compártalo desde ahí.";
        }
        catch (ClinicException e) { said = e.Message; }
        catch (Exception) { said = "No se pudo preparar el archivo para compartir."; }
        _busy = false;
        await OnSaid.InvokeAsync(said);
    }
}
