using Microsoft.Win32;
using RaldaRix.Services;
using RaldaRix.Shared.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace RaldaRix.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

public static class Program
{
    /// <summary>
    /// WinUI needs its UI thread to be a single-threaded COM apartment, so this attribute has to
    /// stay on Main.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Velopack runs first: on an install, update, repair, or uninstall it
        // handles the event and exits here, before the app builds anything
        // else. On a normal launch it is a no-op. The hooks must be wired
        // before Run().
        VelopackApp.Build()
            .OnFirstRun(_ => VelopackUpdater.SetAutoStart(true))
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Auto-start is turned off before the protocol key is removed, the order the
                // RemoveIfOurs remarks rely on.
                VelopackUpdater.SetAutoStart(false);
                ProtocolRegistration.RemoveIfOurs(Environment.ProcessPath);
            })
            .Run();

        // The WebView2 profile lives under the product's data folder unless
        // one was already chosen.
        if (Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER") is null)
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaRix-datos", "webview"));

        // The usual WinUI 3 unpackaged startup: ComWrappers is initialised
        // before anything creates WinRT objects. A second launch hands its
        // arguments to the running copy and exits before WinUI starts.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        if (SingleInstance.RedirectIfRunning(args)) return;

        // This runs only in the copy that was not redirected, and on every launch, so a moved
        // executable re-points the handler.
        ProtocolRegistration.Ensure(Environment.ProcessPath);

        Microsoft.UI.Xaml.Application.Start((ApplicationInitializationCallbackParams p) =>
        {
            // Set before App is constructed, so awaits begun on the UI thread resume on it.
            DispatcherQueue current = DispatcherQueue.GetForCurrentThread();
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(current));
            SingleInstance.UiQueue = current;

            new App();
        });
    }
}

/// <summary>Registers and removes the per-user raldarix: URL protocol.</summary>
static class ProtocolRegistration
{
    public static void Ensure(string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return;
        // Registry failures are swallowed: the app still starts, only without the link handler.
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\raldarix");
            // The default value is the protocol's display name, and the empty "URL Protocol" value
            // is what marks the key as a URL handler for Windows.
            SetIfDifferent(root, null, "URL:RaldaRix");
            SetIfDifferent(root, "URL Protocol", "");
            using (var icon = root.CreateSubKey("DefaultIcon"))
                SetIfDifferent(icon, null, WindowsUrlProtocol.Icon(exePath));
            using (var command = root.CreateSubKey(@"shell\open\command"))
                SetIfDifferent(command, null, WindowsUrlProtocol.OpenCommand(exePath));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }
    }

    /// <summary>Called on uninstall after auto-start is removed.</summary>
    /// <remarks>
    /// The key is only removed while it still points at this executable, so
    /// a handler registered by another copy is left alone.
    /// </remarks>
    public static void RemoveIfOurs(string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return;
        try
        {
            string command;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\raldarix\shell\open\command"))
                command = key?.GetValue(null) as string;
            // Nothing is deleted when the command value is missing or names another executable.
            if (WindowsUrlProtocol.PointsTo(command, exePath))
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\raldarix", throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Only an equal string value counts as unchanged, so such values cause no write. A value of
    /// another kind, or a missing one, is rewritten as a string. A null name means the key's
    /// default value.
    /// </summary>
    static void SetIfDifferent(RegistryKey key, string name, string value)
    {
        if (key.GetValue(name) as string != value)
            key.SetValue(name, value, RegistryValueKind.String);
    }
}
