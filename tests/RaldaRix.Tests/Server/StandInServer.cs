using Microsoft.AspNetCore.Builder;
using RaldaRix.Server;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Server;

/// <summary>
/// The server stand-in, started in this process on 127.0.0.1 at a free port, with its data in a
/// folder of its own and a superadmin set; the app's clients reach it through <see cref="Options"/>.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    public static readonly AdminLogin Login = new("superadmin", "clave de prueba 100% segura");
    public const string PublishableKey = "llave-publica-de-prueba";

    private readonly WebApplication _app;

    private StandInServer(WebApplication app, string folder, string url)
    {
        _app = app;
        Folder = folder;
        Url = url;
    }

    public string Folder { get; }
    public string Url { get; }
    public TelehealthOptions Options => new(Url);
    public RegistryOptions Registry => new(Url, PublishableKey);

    public static async Task<StandInServer> StartAsync(bool withAdmin = true)
    {
        // Each instance gets its own temp folder, so parallel tests do not share data.
        // DisposeAsync deletes it.
        var folder = Path.Combine(Path.GetTempPath(), "raldarix-servidor-" + Guid.NewGuid().ToString("N"));
        string[] admin = withAdmin ? ["--Admin:User", Login.User, "--Admin:Password", Login.Password] : [];
        // Port 0 lets the OS pick a free port on loopback.
        var app = ServerApp.Build([
            "--urls", "http://127.0.0.1:0", "--DataFolder", folder, .. admin,
            "--Registry:PublishableKey", PublishableKey,
            "--Logging:LogLevel:Default", "Warning",
        ]);
        await app.StartAsync();
        // The bound URL is read only after StartAsync, once port 0 has been resolved.
        return new StandInServer(app, folder, app.Urls.Single());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        // The folder is deleted only after the app has stopped and been disposed.
        Directory.Delete(Folder, recursive: true);
    }
}
