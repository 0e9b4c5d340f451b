using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Las definiciones de enfermedades raras leídas del archivo de Orphanet, junto con
/// la fecha de los datos que trae su cabecera.
/// </summary>
public sealed record OrphanetDataset(
    IReadOnlyList<KnowledgeDocument> Documents,
    DateOnly? DataVersion)
{
    /// <summary>
    /// The credit is rebuilt from the date read out of the file header.
    /// </summary>
    public KnowledgeSource Source => OrphanetDefinitions.SourceFor(DataVersion);
}

public static partial class OrphanetDefinitions
{
    public const string SourceId = "orphanet-es";

    /// <summary>La dirección del archivo de Orphanet en español (es_product1.xml).</summary>
    public const string FileUrl = "https://www.orphadata.com/data/xml/es_product1.xml";

    public const string SciencePage = "https://sciences.orphadata.com/";

    /// <summary>Lo que pesa el archivo, aproximadamente (~56 MB).</summary>
    public const long ApproxBytes = 56_000_000L;

    /// <summary>
    /// El tope del XML ya descomprimido; si lo supera, lo que se recibe es otra cosa
    /// y no se guarda.
    /// </summary>
    public const long MaxBytes = 200L * 1024 * 1024;

    /// <summary>
    /// El tope de lo que llega por la red, medido antes de descomprimirlo.
    /// </summary>
    public const long MaxWireBytes = 120L * 1024 * 1024;

    /// <summary>
    /// Lo que se espera de la descarga entera (leer, descomprimir y procesar).
    /// </summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

    public const string AiNotice =
        "Doki usa datos de Orphanet y lo que responde puede no reflejarlos fielmente. "
        + "Orphanet no respalda este producto ni responde por esas respuestas.";

    /// <summary>
    /// Without a date, the credit says the version is the one the file shows.
    /// </summary>
    public static KnowledgeSource Source => SourceFor(null);

    public static KnowledgeSource SourceFor(DateOnly? dataVersion) => new(
        Id: SourceId,
        Name: "Orphanet · definiciones de enfermedades raras",
        Credit:
            $"Fuente: Orphadata Science, datos de libre acceso de Orphanet. © INSERM 1999. "
            + $"Disponible en {SciencePage} · "
            + $"Versión de los datos: {dataVersion?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "la que indica el archivo al descargarlo"}. "
            + "Licencia CC BY 4.0. Con cambios: se quitó el formato del texto y se cortó en pasajes. "
            + AiNotice,
        License: "Creative Commons Atribución 4.0 Internacional (CC BY 4.0); se cita la fuente y se indican los cambios",
        Url: SciencePage);

    // ── Mensajes para la pantalla ──
    private const string ChangedFormat =
        "El archivo de Orphanet llegó incompleto o cambió de formato. "
        + "Intente más tarde; la biblioteca quedó como estaba.";
    private const string LicenceChanged =
        "El archivo de Orphanet ya no indica la licencia que permite usarlo (CC BY 4.0). "
        + "No se guardó nada.";
    private const string TooBig =
        "El archivo de Orphanet pesa mucho más de lo esperado. No se guardó nada.";
    private const string NoFile =
        "Orphanet no entregó el archivo de enfermedades raras. Intente más tarde.";
    private const string NoNetwork =
        "No se pudo descargar el archivo de Orphanet. Revise su internet e intente otra vez.";
    private const string TooSlow =
        "La descarga de Orphanet tardó demasiado. Revise su internet e intente otra vez.";
    private const string Empty =
        "El archivo de Orphanet llegó sin definiciones en español.";

    // El tipo de apartado que lleva la definición y el identificador de los grupos.
    private const string DefinitionTypeId = "16907";   // Disease or Phenotype
    private const string GroupOfDisordersId = "36540"; // Group of Disorders

    // Las banderas de DisorderFlagList que marcan una entrada como inactiva.
    private const int InactiveFlags = 9520;
    // La bandera que marca la entrada como cabeza de su clasificación.
    private const int HeadOfClassificationFlag = 128;

    /// <summary>
    /// Descarga el archivo de Orphanet y arma los textos listos, en español.
    /// </summary>
    public static Task<OrphanetDataset> DownloadAsync(
        System.Net.Http.HttpClient http,
        CancellationToken ct = default,
        IProgress<long>? progress = null) =>
            DownloadAsync(http, MaxWireBytes, MaxBytes, DownloadTimeout, progress, ct);

    /// <summary>
    /// One linked token bounds the whole download. A cancellation from the timeout rather than from
    /// ct becomes TooSlow, while cancellation by ct passes through as OperationCanceledException.
    /// InvalidOperationException thrown inside (NoFile, TooBig, Empty, ChangedFormat) matches
    /// neither catch and reaches the caller unchanged.
    /// </summary>
    internal static async Task<OrphanetDataset> DownloadAsync(
        System.Net.Http.HttpClient http, long maxWireBytes, long maxBytes,
        TimeSpan timeout, IProgress<long>? progress, CancellationToken ct)
    {
        // El tiempo cubre la descarga entera: pedir, leer, descomprimir y procesar.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Get, FileUrl);
            // Se pide comprimido; la descompresión se hace aquí mismo.
            request.Headers.AcceptEncoding.ParseAdd("gzip");
            using var response = await http.SendAsync(
                request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
                limit.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(NoFile);
            // El tamaño declarado es el de lo que viaja por la red.
            var declared = response.Content.Headers.ContentLength;
            // With no Content-Length the comparison is false and nothing is rejected here; the
            // stream caps still apply.
            if (declared > maxWireBytes)
                throw new InvalidOperationException(TooBig);

            var gzipped = response.Content.Headers.ContentEncoding
                .Any(e => e.Equals("gzip", StringComparison.OrdinalIgnoreCase));
            await using var wire = await response.Content.ReadAsStreamAsync(limit.Token)
                .ConfigureAwait(false);
            // Un tope para lo que llega de la red y otro para lo ya descomprimido.
            Stream source = new Capped(wire, maxWireBytes, limit.Token);
            // Decompressed only when the response says gzip; otherwise the body is read as plain
            // XML. Disposing the outer cap closes this whole chain down to the wire stream.
            if (gzipped)
                source = new GZipStream(source, CompressionMode.Decompress);
            // El avance se informa sobre los bytes ya descomprimidos.
            await using var unpacked = new Capped(source, maxBytes, CancellationToken.None, progress);
            // The Task.Run token only keeps the parse from starting. Once it runs, the timeout
            // reaches it through the wire cap, whose reads carry limit.Token; that is why the
            // outer cap needs no token of its own.
            var dataset = await Task.Run(() => Read(unpacked), limit.Token)
                .ConfigureAwait(false);
            // An empty result is refused, so it can never replace a filled source.
            if (dataset.Documents.Count <= 0)
                throw new InvalidOperationException(Empty);
            return dataset;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(TooSlow);
        }
        // Los fallos de red, de lectura o del gzip se dicen con un mensaje para la pantalla.
        catch (Exception ex) when (
            ex is System.Net.Http.HttpRequestException or IOException or InvalidDataException)
        {
            throw new InvalidOperationException(
                ex is InvalidDataException ? ChangedFormat : NoNetwork, ex);
        }
    }

    /// <summary>
    /// Lee el archivo y arma los textos listos. Con includeGroups falsa se dejan fuera
    /// los grupos de enfermedades. Con withOrphanetLinks cada documento lleva el
    /// enlace a su ficha en orpha.net.
    /// </summary>
    public static IReadOnlyList<KnowledgeDocument> Parse(
        Stream xml, bool includeGroups = true, bool withOrphanetLinks = false) =>
        Read(xml, includeGroups, withOrphanetLinks).Documents;

    /// <summary>
    /// Lo mismo que Parse, pero trayendo además la versión de los datos que aparece
    /// en la cabecera del archivo, para mostrarla en el aviso de la fuente.
    /// </summary>
    public static OrphanetDataset Read(
        Stream xml, bool includeGroups = true, bool withOrphanetLinks = false)
    {
        try
        {
            // DTDs are ignored and no resolver is set, so no external entity is fetched.
            using var reader = XmlReader.Create(xml, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreWhitespace = true, IgnoreComments = true, IgnoreProcessingInstructions = true,
            });
            reader.MoveToContent();
            if (reader.NodeType != XmlNodeType.Element || reader.Name != "JDBOR")
                throw new InvalidOperationException(ChangedFormat);
            // DataDate accepts only "yyyy-MM-dd HH:mm:ss" or "yyyy-MM-dd" after trimming and drops
            // the time. A missing or other value gives null.
            var version = DataDate(reader.GetAttribute("date"));

            // La licencia es la del primer ShortIdentifier que aparece.
            string? licence = null;
            var documents = new List<KnowledgeDocument>();
            reader.Read();
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
                // Only the first ShortIdentifier is kept. Every Disorder then requires it to read
                // CC BY 4.0, and the comparison keeps letters and digits only: "CC-BY-4.0" and "cc
                // by 4.0" both become "CCBY40". An entry before any identifier throws. A file with
                // no Disorder skips the check and gives an empty list.
                if (reader.Name == "ShortIdentifier" && licence is null)
                {
                    licence = ElementText(reader);
                    continue;
                }
                if (reader.Name != "Disorder") { reader.Read(); continue; }

                // Sin la licencia CC BY 4.0 antes de las entradas no se lee nada.
                if (!IsCcBy4(licence)) throw new InvalidOperationException(LicenceChanged);

                using (var entry = reader.ReadSubtree())
                {
                    var document = Disorder(entry, includeGroups, withOrphanetLinks);
                    if (document is not null) documents.Add(document);
                }
                // Cerrado el subárbol, el lector queda en el cierre de Disorder y se avanza.
                reader.Read();
            }
            return new OrphanetDataset(documents, version);
        }
        catch (XmlException ex)
        {
            throw new InvalidOperationException(ChangedFormat, ex);
        }
    }

    /// <summary>
    /// Returns null for an inactive entry, for one with no Spanish name or definition, and for a
    /// group when includeGroups is false.
    /// </summary>
    private static KnowledgeDocument? Disorder(
        XmlReader entry, bool includeGroups, bool withOrphanetLinks)
    {
        string? code = null, uri = null;
        string? name = null, definition = null;
        var synonyms = new List<string>();
        bool ceased = false, head = false, spanish = false, inShort = false, definitionSection = false;
        string? groupId = null, group = null, element = null;

        // A subtree reader starts before its root. The first Read lands on Disorder itself, whose
        // depth is kept; the second lands on its first child.
        entry.Read();
        var entryDepth = entry.Depth;
        entry.Read();
        // ElementText deja el lector en el nodo siguiente, así que tras leerlo se sigue sin avanzar.
        while (!entry.EOF)
        {
            if (entry.NodeType != XmlNodeType.Element) { entry.Read(); continue; }
            // element remembers which direct child of Disorder is open, so a Name inside
            // DisorderGroup or SummaryInformationList is not taken as the disorder name.
            if (entry.Depth == entryDepth + 1) element = entry.Name;
            switch (element, entry.Name)
            {
                case ("OrphaCode", "OrphaCode"):
                    code = ElementText(entry).Trim();
                    continue;
                case ("ExpertLink", "ExpertLink"):
                    uri = ElementText(entry).Trim();
                    continue;
                case ("Name", "Name") when IsSpanish(entry):
                    name = Clean(ElementText(entry));
                    continue;
                case ("DisorderFlagList", "Value"):
                    // La bandera se lee por su número.
                    if (int.TryParse(ElementText(entry), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var flag))
                    {
                        // Any bit shared with the mask marks the entry inactive. Flags accumulate
                        // over all values of the entry.
                        ceased |= (flag & InactiveFlags) != 0;
                        head |= (flag & HeadOfClassificationFlag) != 0;
                    }
                    continue;
                case ("DisorderFlagList", "Label"):
                {
                    // La etiqueta de la bandera también puede marcarla como inactiva.
                    var sign = ElementText(entry);
                    ceased |= sign.Contains("Inactive", StringComparison.OrdinalIgnoreCase)
                        || sign.Contains("Obsolete", StringComparison.OrdinalIgnoreCase)
                        || sign.Contains("Deprecated", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                // Search splits AlsoCalled on ", ", so a comma left inside a synonym would cut it
                // in two.
                case ("SynonymList", "Synonym")
                    when IsSpanish(entry):
                {
                    // Las comas internas del sinónimo se quitan, porque los sinónimos se unen con comas.
                    var synonym = Clean(ElementText(entry)).Replace(", ", " ");
                    if (synonym.Length > 0) synonyms.Add(synonym);
                    continue;
                }
                // Cases that only read an attribute use break so the loop still advances. Cases
                // that call ElementText use continue, since it has already moved.
                case ("DisorderGroup", "DisorderGroup"):
                    groupId = entry.GetAttribute("id");
                    break;
                case ("DisorderGroup", "Name"):
                    group = ElementText(entry);
                    continue;
                case ("SummaryInformationList", "SummaryInformation"):
                    spanish = IsSpanish(entry);
                    break;
                case ("SummaryInformationList", "TextSection"):
                    definitionSection = IsSpanish(entry);
                    // Each TextSection resets inShort. The section counts as a definition through
                    // its type id or a Name of "Definición".
                    inShort = false;
                    break;
                case ("SummaryInformationList", "TextSectionType"):
                    inShort = entry.GetAttribute("id") == DefinitionTypeId;
                    break;
                case ("SummaryInformationList", "Name"):
                    inShort |= ElementText(entry).Trim().Equals("Definición", StringComparison.OrdinalIgnoreCase);
                    continue;
                case ("SummaryInformationList", "Contents"):
                    // Solo la primera definición en español.
                    if (spanish && definitionSection && inShort && definition is null)
                    {
                        definition = Clean(ElementText(entry));
                        continue;
                    }
                    break;
            }
            entry.Read();
        }

        // A group is recognised by the head-of-classification flag, the group id, or a group name
        // starting with "Grupo de".
        var onGroup = head || groupId == GroupOfDisordersId || (group ?? "")
            .TrimStart().StartsWith("Grupo de", StringComparison.OrdinalIgnoreCase);
        if (ceased || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(definition)
            || (onGroup && !includeGroups))
            return null;

        // Synonyms equal to the name are dropped, and repeats are removed ignoring case.
        var alternative = synonyms
            .Where(s => !s.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new KnowledgeDocument(
            Title: name,
            Text: definition,
            // El enlace a la ficha solo si se pide.
            Url: withOrphanetLinks ? PageUrl(uri, code) : null,
            AlsoCalled: alternative.Count > 0 ? string.Join(", ", alternative) : null);
    }

    /// <summary>
    /// Compara el identificador de la licencia con CC BY 4.0 sin mirar espacios,
    /// guiones ni mayúsculas.
    /// </summary>
    private static bool IsCcBy4(string? identifier) => new string(
        (identifier ?? "").Where(char.IsLetterOrDigit).ToArray()).Equals(
        "CCBY40", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El enlace a la ficha pública: el de la entrada si es de orpha.net, forzado a
    /// https; si no, la página de la enfermedad armada con el código.
    /// </summary>
    internal static string? PageUrl(string? link, string? code)
    {
        if (Uri.TryCreate(link, UriKind.Absolute, out var parsed)
            && parsed.Scheme is "http" or "https"
            && parsed.Host is "www.orpha.net" or "orpha.net")
        {
            // Se fuerza https y se quita el puerto explícito.
            return new UriBuilder(parsed) { Scheme = "https", Port = -1 }.Uri.AbsoluteUri;
        }
        // Otherwise the code must be one to nine ASCII digits. "123" gives
        // ".../es/disease/detail/123"; anything else gives null.
        if (code is not { Length: > 0 and <= 9 } || !code.All(char.IsAsciiDigit)) return null;
        return "https://www.orpha.net/es/disease/detail/" + code;
    }

    /// <summary>
    /// Quita las marcas de énfasis, cambia los saltos de línea y párrafos por espacios,
    /// decodifica las entidades HTML, quita los caracteres invisibles y junta los espacios.
    /// </summary>
    internal static string Clean(string? raw)
    {
        // Example: "a<br/>&amp;&nbsp; <i>b</i>" becomes "a & b".
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Tags are stripped before HtmlDecode, so an encoded "&lt;b&gt;" ends up as literal text
        // rather than being removed.
        var work = Emphasis().Replace(raw!, "");
        work = LineBreak().Replace(work, " ");
        work = System.Net.WebUtility.HtmlDecode(work);
        work = Invisible().Replace(work, "");
        work = work.Replace('\u00A0', ' ');
        return Spaces().Replace(work, " ").Trim();
    }

    /// <summary>Fecha de los datos que lleva el archivo en su cabecera (sin la hora).</summary>
    internal static DateOnly? DataDate(string? stamp) =>
        DateTime.TryParseExact((stamp ?? "").Trim(), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var reading)
            ? DateOnly.FromDateTime(reading)
            : null;

    /// <summary>
    /// Si el elemento está marcado en español.
    /// </summary>
    private static bool IsSpanish(XmlReader reader) =>
        string.Equals(reader.GetAttribute("lang"), "es", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entrega todo el texto dentro de un elemento, también el de los elementos
    /// anidados, y deja el lector en el nodo que sigue al cierre.
    /// </summary>
    private static string ElementText(XmlReader reader)
    {
        // An empty element yields "" and still moves past it.
        if (reader.IsEmptyElement) { reader.Read(); return ""; }
        var depth = reader.Depth;
        var text = new System.Text.StringBuilder();
        // Stops at the end tag at the element's own depth, so text of nested elements is included.
        while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
        {
            if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA
                or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace)
                text.Append(reader.Value);
        }
        reader.Read(); // el cierre del elemento y se queda en lo de después
        return text.ToString();
    }

    /// <summary>
    /// Un flujo de solo lectura que corta al pasar un tope de bytes e informa el avance.
    /// </summary>
    private sealed class Capped : Stream
    {
        private readonly Stream _inner;
        private readonly long _max;
        private readonly CancellationToken _ct;
        private readonly IProgress<long>? _progress;
        private long _total, _reported;
        private const int ReportEvery = 512 * 1024;

        public Capped(Stream inner, long max, CancellationToken ct, IProgress<long>? progress = null)
        { _inner = inner; _max = max; _ct = ct; _progress = progress; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _total; set => throw new NotSupportedException(); }

        /// <summary>
        /// Counts bytes and throws TooBig once the total passes the cap. A stream of exactly max
        /// bytes is allowed.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // With a cancellable token the read goes through ReadAsync and blocks on it, so the
            // timeout can interrupt a read that is waiting.
            var read = _ct.CanBeCanceled
                ? _inner.ReadAsync(buffer.AsMemory(offset, count), _ct).AsTask().GetAwaiter().GetResult()
                : _inner.Read(buffer, offset, count);
            _total += read;
            if (_total > _max) throw new InvalidOperationException(TooBig);
            // Se avisa cada 0.5 MiB leídos y al llegar al final.
            if (_progress is not null && (read == 0 ? _total != _reported : _total - _reported >= ReportEvery))
            {
                // A read of 0 marks the end and reports the final total once, if it has not been
                // reported yet.
                _reported = _total;
                _progress.Report(_total);
            }
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Disposing the cap disposes its inner stream as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    [GeneratedRegex(@"<\s*/?\s*(?:i|b|em|strong|u)\s*/?\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex Emphasis();

    [GeneratedRegex(@"<\s*(?:br|/?\s*p)\s*/?\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreak();

    [GeneratedRegex("[\u200B-\u200D\uFEFF]")]
    private static partial Regex Invisible();

    [GeneratedRegex("\\s+")]
    private static partial Regex Spaces();
}
