namespace RaldaRix.Core.Telehealth;

/// <summary>
/// Limitador de ventanas fijas por clave. Vive en memoria y no persiste: un reinicio limpia los topes.
/// </summary>
public sealed class FixedWindowLimiter(System.TimeProvider clock)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (DateTimeOffset Start, int Hits, TimeSpan Window)> _windows
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Cuenta un intento más si la ventana de esta clave aún tiene cupo, y devuelve falso si el cupo ya
    /// se gastó. Si no hay ventana viva, abre una nueva. La ventana que se guarda es la mayor de las pedidas.
    /// </summary>
    public bool TryAcquire(string key, int permits, TimeSpan window)
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            // The window passed in this call decides expiry, not the stored one. At exactly Start
            // + window a new window opens.
            if (_windows.TryGetValue(key, out var w) && now - w.Start < window)
            {
                // A refused attempt does not add to Hits. With 3 permits in 1 minute, the fourth
                // call is refused until 60 s after the first.
                if (w.Hits >= permits) return false;
                // The stored window only grows, so Prune does not drop a key a longer-window
                // caller still relies on.
                _windows[key] = (w.Start, w.Hits + 1, window > w.Window ? window : w.Window);
                return true;
            }
            // A fresh window always admits its first call, even when permits is zero.
            _windows[key] = (now, 1, window); // abre una ventana nueva
            return true;
        }
    }

    /// <summary>Cuántas han caído hasta ahora en esta ventana. Para mostrar el número; el que decide es <see cref="TryAcquire"/>.</summary>
    public int Used(string key, TimeSpan window)
    {
        var now = clock.GetUtcNow();
        lock (_gate) return _windows.TryGetValue(key, out var w) && now - w.Start < window ? w.Hits : 0;
    }

    /// <summary>
    /// Saca las ventanas que ya cumplieron su largo y que, si alguien vuelve, se abrirían de cero igual
    /// que si no estuvieran.
    /// </summary>
    public void Prune() => Prune(TimeSpan.Zero);

    /// <summary>
    /// Saca las ventanas que ya cumplieron su propio largo y, además, al menos <paramref name="olderThan"/>.
    /// </summary>
    public void Prune(TimeSpan olderThan)
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            foreach (var key in _windows
                .Where(kv => now - kv.Value.Start >= (kv.Value.Window > olderThan ? kv.Value.Window : olderThan))
                .Select(kv => kv.Key).ToList())
                _windows.Remove(key);
        }
    }

    /// <summary>Cuántas ventanas hay.</summary>
    public int Keys { get { lock (_gate) return _windows.Count; } }
}
