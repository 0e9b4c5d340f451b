/*
 * Finds an Ollama executable and launches it as a hidden "serve" process. IsInstalled and
 * StartAsync both call Find, which checks two fixed install folders and then each PATH entry,
 * taking the first file that exists. StartAsync reports success once a process has started, not
 * once the server answers.
 */
using System.ComponentModel;
using System.Diagnostics;
using RaldaRix.Shared.Services;

namespace RaldaRix.Services;

/// <summary>
/// Starts Ollama on Windows. The installer puts it in either place below, and
/// a hand install can be anywhere on PATH.
/// </summary>
public sealed class WindowsLocalAiHost : ILocalAiHost
{
    public bool CanManage => true;
    public bool IsInstalled => Find() is not null;

    public Task<bool> StartAsync()
    {
        var exe = Find();
        if (exe is null) return Task.FromResult(false);

        try
        {
            // Disposing the Process object only frees the handle; the server keeps running on its
            // own.
            using var started = Process.Start(new ProcessStartInfo(exe, "serve")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });

            return Task.FromResult(started is not null);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // A file that cannot be run gives false rather than an exception.
            return Task.FromResult(false);
        }
    }

    private static string Find()
    {
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ollama", "ollama.exe"),
        };
        // Blank entries are dropped, so "C:\a; ;C:\b" yields two directories.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An entry that Path.Combine rejects is skipped without ending the search.
            try { candidates.Add(Path.Combine(dir, "ollama.exe")); }
            catch (ArgumentException) { }
        }
        // List order sets precedence: the per-user install, then Program Files, then PATH in
        // order.
        return candidates.FirstOrDefault(File.Exists);
    }
}
