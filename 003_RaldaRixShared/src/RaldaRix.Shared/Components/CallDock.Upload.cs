using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

public partial class CallDock
{
    /// <summary>
    /// «Subir archivo» es una etiqueta con rol de botón: con Enter o Espacio abre el
    /// selector de archivos, como lo hace el clic.
    /// </summary>
    private async Task OnUploadKey(KeyboardEventArgs e)
    {
        // Acts only on Enter or Space, and only while a file can be sent and the hidden input has
        // been captured.
        if (e.Key is not ("Enter" or " ") || !CanSendFiles || _upload?.Element is not { } input) return;
        try { await JS.InvokeVoidAsync("dfClick", input); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException) { }
    }
}
