using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Lo que comparten las fuentes de conocimiento por internet. Descarga con amabilidad: pocas
/// peticiones a la vez, una detrás de otra y con una pausa entre páginas. Pone un límite de
/// tiempo a cada descarga y otro TOTAL al recorrido. También poda una página para que quede el
/// cuerpo del artículo y no el resto del sitio.
/// </summary>
internal static partial class WebSource
{
    /// <summary>Pausa entre páginas.</summary>
    public static TimeSpan Pause { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>Tiempo de espera para descargar una página.</summary>
    public static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Tiempo de espera para descargar una lista.</summary>
    public static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(90);

    /// <summary>Peticiones a la vez.</summary>
    public const int Parallel = 2;

    /// <summary>
    /// Un recorrido entero que no termina en este tiempo se da por fallido. El reloj también
    /// corre durante las pausas entre páginas.
    /// </summary>
    public static TimeSpan MaxTotal { get; set; } = TimeSpan.FromMinutes(25);

    /// <summary>Tras tantos fallos seguidos se deja de insistir: reintentarlo solo lo empeora.</summary>
    public const int MaxFailuresInARow = 8;

    /// <summary>Marca de cabecera dentro del texto mientras se extrae el cuerpo del artículo.</summary>
    private const char HeadingMark = '\u0001';

    /// <summary>Etiquetas que nunca tienen cierre.</summary>
    private static readonly HashSet<string> Void = new(StringComparer.Ordinal)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr",
    };

    /// <summary>Mensaje para cuando la fuente rechaza la descarga.</summary>
    public static string Blocked(string owner) =>
        $"El sitio {owner} no está aceptando la descarga en este momento. Inténtelo más tarde.";

    /// <summary>
    /// Si un error de descarga lo produjo la fuente (no hay red, la página responde tarde o
    /// el documento no se entiende) y no un fallo nuestro.
    /// </summary>
    public static bool IsReadFailure(Exception ex) => ex is
        HttpRequestException or TimeoutException or InvalidDataException
        or IOException or System.Text.Json.JsonException or System.Xml.XmlException or FormatException;

    /// <summary>
    /// Descarga con un tiempo límite y un tamaño máximo. Agotar el tiempo es un final definitivo
    /// de esta descarga (TimeoutException); un 403 o un 429 dice que la fuente nos rechaza.
    /// </summary>
    public static async Task<(string Body, Uri ReachedAt)> GetAsync(
        HttpClient http, string url, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        // The caller's token and the per-download limit both cancel this source. The catch tells
        // them apart by checking only the caller's token.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Only gzip is decompressed below, so only gzip is asked for.
            request.Headers.AcceptEncoding.ParseAdd("gzip");
            // Reading headers first lets the status and declared size be checked before the body
            // is fetched.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            // This is checked before EnsureSuccessStatusCode so that a rejection surfaces as
            // SourceBlockedException, which ReadAllAsync treats as ending the whole run.
            if (response.StatusCode is System.Net.HttpStatusCode.Forbidden
                                    or System.Net.HttpStatusCode.TooManyRequests)
            {
                throw new SourceBlockedException($"HTTP {(int)response.StatusCode} for {url}");
            }
            response.EnsureSuccessStatusCode();
            // A missing Content-Length compares false and falls through to the counted read. With
            // gzip this is the compressed size, so the loop still checks the decompressed bytes.
            if (response.Content.Headers.ContentLength > maxBytes)
            {
                throw new InvalidDataException($"{url} is larger than {maxBytes} bytes.");
            }
            await using var raw = await response.Content.ReadAsStreamAsync(limit.Token);
            await using var body = response.Content.Headers.ContentEncoding.Contains("gzip")
                ? new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress)
                : raw;
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, limit.Token)) > 0)
            {
                // Exactly maxBytes is accepted, and one byte more throws.
                if (buffer.Length + read > maxBytes)
                {
                    throw new InvalidDataException($"{url} is larger than {maxBytes} bytes.");
                }
                buffer.Write(chunk, 0, read);
            }
            // The body is decoded as UTF-8 whatever charset the response declares. GetBuffer
            // avoids a copy, but its capacity can be larger, hence the explicit length.
            return (Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length),
                    response.RequestMessage?.RequestUri ?? new Uri(url));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Caller cancellation propagates unchanged. Only the own limit becomes a
            // TimeoutException, which IsReadFailure counts as a page failure.
            throw new TimeoutException($"{url} did not answer in {timeout.TotalSeconds:0} s.");
        }
    }

    /// <summary>
    /// Descarga página por página, en hasta <see cref="Parallel"/> peticiones a la vez y
    /// una detrás de otra dentro de cada una, y se queda con las que han ido bien.
    ///
    /// No se aborta entera porque falle una: solo si la fuente nos rechaza, si fallan
    /// <see cref="MaxFailuresInARow"/> seguidas, si falla más de la mitad o si se agota
    /// <see cref="MaxTotal"/>.
    /// </summary>
    public static async Task<SourceDownload> ReadAllAsync<T>(
        IReadOnlyList<T> items,
        Func<T, CancellationToken, Task<KnowledgeDocument>> read,
        string owner, IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        // The array is indexed by item position, so the result keeps input order whichever worker
        // finishes first. Failed pages stay null.
        var documents = new KnowledgeDocument[items.Count];
        // This starts at -1 so the first Interlocked.Increment claims item 0.
        var next = -1;
        var done = 0;
        var failed = 0;
        var inARow = 0;
        var blocked = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The total limit cancels the same token the reads and pauses use.
        stop.CancelAfter(MaxTotal);

        progress?.Report((0, items.Count));
        // There are two workers at most. With an empty list one worker starts and exits at once,
        // and the run then fails on the no-text check.
        var workers = Enumerable.Range(0, Math.Min(Parallel, Math.Max(1, items.Count)))
                .Select(async _ =>
                {
                    while (!stop.IsCancellationRequested)
                    {
                        var page = Interlocked.Increment(ref next);
                        if (page >= items.Count)
                        {
                            break;
                        }
                        try
                        {
                            documents[page] = await read(items[page], stop.Token);

                            // Una página recuperada corta la racha de fallos.
                            Interlocked.Exchange(ref inARow, 0);
                        }
                        catch (SourceBlockedException)
                        {
                            // One rejection cancels the shared token, so the other worker stops
                            // too.
                            Interlocked.Exchange(ref blocked, 1);
                            stop.Cancel();
                            break;
                        }
                        catch (Exception ex) when (IsReadFailure(ex))
                        {
                            Interlocked.Increment(ref failed);
                            if (Interlocked.Increment(ref inARow) >= MaxFailuresInARow)
                            {
                                stop.Cancel();
                                break;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // This is reached when another worker or the total limit cancelled the
                            // shared token. The page is not counted as done.
                            break;
                        }
                        // Failed pages count as done too, so done below the total only means the
                        // run stopped early.
                        var current = Interlocked.Increment(ref done);
                        progress?.Report((current, items.Count));
                        try
                        {
                            // The pause follows every page, including the last.
                            await Task.Delay(Pause, stop.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                });
        await Task.WhenAll(workers);

        // Caller cancellation wins over every other outcome.
        ct.ThrowIfCancellationRequested();
        // A rejection is reported ahead of the failure counts.
        if (blocked == 1)
        {
            throw new InvalidOperationException(Blocked(owner));
        }
        var pages = documents.Where(d => d is not null).Select(d => d!).ToList();
        // More than half means that with 10 items, 6 failures abort and 5 do not.
        if (inARow >= MaxFailuresInARow || failed * 2 > items.Count)
        {
            throw new InvalidOperationException(
                $"No se pudo descargar el contenido {owner}: fallaron demasiadas páginas. Revise su conexión a internet e inténtelo de nuevo.");
        }
        if (done < items.Count)
        {
            // El recorrido se cortó antes de terminar: se agotó el tiempo total.
            throw new InvalidOperationException(
                $"La descarga del contenido {owner} está tardando demasiado. Inténtelo más tarde.");
        }
        // With every page done and at most half failed, this is reached only for an empty list or
        // when read returned null for every page.
        if (pages.Count == 0)
        {
            throw new InvalidOperationException($"Las páginas {owner} llegaron sin texto. Es posible que el sitio haya cambiado.");
        }
        return new SourceDownload(pages, items.Count, failed);
    }

    /// <summary>
    /// Valor de un atributo en el conjunto capturado en una etiqueta de apertura (una cadena sin
    /// las angulares), con las dos comillas, dobles o simples. "" si no aparece.
    /// Es búsqueda de texto y no un DOM, como <see cref="Element"/>.
    /// </summary>
    public static string Attribute(string attributes, string name)
    {
        foreach (Match match in AttributeValue().Matches(attributes))
        {
            if (match.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // Group 2 holds a double-quoted value and group 3 a single-quoted one, and an
                // empty "" still succeeds. The first match wins for a repeated name. Unquoted
                // values are not found.
                return match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            }
        }
        return "";
    }


    /// <summary>
    /// Si una página lleva un aviso de derechos reservados: el símbolo ©, "copyright" seguido
    /// de un año, o "todos los derechos reservados". La palabra "copyright" sola no basta.
    /// </summary>
    public static bool HasCopyrightNotice(string html) =>
        !string.IsNullOrEmpty(html) && CopyrightNotice().IsMatch(html);

    /// <summary>
    /// La página sin comentarios, guiones ni estilos.
    /// </summary>
    public static string WithoutCode(string html) =>
        Code().Replace(html ?? "", " ");

    /// <summary>
    /// La página sin los elementos que <paramref name="drop"/> elige por su nombre y sus
    /// atributos, con todo lo que contienen.
    /// </summary>
    public static string Without(string html, Func<string, string, bool> drop)
    {
        var output = new StringBuilder(html.Length);
        var copiedUntil = 0;
        string? dropping = null;
        var depth = 0;
        foreach (Match tag in AnyTag().Matches(html))
        {
            var closing = tag.Groups[1].Length > 0;
            var name = tag.Groups[2].Value.ToLowerInvariant();
            var attributes = tag.Groups[3].Value;
            // A void or self-closing element is dropped as the tag alone, with nothing after it to
            // skip.
            var standsAlone = Void.Contains(name) || attributes.EndsWith('/');
            if (dropping is null)
            {
                // Closing tags never start a drop, so a stray one is copied as text.
                if (!closing && drop(name, attributes))
                {
                    output.Append(html, copiedUntil, tag.Index - copiedUntil);
                    copiedUntil = tag.Index + tag.Length;
                    if (!standsAlone)
                    {
                        dropping = name;
                        depth = 1;
                    }
                }
            }
            else if (name == dropping && !standsAlone)
            {
                // Only tags with the dropped name count toward depth, so <div><div></div></div> is
                // removed whole while other tags inside are ignored.
                depth += closing ? -1 : 1;
                if (depth == 0)
                {
                    dropping = null;
                    copiedUntil = tag.Index + tag.Length;
                }
            }
        }
        // An element that never closes takes everything to the end of the page with it.
        if (dropping is null)
        {
            output.Append(html, copiedUntil, html.Length - copiedUntil);
        }
        return output.ToString();
    }

    /// <summary>
    /// El contenido del primer elemento con ese nombre, hasta su etiqueta de cierre, o hasta el
    /// final si no se cierra. null si no aparece. Búsqueda de texto y no un DOM.
    /// </summary>
    public static string? Element(string html, string tag)
    {
        var start = -1;
        var depth = 0;
        foreach (Match match in AnyTag().Matches(html))
        {
            // Self-closing tags are ignored, and a closing tag before any opening one is skipped
            // by the depth check.
            if (match.Groups[2].Value.Equals(tag, StringComparison.OrdinalIgnoreCase)
                && !match.Groups[3].Value.EndsWith('/'))
            {
                if (match.Groups[1].Length == 0)
                {
                    if (depth++ == 0)
                    {
                        start = match.Index + match.Length;
                    }
                }
                else if (depth > 0 && --depth == 0)
                {
                    return html[start..match.Index];
                }
            }
        }
        return start < 0 ? null : html[start..];
    }

    /// <summary>
    /// El texto del artículo, por secciones bajo sus cabeceras, sin los elementos que se podan,
    /// sin las líneas de atribución a terceros y, si no se piden, sin las dosis.
    /// </summary>
    /// <param name="dropHeading">Las cabeceras cuya sección se descarta entera, con las de nivel inferior que la siguen.</param>
    /// <param name="dedupeHeadings">Una cabecera repetida descarta su sección, para que la misma no cuente dos veces.</param>
    public static string MainText(string html, Func<string, string, bool> dropElement, Func<string, bool> dropHeading, bool keepDoses, Func<string, string>? cleanLine = null, bool dedupeHeadings = false)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }
        // Scripts and styles go first so that tags inside them are not matched. Existing
        // HeadingMark characters are blanked so only the marks added next are taken as headings.
        var text = Without(WithoutCode(html).Replace(HeadingMark, ' '), dropElement);

        // Cada cabecera se marca al principio de una línea propia, con su nivel.
        text = HeadingTag().Replace(text, m => $"\n{HeadingMark}{(m.Groups[1].Success ? m.Groups[1].Value : "2")}{HeadingMark}");
        var lines = KnowledgeText.HtmlToText(text).Split('\n');

        // Cada línea del texto va bajo la última cabecera; antes de la primera, bajo una vacía.
        var sections = new List<(int Level, string Heading, List<string> Lines)> { (0, "", []) };
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (line.Length > 2 && line[0] == HeadingMark && line[2] == HeadingMark)
            {
                var heading = line[3..].Trim();
                // When the heading's text landed on the next line, that line becomes the heading
                // and is consumed.
                if (heading.Length == 0 && index + 1 < lines.Length && lines[index + 1].Length > 0 && lines[index + 1][0] != HeadingMark)
                {
                    heading = lines[++index];
                }
                // '3' - '0' gives level 3.
                sections.Add((line[1] - '0', heading.TrimStart('•', ' '), []));
            }
            else if (!ThirdPartyMark().IsMatch(line))
            {
                // Las líneas de atribución a terceros no pasan.
                if (cleanLine is not null)
                {
                    line = cleanLine(line).Trim();
                }
                if (line.Length > 0 && line != "•")
                {
                    sections[^1].Lines.Add(line);
                }
            }
        }

        // Una cabecera descartada se lleva consigo las de nivel inferior que la siguen.
        var outline = new List<(int Level, string Heading, string Body)>();
        var dropBelow = int.MaxValue;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (level, heading, headingLines) in sections)
        {
            // Sections deeper than a dropped heading are skipped until one at its level or higher.
            // Dropping an h2 skips the h3 and h4 that follow, up to the next h2.
            if (level <= dropBelow)
            {
                dropBelow = int.MaxValue;
                // Level 0, the text before the first heading, and empty headings are never
                // dropped. A heading dropped by dropHeading is not added to seen, and neither are
                // those skipped beneath it.
                if (level > 0 && heading.Length > 0 && (dropHeading(heading) || dedupeHeadings && !seen.Add(Clinical.SpanishText.Normalize(heading))))
                {
                    dropBelow = level;
                    continue;
                }
                var body = string.Join('\n', headingLines);
                if (!keepDoses)
                {
                    body = KnowledgeText.WithoutDoses(body);
                }
                if (heading.Length > 0 || body.Length > 0)
                {
                    outline.Add((level, heading, body));
                }
            }
        }

        // Una cabecera sin texto que no abre subsecciones se quita.
        for (var index = outline.Count - 1; index >= 0; index--)
        {
            // Walking backwards lets an empty parent go once its empty children are gone. An empty
            // h2 followed only by an empty h3 loses the h3 first, then itself.
            if (outline[index].Body.Length == 0 && (index == outline.Count - 1 || outline[index + 1].Level <= outline[index].Level))
            {
                outline.RemoveAt(index);
            }
        }

        // Las secciones van separadas por una línea en blanco; una cabecera sin texto va pegada a la siguiente.
        var output = new StringBuilder();
        var headingWithoutBody = false;
        foreach (var (_, heading, body) in outline)
        {
            if (output.Length > 0)
            {
                output.Append(headingWithoutBody ? "\n" : "\n\n");
            }
            output.Append(heading);
            if (heading.Length > 0 && body.Length > 0)
            {
                output.Append('\n');
            }
            output.Append(body);
            headingWithoutBody = body.Length == 0;
        }
        return output.ToString().Trim();
    }

    /// <summary>
    /// Quoted attribute values may contain '&gt;'. Names must start with a letter, so comments and
    /// doctypes never match.
    /// </summary>
    [GeneratedRegex("<(/?)([a-zA-Z][a-zA-Z0-9]*)\\b((?>[^>\"']+|\"[^\"]*\"|'[^']*')*)>")]
    private static partial Regex AnyTag();

    [GeneratedRegex("([a-zA-Z][\\w:-]*)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')")]
    private static partial Regex AttributeValue();

    /// <summary>
    /// The match is replaced by a space so that words on either side do not join. A script or style
    /// with no closing tag is left in place.
    /// </summary>
    [GeneratedRegex("<!--.*?-->|<(script|style)\\b.*?</\\1\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Code();

    /// <summary>
    /// A card-header div captures no level, and MainText gives it level 2.
    /// </summary>
    [GeneratedRegex("<h([2-6])\\b[^>]*>|<div\\b[^>]*\\bclass\\s*=\\s*\"[^\"]*\\bcard-header\\b[^\"]*\"[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex HeadingTag();

    [GeneratedRegex("©|&copy;|\\bcopyright\\s+(?:\\(c\\)\\s*)?\\d{4}|todos los derechos reservados|all rights reserved", RegexOptions.IgnoreCase)]
    private static partial Regex CopyrightNotice();

    [GeneratedRegex("©|\\bcopyright\\b|con (?:autorizaci[oó]n|permiso) de\\b", RegexOptions.IgnoreCase)]
    private static partial Regex ThirdPartyMark();
}
