// Stand-in for the MAUI host of the Windows app: the platform host of this machine. It signs
// here, keeps its files in the data folder that the setting DataFolder names, and hands a file it
// opens or reveals to the browser, where the Windows app would open it with the system.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using RaldaRix.Lan;
using RaldaRix.Shared.Services;

namespace RaldaRix.Desktop;

/// <summary>El host del escritorio en este equipo, con la interfaz en el navegador.</summary>
public sealed class DesktopPlatformHost(IConfiguration configuration, LanDownloads downloads) : IPlatformHost
{
    /// <summary>El equipo de las descargas del escritorio (las de las tablets llevan el suyo).</summary>
    internal const string ThisPc = "";

    public bool CanSignLocally => true;
    public bool IsClinicStation => false;
    public string PlatformName => "Escritorio";
    public string AppVersion => typeof(DesktopPlatformHost).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public string DataDirectory { get; } = DataFolder(configuration);

    public static string DataFolder(IConfiguration configuration)
        => configuration["DataFolder"] is { Length: > 0 } folder
            ? Path.GetFullPath(folder)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaRix-datos");

    public async Task<string> SaveOutputAsync(string fileName, byte[] content)
    {
        var folder = Path.Combine(DataDirectory, "Documentos");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(fileName));
        await File.WriteAllBytesAsync(path, content);
        return path;
    }

    public Task RevealAsync(string path) => OpenFileAsync(path);

    /// <summary>Imprimir: el PDF se abre en el navegador, que lo imprime.</summary>
    public Task PrintFileAsync(string path) => OpenFileAsync(path);

    public async Task OpenFileAsync(string path)
    {
        var services = LanAmbient.Services ?? throw new InvalidOperationException("No hay una página activa.");
        if (!File.Exists(path))
            return;
        var id = downloads.Add(Path.GetFullPath(path), ThisPc);
        await services.GetRequiredService<IJSRuntime>().InvokeVoidAsync("dfLan.open", "archivo/" + id);
    }
}
