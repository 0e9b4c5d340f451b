/*
 * Keeps named prescription templates in a JSON file in the host's data directory, behind an
 * in-memory list that is loaded once and then reused. Every read or change takes `_gate`, gets the
 * list through `Load`, and writes changes back through `Persist`. `Changed` is raised outside the
 * lock, and only after `Save` or `Delete` succeeds. `Apply` copies a template into the form and
 * raises its use count, which decides the order in `All`. When the host cannot sign locally, no
 * file is read or written, and templates last only in memory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Shared.Services;

public sealed record RxTemplateItem(
    string Dci,
    string Concentration,
    string Form,
    string Quantity,
    bool QuantityAuto,
    string Dose,
    string Frequency,
    string Duration,
    string Route)
{
    /// <summary>
    /// Trims every text field except `Route`, which is copied unchanged; `ToItem` copies the values
    /// back without further changes.
    /// </summary>
    public static RxTemplateItem From(RxItem i) => new(i.Dci.Trim(), i.Concentration.Trim(), i.Form.Trim(), i.Quantity.Trim(), i.QuantityAuto, i.Dose.Trim(), i.Frequency.Trim(), i.Duration.Trim(), i.Route);

    public RxItem ToItem() => new()
    {
        Dci = Dci,
        Concentration = Concentration,
        Form = Form,
        Quantity = Quantity,
        QuantityAuto = QuantityAuto,
        Dose = Dose,
        Frequency = Frequency,
        Duration = Duration,
        Route = Route
    };
}

public sealed record RxTemplate(string Name, IReadOnlyList<RxTemplateItem> Items, string? Cie, string? Dx, string? Instructions, int ValidDays, DateTime CreatedAt)
{
    /// <summary>
    /// Init-only, so it stays out of the positional constructor: `Save` carries it over when
    /// overwriting a template, and `Apply` increments it.
    /// </summary>
    public int Uses { get; init; }

    public DateTime? LastUsedAt { get; init; }

    /// <summary>
    /// With items A, B, C and D this gives "A, B, C…"; with three or fewer there is no ellipsis.
    /// </summary>
    public string Summary => string.Join(", ", Items.Select(i => i.Dci).Take(3)) + (Items.Count > 3 ? "…" : "");
}

public sealed class RxTemplateStore(IPlatformHost host)
{
    public const string FileName = "recetas-frecuentes.json";
    public const int MaxTemplates = 100;
    public const int MaxNameLength = 60;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object _gate = new();
    private List<RxTemplate>? _items;

    public event Action? Changed;

    private string PathOf => Path.Combine(host.DataDirectory, FileName);

    public IReadOnlyList<RxTemplate> All()
    {
        lock (_gate)
        {
            // Most-used templates come first, and ties are sorted by name ignoring case; the
            // result is a new list, not the cache itself.
            return [.. Load().OrderByDescending(t => t.Uses).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
    }

    public RxTemplate? Find(string name)
    {
        lock (_gate) return Load().FirstOrDefault(t => Same(t.Name, name));
    }

    /// Null si la receta no tiene ningún medicamento con nombre.
    public static RxTemplate? FromForm(string name, RxForm form, DateTime now)
    {
        // Items with a blank active-ingredient name are dropped, and a form holding only blank
        // rows yields null.
        List<RxTemplateItem> items = form.Items.Where(i => i.Dci.Trim().Length > 0).Select(RxTemplateItem.From).ToList();
        if (items.Count == 0) return null;
        return new RxTemplate(name.Trim(), items, Blank(form.Cie)?.ToUpperInvariant(), Blank(form.Dx), Blank(form.Instructions), form.ValidDays, now);
    }

    /// Null si el nombre sirve; si no, el motivo en lenguaje de consulta.
    public static string? NameProblem(string name)
    {
        string n = (name ?? "").Trim();
        // Length is measured after trimming, so " a " counts as one letter and is rejected.
        if (n.Length < 2) return "Póngale un nombre corto, por ejemplo «Faringitis adulto».";
        if (n.Length > MaxNameLength) return $"Use un nombre de hasta {MaxNameLength} letras.";
        return null;
    }

    /// Guarda la receta con nombre. Null si quedó; un mensaje si no.
    public string? Save(string name, RxForm form, DateTime now)
    {
        string? why = NameProblem(name);
        if (why != null) return why;
        RxTemplate? t = FromForm(name, form, now);
        if (t == null) return "Agregue al menos un medicamento antes de guardarla.";
        lock (_gate)
        {
            List<RxTemplate> list = Load();
            // Matching trims both names and ignores case, so saving "Faringitis" replaces "
            // faringitis ", and the stored name becomes the new trimmed one.
            int at = list.FindIndex(x => Same(x.Name, name));
            if (at >= 0)
            {
                t = t with { Uses = list[at].Uses, LastUsedAt = list[at].LastUsedAt };
                list[at] = t;
            }
            else
            {
                // The cap applies only to new names; overwriting an existing template still works
                // at 100.
                if (list.Count >= MaxTemplates)
                    return $"Ya tiene {MaxTemplates} recetas frecuentes. Borre alguna antes de guardar otra.";
                list.Add(t);
            }
            // `Persist` has already put the list in the cache before writing, so on a failed write
            // the change remains in memory for this session, and `Changed` is not raised.
            if (!Persist(list)) return "No se pudo guardar en este equipo.";
        }
        Changed?.Invoke();
        return null;
    }

    public bool Delete(string name)
    {
        lock (_gate)
        {
            List<RxTemplate> list = Load();
            if (list.RemoveAll(t => Same(t.Name, name)) == 0) return false;
            // The result of `Persist` is ignored; once the name leaves the cache, the method
            // reports true.
            Persist(list);
        }
        Changed?.Invoke();
        return true;
    }

    /// Carga la receta en el formulario, con diagnóstico e indicaciones si los trae.
    /// Sube el uso, que es lo que la ordena.
    public void Apply(RxTemplate t, RxForm form, DateTime now)
    {
        form.Items.Clear();
        foreach (RxTemplateItem i in t.Items) form.Items.Add(i.ToItem());
        // `Cie` and `Dx` are replaced together only when the template carries at least one of
        // them; otherwise the form keeps its own.
        if (t.Cie != null || t.Dx != null)
        {
            form.Cie = t.Cie ?? "";
            form.Dx = t.Dx ?? "";
        }
        if (t.Instructions != null) form.Instructions = t.Instructions;
        // A stored value outside 1–180, such as 0, leaves the form's current validity unchanged.
        form.ValidDays = t.ValidDays is >= 1 and <= 180 ? t.ValidDays : form.ValidDays;
        form.Dictated = true;
        form.Method = "plantilla";
        lock (_gate)
        {
            List<RxTemplate> list = Load();
            // The template is looked up again by name, so one deleted in the meantime is not added
            // back just by being applied.
            int at = list.FindIndex(x => Same(x.Name, t.Name));
            if (at >= 0)
            {
                list[at] = list[at] with { Uses = list[at].Uses + 1, LastUsedAt = now };
                Persist(list);
            }
        }
    }

    private List<RxTemplate> Load()
    {
        // Must run under `_gate`; even an empty result is cached, so a missing file is checked
        // only once.
        if (_items != null) return _items;
        _items = [];
        if (!host.CanSignLocally || !File.Exists(PathOf)) return _items;
        try
        {
            _items = JsonSerializer.Deserialize<List<RxTemplate>>(File.ReadAllText(PathOf)) ?? [];
        }
        catch (Exception err) when (err is JsonException or IOException or UnauthorizedAccessException)
        {
            /// Lo que no se lee se aparta; empezar en blanco no mata el formulario.
            try { File.Move(PathOf, PathOf + $".danado-{DateTime.Now:yyyyMMdd-HHmmss}"); } catch (Exception) { }
            _items = [];
        }
        // JSON can leave `Name` or `Items` null, since the record does not enforce them, so such
        // entries are discarded.
        _items.RemoveAll(t => t == null || t.Items == null || t.Name == null);
        return _items;
    }

    private bool Persist(List<RxTemplate> list)
    {
        _items = list;
        if (!host.CanSignLocally) return true;  /// solo memoria
        try
        {
            Directory.CreateDirectory(host.DataDirectory);
            // The list is written to a temporary file and then moved over the real one.
            string temp = PathOf + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(list, Json));
            File.Move(temp, PathOf, overwrite: true);   /// nunca un archivo a medias
            return true;
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException) { return false; }
    }

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// Null si está vacío; si no, el texto sin espacios a los lados.
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
