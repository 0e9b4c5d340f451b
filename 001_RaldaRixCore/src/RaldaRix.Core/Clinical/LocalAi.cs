using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Core.Clinical;

/// <summary>
/// Talks to a local Ollama server (Ollama REST API).
/// </summary>
public sealed partial class LocalAi
{
    public const string DefaultUrl = "http://localhost:11434";

    /// <summary>An Ollama model tag.</summary>
    public const string DefaultModel = "hf.co/unsloth/medgemma-1.5-4b-it-GGUF:Q4_K_M";

    private readonly HttpClient http;

    // Null until PrepareFastAskAsync has settled which model questions use.
    private string? _askModel;

    private const string TranscribePrompt =
        "Eres un asistente de un médico peruano. Transcribe EXACTAMENTE el texto " +
        "de esta receta o indicación médica, línea por línea, sin agregar nada " +
        "ni corregir dosis. Si una palabra no se lee, escribe [ilegible]. " +
        "Escribe los medicamentos con su nombre genérico si está escrito, " +
        "su concentración, forma, dosis, frecuencia y duración tal como aparecen. " +
        "Incluye nombre del paciente, edad, DNI y diagnóstico si aparecen. " +
        "Responde solo con el texto transcrito.";

    private const string AssistantSystem =
        "Eres un asistente clínico para profesionales de salud del Perú. " +
        "Responde en español, claro y breve. " +
        "Explica la enfermedad o el tema: qué es, cómo se produce, qué afecta, " +
        "cómo se reconoce y el enfoque general de manejo. No recetes: no des " +
        "medicamentos con dosis ni esquemas; eso lo decide el profesional. " +
        "Si no estás seguro, dilo. No reemplazas el criterio profesional. " +
        "Máximo 10 líneas, sin mostrar tu razonamiento.";

    /// <summary>The answer rules when a medical book is attached.</summary>
    public const string LibraryRules =
        "Responde en español con 6 a 9 viñetas cortas (cada una empieza con '- '), una idea por " +
        "viñeta y sin repetir ideas. Cada viñeta es una afirmación que explica, nunca una pregunta. " +
        "Si preguntan por una enfermedad, sigue este orden: qué es; cómo se produce; qué órganos " +
        "afecta; cómo se reconoce; manejo general y medidas sin medicamentos. Si preguntan otra " +
        "cosa, responde directo a lo que preguntan. No des medicamentos con dosis ni esquemas: eso " +
        "lo decide el profesional. Si el término preguntado no existe tal cual o es ambiguo, dilo " +
        "en la primera viñeta y explica lo más cercano. Usa lo que dicen los textos de la " +
        "BIBLIOTECA; si no traen lo que se pregunta, dilo. Si preguntan por medidas naturales, di " +
        "solo las que tienen respaldo y aclara cuando la evidencia es débil. Termina con una línea " +
        "que empiece con 'Alarma:' con los signos de alarma y cuándo referir.";

    private const string RewriteSystem =
        "Convierte el texto de un médico peruano en un dictado de receta claro, " +
        "en una sola línea por medicamento, con este orden: nombre genérico, concentración, forma, dosis, frecuencia (cada N horas), duración (por N días). " +
        "Antes de los medicamentos pon: paciente <nombre>, <edad> años, DNI <número>, diagnóstico <diagnóstico>, solo si aparecen. " +
        "Al final: indicaciones: <texto>. " +
        "No inventes ningún dato que no esté en el texto. " +
        "Responde solo con el dictado.";

    /// <summary>
    /// Every call uses a relative path such as "/api/chat", so the HttpClient needs a BaseAddress.
    /// </summary>
    public LocalAi(HttpClient http, string model = DefaultModel)
    {
        this.http = http;
        _model = model;
    }

    private string _model;

    public string Model
    {
        get => _model;
        set
        {
            _model = value;
            // A FastModel belongs to one model string, so changing Model drops it and
            // PrepareFastAskAsync has to run again.
            _askModel = null;
        }
    }

    /// <summary>
    /// The name of a copy of <see cref="Model"/> used for questions, derived from
    /// a hash of <see cref="Model"/>.
    /// </summary>
    public string FastModel => "raldarix-doki-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_model)))[..10].ToLowerInvariant();

    /// <summary>
    /// The model Ask sends: <see cref="FastModel"/> once
    /// <see cref="PrepareFastAskAsync"/> has found or built it, <see cref="Model"/>
    /// otherwise.
    /// </summary>
    public string AskModel => _askModel ?? _model;

    /// <summary>
    /// Settles <see cref="AskModel"/>: an existing FastModel is used as is,
    /// otherwise one is created from the base model's weights layer, template
    /// and parameters. Any failure leaves <see cref="AskModel"/> at the base.
    /// </summary>
    public async Task<bool> PrepareFastAskAsync(CancellationToken ct = default)
    {
        // Cleared first, so any early return or thrown exception below leaves AskModel at the base
        // model.
        _askModel = null;
        var fast = FastModel;
        // Ollama lists names with a tag, so "raldarix-doki-0123456789" must also match
        // "raldarix-doki-0123456789:latest"; the ":" check keeps "llama3" from matching
        // "llama3.1".
        static bool ListedAs(string? n, string tag) =>
            string.Equals(n, tag, StringComparison.OrdinalIgnoreCase) ||
            (n?.StartsWith(tag + ":", StringComparison.OrdinalIgnoreCase) ?? false);
        var models = (await http.GetFromJsonAsync<JsonObject>("/api/tags", ct))?["models"]?.AsArray()
                         .Select(m => m?["name"]?.GetValue<string>()).ToList() ?? [];
        // A copy built earlier has the same name, because FastModel depends only on the model
        // string, so it is reused without calling /api/show.
        if (models.Any(n => ListedAs(n, fast))) { _askModel = fast; return true; }

        using var show = await http.PostAsJsonAsync("/api/show", new { model = _model }, ct);
        if (!show.IsSuccessStatusCode) return false;
        var meta = await show.Content.ReadFromJsonAsync<JsonObject>(ct);
        // Only a model whose capabilities include "vision" and whose Modelfile names at least two
        // sha256 layers is copied; anything else returns false at the base model.
        var vision = meta?["capabilities"]?.AsArray().Any(c => c?.GetValue<string>() == "vision") == true;
        var layers = LayerDigests(meta?["modelfile"]?.GetValue<string>());
        if (!vision || layers.Count < 2) return false;

        var digests = new Dictionary<string, string>();
        // LayerDigests returns the bare hex, so the "sha256:" prefix is put back here. Only the
        // first FROM layer goes into the copy; the second and later layers are not carried over.
        digests["model.gguf"] = "sha256:" + layers[0];
        using var create = await http.PostAsJsonAsync("/api/create",
            new
            {
                model = fast,
                files = digests,
                template = meta?["template"]?.GetValue<string>(),
                parameters = ParseParameters(meta?["parameters"]?.GetValue<string>()),
                stream = false,
            }, ct);
        if (!create.IsSuccessStatusCode) return false;
        _askModel = fast;
        return true;
    }

    /// <summary>
    /// The sha256 digests named on the Modelfile's FROM lines.
    /// </summary>
    public static IReadOnlyList<string> LayerDigests(string? modelfile) =>
        [.. Regex.Matches(modelfile ?? "", @"^FROM\s+.*sha256[-:]([0-9a-f]{64})\s*$", RegexOptions.Multiline)
           .Select(m => m.Groups[1].Value)];

    /// <summary>
    /// Ollama's PARAMETER lines back to JSON values: numbers as numbers, stop
    /// as a list since it may repeat, everything else as a single string.
    /// </summary>
    public static Dictionary<string, object> ParseParameters(string? text)
    {
        var dic = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var line in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Entries are trimmed, so this skips only lines with no space or tab, i.e. a name with
            // no value.
            var sp = line.IndexOfAny([' ', '\t']);
            if (sp <= 0) continue;
            var name = line[..sp];
            var value = line[sp..].Trim();
            // One pair of surrounding quotes is removed: `stop "<end_of_turn>"` gives
            // "<end_of_turn>", and `""` gives an empty string.
            if (value is ['"', .., '"']) value = value[1..^1];
            // Each stop line is appended. Any other name that repeats keeps its last value.
            if (name == "stop")
            {
                if (!dic.TryGetValue(name, out var list))
                    dic[name] = list = new List<string>();
                ((List<string>)list).Add(value);
            }
            else if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out var n))
                dic[name] = n;
            else
                dic[name] = value;
        }
        return dic;
    }

    public static LocalAi Create(string? baseUrl = null, string? model = null) => new(new HttpClient
    {
        BaseAddress = new Uri(baseUrl ?? DefaultUrl),
        Timeout = TimeSpan.FromMinutes(3),
    }, model ?? DefaultModel);

    /// <summary>True when the server is up and the model is pulled. The probe.</summary>
    public async Task<(bool Ready, string? Why)> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var tags = await http.GetFromJsonAsync<JsonObject>("/api/tags", ct);
            var installed = tags?["models"]?.AsArray()
                                .Select(m => m?["name"]?.GetValue<string>()).ToList()
                            ?? [];
            // Same name rule as ListedAs, but against Model.
            return installed.Any(n => string.Equals(n, Model, StringComparison.OrdinalIgnoreCase)
                                       || (n?.StartsWith(Model + ":", StringComparison.OrdinalIgnoreCase) ?? false))
                ? (true, null)
                : (false, $"Falta instalar el modelo de IA local ({Model}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "La IA local (Ollama) no está encendida en esta computadora.");
        }
    }

    public async Task<bool> IsRunningAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await http.GetAsync("/api/version", ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Downloads the model, reporting progress. Needs internet; one time.</summary>
    public async Task PullAsync(IProgress<AiPullProgress> progress, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/pull")
        {
            Content = JsonContent.Create(new { model = Model, stream = true }),
        };
        // ResponseHeadersRead lets progress lines be read as they arrive instead of after the
        // whole stream is buffered.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"La IA local respondió {(int)resp.StatusCode}: {body}");
        }

        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct));
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is not null)
        {
            var p = ParsePull(line);
            // A null progress is accepted; the stream is still read to the end.
            if (p is not null) progress?.Report(p);
        }
    }

    /// <summary>Decodes one line of the pull stream. Null when the line carries nothing to report.</summary>
    public static AiPullProgress? ParsePull(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // A non-JSON line throws JsonException, which ends the pull.
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        long? Num(string name) =>
            root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
        // An "error" line throws and stops PullAsync. Missing status gives "", and a non-number
        // total or completed gives null.
        if (root.TryGetProperty("error", out var err))
            throw new InvalidOperationException(err.GetString() ?? "La descarga del modelo falló.");
        var status = root.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
        return new AiPullProgress(status, Num("total"), Num("completed"));
    }

    /// <summary>
    /// Tokens per second of one short answer, plus the share of the answering
    /// model that is resident in VRAM, read from /api/ps.
    /// </summary>
    public async Task<AiSpeed> MeasureAsync(CancellationToken ct = default)
    {
        // Read once so the chat and the /api/ps lookup use the same name even if Model changes in
        // between.
        var asked = AskModel;
        var req = new
        {
            model = asked,
            stream = false,
            messages = new object[] { new { role = "user", content = "Explica en tres líneas qué es la hipertensión arterial." } },
            options = new { temperature = 0, num_ctx = 4096, num_predict = 80 },
            keep_alive = "15m",
        };
        // Wall time also covers model load and the HTTP round trip, so it is reported apart from
        // the token rate.
        var sw = Stopwatch.StartNew();
        using var chat = await http.PostAsJsonAsync("/api/chat", req, ct);
        if (!chat.IsSuccessStatusCode)
        {
            var body = await chat.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"La IA local respondió {(int)chat.StatusCode}: {body}");
        }
        using var doc = await JsonDocument.ParseAsync(await chat.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
        sw.Stop();
        var root = doc.RootElement;
        double count = root.TryGetProperty("eval_count", out var c) ? c.GetDouble() : 0;
        double durNs = root.TryGetProperty("eval_duration", out var dur) ? dur.GetDouble() : 0;

        // Residency, best effort: any failure here just leaves it out.
        double? resident = null;
        try
        {
            var ps = await http.GetFromJsonAsync<JsonObject>("/api/ps", ct);
            // The model that just answered.
            var entry = ps?["models"]?.AsArray().FirstOrDefault(m =>
                string.Equals(m?["name"]?.GetValue<string>(), asked, StringComparison.OrdinalIgnoreCase)
                || (m?["name"]?.GetValue<string>().StartsWith(asked + ":", StringComparison.OrdinalIgnoreCase) ?? false));
            // Share of the model in VRAM, e.g. size_vram 3.0e9 of size 4.0e9 gives 0.75. Missing
            // size_vram counts as 0. A model not listed, or a size of 0, leaves it null.
            if (entry?["size"]?.GetValue<double>() is { } whole and > 0)
                resident = Math.Clamp((entry["size_vram"]?.GetValue<double>() ?? 0) / whole, 0, 1);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or FormatException)
        {
        }

        // eval_duration is in nanoseconds: 80 tokens over 2e9 ns gives 40 tokens/s. A zero
        // duration yields 0 instead of dividing by zero.
        return new AiSpeed(durNs > 0 ? count / (durNs / 1e9) : 0, sw.Elapsed.TotalSeconds, resident);
    }

    /// <summary>
    /// The lookarounds split only on the whitespace, so the punctuation stays with its sentence and
    /// the capital starts the next.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+(?=\p{Lu})")]
    private static partial Regex SentenceBreak();

    /// <summary>A first line that only restates the answer label, such as
    /// "Respuesta en español:". Dropped when it opens the answer.</summary>
    private static readonly Regex EchoHeader = new(
        @"^\s*(respuesta|en español[^:\n]*)\s*:\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// No model is passed, so images always go to the base Model, never to AskModel.
    /// </summary>
    public Task<string> ReadImageAsync(byte[] image, CancellationToken ct = default) =>
        ChatAsync(
        [
            // Ollama reads image bytes as base64; no data-URI scheme in the body.
            new { role = "user", content = TranscribePrompt, images = new[] { Convert.ToBase64String(image) } },
        ], temperature: 0, ct, maxTokens: 900);

    /// <summary>Answer a free-form health question. Local only.</summary>
    public Task<string> AskAsync(string question, CancellationToken ct) => AskAsync(question, null, ct);

    /// <summary>Answer in the given persona's voice, or the default assistant's
    /// when there is no persona.</summary>
    public Task<string> AskAsync(string question, AiPersona? persona = null, CancellationToken ct = default) =>
        ChatAsync(new[] { new { role = "user", content = BuildAskPrompt(question, persona) } },
            temperature: 0.2, ct, maxTokens: persona == null ? 500 : 600, model: AskModel);

    /// <summary>The prompt for a question, without sending it.</summary>
    public static string BuildAskPrompt(string question, AiPersona? persona = null) =>
        (persona?.PromptPreamble ?? AssistantSystem) + "\n\nConsulta: " + question.Trim();

    /// <summary>The question grounded in a local library's passages — a BIBLIOTECA
    /// block of numbered, titled excerpts with their doses removed, plus
    /// <see cref="LibraryRules"/>. Falls back to the plain prompt when no
    /// passage has text left.</summary>
    public static string BuildAskPrompt(string question, AiPersona? persona, IReadOnlyList<Passage> passages)
    {
        // An excerpt that is nothing but drug doses leaves no text and is dropped.
        var cleaned = (passages ?? [])
            .Select(p => (Passage: p, Text: KnowledgeText.WithoutDoses(p.Text)))
            .Where(x => x.Text.Length > 0)
            .ToList();
        // If every passage is dropped, the prompt has no BIBLIOTECA block and no LibraryRules.
        if (cleaned.Count == 0) return BuildAskPrompt(question, persona);
        var sb = new StringBuilder(persona?.Intro ?? "Eres un asistente clínico para profesionales de salud del Perú.");
        sb.Append("\n\nBIBLIOTECA (textos de referencia):");
        for (var i = 0; i < cleaned.Count; i++)
        {
            var (p, clean) = cleaned[i];
            // Numbering is 1-based, e.g. "[1] Title (Source, pág. 12)". The page part is left out
            // when Page is null.
            sb.Append("\n[").Append(i + 1).Append("] ").Append(p.Title).Append(" (").Append(p.SourceName)
                .Append(p.Page is { } pg ? $", pág. {pg}" : "").Append(")\n")
                .Append(clean).Append('\n');
        }
        return sb.Append("\nINSTRUCCIONES: ").Append(LibraryRules).Append("\n\nConsulta: ").Append(question.Trim()).ToString();
    }

    /// <summary>Answer a free-form question grounded in a local library's passages,
    /// in the given persona's voice.</summary>
    public Task<string> AskAsync(string question, AiPersona? persona, IReadOnlyList<Passage> passages, CancellationToken ct = default) =>
        ChatAsync(new[] { new { role = "user", content = BuildAskPrompt(question, persona, passages) } },
            temperature: 0.2, ct, maxTokens: passages is { Count: > 0 } ? 450 : 600, model: AskModel);

    /// <summary>Converts raw model output into plain, presentable text: drops
    /// Markdown emphasis and rule lines, an opening echo header and leading or
    /// stacked blank lines, turns "* " and "- " into "• " bullets, strips heading
    /// marks, and cuts repeated sentences (<see cref="CutLoop"/>).</summary>
    public static string ToPlainText(string answer)
    {
        var lines = new List<string>();
        foreach (var raw in answer.Replace("\r\n", "\n").Split('\n'))
        {
            // Emphasis marks are removed everywhere in the line, not only in pairs.
            var line = raw.Replace("**", "").Replace("__", "").TrimEnd();
            var trimmed = line.TrimStart();
            // Lines made only of '-', '*' or '_', such as "---" or a lone "*", are dropped.
            if (trimmed.Length > 0 && trimmed.All(c => c is '-' or '*' or '_')) continue;
            // Checked only while nothing has been kept, so a matching line later in the answer
            // stays.
            if (lines.Count == 0 && EchoHeader.IsMatch(line)) continue;
            if (trimmed.StartsWith("* ") || trimmed.StartsWith("- "))
                line = new string(' ', Math.Min(line.Length - trimmed.Length, 4)) + "• " + trimmed[2..].TrimStart();
            else if (trimmed.StartsWith('#'))
                line = trimmed.TrimStart('#').TrimStart();
            // Without this check, a blank line could open the answer or sit after another blank.
            if (line.Length == 0 && (lines.Count == 0 || lines[^1].Length == 0)) continue; // no leading or stacked blank lines
            lines.Add(line);
        }
        return string.Join('\n', CutLoop(lines)).Trim();
    }

    /// <summary>Caps the answer at <paramref name="max"/> bullet points. Lines
    /// past the cap are dropped; the alarm line is taken out of the flow and
    /// re-added at the end only when it ends with a period.</summary>
    public static string LimitPoints(string answer, int max = 9)
    {
        var lines = answer.Split('\n');
        // Alarm lines are not counted. When within the cap, the answer is returned as is,
        // untrimmed.
        if (lines.Count(l => IsBullet(l) && !IsAlarm(l)) <= max) return answer;
        var kept = new List<string>();
        var pts = 0;
        string? trailingAlarm = null;
        foreach (var l in lines)
        {
            // Only the last alarm line survives, since each one overwrites the one before.
            if (IsAlarm(l)) { trailingAlarm = l; continue; } // collected, re-seated as its own line below
            if (IsBullet(l) && ++pts > max) continue;
            // Once the count passes max, every later non-alarm line is dropped too, not just
            // bullets. With max 9, everything after the ninth bullet except the alarm goes.
            if (pts <= max) kept.Add(l);
        }
        // An alarm line with no final period is dropped.
        if (trailingAlarm != null && trailingAlarm.TrimEnd().EndsWith('.'))
            kept.Add(trailingAlarm);
        return string.Join('\n', kept).Trim();
    }

    private static List<string> CutLoop(List<string> lines)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<string>(lines.Count);
        var run = 0;
        foreach (var line in lines)
        {
            // Only a very long line is split into sentences.
            var pieces = line.Length > 300
                ? SentenceBreak().Split(line)
                : [line];
            var keptInLine = new List<string>(pieces.Length);
            foreach (var piece in pieces)
            {
                var key = SpanishText.Normalize(piece.Trim());
                // Pieces under 12 normalized characters are never checked, so short lines repeat
                // freely and do not reset the run.
                if (key.Length < 12) { keptInLine.Add(piece); continue; }
                // A new piece resets the run. A repeat is dropped, and the run carries across
                // lines.
                if (seen.Add(key)) { keptInLine.Add(piece); run = 0; continue; }
                // Three repeats in a row are taken as a loop, and the rest of the output is cut.
                if (++run >= 3) break;
            }
            if (keptInLine.Count > 0) kept.Add(string.Join(' ', keptInLine));
            if (run >= 3) break;
        }
        while (kept.Count > 0 && kept[^1].Trim() is "" or "•") kept.RemoveAt(kept.Count - 1);
        return kept;
    }

    /// <summary>Takes free-form clinical text typed by a doctor and returns it
    /// laid out as a prescription-style dictation. Local only.</summary>
    public Task<string> NormalizeDictationAsync(string text, CancellationToken ct = default) =>
        ChatAsync(
        [
            new
            {
                role = "user",
                content = RewriteSystem + "\n\nTexto: " + text,
            },
        ], temperature: 0, ct, maxTokens: 600, model: AskModel);

    private async Task<string> ChatAsync(object[] messages, double temperature, CancellationToken ct, int maxTokens = 800, string? model = null)
    {
        var body = new
        {
            model = model ?? Model,
            stream = false,
            messages,
            options = new { temperature, num_ctx = 4096, num_predict = maxTokens },
            // Keep the model resident between calls.
            keep_alive = "15m",
        };
        using var resp = await http.PostAsJsonAsync("/api/chat", body, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var detail = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"La IA local respondió {(int)resp.StatusCode}: {detail}");
        }
        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
        // A reply without message.content throws here, rather than returning empty text.
        var content = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
        // Strip any reasoning the model emitted, through the last close tag.
        var cut = content.LastIndexOf("</think>", StringComparison.Ordinal);
        return (cut >= 0 ? content[(cut + "</think>".Length)..] : content).Trim();
    }

    private bool IsModel(string? n) => string.Equals(n, Model, StringComparison.OrdinalIgnoreCase) ||
                                       (n?.StartsWith(Model + ":", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>A line that opens with "Alarma", after any bullet, dash or spaces.</summary>
    internal static bool IsAlarm(string l) => l.TrimStart('•', ' ', '-').StartsWith("Alarma", StringComparison.OrdinalIgnoreCase);

    /// <summary>A bullet line: one starting with "•" or with a number such as "1." or "1)".</summary>
    internal static bool IsBullet(string l) => l.TrimStart().StartsWith('•') ||
                                          System.Text.RegularExpressions.Regex.IsMatch(l, @"^\s*\d{1,2}[.)]\s");
}
