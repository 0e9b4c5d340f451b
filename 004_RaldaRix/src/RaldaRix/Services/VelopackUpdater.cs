using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using RaldaRix.Shared.Services;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;

namespace RaldaRix.Services;

/// <summary>
/// Actualizador real sobre Velopack, en Windows. Lee el canal de publicación
/// (RALDARIX_UPDATE_URL) y descarga e instala la última versión en caliente,
/// sin reinstalar.
/// </summary>
public sealed class VelopackUpdater : IAppUpdater
{
    /// <summary>
    /// FeedUrl is read once here; changing RALDARIX_UPDATE_URL later does not affect this instance.
    /// </summary>
    private readonly UpdateManager _mgr = new(new SimpleWebSource(FeedUrl));
    private UpdateInfo? _pending;

    public static string FeedUrl =>
        Environment.GetEnvironmentVariable("RALDARIX_UPDATE_URL") is { Length: > 0 } url
            ? url
            : "https://updates.example/actualizaciones";

    /// <summary>
    /// Only an installed copy can update or start with Windows; otherwise checks return null and
    /// the autostart setter does nothing.
    /// </summary>
    public bool IsSupported => _mgr.IsInstalled;

    public string CurrentVersion =>
        _mgr.CurrentVersion?.ToString() ?? (typeof(VelopackUpdater).Assembly.GetName().Version?.ToString(3) ?? "");

    public string? Available => _pending?.TargetFullRelease.Version.ToString();

    public event Action? Changed;

    public async Task<string?> CheckAsync(CancellationToken ct = default)
    {
        if (!IsSupported) { return null; }
        try
        {
            _pending = await _mgr.CheckForUpdatesAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            // Sin red o canal no publicado: la app sigue funcionando con normalidad.
            return null;
        }
        // Fires after every check that succeeds, even one that finds no newer release.
        Changed?.Invoke();
        return Available;
    }

    public async Task DownloadAndRestartAsync(IProgress<int>? progress, CancellationToken ct = default)
    {
        // Needs an earlier CheckAsync that found a release.
        if (_pending is null) { return; }
        await _mgr.DownloadUpdatesAsync(_pending, p => progress?.Report(p), ct);
        _mgr.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
    }

    /// <summary>
    /// Arranque con el sistema, vía la clave Run del usuario. Es conmutador:
    /// apagado, no deja ni rastro.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "RaldaRix";

    public bool AutoStartSupported => IsSupported;

    public bool AutoStart
    {
        get => IsSupported && ReadRun() is not null;
        set { if (IsSupported) { SetAutoStart(value); } }
    }

    public static void SetAutoStart(bool on)
    {
        // Registry errors are swallowed, so the toggle may silently stay unchanged.
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // With no process path, turning on removes the value instead.
            if (on && Environment.ProcessPath is { } exe)
            {
                // Indicamos que arranca a petición del sistema.
                k.SetValue(RunValue, $"\"{exe}\" --inicio-windows");
            }
            else
            {
                // A missing value is allowed, so turning off twice does not fail.
                k.DeleteValue(RunValue, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }

    private static string? ReadRun()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key or a value that is not a string reads as off.
            return k?.GetValue(RunValue) as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return null; }
    }
}
