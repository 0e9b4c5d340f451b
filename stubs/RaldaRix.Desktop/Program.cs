// Stand-in for the MAUI host of the Windows app (004: App.xaml.cs and its MauiProgram with the
// BlazorWebView). MAUI and WinUI are not served by the package registry and do not run on Linux:
// this program serves the same Shared UI, with the Routes root in interactive server mode, on
// 127.0.0.1 for a browser, with the desktop's services and the plain stand-ins for what Windows
// gives. Settings: Port (5000 by default) and DataFolder.
using System.Net;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.DataProtection;
using RaldaRix.Desktop;
using RaldaRix.Lan;
using RaldaRix.Lan.Components;
using RaldaRix.Shared.Services;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("Port", 5000);
// Loopback only: a MAUI BlazorWebView opens no port at all, but this stub has to serve over HTTP,
// so it stays unreachable from other machines.
builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
// Los archivos de _content (estilos, scripts, marca) también con dotnet run fuera de Development.
builder.WebHost.UseStaticWebAssets();
var data = DesktopPlatformHost.DataFolder(builder.Configuration);
var webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
Directory.CreateDirectory(webRoot);

var services = builder.Services;
services.AddRazorComponents().AddInteractiveServerComponents();
services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(data, "llaves")));
services.AddSingleton<LanDownloads>();
services.AddScoped<LanCircuit>();
services.AddScoped<CircuitHandler, LanCircuitHandler>();
services.AddSingleton(new LanServerOptions { WebRoot = webRoot });
services.AddSingleton(new LanServiceOptions { WebRoot = webRoot });
services.AddSingleton<ILanProtector, DataProtectionLanProtector>();
services.AddSingleton<IClinicKeyStore, DataProtectionClinicKeyStore>();
services.AddSingleton<IClinicLan, ClinicLan>();
services.AddRaldaRix<DesktopPlatformHost>(true);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();

// Los archivos que el escritorio abre o muestra, para el navegador de este equipo.
app.MapGet("/archivo/{id}", (string id, LanDownloads downloads) =>
{
    if (downloads.Find(id, DesktopPlatformHost.ThisPc) is not { } path || !File.Exists(path))
        return Results.NotFound();
    var pdf = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    return Results.File(path, pdf ? "application/pdf" : "application/octet-stream", pdf ? null : Path.GetFileName(path));
});

app.MapRazorComponents<LanApp>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(RaldaRix.Shared._Imports).Assembly);

// Como la app de Windows al arrancar: el enlace raldarix: con que se la abrió, y la red local si
// quedó encendida.
foreach (var link in args.Where(a => a.StartsWith("raldarix:", StringComparison.OrdinalIgnoreCase)))
    app.Services.GetRequiredService<IIncomingLinkService>().Deliver(link);
await app.StartAsync();
await app.Services.GetRequiredService<IClinicLan>().StartIfEnabledAsync();
Console.WriteLine($"RaldaRix: abra http://127.0.0.1:{port}/ en el navegador.");
await app.WaitForShutdownAsync();
