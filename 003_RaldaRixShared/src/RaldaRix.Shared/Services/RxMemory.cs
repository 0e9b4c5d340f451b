using System.Text.Json;

namespace RaldaRix.Shared.Services;

/// Una receta recordada: su fecha, medicamentos, diagnóstico e indicaciones.
public sealed record RxMemoryEntry(DateTime At, IReadOnlyList<RxTemplateItem> Items, string? Cie, string? Dx, string? Instructions, int ValidDays)
{
    /// <summary>
    /// Names the first three DCIs and adds "…" when there are more.
    /// </summary>
    public string Summary => string.Join(", ", Items.Select(i => i.Dci).Take(3)) + (Items.Count > 3 ? "…" : "");
}

/// La última receta emitida en este equipo, para «Repetir la última».
public sealed class RxMemory(IPlatformHost host)
{
    public const string FileName = "ultima-receta.json";

    private readonly object _gate = new();
    private RxMemoryEntry? _last;
    private bool _read;

    private string PathOf => Path.Combine(host.DataDirectory, FileName);

    /// La receta recordada, o null.
    public RxMemoryEntry? Last
    {
        get
        {
            lock (_gate)
            {
                if (_read) return _last;
                // Set before the read is attempted, so a missing or corrupt file is tried only
                // once and then reads as null.
                _read = true;
                try { _last = File.Exists(PathOf) ? JsonSerializer.Deserialize<RxMemoryEntry>(File.ReadAllText(PathOf)) : null; }
                catch (Exception err) when (err is JsonException or IOException or UnauthorizedAccessException) { _last = null; }
                return _last;
            }
        }
    }

    /// Recuerda la receta que se acaba de emitir; sin medicamentos con nombre no hay nada que recordar.
    public void Remember(RxForm form, DateTime now)
    {
        var items = form.Items.Where(i => i.Dci.Trim().Length > 0).Select(RxTemplateItem.From).ToList();
        // With no named medicine the previous memory, on disk and in memory, is left untouched.
        if (items.Count == 0) return;
        // Blank text is stored as null and other text is trimmed. The CIE code is also uppercased.
        var entry = new RxMemoryEntry(now, items, Blank(form.Cie)?.ToUpperInvariant(), Blank(form.Dx), Blank(form.Instructions), form.ValidDays);
        lock (_gate)
        {
            // Memory is updated before the write, so a failed write still keeps the entry for this
            // session.
            _last = entry;
            _read = true;
            try
            {
                Directory.CreateDirectory(host.DataDirectory);
                File.WriteAllText(PathOf, JsonSerializer.Serialize(entry));
            }
            catch (Exception err) when (err is IOException or UnauthorizedAccessException) { /* queda en memoria */ }
        }
    }

    /// Carga la receta recordada en el formulario. Falso si no hay ninguna.
    public bool Apply(RxForm form)
    {
        if (Last is not { } last) return false;
        form.Items.Clear();
        foreach (var i in last.Items) form.Items.Add(i.ToItem());
        // CIE and Dx are replaced together, and only when at least one of them was remembered.
        if (last.Cie != null || last.Dx != null)
        {
            form.Cie = last.Cie ?? "";
            form.Dx = last.Dx ?? "";
        }
        if (last.Instructions != null) form.Instructions = last.Instructions;
        // A remembered validity outside 1–180 days keeps the form's current value.
        form.ValidDays = last.ValidDays is >= 1 and <= 180 ? last.ValidDays : form.ValidDays;
        form.Dictated = true;
        form.Method = "repetida";
        return true;
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
