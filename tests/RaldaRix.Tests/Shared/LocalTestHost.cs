using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

/// <summary>Un host que firma en este equipo, con sus datos en una carpeta temporal propia.</summary>
public sealed class LocalTestHost : IPlatformHost, IDisposable
{
    /// <summary>
    /// A GUID in "N" form gives every instance its own folder, so parallel tests do not collide.
    /// </summary>
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "raldarix-shared-" + Guid.NewGuid().ToString("N"));
    public bool CanSignLocally => true;
    public bool IsClinicStation => false;
    public string PlatformName => "Pruebas";
    public string AppVersion => "0.0.0";
    public Task<string> SaveOutputAsync(string fileName, byte[] content)
    {
        var path = Path.Combine(DataDirectory, fileName);
        // The folder is created here because nothing else may have written to it yet.
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllBytes(path, content);
        return Task.FromResult(path);
    }
    public Task RevealAsync(string path) => Task.CompletedTask;
    public Task OpenFileAsync(string path) => Task.CompletedTask;

    /// <summary>Los enlaces que el programa abrió (WhatsApp, correo), en orden.</summary>
    public List<string> OpenedUris { get; } = [];
    public Task<bool> OpenUriAsync(string uri) { OpenedUris.Add(uri); return Task.FromResult(true); }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database files open, so the pools are cleared before
        // the folder can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(DataDirectory)) Directory.Delete(DataDirectory, recursive: true);
    }
}
