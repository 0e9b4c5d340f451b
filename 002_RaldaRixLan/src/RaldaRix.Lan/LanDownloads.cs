using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;

namespace RaldaRix.Lan;

/// <summary>
/// Enlaces de vida corta para abrir archivos de la historia desde la tablet o el celular:
/// cada enlace solo sirve al equipo que lo pidió y vence a los dos minutos.
/// </summary>
public sealed class LanDownloads(TimeProvider clock)
{
    /// <summary>
    /// Links live two minutes. Find rejects an expired entry even if it is still stored.
    /// </summary>
    public static readonly TimeSpan Life = TimeSpan.FromMinutes(2);

    private readonly ConcurrentDictionary<string, Entry> _items = new();

    public string Add(string path, string deviceId)
    {
        var now = clock.GetUtcNow().UtcDateTime;
        // Expired entries are only purged when a new link is added. Until then they stay in memory
        // but are never served.
        foreach (var key in _items.Where(i => i.Value.Until < now).Select(i => i.Key).ToList())
            _items.TryRemove(key, out _);

        // 16 random bytes become a 32-character hex id, which is unguessable and safe in a URL
        // segment.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _items[id] = new Entry(path, deviceId, now + Life);
        return id;
    }

    public string? Find(string id, string deviceId)
    {
        // A null result covers three cases: an unknown id, a link that belongs to another device,
        // or an expired link.
        if (!_items.TryGetValue(id, out var entry) || entry.DeviceId != deviceId || entry.Until < clock.GetUtcNow().UtcDateTime)
            return null;
        return entry.Path;
    }

    private sealed record Entry(string Path, string DeviceId, DateTime Until);
}
