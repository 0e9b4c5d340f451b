using System;
using System.IO;
using System.Threading.Tasks;
using RaldaRix.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace RaldaRix.Lan;

/// <summary>
/// El host de las tablets y celulares: no firma documentos y abre los archivos de la historia
/// con un enlace de descarga para el equipo que los pide.
/// </summary>
public sealed class LanPlatformHost(LanServerContext context, LanDownloads downloads) : IPlatformHost
{
    /// <summary>
    /// Tablets never sign, and SaveOutputAsync always throws.
    /// </summary>
    public bool CanSignLocally => false;
    public bool IsClinicStation => true;
    public string PlatformName => "Red local";
    public string AppVersion => context.AppHost.AppVersion;
    public string DataDirectory => context.Folder;

    public Task<string> SaveOutputAsync(string fileName, byte[] content)
        => throw new NotSupportedException("Desde este equipo no se firman documentos.");

    public Task RevealAsync(string savedPath) => OpenFileAsync(savedPath);

    /// <summary>
    /// Only works inside a live page, because it needs that circuit's services to know the device
    /// and call JavaScript.
    /// </summary>
    public async Task OpenFileAsync(string savedPath)
    {
        var services = LanAmbient.Services ?? throw new InvalidOperationException("No hay una página activa.");
        var full = Path.GetFullPath(savedPath);
        // The trailing separator stops a sibling folder that shares the prefix from matching.
        // Paths outside the data folder, or files that do not exist, are ignored silently.
        var root = Path.GetFullPath(context.Record.DataFolder) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            return;

        var circuit = services.GetRequiredService<LanCircuit>();
        // The link works only for this circuit's device and for two minutes.
        var id = downloads.Add(full, circuit.DeviceId);
        await services.GetRequiredService<IJSRuntime>().InvokeVoidAsync("dfLan.open", "archivo/" + id);
    }
}
