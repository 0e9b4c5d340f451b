using RaldaRix.Core.Hce;

namespace RaldaRix.Shared.Services;

/// <summary>
/// This machine's clinic, in this operating system's folder for app data, one store for the process.
/// With a key service, the store is encrypted; without one, it opens plain.
/// </summary>
public sealed class ClinicRecord(IPlatformHost host, TimeProvider clock, IClinicKeyStore keys = null) : IAsyncDisposable
{
    private readonly object _gate = new();
    private IClinicStore _store;

    /// <summary>
    /// Where this machine's clinic lives: the host's clinic data folder, or LegacyDataFolder where the host
    /// names none.
    /// </summary>
    public string DataFolder => host.ClinicDataDirectory ?? LegacyDataFolder;

    /// <summary>
    /// The clinic's earlier place: the "clinica" folder in the host's data directory.
    /// </summary>
    public string LegacyDataFolder => Path.Combine(host.DataDirectory, "clinica");

    /// <summary>The process's store, opened on first use.</summary>
    public IClinicStore Store
    {
        get
        {
            // The lock makes the carry and the open happen once. Without it, two first callers
            // could both move the folder and open two stores.
            lock (_gate)
            {
                if (_store is not null)
                    return _store;
                // A clinic still in the legacy folder is carried to the data folder before opening;
                // a carry that cannot finish is reported in Spanish.
                try { ClinicRecordMove.Run(LegacyDataFolder, DataFolder, null); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new ClinicException(
                        "No se pudo traer la historia clínica a su carpeta nueva (" + ex.Message + "). Cierre RaldaRix, vuelva a abrirlo y, si sigue igual, escríbanos: sus datos siguen intactos en la carpeta anterior.",
                        ClinicError.Invalid);
                }
                // The key is resolved after the carry, so it checks the database in the data
                // folder, where the carried file now is. With no key service, the key is null and
                // the store opens plain.
                return _store = SqliteClinicStore.Open(DataFolder, clock, ClinicKeys.For(keys ?? new NoClinicKeyStore(), DataFolder, Path.Combine(DataFolder, SqliteClinicStore.DatabaseFile)));
            }
        }
    }

    /// <summary>Detach and close the store so its file can be swapped (a restore).</summary>
    public async Task CloseAsync()
    {
        IClinicStore old;
        // The store is detached under the lock but disposed outside it, so the await never holds
        // the gate. The next Store read opens a fresh store.
        lock (_gate)
        {
            old = _store;
            _store = null;
        }
        if (old is not null)
            await old.DisposeAsync();
    }

    public async ValueTask DisposeAsync() => await CloseAsync();
}
