using System.Runtime.InteropServices;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Services;

/// <summary>
/// Reads scanned pages with the Spanish recogniser already in the computer.
/// </summary>
public sealed class WindowsPdfOcr : IPdfPageOcr, IDisposable
{
    /// <summary>
    /// At 200 dpi over a PDF's 72 points per inch, a 612 x 792 point page renders at about 1700 x
    /// 2200 pixels.
    /// </summary>
    public const double RenderDpi = 200;
    /// <summary>Cap on the longer side of a rendered page, so that a very large
    /// page cannot grow the memory the recogniser needs without bound.</summary>
    public const int MaxSidePixels = 4000;
    /// <summary>Bound on one page.</summary>
    public static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(30);
    const string MissingSpanish = "Esta computadora todavía no puede leer páginas escaneadas en español. "
        + "En Windows abra Configuración, luego «Hora e idioma» e «Idioma y región», agregue «Español» "
        + "y espere a que termine de instalarse. Después agregue el PDF otra vez.";
    readonly Timer _idle;

    OcrEngine _engine;
    string _problem;

    // The open document, kept so that the pages of one file do not each re-read
    // the whole thing. Released by disposing the stream, which must live as long
    // as the document built on it.
    byte[] _pdf;
    IRandomAccessStream _stream;
    PdfDocument _document;
    /// <summary>
    /// Counts pages read from the current document and resets whenever another one is opened, so
    /// the MaxOcrPages limit applies per file.
    /// </summary>
    int _served;

    // One page at a time: rendering and recognition share the open document.
    readonly SemaphoreSlim _gate = new(1, 1);

    // How long the document is kept after the last page was asked for.
    static readonly TimeSpan IdleRelease = TimeSpan.FromSeconds(20);

    public WindowsPdfOcr()
    {
        // Created disarmed; each page rearms it when it finishes.
        _idle = new Timer(_ => ReleaseWhenIdle(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// A failed lookup is not cached, so once Spanish is installed the next check finds it without
    /// a restart.
    /// </summary>
    public bool Available => Engine() is not null;

    /// <summary>Non-null when the computer cannot read Spanish, with the reason.</summary>
    public string Problem { get { Engine(); return _problem; } }

    /// <summary>
    /// Every language the computer's recogniser can read.
    /// </summary>
    public static IReadOnlyList<string> InstalledLanguages()
    {
        try { return OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList(); }
        catch (Exception ex) when (ex is COMException or TypeLoadException or InvalidOperationException) { return []; }
    }

    public string Language => Engine()?.RecognizerLanguage.LanguageTag;

    OcrEngine Engine()
    {
        if (_engine is not null) return _engine;

        // A Spanish recogniser is taken first; failing that, the profile
        // languages' engine, but only when it is Spanish.
        try
        {
            foreach (var language in OcrEngine.AvailableRecognizerLanguages)
                if (IsSpanish(language.LanguageTag)
                    && OcrEngine.TryCreateFromLanguage(language) is { } spanish)
                { _problem = null; return _engine = spanish; }

            if (OcrEngine.TryCreateFromUserProfileLanguages() is { } profile
                && IsSpanish(profile.RecognizerLanguage.LanguageTag))
            { _problem = null; return _engine = profile; }
        }
        catch (Exception ex) when (ex is COMException or TypeLoadException or InvalidOperationException or UnauthorizedAccessException) { }

        _problem = MissingSpanish;
        return null;
    }

    static bool IsSpanish(string tag) => tag is not null
        && (tag.Equals("es", StringComparison.OrdinalIgnoreCase) || tag.StartsWith("es-", StringComparison.OrdinalIgnoreCase));

    public async Task<string> ReadPageAsync(byte[] pdf, int pageNumber, CancellationToken ct)
    {
        // This fails before taking the gate, so a missing language never waits behind another
        // page.
        var engine = Engine() ?? throw new InvalidOperationException(_problem ?? MissingSpanish);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _idle.Change(Timeout.Infinite, Timeout.Infinite);
            // The caller's token and the per-page timeout share one source, and the catch below
            // tells them apart by whether ct fired.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(PageTimeout);
            try
            {
                return await RecognizeAsync(engine, pdf, pageNumber, limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A call that has not returned may still own the document if it
                // is part way through, so the next page takes a new one rather
                // than waiting behind it.
                Release();
                throw new TimeoutException($"Page {pageNumber} took more than {PageTimeout.TotalSeconds:0} s to read.");
            }
            // Whoever asked going away is not a failure: it means the user left,
            // and the next call starts its own document.
        }
        finally
        {
            // The document is released once no page has been asked for a while.
            try { _idle.Change(IdleRelease, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
            _gate.Release();
        }
    }

    async Task<string> RecognizeAsync(OcrEngine engine, byte[] pdf, int pageNumber, CancellationToken ct)
    {
        var document = await DocumentAsync(pdf, ct).ConfigureAwait(false);
        if (pageNumber < 1 || pageNumber > (long)document.PageCount) throw new ArgumentOutOfRangeException(nameof(pageNumber));

        // Counted after the range check, so an out-of-range page does not use up the quota.
        if (++_served > PdfKnowledge.MaxOcrPages)
            throw new InvalidOperationException($"More than {PdfKnowledge.MaxOcrPages} scanned pages asked of one file.");

        // The page number is one-based and the document index zero-based.
        using var page = document.GetPage((uint)(pageNumber - 1));

        // The rendered image is exactly this many pixels, aspect preserved, as an
        // uncompressed bitmap in memory. Word boxes come back in the same pixels.
        var size = page.Size;
        var scale = RenderDpi / 72.0;
        // An oversized page is scaled down to the smaller of the recogniser's
        // ceiling and our own.
        var cap = Math.Min(MaxSidePixels, (int)OcrEngine.MaxImageDimension);
        var target = Math.Max(size.Width, size.Height) * scale;
        // For example, a 2000-point side is about 5556 pixels at 200 dpi. With a cap of 4000 the
        // scale shrinks by 0.72, and that side renders at 4000.
        if (target > cap) scale *= cap / target;

        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(size.Width * scale)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(size.Height * scale)),
            // Transparency is rendered as white.
            BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
            BitmapEncoderId = BitmapEncoder.BmpEncoderId,
        };

        using var image = new InMemoryRandomAccessStream();
        // WaitAsync returns on cancellation even if the WinRT call keeps running, which is why a
        // timeout drops the document.
        await page.RenderToStreamAsync(image, options).AsTask(ct).WaitAsync(ct).ConfigureAwait(false);
        using var bitmap = await (await BitmapDecoder.CreateAsync(image).AsTask(ct).WaitAsync(ct).ConfigureAwait(false))
            .GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied).AsTask(ct).WaitAsync(ct).ConfigureAwait(false);

        var result = await engine.RecognizeAsync(bitmap).AsTask(ct).WaitAsync(ct).ConfigureAwait(false);
        var lines = new List<ScannedLine>(result.Lines.Count);
        foreach (var line in result.Lines)
        {
            // A line without words would keep the sentinel bounds, so it is dropped.
            if (line.Words.Count == 0) continue;
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect;
                left = Math.Min(left, r.Left); top = Math.Min(top, r.Top);
                right = Math.Max(right, r.Right); bottom = Math.Max(bottom, r.Bottom);
            }
            lines.Add(new ScannedLine(left, top, right, bottom, line.Text));
        }
        return OcrReadingOrder.Join(lines, bitmap.PixelWidth);
    }

    async Task<PdfDocument> DocumentAsync(byte[] pdf, CancellationToken ct)
    {
        // Reuse goes by array identity, not content: the same bytes in a new array open a fresh
        // document.
        if (_document is not null && ReferenceEquals(_pdf, pdf)) return _document;

        // Released first, so a load that fails or is cancelled leaves no document behind.
        Release();
        var stream = new MemoryStream(pdf, false).AsRandomAccessStream();
        try
        {
            var document = await PdfDocument.LoadFromStreamAsync(stream).AsTask(ct).WaitAsync(ct).ConfigureAwait(false);
            (_pdf, _stream, _document, _served) = (pdf, stream, document, 0);
            return document;
        }
        catch
        {
            // The fields do not yet own this stream, so it is closed here.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>The stream closes the document built on it.</summary>
    void Release()
    {
        _stream?.Dispose();
        (_pdf, _stream, _document, _served) = (null, null, null, 0);
    }

    /// <summary>Releasing is deferred rather than certain: a page still in flight may be
    /// reusing the document, and <see cref="Release"/> must not close what is
    /// mid-render, so an idle release that would have to wait does not happen.
    /// The next page reopens, which is what an idle stop means.</summary>
    void ReleaseWhenIdle()
    {
        // Wait(0) never blocks the timer thread; if a page holds the gate, the release is simply
        // skipped.
        if (!_gate.Wait(0)) return;
        try { Release(); }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        // The timer is disposed first so it cannot fire a release afterwards. A page finishing
        // later meets the disposed timer, which its finally ignores.
        _idle.Dispose();
        Release();
    }
}
