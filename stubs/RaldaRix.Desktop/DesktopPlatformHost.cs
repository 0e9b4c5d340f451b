// Stand-in for the MAUI host of the Windows app: the platform host of this machine. It signs
// here, keeps its files in the data folder that the setting DataFolder names, and hands a file it
// opens, reveals or shares to the browser, where the Windows app would open it with the system,
// opens links in the browser and draws a PDF's pages through PDFium (PDFtoImage).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using PDFtoImage;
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
        if (!File.Exists(path))
            return;
        var id = downloads.Add(Path.GetFullPath(path), ThisPc);
        await Js().InvokeVoidAsync("dfLan.open", "archivo/" + id);
    }

    /// <summary>Compartir: el archivo pasa al navegador, como al abrirlo.</summary>
    public async Task<bool> ShareFileAsync(string path, string title)
    {
        await OpenFileAsync(path);
        return true;
    }

    /// <summary>El enlace (WhatsApp, correo, web) se abre en otra pestaña del navegador.</summary>
    public async Task<bool> OpenUriAsync(string uri) => await Js().InvokeAsync<bool>("dfLan.link", uri);

    /// <summary>El archivo para otro programa (la cita del calendario) queda con los documentos.</summary>
    public Task<string> SaveHandoverFileAsync(string fileName, byte[] bytes) => SaveOutputAsync(fileName, bytes);

    /// <summary>Las páginas del PDF como PNG, dibujadas con PDFium con sus anotaciones y campos (el sello de la firma), como las dibuja la app de Windows.</summary>
    public async Task<IReadOnlyList<byte[]>> RenderPdfPagesAsync(string path, int maxPages, int widthPx)
    {
        var pdf = await File.ReadAllBytesAsync(path);
        var count = Math.Min(maxPages, Conversion.GetPageCount(pdf));
        return Enumerable.Range(0, count).Select(page =>
        {
            using var png = new MemoryStream();
            Conversion.SavePng(png, pdf, page, options: new RenderOptions { Width = widthPx, WithAspectRatio = true, WithAnnotations = true, WithFormFill = true });
            return png.ToArray();
        }).ToList();
    }

    private static IJSRuntime Js()
        => (LanAmbient.Services ?? throw new InvalidOperationException("No hay una página activa.")).GetRequiredService<IJSRuntime>();
}
