// Stand-in for Ollama, the local language-model program (not rebuilt here) that LocalAi talks to
// through Ollama's REST API. It loads no model: it answers the calls LocalAi makes, each reply
// made from the request.
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OllamaPubMed;

/// <summary>
/// <c>GET /api/version</c>, <c>GET /api/tags</c> (the models pulled: LocalAi's from the start),
/// <c>POST /api/pull</c> (adds the model, reported as NDJSON lines) and <c>POST /api/chat</c>, not
/// streamed. The chat's reply is made from the user's last message: for a question with a BIBLIOTECA
/// block, the passages' sentences that share most words with the question, each cited by its [n];
/// for a dictation to lay out, the dictation's own text, one sentence a line; for an image, a
/// sentence saying that it reads no images.
/// </summary>
public static partial class Ollama
{
    /// <summary>The model LocalAi asks for, listed as already pulled.</summary>
    const string LocalAiModel = "hf.co/unsloth/medgemma-1.5-4b-it-GGUF:Q4_K_M";

    const string Question = "\n\nConsulta: ", Dictation = "\n\nTexto: ";

    // Words too common to tell passages apart.
    static readonly HashSet<string> Common =
        ["como", "cual", "cuales", "cuando", "donde", "para", "pero", "porque", "esta", "este", "esto", "sobre", "entre", "tiene", "puede", "debo"];

    public static void Map(WebApplication app)
    {
        var pulled = new List<string> { LocalAiModel };
        bool Pulled(string model)
        {
            lock (pulled) return pulled.Any(m => m.Equals(model, StringComparison.OrdinalIgnoreCase) || m.Equals(model + ":latest", StringComparison.OrdinalIgnoreCase));
        }

        app.MapGet("/api/version", () => Results.Json(new { version = "0.0.0" }));

        app.MapGet("/api/tags", () =>
        {
            lock (pulled) return Results.Json(new { models = pulled.Select(m => new { name = m, model = m }).ToArray() });
        });

        app.MapPost("/api/pull", async (HttpRequest request) =>
        {
            var model = (await JsonNode.ParseAsync(request.Body))?["model"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(model)) return Results.Json(new { error = "model is required" }, statusCode: 400);
            lock (pulled) if (!pulled.Contains(model)) pulled.Add(model);
            return Results.Text("{\"status\":\"pulling manifest\"}\n{\"status\":\"success\"}\n", "application/x-ndjson");
        });

        app.MapPost("/api/chat", async (HttpRequest request) =>
        {
            var started = Stopwatch.GetTimestamp();
            var body = await JsonNode.ParseAsync(request.Body);
            var model = body?["model"]?.GetValue<string>() ?? "";
            if (!Pulled(model)) return Results.Json(new { error = $"model \"{model}\" not found, try pulling it first" }, statusCode: 404);
            var asked = body?["messages"]?.AsArray().LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");
            var content = Reply(asked?["content"]?.GetValue<string>() ?? "", asked?["images"]?.AsArray().Count > 0);
            return Results.Json(new
            {
                model,
                created_at = DateTime.UtcNow,
                message = new { role = "assistant", content },
                done = true,
                done_reason = "stop",
                eval_count = content.Split(' ', '\n').Length,
                eval_duration = Stopwatch.GetElapsedTime(started).Ticks * 100,
            });
        });
    }

    /// <summary>The reply to one prompt.</summary>
    static string Reply(string prompt, bool image)
    {
        if (image) return "Esta IA local no lee imágenes: escriba en el cuadro el texto de la receta.";
        var asked = prompt.LastIndexOf(Question, StringComparison.Ordinal);
        var question = asked < 0 ? prompt.Trim() : prompt[(asked + Question.Length)..].Trim();
        if (asked >= 0 && prompt.Contains("\n\nBIBLIOTECA", StringComparison.Ordinal)) return FromLibrary(prompt[..asked], question);
        var typed = prompt.IndexOf(Dictation, StringComparison.Ordinal);
        if (typed >= 0) return string.Join('\n', SentenceEnd().Split(prompt[(typed + Dictation.Length)..].Trim()));
        return $"- No hay textos de la biblioteca con qué responder a «{question}».";
    }

    /// <summary>The library's sentences sharing most words with the question, best first, each with its passage's [n].</summary>
    static string FromLibrary(string library, string question)
    {
        var words = Words(question).ToHashSet();
        var cited = Passage().Matches(library)
            .SelectMany(p => SentenceEnd().Split(Space().Replace(p.Groups[2].Value, " ").Trim())
                .Select(s => (Text: s, Number: p.Groups[1].Value, Shared: Words(s).Distinct().Count(words.Contains))))
            .Where(s => s.Shared > 0)
            .OrderByDescending(s => s.Shared)
            .Take(6)
            .Select(s => $"- {s.Text} [{s.Number}]")
            .ToList();
        return cited.Count > 0 ? string.Join('\n', cited) : "- Los textos de la BIBLIOTECA no traen lo que se pregunta.";
    }

    static IEnumerable<string> Words(string text) =>
        LongWord().Matches(StandIns.Fold(text)).Select(m => m.Value).Where(w => !Common.Contains(w));

    // A passage: its "[n] Title (Source)" line, then its text up to the next passage or the instructions.
    [GeneratedRegex(@"^\[(\d+)\][^\n]*\n(.*?)(?=^\[\d+\] |^INSTRUCCIONES:|\z)", RegexOptions.Multiline | RegexOptions.Singleline)]
    private static partial Regex Passage();

    [GeneratedRegex(@"(?<=[.;!?])\s+")]
    private static partial Regex SentenceEnd();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();

    [GeneratedRegex(@"\p{L}{4,}")]
    private static partial Regex LongWord();
}
