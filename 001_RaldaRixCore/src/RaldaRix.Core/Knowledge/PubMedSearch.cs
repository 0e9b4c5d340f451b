/*
 * Turns a free-text Spanish health question into PubMed search terms, runs ESearch and ESummary
 * requests through one paced HTTP path, and returns the matching records as Study values.
 * BuildQuery strips personal data and numbers, maps known Spanish phrases to English terms through
 * the Diseases and Qualifiers tables, and keeps the remaining useful words as typed. Compose then
 * yields a plain form and a form where disease terms must match the title or a major topic.
 * SearchAsync sends the plain query first and uses what PubMed reports it understood to narrow the
 * topic. It may add review-filtered and narrowed searches, then fetches summaries for the
 * collected ids in that order. Requests pass through GetAsync and WaitTurnAsync, which share a
 * process-wide gate and last-request timestamp; network, status, size and parse failures surface
 * as PubMedException with a message for the user.
 */
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RaldaRix.Core.Clinical;

namespace RaldaRix.Core.Knowledge;

/// <summary>
/// Direct patient search across PubMed's two-stage API. ESearch turns the
/// question into PubMed's own control vocabulary; ESummary returns bibliographic
/// records.
/// </summary>
public static partial class PubMedSearch
{
    /// <summary>
    /// Sent as the tool parameter on every request URL built here, through Identity.
    /// </summary>
    public const string Tool = "RaldaRix";
    public const string ContactEmail = "";
    /// <summary>The E-utilities' address: the setting <c>RALDARIX_PUBMED_URL</c>, NCBI's by default.</summary>
    public static readonly string Endpoint = (Environment.GetEnvironmentVariable("RALDARIX_PUBMED_URL") is { Length: > 0 } url
        ? url : "https://eutils.ncbi.nlm.nih.gov/entrez/eutils").TrimEnd('/') + "/";
    public const string NoticeUrl = "https://www.ncbi.nlm.nih.gov/home/about/policies/";
    public const string Credit = "Fuente: PubMed, Biblioteca Nacional de Medicina de EE. UU. (no implica que respalde este producto).";
    public const string ReviewFilter = "(systematic review[pt] OR meta-analysis[pt] OR practice guideline[pt] OR guideline[pt])";
    /// <summary>
    /// RecentDays limits review searches to records published within the last 3650 days; MaxResults
    /// is the ceiling that both SearchAsync and SearchUrl clamp the page size to.
    /// </summary>
    public const int RecentDays = 3650, MaxResults = 20;
    /// <summary>
    /// Number of Spanish phrase entries across both lookup tables.
    /// </summary>
    internal static int TableSize => Diseases.Count + Qualifiers.Count;
    /// <summary>
    /// Minimum gap between the starts of two requests; 350 ms keeps the rate under three a second.
    /// </summary>
    internal static TimeSpan Pace = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// Per-request limit applied in GetAsync on top of the caller's token; it is shorter than the
    /// 30-second HttpClient timeout, so it normally fires first.
    /// </summary>
    internal static TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The question is cut to 300 characters, a query holds at most 12 terms, table phrases are
    /// matched up to 3 words long, and response bodies over 2 MiB are rejected.
    /// </summary>
    const int MaxQuestionChars = 300, MaxTerms = 12, MaxPhraseWords = 3, MaxResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// User-facing messages carried by PubMedException; each matches one failure class in GetAsync,
    /// ParseSearch or Read.
    /// </summary>
    const string Offline = "No se pudo conectar con PubMed. Revise su internet e intente otra vez.";
    const string Slow = "PubMed tardó demasiado en responder. Intente otra vez en un momento.";
    const string Busy = "PubMed está recibiendo muchas consultas. Espere unos segundos e intente otra vez.";
    const string Down = "PubMed no está disponible en este momento. Intente otra vez más tarde.";
    const string Failed = "PubMed no pudo hacer la búsqueda en este momento. Intente otra vez en un momento.";
    const string Unreadable = "No se pudo leer la respuesta de PubMed. Intente otra vez más tarde.";
    /// <summary>
    /// Gate and _lastRequest are shared by every caller in the process; _lastRequest holds the
    /// Stopwatch timestamp of the last request start, with 0 meaning none has been sent yet.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    static long _lastRequest;

    public static HttpClient CreateHttpClient()
    {
        // The client-level timeout is a backstop; GetAsync cancels each request earlier via
        // RequestTimeout.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RaldaRix/1.0 (+https://raldarix.example)");
        return http;
    }

    // Word lists that never help finding studies but keep interfering with the search.
    static readonly HashSet<string> Glue = Keys(
        // articles, prepositions, pronouns, conjunctions
        "de", "del", "la", "el", "lo", "los", "las", "a", "al", "en", "por", "para",
        "con", "y", "o", "e", "u", "un", "una", "uno");
    // Clinical phrases PubMed recognizes as a unit. Each form collapses to one term.
    static readonly Dictionary<string, string> Diseases = Table(
        ("anemia ferropénica", "iron deficiency anemia"),
        ("hipertensión", "hypertension"), ("hipertensión arterial", "hypertension"), ("presión alta", "hypertension"),
        ("diabetes gestacional", "gestational diabetes"), ("insuficiencia cardiaca", "heart failure"),
        ("infarto de miocardio", "myocardial infarction"), ("accidente cerebrovascular", "stroke"),
        ("derrame cerebral", "stroke"), ("enfermedad renal crónica", "chronic kidney disease"),
        ("insuficiencia renal", "renal insufficiency"), ("neumonía", "pneumonia"), ("asma", "asthma"),
        ("epoc", "COPD"), ("gripe", "influenza"), ("resfrío", "common cold"), ("infección urinaria", "urinary tract infection"),
        ("diarrea", "diarrhea"), ("úlcera péptica", "peptic ulcer"), ("reflujo gastroesofágico", "gastroesophageal reflux"),
        ("hígado graso", "fatty liver"), ("cirrosis", "liver cirrhosis"), ("obesidad", "obesity"),
        ("sobrepeso", "overweight"), ("desnutrición", "malnutrition"), ("colesterol alto", "hypercholesterolemia"),
        ("hipotiroidismo", "hypothyroidism"), ("depresión", "depression"), ("ansiedad", "anxiety"),
        ("estrés", "psychological stress"), ("insomnio", "insomnia"), ("migraña", "migraine"), ("dolor de cabeza", "headache"),
        ("epilepsia", "epilepsy"), ("demencia", "dementia"), ("artrosis", "osteoarthritis"), ("artritis reumatoide", "rheumatoid arthritis"),
        ("lumbalgia", "low back pain"), ("vih", "HIV"), ("cáncer de mama", "breast cancer"),
        ("cáncer de cuello uterino", "cervical cancer"), ("cáncer de próstata", "prostate cancer"),
        ("cáncer gástrico", "gastric cancer"), ("dermatitis atópica", "atopic dermatitis"), ("fibrilación auricular", "atrial fibrillation"),
        ("cálculos renales", "kidney stones"));
    /// <summary>
    /// Modifiers that refine a topic; they are matched like Diseases, but their terms never get the
    /// title or major-topic restriction in Compose.
    /// </summary>
    static readonly Dictionary<string, string> Qualifiers = Table(
        ("tratamiento", "treatment"), ("diagnóstico", "diagnosis"), ("prevención", "prevention"), ("estilo de vida", "life style"), ("dieta", "diet"),
        ("ejercicio", "exercise"), ("actividad física", "physical activity"), ("embarazo", "pregnancy"), ("niño", "child"), ("adulto mayor", "aged"),
        ("factores de riesgo", "risk factors"), ("sueño", "sleep"), ("tipo 1", "type 1"), ("tipo 2", "type 2"));
    /// <summary>
    /// English values of the tables, which Narrow uses to tell disease and qualifier concepts apart
    /// in what PubMed reports back.
    /// </summary>
    static readonly HashSet<string> DiseaseNames = new(Diseases.Values, StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> QualifierNames = new(Qualifiers.Values, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A unit drops the number just before it in BuildQuery and is itself treated as fluff, so
    /// ages, durations and weights never reach the query.
    /// </summary>
    static readonly HashSet<string> Units = Keys("año", "mes", "día", "semana", "hora", "minuto", "kg", "kilo");
    /// <summary>
    /// Keys that IsFluff drops: filler verbs and pronouns, search wording, identity-document words,
    /// and the English Boolean words.
    /// </summary>
    static readonly HashSet<string> Fluff = Keys(
        "es", "se", "da", "su", "mi", "me", "le", "ya", "no", "si", "ni", "ha", "he", "te", "tu", "va", "yo", "tengo", "hago", "mis",
        "estudio", "artículo", "científico", "científica", "evidencia", "busca", "buscar", "quiero", "necesito", "saber",
        "último", "última", "nuevo", "nueva", "reciente", "edad", "dni", "ruc", "pasaporte", "carnet", "nombre", "apellido",
        "nacido", "nacida", "celular", "teléfono", "dirección", "and", "or", "not");

    /// <summary>
    /// Month names, accepting both septiembre and setiembre, shared by the date patterns in
    /// Personal.
    /// </summary>
    const string Months = "(?:enero|febrero|marzo|abril|mayo|junio|julio|agosto|sep?tiembre|octubre|noviembre|diciembre)";
    [GeneratedRegex(@"[\p{L}\p{N}]+")] private static partial Regex Word();
    /// <summary>
    /// Four-digit years from 1800 to 2099 standing as whole words; used by YearOf.
    /// </summary>
    [GeneratedRegex(@"\b(?:1[89]|20)\d{2}\b")] private static partial Regex Year();
    /// <summary>
    /// Matches emails, numeric dates like 12/05/1990, and spelled dates such as "5 de marzo del
    /// 2020" or "marzo 2020".
    /// </summary>
    [GeneratedRegex(@"\S+@\S+|\b\d{1,4}\s?[/.\-]\s?\d{1,2}\s?[/.\-]\s?\d{1,4}\b|\b\d{1,2}\s+(?:de\s+)?" + Months + @"\b(?:\s+(?:del?\s+)?\d{2,4}\b)?|\b" + Months + @"\s+(?:del?\s+)?\d{2,4}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Personal();

    /// <summary>Converts a patient question into PubMed terms, or returns null when there is nothing to search for.</summary>
    public static PubMedQuery BuildQuery(string question)
    {
        // A null question is treated as empty, which yields no tokens and so a null result.
        var q = question ?? "";
        if (q.Length > MaxQuestionChars) q = q[..MaxQuestionChars];
        // Personal data is blanked before tokenizing so its digits and month words cannot become
        // terms.
        q = Personal().Replace(q, " ");
        // Each token keeps its typed form, used for free-text terms, and its normalized key, used
        // for table and stop-word lookups.
        var tokens = Word().Matches(q).Select(m => (Typed: m.Value, Key: Key(m.Value))).ToList();
        var words = new List<(string Typed, string Key)>();
        for (var i = 0; i < tokens.Count; i++)
        {
            var (typed, key) = tokens[i];
            // Any token with four or more digits, such as a year, phone or document number, is
            // dropped.
            if (typed.Count(char.IsDigit) >= 4) continue;
            // A bare number is dropped when it sits next to another bare number or precedes a word
            // whose key is in Units, e.g. the 65 in "65 años". Neighbors are read from the full
            // token list, before glue removal.
            if (IsNumber(typed) && ((i > 0 && IsNumber(tokens[i - 1].Typed)) || (i + 1 < tokens.Count && IsNumber(tokens[i + 1].Typed)) || (i + 1 < tokens.Count && Units.Contains(tokens[i + 1].Key)))) continue;
            // Glue words are removed here so that table phrases, whose keys are also glue-free,
            // match across them, as in "infarto de miocardio".
            if (!Glue.Contains(key)) words.Add(tokens[i]);
        }

        var terms = new List<SearchTerm>();
        // Case-insensitive check against the terms already chosen, so "hipertensión" and "presión
        // alta" add "hypertension" only once.
        bool Repeated(string text) => terms.Any(t => t.Text.Equals(text, StringComparison.OrdinalIgnoreCase));
        var scan = 0;
        // Greedy longest match: at each position try the next 3, 2, then 1 words against the
        // tables. E.g. "tratamiento de la presión alta en el embarazo" leaves four words and
        // yields treatment, hypertension (disease) and pregnancy.
        while (scan < words.Count && terms.Count < MaxTerms)
        {
            var cut = 0;
            // The cut == 0 condition ends the size loop at the first, longest match.
            for (var size = Math.Min(MaxPhraseWords, words.Count - scan); size >= 1 && cut == 0; size--)
            {
                var phrase = string.Join(' ', words.Skip(scan).Take(size).Select(w => w.Key));
                // Diseases is checked first; the disease flag comes from that table alone and
                // later steers Compose.
                if (Diseases.TryGetValue(phrase, out var term) || Qualifiers.TryGetValue(phrase, out term))
                {
                    cut = size;
                    if (!Repeated(term)) terms.Add(new SearchTerm(term, Diseases.ContainsKey(phrase)));
                }
            }
            // A matched phrase consumes all its words, even when its term was a repeat and was not
            // added.
            if (cut > 0) { scan += cut; continue; }
            var (typed, key) = words[scan++];
            // Unmatched words are searched as the patient typed them, not as keys, unless IsFluff
            // or a repeat rules them out.
            if (!IsFluff(typed, key) && !Repeated(typed)) terms.Add(new SearchTerm(typed, false));
        }
        // Null when every word was filtered out.
        return terms.Count > 0 ? Compose(terms) : null;
    }

    /// <summary>Searches the concept the patient named below a too-wide result, or null when it names nothing new.</summary>
    public static PubMedQuery Narrow(PubMedQuery asked, SearchAnswer answer)
    {
        // Words of the plain query, used to keep only translations whose every word was actually
        // sent.
        var sent = asked.Term.Split(' ').ToHashSet(StringComparer.OrdinalIgnoreCase);
        var understood = answer.Understood
            .Where(u => { var words = u.Words.Split(' ', StringSplitOptions.RemoveEmptyEntries); return words.Length > 0 && words.All(sent.Contains); })
            .DistinctBy(u => u.Words, StringComparer.OrdinalIgnoreCase).ToList();
        // Narrowing needs at least one MeSH or supplementary concept that is not merely a
        // qualifier such as pregnancy.
        if (!understood.Any(u => u.Concept && !QualifierNames.Contains(u.Words))) return null;
        // Only words PubMed understood survive, in its translation order. E.g. "hypertension
        // caminata" with only hypertension translated narrows to hypertension, focused as
        // (hypertension[ti] OR hypertension[majr]).
        var terms = understood.Select(u => new SearchTerm(u.Words, DiseaseNames.Contains(u.Words))).ToList();
        var narrowed = Compose(terms);
        // Null when narrowing would resend the same query.
        return string.Equals(narrowed.Term, asked.Term, StringComparison.OrdinalIgnoreCase) ? null : narrowed;
    }

    // True when a word the question contained belongs to no part of what PubMed understood.
    static bool HasLiteralWords(PubMedQuery asked, SearchAnswer answer)
    {
        // A word is explained if PubMed translated it or listed it in phrasesnotfound; anything
        // else was matched only as free text.
        var explained = answer.Understood.Select(u => u.Words)
            .Concat(answer.NotFound)
            .SelectMany(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return asked.Term.Split(' ').Any(w => !explained.Contains(w));
    }

    /// <summary>
    /// Builds the plain space-joined form first, then a form where each disease term must be in the
    /// title or a major MeSH topic, with runs of other terms grouped between them and all parts
    /// ANDed. E.g. treatment, hypertension, pregnancy gives "(treatment) AND (hypertension[ti] OR
    /// hypertension[majr]) AND (pregnancy)".
    /// </summary>
    static PubMedQuery Compose(List<SearchTerm> terms)
    {
        var plain = string.Join(' ', terms.Select(t => t.Text));
        // Without a disease term both forms are the same plain string.
        if (!terms.Any(t => t.Disease)) return new PubMedQuery(plain, plain);
        var parts = new List<string>();
        var run = new List<string>();
        void CloseRun()
        {
            if (run.Count == 0) return;
            parts.Add("(" + string.Join(' ', run) + ")");
            run.Clear();
        }
        foreach (var term in terms)
        {
            // Consecutive non-disease terms accumulate in one group until a disease term or the
            // end closes it.
            if (!term.Disease) { run.Add(term.Text); continue; }
            CloseRun();
            parts.Add($"({term.Text}[ti] OR {term.Text}[majr])");
        }
        CloseRun();
        return new PubMedQuery(plain, string.Join(" AND ", parts));
    }

    /// <summary>
    /// Also true for an empty string, though tokens from the Word pattern are never empty.
    /// </summary>
    static bool IsNumber(string word) => word.All(char.IsDigit);

    static bool IsFluff(string typed, string key)
    {
        if (Fluff.Contains(key) || Units.Contains(key)) return true;
        // Short words and words containing digits are kept without consulting KnowledgeText.
        if (typed.Length < 3 || !typed.All(char.IsLetter)) return false;
        // A longer all-letter word is kept only when KnowledgeText.Terms returns something for it.
        return KnowledgeText.Terms(typed).Count == 0;
    }

    /// <summary>The comparison key SpanishText already applies inside the terms table, without building terms too.</summary>
    private static string Key(string word) => SpanishText.Singular(SpanishText.Normalize(word));

    /// <summary>
    /// Ordinal set of normalized keys, matching how token keys are looked up.
    /// </summary>
    private static HashSet<string> Keys(params string[] words) => words.Select(Key).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Keys are normalized word by word with glue removed, like BuildQuery phrases, so entries must
    /// stay within MaxPhraseWords words after this to match. Entries normalizing alike make
    /// ToDictionary throw during type initialization, and Glue must be declared before the tables
    /// because static initializers run in textual order.
    /// </summary>
    static Dictionary<string, string> Table(params (string Key, string Term)[] entries)
    {
        // The local function shadows the class's Key, hence the qualified call inside it.
        string Key(string raw) => string.Join(' ', Word().Matches(raw).Select(m => PubMedSearch.Key(m.Value)).Where(k => !Glue.Contains(k)));
        return entries.ToDictionary(e => Key(e.Key), e => e.Term, StringComparer.Ordinal);
    }

    /// <summary>The ESearch request.</summary>
    public static Uri SearchUrl(string term, int max, bool reviewsOnly, string email = "")
    {
        // Review searches wrap the term in parentheses so the publication-type filter applies to
        // all of it, and they add a publication-date window of RecentDays.
        var filter = reviewsOnly ? $"({term}) AND {ReviewFilter}" : term;
        var recency = reviewsOnly ? $"&datetype=pdat&reldate={RecentDays}" : "";
        // retmax is clamped to 1–20 and the term is escaped; plain searches carry no date limit.
        return new Uri($"{Endpoint}esearch.fcgi?db=pubmed&retmode=json&sort=relevance&retmax={Math.Clamp(max, 1, MaxResults)}{recency}&term={Uri.EscapeDataString(filter)}{Identity(email)}");
    }

    public static Uri SummaryUrl(IEnumerable<string> pmids, string email = "")
    {
        // Ids failing IsPmid are silently dropped; the rest are digits only, so they need no
        // escaping.
        var ids = string.Join(',', pmids.Where(IsPmid));
        return new Uri($"{Endpoint}esummary.fcgi?db=pubmed&retmode=json&id={ids}{Identity(email)}");
    }

    /// <summary>Tool identity plus the contact address PubMed asks well-behaved callers to leave.</summary>
    private static string Identity(string email) => $"&tool={Tool}" + (string.IsNullOrWhiteSpace(email) ? "" : "&email=" + Uri.EscapeDataString(email.Trim()));

    /// <summary>
    /// Accepts 1 to MaxTerms (12) ASCII digits.
    /// </summary>
    private static bool IsPmid(string id) => id is { Length: > 0 and <= MaxTerms } && id.All(char.IsAsciiDigit);

    public static async Task<StudySearch> SearchAsync(HttpClient http, string query, int max = 8, bool reviewsFirst = true, CancellationToken ct = default)
    {
        // No terms means no request at all.
        var built = BuildQuery(query);
        if (built == null) return StudySearch.Empty;
        max = Math.Clamp(max, 1, MaxResults);
        // The plain query goes first, and what PubMed reports understanding from it decides
        // narrowing and literal-word handling; one search can make up to four paced requests.
        var asked = await GetAsync(http, SearchUrl(built.Term, max, false), ct);
        var plain = ParseSearch(asked);
        var narrowed = Narrow(built, plain);
        var topic = narrowed ?? built;
        // Literal handling applies only when narrowing found a topic and the question also had
        // words PubMed matched only as free text.
        var literal = narrowed != null && HasLiteralWords(built, plain);
        // Literal words are added on top of half of the page, so they cannot crowd the named topic out.
        var reserved = literal ? Math.Min(plain.Ids.Count, max / 2) : 0;
        var ids = new List<string>();
        var widened = false;
        // Adds ids up to max, skipping duplicates, and reports whether anything new was added.
        bool Take(IEnumerable<string> more)
        {
            var before = ids.Count;
            foreach (var id in more.Where(id => ids.Count < max && !ids.Contains(id))) ids.Add(id);
            return ids.Count > before;
        }
        // Reviews on the focused topic come first and take at most max - reserved ids. E.g. max 8
        // with 20 plain hits and literal words: reserved is 4, so reviews fill up to 4 and plain
        // ids fill the rest; without literal words, reviews may fill all 8.
        if (reviewsFirst) widened = Take(ParseSearch(await GetAsync(http, SearchUrl(topic.Focused, max, true), ct)).Ids.Take(max - reserved));
        Take(plain.Ids);
        // The narrowed topic's plain search only tops up a page that is still short after the
        // plain ids.
        if (literal && ids.Count < max) widened |= Take(ParseSearch(await GetAsync(http, SearchUrl(topic.Term, max, false), ct)).Ids);
        // An empty result still reports the sent term and the phrases PubMed did not find, and no
        // summary request is made.
        if (ids.Count == 0) return new StudySearch(built.Term, Array.Empty<Study>(), null, plain.NotFound);
        // Summaries come back in the order the ids were collected.
        var studies = ParseSummary(await GetAsync(http, SummaryUrl(ids), ct), ids);
        // The topic term is reported only when literal words were involved and a review or
        // narrowed search added ids.
        return new StudySearch(built.Term, studies, literal && widened ? topic.Term : null, plain.NotFound);
    }

    static async Task<string> GetAsync(HttpClient http, Uri url, CancellationToken ct)
    {
        // Pacing happens before the timeout starts, so waiting in line does not eat into
        // RequestTimeout.
        await WaitTurnAsync(ct);
        // Linked source: either the caller's cancellation or RequestTimeout stops the request.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(RequestTimeout);
        // Cancellation the caller did not request means a timeout and becomes Slow; caller
        // cancellation propagates unchanged, and network or stream errors become Offline.
        try
        {
            // Completing on headers lets the body be read in a bounded loop instead of being
            // buffered whole.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            // A 429 status maps to Busy; other non-success statuses map to Down.
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new PubMedException(Busy);
            if (!response.IsSuccessStatusCode) throw new PubMedException(Down);
            // A declared length over the cap is rejected before reading; the loop below enforces
            // the cap even when no length is sent.
            if (response.Content.Headers.ContentLength > MaxResponseBytes) throw new PubMedException(Unreadable);
            await using var body = await response.Content.ReadAsStreamAsync(limit.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[16384];
            int read;
            while ((read = await body.ReadAsync(chunk, limit.Token)) > 0)
            {
                if (buffer.Length + read > MaxResponseBytes) throw new PubMedException(Unreadable);
                buffer.Write(chunk, 0, read);
            }
            // GetBuffer can be longer than the data written, so only buffer.Length bytes are
            // decoded.
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new PubMedException(Slow); }
        catch (HttpRequestException e) { throw new PubMedException(Offline, e); }
        catch (IOException e) { throw new PubMedException(Offline, e); }
    }

    /// <summary>NCBI's limit is three requests a second; the app never sends them together.</summary>
    static async Task WaitTurnAsync(CancellationToken ct)
    {
        // Waiting for the gate can be cancelled before the try, so Release runs only after a
        // successful acquire.
        await Gate.WaitAsync(ct);
        try
        {
            // The first request waits nothing; later ones wait what is left of Pace since the
            // previous start, e.g. 350 - 120 = 230 ms.
            var wait = _lastRequest == 0 ? TimeSpan.Zero : Pace - Stopwatch.GetElapsedTime(_lastRequest);
            // Delaying while holding the gate makes concurrent callers queue behind this one.
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            // Recorded before the request is sent, so Pace spaces request starts, not completions;
            // a cancelled delay leaves the old timestamp.
            _lastRequest = Stopwatch.GetTimestamp();
        }
        finally { Gate.Release(); }
    }

    /// <summary>ESearch answers what PubMed understood from the request. An absent or empty id list is an answer, not a failure.</summary>
    public static SearchAnswer ParseSearch(string json)
    {
        // Read returns a document with an object root or throws Unreadable.
        using var document = Read(json);
        var root = document.RootElement;
        // A top-level error text mentioning a rate limit becomes Busy, checked before the result
        // shape.
        if (Text(root, "error").Contains("rate limit", StringComparison.OrdinalIgnoreCase)) throw new PubMedException(Busy);
        if (!Has(root, "esearchresult", JsonValueKind.Object, out var result)) throw new PubMedException(Unreadable);
        // Any ERROR property inside the result means the search failed, whatever its value.
        if (result.TryGetProperty("ERROR", out _)) throw new PubMedException(Failed);
        // An idlist array is required, though it may be empty.
        if (!Has(result, "idlist", JsonValueKind.Array, out _)) throw new PubMedException(Unreadable);
        var understood = new List<PubMedTerm>();
        if (Has(result, "translationset", JsonValueKind.Array, out var set))
            foreach (var translation in set.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.Object))
            {
                var field = Text(translation, "to");
                var words = Text(translation, "from").Trim();
                // A translation counts as a concept when it was mapped to MeSH terms or a
                // supplementary concept; blank source text is skipped.
                if (words is { Length: > 0 }) understood.Add(new PubMedTerm(words, field.Contains("[MeSH Terms]", StringComparison.Ordinal) || field.Contains("[Supplementary Concept]", StringComparison.Ordinal)));
            }
        IReadOnlyList<string> notFound = Has(result, "errorlist", JsonValueKind.Object, out var rejected)
            ? [.. Strings(rejected, "phrasesnotfound", null)] : Array.Empty<string>();
        // Ids are cleaned, checked with IsPmid and de-duplicated.
        return new SearchAnswer([.. Strings(result, "idlist", null).Where(IsPmid).Distinct()], understood, notFound);
    }

    /// <summary>
    /// Returns only the id list, with the same exceptions as ParseSearch.
    /// </summary>
    public static IReadOnlyList<string> ParseIds(string json) => ParseSearch(json).Ids;

    /// <summary>ESummary answers what PubMed knows of each record. Per-record failures are omissions, not catastrophes.</summary>
    public static IReadOnlyList<Study> ParseSummary(string json, IReadOnlyList<string> order = null)
    {
        using var document = Read(json);
        // A missing result object is a parse failure, while a missing record is just skipped
        // below.
        if (!Has(document.RootElement, "result", JsonValueKind.Object, out var result)) throw new PubMedException(Unreadable);
        // Without an explicit order, records follow ESummary's uids list.
        order ??= [.. Strings(result, "uids", null)];
        var studies = new List<Study>();
        foreach (var pmid in order.Where(IsPmid).Distinct())
        {
            // Records that are absent, not objects, or carry an error are omitted.
            if (!Has(result, pmid, JsonValueKind.Object, out var record) || record.TryGetProperty("error", out _)) continue;
            // The title falls back to the vernacular title, then the book title; a record with
            // none is dropped.
            var title = Clean(Text(record, "title"));
            if (title.Length == 0) title = Clean(Text(record, "vernaculartitle"));
            if (title.Length == 0) title = Clean(Text(record, "booktitle"));
            if (title.Length == 0) continue;
            var journal = Clean(Text(record, "fulljournalname"));
            if (journal.Length == 0) journal = Clean(Text(record, "source"));
            var authors = Strings(record, "authors", "name").ToList();
            // Up to three authors are named, with ", et al." only beyond three: five authors give
            // "A, B, C, et al.".
            var citation = string.Join(", ", authors.Take(3)) + (authors.Count > 3 ? ", et al." : "");
            // The year is the first four-digit year found in pubdate, epubdate, then sortpubdate;
            // the language is the first one listed, or empty.
            studies.Add(new Study(pmid, title, journal, YearOf(Text(record, "pubdate"), Text(record, "epubdate"), Text(record, "sortpubdate")),
                citation, "https://pubmed.ncbi.nlm.nih.gov/" + pmid + "/", Strings(record, "lang", null).FirstOrDefault() ?? "", [.. Strings(record, "pubtype", null)]));
        }
        return studies;
    }

    static JsonDocument Read(string json)
    {
        try
        {
            // A parse error or a non-object root becomes Unreadable; a non-object document is
            // disposed because it is not returned.
            var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
            document.Dispose();
        }
        catch (JsonException) { }
        throw new PubMedException(Unreadable);
    }

    static bool Has(JsonElement parent, string name, JsonValueKind kind, out JsonElement value)
        => parent.TryGetProperty(name, out value) && value.ValueKind == kind;

    /// <summary>
    /// Missing, null or non-string values read as empty.
    /// </summary>
    static string Text(JsonElement parent, string name)
        => Has(parent, name, JsonValueKind.String, out var value) ? value.GetString() ?? "" : "";

    /// <summary>
    /// With no field it collects string items; with a field it collects that string property of
    /// object items. Blank entries are skipped and the rest are cleaned.
    /// </summary>
    static IEnumerable<string> Strings(JsonElement parent, string name, string field)
    {
        if (!Has(parent, name, JsonValueKind.Array, out var array)) yield break;
        foreach (var item in array.EnumerateArray())
        {
            var text = field == null
                ? (item.ValueKind == JsonValueKind.String ? item.GetString() : null)
                : (item.ValueKind == JsonValueKind.Object ? Text(item, field) : null);
            if (!string.IsNullOrWhiteSpace(text)) yield return Clean(text);
        }
    }

    /// <summary>
    /// HTML is converted to text and line breaks are flattened so values fit on one line.
    /// </summary>
    static string Clean(string text) => KnowledgeText.HtmlToText(text).Replace('\n', ' ').Trim();

    static int? YearOf(params string[] dates)
    {
        foreach (var date in dates)
        {
            var match = Year().Match(date);
            // The match is exactly four digits, so int.Parse cannot fail; e.g. "2019 Mar 5" gives
            // 2019.
            if (match.Success) return int.Parse(match.Value);
        }
        return null;
    }

    /// <summary>
    /// Disease decides whether Compose restricts the term to title or major-topic matches.
    /// </summary>
    private sealed record SearchTerm(string Text, bool Disease);
}
