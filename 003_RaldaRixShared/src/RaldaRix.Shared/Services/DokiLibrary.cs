using System.Net.Http;
using System.Xml;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Shared.Services;

/// <summary>
/// The curated knowledge Doki is allowed to quote, kept on this
/// computer.
///
/// Every offer here comes from a public health agency or a reference
/// service (MedlinePlus, Orphanet, the National Cancer Institute and
/// NIH institutes), and PDFs a person adds themselves.
/// </summary>
public sealed class DokiLibrary : IDisposable
{
    private readonly IPlatformHost _host;
    private readonly IPdfPageOcr? _ocr;

    /// <summary>
    /// That is 83886080 bytes.
    /// </summary>
    public const long MaxPdfBytes = 80L * 1024 * 1024;

    /// <summary>Why the library could not be opened, if it could not.</summary>
    public string? Problem { get; private set; }

    /// <summary>Raised on its own threads; whoever listens brings it to theirs.</summary>
    public event Action? Changed;

    /// <summary>The download running now, if any. Only one runs at a time:
    /// two downloads would fight over the same library, and the second
    /// one's progress would be the first one's.</summary>
    public LibraryJob? Running { get; private set; }

    /// <summary>What the last download reported — it has finished or failed
    /// since whoever last asked looked. Taking it through
    /// <see cref="TakeNotice"/> clears it, so the same message is not shown
    /// twice.</summary>
    public LibraryNotice? LastNotice { get; private set; }

    /// <summary>
    /// Whether pages that are only pictures can be read, through the page
    /// OCR.
    /// </summary>
    public bool ReadsScannedPages => _ocr?.Available == true;

    // One client for everything downloaded on this computer. Built once
    // and never disposed: a client per call is how sockets run out, and
    // disposing one would abandon downloads still using it.
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// The timer starts in Start, so the three hours cover downloading and saving together.
    /// </summary>
    private static readonly TimeSpan LongestDownload = TimeSpan.FromHours(3);

    /// <summary>
    /// These ids are the only ones Start accepts. DownloadAsync names three of them, and every
    /// other id goes to NihSpanish.Find.
    /// </summary>
    public static IReadOnlyList<LibraryOffer> Offers { get; } =
    [
        new("medlineplus-es",
            "Temas de salud (MedlinePlus)",
            "Más de mil enfermedades y temas de salud explicados en sencillo.",
            "Unos segundos"),
        new("orphanet-es",
            "Enfermedades raras (Orphanet)",
            "Qué es cada una de casi siete mil enfermedades raras.",
            "Unos segundos"),
        new("nci-es",
            "Tipos de cáncer (Instituto Nacional del Cáncer)",
            "Síntomas, causas, diagnóstico, estadios y tratamiento general de cada cáncer.",
            "Unos 2 minutos"),
        new(NihSpanish.Nccih.Source.Id,
            "Salud natural y complementaria (NCCIH)",
            "Plantas, suplementos y prácticas como yoga o acupuntura: qué dice la evidencia.",
            "Un minuto"),
        new(NihSpanish.Nimh.Source.Id,
            "Salud mental (NIMH)",
            "Depresión, ansiedad, trastornos del sueño, de la conducta y otros.",
            "Uno o dos minutos"),
        new(NihSpanish.Nhlbi.Source.Id,
            "Corazón, pulmones y sangre (NHLBI)",
            "Presión alta, anemias, asma, colesterol, infarto y más.",
            "Unos 13 minutos"),
        new(NihSpanish.Niddk.Source.Id,
            "Diabetes, riñones y digestión (NIDDK)",
            "Diabetes, enfermedad renal, hígado, digestión, peso y nutrición.",
            "Cerca de hora y media (el sitio pide ir despacio)"),

    ];

    public DokiLibrary(IPlatformHost host, IPdfPageOcr? ocr = null)
    {
        _host = host;
        _ocr = ocr;
    }

    private static HttpClient CreateHttp()
    {
        // This timeout applies to each request. The ceiling for the whole download is
        // LongestDownload.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RaldaRix/1.0 (+https://raldarix.example)");
        return http;
    }

    // Guards the library, the running download and its stop.
    private readonly object _gate = new();
    private KnowledgeLibrary? _library;
    private bool _tried;

    // Guarded by _gate together with _library: the stop button is
    // pressed from a pane that does not wait for the download behind
    // it, so it takes the same lock the start does.
    private CancellationTokenSource? _stop;

    // A stop is a person's answer, not a connection that died, so the
    // message says so apart instead of sharing the wording of a timeout.
    private bool _stoppedByPerson;

    /// <summary>
    /// Download one offer and replace its source in the library; returns
    /// the passages saved and, when something was left out, a note saying
    /// so.
    /// </summary>
    public async Task<(int Passages, string? Note)> DownloadAsync(
        string offerId,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        var library = Library()
            ?? throw new InvalidOperationException(
                Problem ?? "La biblioteca no está disponible.");

        string? note = null;
        KnowledgeSource source;
        IReadOnlyList<KnowledgeDocument> documents;

        if (offerId == "medlineplus-es")
        {
            source = MedlinePlusTopics.Source;
            // MedlinePlus gets its own five-minute limit on top of the caller's token, and either
            // one cancels it.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                documents = await MedlinePlusTopics.DownloadAsync(Http, timeout.Token);
                // An empty file would otherwise replace the source with nothing. This message
                // reaches the person unchanged through Start.
                if (documents.Count == 0)
                    throw new InvalidOperationException("El archivo de MedlinePlus llegó sin temas en español.");
            }
        }
        else if (offerId == "orphanet-es")
        {
            // No progress is passed here, so Running stays at 0 of 0 for this source.
            var dataset = await OrphanetDefinitions.DownloadAsync(Http, ct, null);
            source = dataset.Source;
            documents = dataset.Documents;
        }
        else if (offerId == "nci-es")
        {
            var download = await NciSpanish.DownloadAsync(Http, progress, ct);
            source = NciSpanish.Source;
            documents = download.Documents;
            // Pages that failed leave the download standing and are only reported.
            if (download.Failed > 0)
                note = $"{download.Failed} páginas no respondieron y quedaron fuera.";
        }
        else
        {
            // An unknown id is refused before anything is downloaded.
            var institute = NihSpanish.Find(offerId)
                ?? throw new InvalidOperationException("Esa fuente no está entre las que se pueden descargar.");
            var download = await NihSpanish.DownloadAsync(Http, institute, progress, ct);
            source = download.Source;
            documents = download.Documents;
            note = download.StoppedEarly is null
                ? null
                : download.StoppedEarly + " Se guardó lo que se alcanzó a leer.";
        }

        // The library is touched only here, after every download step has succeeded, so any
        // earlier failure leaves it as it was.
        var passages = await Task.Run(
            () => library.Replace(source, documents, DateTime.UtcNow, ct), ct);
        Changed?.Invoke();
        return (passages, note);
    }

    public async Task<int> UpdateMedlinePlusAsync(CancellationToken ct = default)
        => (await DownloadAsync("medlineplus-es", null, ct)).Passages;

    /// <summary>
    /// Start downloading, and say so at once. The work keeps going after
    /// this returns, which is the point: a long download cannot stay
    /// pinned to the pane that asked.
    /// </summary>
    public bool Start(string offerId)
    {
        var offer = Offers.FirstOrDefault(o => o.Id == offerId);
        CancellationTokenSource stop;
        lock (_gate)
        {
            // Returns false for an unknown id or while another download is running.
            if (offer is null || Running is not null)
                return false;

            Running = new LibraryJob(offer.Id, offer.Name, 0, 0);
            // An earlier notice nobody took is dropped when a new download starts.
            LastNotice = null;
            _stoppedByPerson = false;

            // One ceiling per download, long enough for the largest
            // source and short enough that a connection that stops
            // answering without closing the socket cannot hold the
            // computer for ever.
            _stop = stop = new CancellationTokenSource(LongestDownload);
        }
        // This is raised after the lock is released, so listeners never run while _gate is held.
        Changed?.Invoke();

        // The task is discarded. Its result reaches people only through LastNotice and Changed.
        _ = Task.Run(async () =>
        {
            LibraryNotice outcome;
            try
            {
                // Progress is applied on the reporting thread as it arrives, without posting to
                // any context, and Running is replaced whole on each report.
                var progress = new InlineProgress(p =>
                {
                    Running = new LibraryJob(offer.Id, offer.Name, p.Done, p.Total);
                    Changed?.Invoke();
                });
                var (passages, note) = await DownloadAsync(offer.Id, progress, stop.Token);
                outcome = new LibraryNotice(
                    $"Listo: Doki ya puede consultar «{offer.Name}» ({passages:N0} pasajes).{(note is null ? "" : $" {note}")}",
                    true);
            }
            catch (OperationCanceledException) when (!_stoppedByPerson)
            {
                // Without a press of Stop, the cancellation came from the three-hour timer, the
                // five-minute MedlinePlus limit or the three-minute HttpClient request timeout.
                // All three are reported as taking too long.
                outcome = new LibraryNotice(
                    $"La descarga de «{offer.Name}» tardó demasiado y se canceló. Revise su internet e intente otra vez; la biblioteca quedó como estaba.", false);
            }
            catch (OperationCanceledException)
            {
                // Detenida a propósito: no es un error y no merece decirlo
                // como si lo fuera.
                outcome = new LibraryNotice(
                    $"Se detuvo la descarga de «{offer.Name}». La biblioteca quedó como estaba.", false);
            }
            catch (InvalidOperationException error)
            {
                // Local problems (no room to save, no library here) already
                // wrote a sentence a person can act on; adding a network
                // message on top of it would be wrong.
                outcome = new LibraryNotice(
                    $"{error.Message} La biblioteca quedó como estaba.", false);
            }
            catch (Exception error) when (
                error is HttpRequestException or System.IO.IOException
                     or InvalidDataException or TimeoutException or XmlException
                     or Microsoft.Data.Sqlite.SqliteException) // no se pudo guardar
            {
                // The network, or saving what came from it, failed: one
                // sentence for all of them, without guessing at a cause.
                outcome = new LibraryNotice(
                    "No se pudo descargar. Revise su internet e intente otra vez; la biblioteca quedó como estaba.", false);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // A source whose format this build does not recognise: it
                // is not the network, so "revisa tu internet" would send
                // the person to the wrong place.
                outcome = new LibraryNotice(
                    $"No se pudo leer «{offer.Name}»: es posible que el sitio haya cambiado. La biblioteca quedó como estaba.", false);
            }

            // _stop is cleared under the lock before being disposed. Once Stop holds the lock, it
            // can no longer reach this job's token source.
            lock (_gate)
            {
                Running = null;
                LastNotice = outcome;
                _stop = null;
            }
            stop.Dispose();
            // A listener that throws would fault the discarded task. The notice is already stored
            // by this point.
            try { Changed?.Invoke(); }
            catch (Exception e) when (e is not OutOfMemoryException) { /* el aviso se guardó; el visto queda para la próxima apertura */ }
        });

        return true;
    }

    public void Stop()
    {
        // Cancel while holding the lock Start takes: any earlier download
        // that has finished, failed, or been cancelled by the timer has
        // cleared _stop under this same lock, so once we hold it, any
        // non-null _stop belongs to the job the person is looking at.
        lock (_gate)
        {
            // The flag is set even when nothing is running. Start clears it for the next download.
            _stoppedByPerson = true;
            try { _stop?.Cancel(); }
            // A download that ended between pressing the button and now
            // has disposed its token source. There is nothing inside it
            // left to stop, so the message is the useful answer.
            catch (ObjectDisposedException) { }
        }
    }

    // In the lock because the reader may be the async one that
    // surfaced the notice (the pane's close-time harvest), and
    // nothing guarantees that harvest runs last or at all, while
    // the pane can be opening again to ask about the same moment.
    public LibraryNotice? TakeNotice()
    {
        LibraryNotice? notice;
        lock (_gate)
        {
            notice = LastNotice;
            LastNotice = null;
        }
        // Changed is raised only when a notice was actually taken, and outside the lock.
        if (notice is not null)
            Changed?.Invoke();
        return notice;
    }

    /// <summary>
    /// Read a PDF into the library, page by page.
    ///
    /// It runs on a thread of its own and the caller waits for that, so
    /// the page they are looking at stays alive while a scanned document
    /// is read one page at a time.
    /// </summary>
    public async Task<PdfAdded> AddPdfAsync(
        string fileName, byte[] content,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        var library = Library()
            ?? throw new InvalidOperationException(
                Problem ?? "La biblioteca no está disponible.");

        var added = await Task.Run(async () =>
        {
            var read = await PdfKnowledge.ReadAsync(content, fileName, _ocr, progress, ct);
            var source = PdfKnowledge.SourceFor(fileName, content);
            // A PDF that yields no document saves nothing and leaves any earlier copy of that
            // source as it is.
            var passages = read.Document is null ? 0
                : library.Replace(source, new[] { read.Document }, DateTime.UtcNow, ct);

            // Pages without text that could not be read: say why.
            var note = (read.PagesWithoutText > 0 && _ocr?.Available == false)
                ? _ocr.Problem
                : null;

            // With no OCR given at all, null?.Available is null rather than false, so the note
            // stays null.
            return new PdfAdded(source, passages, read.Pages,
                read.PagesWithoutText, read.PagesReadByOcr, read.PagesOverOcrLimit, note);
        }, ct);

        // Listeners hear about it only when passages were saved.
        if (added.Passages > 0)
            Changed?.Invoke();
        return added;
    }

    public void Remove(string sourceId)
    {
        // Without a library this removes nothing, yet Changed is still raised.
        Library()?.Remove(sourceId);
        Changed?.Invoke();
    }

    /// <summary>
    /// The library, opened once on first use.
    ///
    /// Opening it is what writes the schema, so a file that exists but
    /// cannot be read back as a database — copied over, written by a
    /// different build — surfaces here instead of as "0 sources" at
    /// every doctor's desk until someone finds the file.
    /// </summary>
    private KnowledgeLibrary? Library()
    {
        // The lock makes concurrent first calls share a single open attempt.
        lock (_gate)
        {
            if (_tried)
                return _library;

            // This is set before opening, so a failed open is not attempted again for the life of
            // this instance, and Problem keeps its reason.
            _tried = true;
            if (string.IsNullOrEmpty(_host.DataDirectory))
            {
                Problem = "Este equipo no tiene dónde guardar la biblioteca.";
                return null;
            }

            try
            {
                _library = KnowledgeLibrary.Open(Path.Combine(_host.DataDirectory, "biblioteca-doki.db"));
            }
            catch (Exception error) when (error is Microsoft.Data.Sqlite.SqliteException
                or IOException or UnauthorizedAccessException)
            {
                Problem = "No se pudo abrir la biblioteca de Doki: " + error.Message;
            }
            return _library;
        }
    }

    /// <summary>
    /// Asking this may be what opens the library.
    /// </summary>
    public bool Available => Library() is not null;

    public IReadOnlyList<KnowledgeSource> Sources()
    {
        // A database error while reading sources shows as an empty list.
        try { return Library()?.Sources() ?? []; }
        catch (Microsoft.Data.Sqlite.SqliteException) { return []; }
    }

    public IReadOnlyList<Passage> Search(string question)
    {
        try { return Library()?.Search(question, 3, 2, 4200) ?? []; }
        // The file went away or is locked under this app's feet:
        // that is "nothing found", not a dialog in the middle of
        // a page load that was not asked for one.
        catch (Microsoft.Data.Sqlite.SqliteException) { return []; }
    }

    public void Dispose()
    {
        // The running download is cancelled first. Because _tried stays true, Library() returns
        // null from then on.
        Stop();
        lock (_gate)
        {
            _library?.Dispose();
            _library = null;
            _tried = true;
        }
    }

    /// <summary>
    /// This calls the action on the reporting thread directly.
    /// </summary>
    private sealed class InlineProgress : IProgress<(int Done, int Total)>
    {
        private readonly Action<(int Done, int Total)> _report;

        public InlineProgress(Action<(int Done, int Total)> report)
        {
            _report = report;
        }

        public void Report((int Done, int Total) value) => _report(value);
    }
}

/// <summary>
/// What Doki says first, and what it calls the person.
///
/// One place, because the home page and the chat must not disagree about
/// either. When the profile has nothing to call the person by, Doki
/// introduces itself without saluting anyone.
/// </summary>
public static class DokiGreeting
{
    public const string Name = "Doki";
    public const string FullName = "Doki · Soporte médico IA";
    public const string Slogan = "Pregúntale a Doki";

    /// <summary>
    /// What the person chose, when they chose something: no chosen
    /// title means the one typed in front of the name. A word that is
    /// not one of the offered titles is not used.
    /// </summary>
    public static string? Title(Profile p)
    {
        // A null salutation falls back to the title typed in the name. An empty one matches no
        // entry because of the length check, so "Solo mi nombre" gives no title.
        var chosen = p.Salutation;
        if (chosen is null)
            return Split(p.DoctorName).Title;
        // The choice is compared trimmed and lowercased, so " Doctora " becomes "doctora".
        return Salutations.Any(s => s.Value.Length > 0 &&
            s.Value == chosen.Trim().ToLowerInvariant())
            ? chosen.Trim().ToLowerInvariant()
            : null;
    }

    public static string? FirstName(Profile p) => Split(p.DoctorName).First;

    /// <summary>
    /// The title and the first name, which is how a person addresses a
    /// doctor, or the first name alone when there is no title, or null
    /// when the profile has no name at all.
    /// </summary>
    public static string? CallName(Profile p)
    {
        var first = FirstName(p);
        var title = Title(p);
        // With no first name the result is null, even when a title exists.
        return first is null ? null
            : title is null ? first
            : $"{title} {first}";
    }

    /// <summary>
    /// The greeting line. With no name, it says what it is without
    /// saluting anyone.
    /// </summary>
    public static string Text(Profile p)
    {
        var name = CallName(p);
        return name is null
            ? $"Hola. Soy {Name}, su soporte médico IA."
            : $"Hola, {name}. Soy {Name}, su soporte médico IA.";
    }

    /// <summary>
    /// The title typed in front of the name, and the first name after the
    /// titles and academic markers. A first name typed all in capitals is
    /// given in title case.
    /// </summary>
    private static (string? Title, string? First) Split(string? fullName)
    {
        var words = (fullName ?? "")
            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        string? title = null;
        // The last word is never taken as a prefix, so "Dr." alone gives first name "Dr". Only the
        // first real title is kept, and markers do not set one: "Mg. Dra. ANA" gives ("doctora",
        // "Ana").
        while (words.Count > 1 && Prefixes.TryGetValue(words[0].TrimEnd('.', ','), out var prefix))
        {
            title ??= prefix;
            words.RemoveAt(0);
        }

        if (words.Count == 0)
            return (title, null);

        // "Ana," becomes "Ana". A word made only of commas and dots leaves nothing, and then there
        // is no first name.
        var first = words[0].Trim(',', '.');
        if (first.Length == 0)
            return (title, null);

        // A single letter is left as typed. With es-PE casing, "MARÍA" becomes "María".
        if (first.Length > 1 && first.Where(char.IsLetter).All(char.IsUpper))
            first = Pe.TextInfo.ToTitleCase(first.ToLower(Pe));

        return (title, first);
    }

    /// <summary>
    /// The empty Value is the "no title" option, and Title never returns it.
    /// </summary>
    public static readonly IReadOnlyList<(string Value, string Shown)> Salutations =
    [
        ("doctora", "Doctora"), ("doctor", "Doctor"),
        ("licenciada", "Licenciada"), ("licenciado", "Licenciado"),
        // A form with no empty option is a form that guessed.
        ("", "Solo mi nombre"),
    ];

    private static readonly System.Globalization.CultureInfo Pe
        = System.Globalization.CultureInfo.GetCultureInfo("es-PE");

    /// <summary>
    /// Keys match in any case. Only trailing dots and commas are trimmed before the lookup, which
    /// is why "m.c" and "q.f" keep their inner dot.
    /// </summary>
    private static readonly Dictionary<string, string?> Prefixes
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["dra"] = "doctora", ["doctora"] = "doctora",
            ["dr"] = "doctor", ["doctor"] = "doctor",
            ["lcda"] = "licenciada", ["licda"] = "licenciada", ["licenciada"] = "licenciada",
            ["lcdo"] = "licenciado", ["licdo"] = "licenciado", ["licenciado"] = "licenciado",
            // Academic and registry markers a doctor types with the name.
            // None of them is the name: listed so the name finds its own
            // start.
            ["lic"] = null, ["mg"] = null, ["mc"] = null, ["m.c"] = null,
            ["med"] = null, ["méd"] = null, ["obst"] = null,
            ["q.f"] = null, ["qf"] = null, ["c.d"] = null, ["cd"] = null,
            ["tm"] = null, ["t.m"] = null,
        };
}
