using System.Net.Http.Json;
using System.Text.Json;
using RaldaRix.Core;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Services;

/// <summary>
///  Ítems + acceso a los archivos + limpiar, sobre la fuente de cada
///  plataforma. <b>Devuelve ítems, no HTML</b>: la página itera la lista.
///  <see cref="HistoryLogic"/> es puro; <b>esto</b> es IO.
/// </summary>
public interface IHistoryStore
{
    /// <summary>True ⇒ web. False ⇒ el equipo local.</summary>
    bool InBrowser { get; }

    /// <summary>Ahora local del historial: de él salen el día y los rangos.</summary>
    DateTime Now { get; }

    /// <summary>Todos los eventos (el plegado lo hace <see cref="HistoryLogic"/>).</summary>
    Task<IReadOnlyList<HistoryItem>> ListAsync();

    /// <summary>Registra un evento; <paramref name="webPdfToken"/> sólo aplica en web.</summary>
    Task AddAsync(ActivityEntry entry, string? webPdfToken = null);

    /// <summary>Registra el evento «Anulación» del ítem; el marcado se re-deriva
    /// de ESE evento.</summary>
    Task MarkAnnulledAsync(HistoryItem item);

    Task<bool> ClearAsync();

    /// <summary>La línea sobrevive a los archivos: sin el archivo, el registro
    /// no se ofrece para reabrir.</summary>
    bool FileAvailable(HistoryItem item);

    /// <summary>Los archivos de una carpeta del historial; por defecto, ninguno.</summary>
    IReadOnlyList<HistoryFile> FolderFiles(HistoryItem item) => Array.Empty<HistoryFile>();
}

/// <summary>
///  Escritorio / Android: lee el <see cref="ActivityLog"/> del equipo
///  (<c>actividad-AAAA.jsonl</c> y el legado <c>actividad.jsonl</c>).
/// </summary>
public sealed class DeviceHistoryStore : IHistoryStore
{
    private ActivityLog _log;

    public DeviceHistoryStore(ActivityLog log) { _log = log; }

    public bool InBrowser => false;
    public DateTime Now => DateTime.Now;

    public Task<IReadOnlyList<HistoryItem>> ListAsync()
        => Task.FromResult<IReadOnlyList<HistoryItem>>(HistoryLogic.Fold(_log.All()));

    public Task AddAsync(ActivityEntry entry, string? webPdfToken = null)
    {
        _log.Add(entry);
        return Task.CompletedTask;
    }

    public Task MarkAnnulledAsync(HistoryItem item)
    {
        // La anulación es un evento más del rastro; Fold la pliega sobre la
        // emisión por su VerificationId. Sin él no hay cómo amarrar la marca.
        if (item.VerificationId is { } vid)
            _log.Add(new ActivityEntry(DateTime.Now, HistoryLogic.AnnulKind, "", vid,
                null, true, null) { Doc = item.Kind });
        return Task.CompletedTask;
    }

    public Task<bool> ClearAsync() => Task.FromResult(false); // el rastro del equipo no se borra desde aquí

    public bool FileAvailable(HistoryItem item)
    {
        try
        {
            var p = item.SavedPath;
            return p is { Length: > 0 } && (item.IsFolder ? Directory.Exists(p) : File.Exists(p));
        }
        catch (Exception) { return false; }
    }

    public IReadOnlyList<HistoryFile> FolderFiles(HistoryItem item)
    {
        if (!item.IsFolder || item.SavedPath is not { Length: > 0 } root) return Array.Empty<HistoryFile>();
        try
        {
            if (!Directory.Exists(root)) return Array.Empty<HistoryFile>();
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new HistoryFile(Path.GetRelativePath(root, f.FullName).Replace('\\', '/'), f.Length, f.FullName))
                .ToList();
        }
        catch (Exception) { return Array.Empty<HistoryFile>(); }
    }
}
