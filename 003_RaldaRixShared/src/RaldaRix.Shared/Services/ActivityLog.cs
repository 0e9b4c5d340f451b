using System.Text.Json;

namespace RaldaRix.Shared.Services;

/// <summary>
///  El rastro de lo que se emitió, con su registro público. Alimenta el Historial.
///
///  La fuente es un archivo <b>POR AÑO</b> (<c>actividad-AAAA.jsonl</c>, según la fecha de cada
///  evento). El <c>actividad.jsonl</c> de antes se sigue leyendo como legado.
/// </summary>
public sealed class ActivityLog
{
    private IPlatformHost _host;
    /// <summary>El nombre único de antes: lo que ya está escrito sigue ahí.</summary>
    public const string LegacyFile = "actividad.jsonl";

    /// <summary>El archivo de un evento: el año de su fecha.</summary>
    public static string FileFor(DateTime at) => $"actividad-{at.Year:0000}.jsonl";

    private readonly List<ActivityEntry> _items;
    private bool _loaded;

    public ActivityLog(IPlatformHost host)
    {
        _host = host;
        _items = new();
    }

    /// <summary>Las últimas <paramref name="n"/> emisiones, de la más nueva a la más antigua.</summary>
    public IReadOnlyList<ActivityEntry> Recent(int n = 50)
    {
        EnsureLoaded();
        lock (_items) return _items.AsEnumerable().Reverse().Take(n).ToList();
    }

    /// <summary>Todo el rastro del EQUIPO (orden de llegada). Las tarjetas del Historial
    /// las arma <see cref="HistoryLogic.Fold"/>.</summary>
    public IReadOnlyList<ActivityEntry> All()
    {
        EnsureLoaded();
        lock (_items) return _items.ToArray();
    }

    /// <summary>Carga perezosa, una sola vez, hasta el tope del equipo.</summary>
    private void EnsureLoaded()
    {
        // The check is repeated inside the lock so that two threads racing on the first call load
        // the files only once. `_loaded` is set only after the items are in the list.
        if (_loaded) return;
        lock (_items)
        {
            if (_loaded) return;
            _items.AddRange(Load(_host.DataDirectory, HistoryLogic.MaxDeviceEntries));
            _loaded = true;
        }
    }

    public void Add(ActivityEntry e)
    {
        EnsureLoaded();
        lock (_items)
        {
            _items.Add(e);
            // Only the in-memory list is capped at `MaxDeviceEntries`, and the oldest entries go
            // first. The year files keep every line ever appended.
            if (_items.Count > HistoryLogic.MaxDeviceEntries) _items.RemoveRange(0, _items.Count - HistoryLogic.MaxDeviceEntries);
            Directory.CreateDirectory(_host.DataDirectory);
            // The year comes from the event's own `At`, not from the current time. An entry dated
            // in an earlier year is appended to that year's file.
            File.AppendAllText(Path.Combine(_host.DataDirectory, FileFor(e.At)),
                JsonSerializer.Serialize(e) + "\n");
        }
    }

    /// <summary>El rastro en orden CRONOLÓGICO (viejo→nuevo), hasta <paramref name="max"/>
    /// eventos: del año más nuevo hacia atrás se recorren los archivos hasta tener lo
    /// suficiente. Una línea torcida no tumba la lectura.</summary>
    public static List<ActivityEntry> Load(string dir, int max)
    {
        if (!Directory.Exists(dir)) return new();
        // Names whose suffix after "actividad-" is not an integer get year 0 and are dropped.
        // Newest year comes first.
        var files = Directory.EnumerateFiles(dir, "actividad-*.jsonl")
            .Select(f => (f, year: int.TryParse(Path.GetFileNameWithoutExtension(f)["actividad-".Length..], out var y) ? y : 0))
            .Where(f => f.year > 0).OrderByDescending(f => f.year).Select(f => f.f).ToList();
        // El nombre viejo se lee como legado, al final.
        var legacy = Path.Combine(dir, LegacyFile);
        if (File.Exists(legacy)) files.Add(legacy);
        var items = new List<ActivityEntry>();
        foreach (var file in files)
        {
            // Files run newest to oldest, with the legacy file last. Once `max` entries are
            // collected, the rest are not read.
            if (items.Count >= max) break; // los demás son más antiguos
            var yearOne = new List<ActivityEntry>();
            try
            {
                foreach (var raw in File.ReadLines(file))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    try { if (JsonSerializer.Deserialize<ActivityEntry>(raw) is { } e) yearOne.Add(e); }
                    catch (JsonException) { /* línea torcida: se salta, las demás leen */ }
                }
            }
            catch (IOException) { continue; }
            // Only the tail of this file that still fits is kept, and it goes in front of the
            // newer entries. Example: with max 5000, 4800 already held and 1000 in this file, 800
            // are skipped and the last 200 are kept.
            items.InsertRange(0, yearOne.Skip(Math.Max(0, yearOne.Count - (max - items.Count))));
        }
        // Orden cronológico estable (el legado puede mezclarse con los años), recortado al tope.
        return HistoryLogic.Retain(items.Select((e, i) => (e, i)).OrderBy(x => x.e.At).ThenBy(x => x.i).Select(x => x.e).ToList(), max);
    }
}
