using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// El lado del navegador de la vista previa: el módulo <c>pdf-preview.js</c> sabe si
/// el navegador muestra PDF en la página, carga el PDF en el marco como blob e imprime.
/// </summary>
public partial class PdfPreview
{
    private const string ModulePath = "./_content/RaldaRix.Shared/pdf-preview.js";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed) return;
        try
        {
            if (firstRender)
            {
                _module = await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
                _canInline = await _module.InvokeAsync<bool>("canInline");
                if (_expanded) await PrepareAsync();
                StateHasChanged();
                return;
            }

            if (_mode == Mode.Frame && !_frameStarted && _module != null && WebUrl != null)
            {
                _frameStarted = true;
                _blobUrl = await _module.InvokeAsync<string?>("load", _frame, WebUrl, ViewParams);
                if (_printWhenReady)
                {
                    _printWhenReady = false;
                    await Run(() => _module.InvokeVoidAsync("print", _frame).AsTask());
                    StateHasChanged();
                }
            }
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or InvalidOperationException)
        {
            // Sin el módulo (o sin circuito) queda lo que no depende del navegador.
            _canInline ??= false;
        }
    }

    /// <summary>
    /// Imprimir: en el equipo, la impresión del sistema; en la web, el visor del marco
    /// (si aún no está cargado, se abre y se imprime al terminar de cargar).
    /// </summary>
    private async Task Print()
    {
        if (Native)
        {
            await Run(() => Host.PrintFileAsync(LocalPath!));
            return;
        }
        if (_module != null && _frameStarted)
        {
            await Run(() => _module.InvokeVoidAsync("print", _frame).AsTask());
            return;
        }
        _printWhenReady = true;
        await Expand();
        if (_mode != Mode.Frame)
        {
            _printWhenReady = false;
            _note = "Este navegador no imprime el PDF desde la página: ábralo en otra pestaña e imprímalo desde allí.";
        }
    }
}
