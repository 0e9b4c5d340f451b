using System.Globalization;
using System.Text.Json.Serialization;
using RaldaRix.Core;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Services;

/// <summary>
/// El historial en los <b>navegadores</b> (la web, la computadora personal): un archivo no
/// se deja «depositar» en el hogar de la PWA, y el IndexedDB del navegador es el único almacén
/// que sobrevive recargas y está al alcance de esta app. Reusa la misma caja (y la misma base)
/// que la PWA instalada: guardar desde la PWA, reimprimir desde la página web —y viceversa—
/// es la misma operación, no dos historiales. Lo bonito por dentro no cambia: <b>la página
/// nunca calcula el código</b> (se lo dan al guardar), y dónde deja el PDF —mapeo +
/// quemado— no es un problema del historial (el seguro va <i>dentro</i> del archivo).
/// </summary>
public sealed class BrowserHistoryStore(IJSRuntime js) : IHistoryStore
{
    // Terrenos legibles en este contexto (es su compromiso de llamada).
    public bool InBrowser => true;

    /// <summary>Page size for the JS listing pump.</summary>
    private const int Page = 40;

    /// <summary>El tiempo del medio, para el «hoy/ayer» de la página.</summary>
    public DateTime Now => DateTime.UtcNow.AddMinutes(-_tzOffsetMinutes);
    /// <summary>
    /// Intl minutes-ahead-of-UTC for the browser, learned from the listing (<c>dfHistory.page</c>
    /// answers it with every page, so no extra round trip). <c>UtcNow.AddMinutes(-tz)</c> is
    /// <i>wall time</i>: the day a hospital print went out is the day the doctor's clock says,
    /// grouping and relative dates included. 0 until a listing has been fetched.
    /// </summary>
    private int _tzOffsetMinutes;

    /// <summary>If this browser refused to keep anything (no storage), one line for the page.</summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// El pie <i>y mis notas sobre el paciente</i> sobreviven la cara del navegador por una vía
    /// lateral: el código de trazabilidad. Quien imprime el resumen sobre papel de clínica
    /// (membrete) vuelve a la página web sin haber conectado ni una USB, y «Reimprimir» debe
    /// devolverle sus notas — no el resumen en blanco. Quien llama pasa el
    /// <see cref="SessionNoteStore.TokenFor"/> de cada PDF que produce (un PDF del prescriptor
    /// en la cara personal no nace de notas: produce null, como antes); la caja lo guarda en
    /// el mismo registro que el resto. Como el <c>.meta.json</c> de la cara instalada:
    /// suposiciones, laboratorios, todo. Si el navegador no responde, no se guarda nada y
    /// no hay error.
    /// </summary>
    public async Task AddAsync(ActivityEntry entry, string? webPdfToken = null)
    {
        // The respawn-a-copy path passes no notes of its own (the saved PDF itself is the
        // source); without a code of its own there is nothing the database would keep.
        if (webPdfToken is null) { return; }
        // A missing Doc kind is saved as Pdf and a missing Signed as true. Only the file name of
        // SavedPath is kept, and Detail only for a Receta.
        var meta = new BrowserMeta
        {
            Kind = (entry.Doc ?? HistoryDocKind.Pdf).ToString(),
            Signed = entry.Signed ?? true,
            Title = entry.Title,
            PatientDoc = entry.PatientDoc,
            VerificationId = entry.VerificationId,
            Design = entry.Design,
            FileName = string.IsNullOrEmpty(entry.SavedPath) ? null : Path.GetFileName(entry.SavedPath),
            Detail = entry.Doc is HistoryDocKind.Receta ? entry.Detail : null,
            Codes = entry.Codes
        };
        // The record key is "pdf/" plus the token. Bridge failures are swallowed and the returned
        // bool is not used, so a lost save goes unnoticed by the caller.
        try { await js.InvokeAsync<bool>("dfHistory.save", meta, "pdf/" + webPdfToken); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { }
    }

    public async Task MarkAnnulledAsync(HistoryItem item)
    {
        // Failures are swallowed; the row keeps its previous annulled state in the database.
        try { await js.InvokeAsync<bool>("dfHistory.annul", item.Key); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { }
    }

    public async Task<bool> ClearAsync()
    {
        // Any bridge failure reports false, the same as a refused clear.
        try { return await js.InvokeAsync<bool>("dfHistory.clear"); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { return false; }
    }

    // The toolbox lists every row regardless: whether Restore reprints the thing is
    // decided at that click, not by greying the row out.
    public bool FileAvailable(HistoryItem item) => true;

    private HistoryItem? ToItem(BrowserMeta m)
    {
        // AssumeUniversal reads an "at" without offset as UTC. Rows with no key or an unreadable
        // date are dropped, not reported.
        if (string.IsNullOrEmpty(m.Key)
            || !DateTimeOffset.TryParse(m.At, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
        { return null; } // corrupt fluff: quietly out of the list
        return new HistoryItem
        {
            Key = m.Key,
            // Se guarda en UTC; se muestra en la fecha del reloj del navegador (ver `Now`).
            At = at.UtcDateTime.AddMinutes(-_tzOffsetMinutes),
            Kind = Enum.TryParse<HistoryDocKind>(m.Kind, out var k) ? k : HistoryDocKind.Pdf,
            Signed = m.Signed,
            Title = m.Title ?? "",
            PatientDoc = m.PatientDoc,
            VerificationId = m.VerificationId,
            FileName = m.FileName,
            Design = m.Design,
            Bytes = m.Size,
            Annulled = m.Annulled,
            Detail = m.Detail,
            Codes = m.Codes
        };
    }

    // ======== El puente con JS (camelCase) ========
    public sealed class BrowserMeta
    {
        /// <summary>
        /// These names must match the camelCase fields the JS side stores and returns.
        /// </summary>
        [JsonPropertyName("key")] public string? Key { get; set; }
        [JsonPropertyName("at")] public string? At { get; set; }
        [JsonPropertyName("kind")] public string? Kind { get; set; }
        [JsonPropertyName("signed")] public bool Signed { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("patientDoc")] public string? PatientDoc { get; set; }
        [JsonPropertyName("verificationId")] public string? VerificationId { get; set; }
        [JsonPropertyName("fileName")] public string? FileName { get; set; }
        [JsonPropertyName("design")] public string? Design { get; set; }
        [JsonPropertyName("size")] public long? Size { get; set; }
        [JsonPropertyName("annulled")] public bool Annulled { get; set; }
        [JsonPropertyName("detail")] public string? Detail { get; set; }
        [JsonPropertyName("codes")] public string? Codes { get; set; }
    }

    public sealed class BrowserPage
    {
        [JsonPropertyName("total")] public int Total { get; set; }
        [JsonPropertyName("tz")] public int Tz { get; set; }
        [JsonPropertyName("items")] public BrowserMeta?[]? Items { get; set; }
    }

    public async Task<IReadOnlyList<HistoryItem>> ListAsync()
    {
        var items = new List<HistoryItem>();
        try
        {
            // Cleared on each listing so an earlier failure doesn't linger once the browser
            // answers.
            Problem = null;
            int skip = 0;
            while (true)
            {
                var p = await js.InvokeAsync<BrowserPage?>("dfHistory.page", skip, Page);
                if (p is null) // blocked (ventana privada), not despawn
                { Problem = "Este navegador no permite guardar el historial (¿ventana privada?)."; break; }
                // Refreshed on every page, so rows converted later in the same listing use the
                // newest offset.
                _tzOffsetMinutes = p.Tz;
                foreach (var m in p.Items ?? [])
                { var it = ToItem(m!); if (it is not null) { items.Add(it); } }
                // Stops on a missing or short page, or when the next skip would reach Total. With
                // Total 85, pages at 0, 40 and 80 are read and the last returns 5.
                if (p.Items is null || p.Items.Length < Page || skip + Page >= p.Total) { break; }
                skip += Page;
            }
        }
        catch (JSException) { Problem = "No se pudo leer el historial de este navegador."; }
        catch (Exception e) when (e is JSDisconnectedException or InvalidOperationException or TaskCanceledException) { }
        // Rows gathered before a failure are still returned. A disconnect or cancellation leaves
        // Problem null.
        return items;
    }

}
