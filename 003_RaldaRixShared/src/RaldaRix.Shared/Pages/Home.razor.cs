/*
 * Home page that loads PDF files, signs the pending ones in parallel with the session key, saves
 * each output through the platform host, and records every outcome in the history. Each loaded
 * file becomes a Doc in _docs whose State goes Pending, then Signing, then Done or Failed. SignAll
 * only takes Pending or Failed docs, so running it again retries the failures. History is loaded
 * after the first render when the host can sign locally, and reloaded after each batch; _all feeds
 * today's counters and _recent the activity list. The Session.Changed subscription made in
 * OnInitialized is removed in Dispose.
 */
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using System.Globalization;
using System.Text.Json;

namespace RaldaRix.Shared.Pages;

[Route("/inicio")]
public partial class Home : ComponentBase, IDisposable
{
    [Inject] RaldaRix.Shared.Services.RenewalService Renewal { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] IPlatformHost Host { get; set; } = default!;
    [Inject] PdfHandoff Handoff { get; set; } = default!;
    [Inject] IHistoryStore History { get; set; } = default!;
    [Inject] ProfileStore Profiles { get; set; } = default!;
    [Inject] SigningSession Session { get; set; } = default!;
    protected override void OnInitialized()
    {
        Session.Changed += Refresh;
        // The reason and the visible-stamp choice start from the current profile and are then
        // edited on the page; SignAll reads these fields, not the profile's.
        _reason = Profiles.Current.Reason;
        _visible = Profiles.Current.VisibleStamp;
    }
    private IReadOnlyList<HistoryItem> _all = [];  // historial completo — para las metricas
    private List<HistoryItem> _recent = [];        // los 6 mas nuevos — para la actividad
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && Host.CanSignLocally) await LoadHistory();
    }

    private async Task LoadHistory()
    {
        _all = await History.ListAsync();
        // Sorting newest first and taking six keeps the six latest entries; with fewer than six,
        // all are kept.
        _recent = _all.OrderByDescending(e => e.At).Take(6).ToList();
        StateHasChanged();
    }

    /// <summary>Abre el firmado para verlo o imprimirlo; sin visor, abre su carpeta.</summary>
    private async Task OpenSaved(string path)
    {
        // Any failure to open the file falls back to revealing where it was saved.
        try { await Host.OpenFileAsync(path); }
        catch (Exception) { await Host.RevealAsync(path); }
    }

    // documentos que se pueden firmar (los "Done" ya estan firmados)
    private int Pending => _docs.Count(d => d.State is DocState.Pending or DocState.Failed);

    /// <summary>
    /// One loaded file held fully in memory; Ms is the time spent signing it, and SavedPath is set
    /// only after a successful save.
    /// </summary>
    private sealed class Doc
    {
        public required string Name { get; init; }
        public required byte[] Bytes { get; init; }
        public DocState State { get; set; }
        public long Ms { get; set; }
        public string? Error { get; set; }     // por que fallo
        public string? SavedPath { get; set; } // donde quedo guardado el firmado
    }

    private enum DocState { Pending, Signing, Done, Failed }

    /// <summary>
    /// 50 MiB, that is 52,428,800 bytes; the same cap is passed to OpenReadStream.
    /// </summary>
    private const long MaxBytes = 50 * 1024 * 1024;
    private readonly List<Doc> _docs = [];
    private readonly PdfSignEngine _engine = new();
    private bool _busy;
    private bool _over;
    private string? _error;
    private string? _lastSaved;
    private int _progress;
    /// <summary>
    /// Number of docs signed and elapsed seconds of the last batch; it is reset to null whenever
    /// the list changes.
    /// </summary>
    private (int Done, double Sec)? _lastRun;

    private bool _visible = true;
    private string _reason = "Soy el autor del documento";

    private async Task OnFiles(InputFileChangeEventArgs e)
    {
        _over = false;
        _error = null;
        var skipped = new List<string>();

        // Blazor throws if the user picks more than 500 files at once.
        foreach (var f in e.GetMultipleFiles(500))
        {
            if (f.Size > MaxBytes) { skipped.Add($"{f.Name} (muy grande)"); continue; }
            // no duplicar el mismo archivo
            if (_docs.Any(d => d.Name == f.Name && d.Bytes.Length == f.Size)) continue;

            // The int cast is safe because MaxBytes is far below int.MaxValue.
            using var ms = new MemoryStream((int)f.Size);
            await f.OpenReadStream(MaxBytes).CopyToAsync(ms);
            // The whole file is read before the header check, which requires at least 5 bytes
            // starting with "%PDF".
            var bytes = ms.ToArray();

            // valida que sea realmente un PDF
            if (bytes.Length < 5 || bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F')
            {
                skipped.Add($"{f.Name} (no es PDF)"); continue;
            }
            _docs.Add(new Doc { Name = f.Name, Bytes = bytes });
        }

        // For example: "Se omitieron: a.txt (no es PDF), big.pdf (muy grande)".
        if (skipped.Count > 0) _error = "Se omitieron: " + string.Join(", ", skipped);
        _lastRun = null;
    }

    private async Task SignAll()
    {
        if (!Renewal.IsEnabled(Feature.Batch))
        {
            Renewal.RequestOpen();      // sin dejar nada empezado
            return;
        }
        _error = null;
        ISigningKey key;
        // RequireKey throws SigningException when no key is available; its message is shown
        // instead.
        try { key = Session.RequireKey(); }
        catch (SigningException ex)
        {
            _error = ex.Message;
            return;
        }

        _busy = true; _progress = 0;
        var todo = _docs.Where(d => d.State is DocState.Pending or DocState.Failed).ToList();
        // All batch docs are marked Signing before the first render so they show as in progress.
        foreach (var d in todo) d.State = DocState.Signing;
        StateHasChanged();

        var p = Profiles.Current;
        // When the stamp is wanted, the profile's own stamp is used, or a default VisibleStamp if
        // the profile has none.
        var opts = p.ToSignOptions(_reason) with
        {
            // sello visible opcional: solo se agrega si el usuario lo quiere
            Stamp = _visible ? p.ToSignOptions().Stamp ?? new VisibleStamp() : null,
        };

        var sw = System.Diagnostics.Stopwatch.StartNew();
        int done = 0;

        // acumulamos la bitacora y la guardamos al final — asi no se escribe la BD
        // mientras estan corriendo los hilos
        var log = new List<(ActivityEntry, string?)>();

        // Each task writes only to its own Doc. The shared log is guarded by a lock and the
        // counter by Interlocked.
        await Parallel.ForEachAsync(todo, new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount,
        }, async (d, _) =>
        {
            var t0 = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var signed = _engine.Sign(d.Bytes, key, opts);
                d.SavedPath = await Host.SaveOutputAsync(SignedName(d.Name), signed);
                d.State = DocState.Done;
                // In the browser, the handoff id returned by Offer is stored with the entry and
                // later passed to AddAsync.
                lock (log) log.Add((new ActivityEntry(DateTime.Now, "Firma", d.Name, null, d.SavedPath, true, null)
                    { Doc = HistoryDocKind.Pdf, Signed = true }, History.InBrowser ? Handoff.Offer(SignedName(d.Name), signed) : null));
            }
            catch (Exception ex)
            {
                d.State = DocState.Failed;
                d.Error = ex is SigningException ? ex.Message : "No se pudo firmar: " + ex.Message;
                lock (log) log.Add((new ActivityEntry(DateTime.Now, "Firma", d.Name, null, null, false, d.Error)
                    { Doc = HistoryDocKind.Pdf, Signed = false }, null));
            }
            d.Ms = t0.ElapsedMilliseconds;
            // With 3 of 4 docs finished, this gives 100.0 * 3 / 4 = 75.
            _progress = (int)(100.0 * Interlocked.Increment(ref done) / todo.Count);
            // The workers run off the render thread, so rendering goes through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        });

        // en orden cronologico
        foreach (var (entry, id) in log.OrderBy(x => x.Item1.At))
        {
            // Parallel tasks finish in any order, so entries are sorted by At before they are
            // saved.
            try { await History.AddAsync(entry, id); }     // un error al guardar no detiene el resto
            catch (Exception) { }
        }
        await LoadHistory();

        _busy = false;
        _lastRun = (todo.Count(d => d.State == DocState.Done), sw.Elapsed.TotalSeconds);
        // LastOrDefault picks the last saved doc in list order, not the one that finished last.
        _lastSaved = todo.LastOrDefault(d => d.SavedPath is not null)?.SavedPath;

        var failed = todo.Where(d => d.State == DocState.Failed).ToList();
        if (failed.Count > 0)
            _error = $"{failed.Count} documento(s) no se firmaron: {failed[0].Error}";
    }

    /// <summary>Etiquetas de hoy para las tarjetas, sacadas de la bitacora.</summary>
    private string Today(HistoryDocKind kind) =>
        _all.Count(e => e.Ok && e.Kind == kind && e.At.Date == History.Now.Date).ToString();

    private static string Greeting()
    {
        var h = DateTime.Now.Hour;
        // For example, hour 18 gives "Buenas tardes" and hour 19 gives "Buenas noches".
        return h < 12 ? "Buenos días" : h < 19 ? "Buenas tardes" : "Buenas noches";
    }

    /// <summary>Nombre del usuario para el titulo, o una bienvenida si la firma no esta abierta.</summary>
    private string HeroTitle()
    {
        var who = Session.IsOpen ? Session.GivenName : null;   // ya sin Dr./Dra.: el saludo lo pone
        if (string.IsNullOrWhiteSpace(who)) return "Bienvenido a RaldaRix";
        // solo el primer nombre, y con mayusculas aunque la firma venga en minusculas
        var first = who.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        // The name is lowercased first because ToTitleCase leaves all-caps words unchanged;
        // "MARIA" becomes "Maria".
        var titled = CultureInfo.GetCultureInfo("es-PE").TextInfo.ToTitleCase(first.ToLowerInvariant());
        return $"Dr(a). {titled}";
    }

    /// <summary>
    /// For example, "informe.pdf" becomes "informe[F].pdf"; the extension is always .pdf.
    /// </summary>
    private static string SignedName(string name) =>
        Path.GetFileNameWithoutExtension(name) + "[F].pdf";

    /// <summary>
    /// For example, 1,572,864 bytes gives "1.5 MB" and 2,048 bytes gives "2 KB".
    /// </summary>
    private static string Size(long b) => b >= 1024 * 1024
        ? $"{b / 1048576.0:0.0} MB" : $"{b / 1024.0:0} KB";

    private void Clear() { _docs.Clear(); _lastRun = null; _error = null; }

    /// <summary>
    /// Changed may be raised off the render thread, so the refresh goes through InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose() => Session.Changed -= Refresh;
}
