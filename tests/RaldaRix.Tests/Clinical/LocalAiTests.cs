using System.Text.Json;
using System.Text.Json.Nodes;
using RaldaRix.Core.Clinical;
using OllamaPubMed;
using RaldaRix.Core.Knowledge;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Knowledge;
using RaldaRix.Tests.Shared;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace RaldaRix.Tests.Clinical;

/// <summary>LocalAi against a loopback server that speaks the Ollama HTTP API (no model is loaded).</summary>
public sealed class LocalAiTests
{
    /// <summary>
    /// Digest of the first FROM blob in the fake modelfile; the second blob uses 'b', so the
    /// fast-copy test can tell that only the first layer was used.
    /// </summary>
    private static readonly string Layer = new('a', 64);
    /// <summary>
    /// The fast copy's name, read from a default instance so the fake /api/ps can list it as loaded
    /// with its VRAM share.
    /// </summary>
    private static readonly string FastCopy = LocalAi.Create().FastModel;

    /// <summary>A fake Ollama with the default model installed; <paramref name="chat"/> answers /api/chat.</summary>
    private static LoopbackServer Ollama(Func<Seen, Reply>? chat = null, bool installed = true) => new(seen => seen.PathAndQuery switch
    {
        "/api/version" => Reply.Json("""{"version":"0.12.0"}"""),
        "/api/tags" => Reply.Json(installed ? $$"""{"models":[{"name":"{{LocalAi.DefaultModel}}","size":3300000000}]}""" : """{"models":[]}"""),
        "/api/chat" => chat?.Invoke(seen) ?? Reply.Json("""{"message":{"role":"assistant","content":"<think>pienso</think> Respuesta breve."},"done":true,"eval_count":40,"eval_duration":2000000000}"""),
        "/api/ps" => Reply.Json($$"""{"models":[{"name":"{{FastCopy}}:latest","size":4000,"size_vram":3000},{"name":"{{LocalAi.DefaultModel}}","size":4000,"size_vram":0}]}"""),
        "/api/show" => Reply.Json(JsonSerializer.Serialize(new
        {
            modelfile = $"FROM /root/.ollama/models/blobs/sha256-{Layer}\nFROM /root/.ollama/models/blobs/sha256-{new string('b', 64)}\n",
            template = "{{ .Prompt }}",
            parameters = "stop \"<end_of_turn>\"\ntemperature 1",
            capabilities = new[] { "completion", "vision" },
        })),
        "/api/create" => Reply.Json("""{"status":"success"}"""),
        "/api/pull" => Reply.Text("""
            {"status":"pulling manifest"}
            {"status":"pulling 6a0746a1ec1a","digest":"sha256:6a07","total":1000,"completed":250}
            {"status":"success"}
            """, "application/x-ndjson"),
        _ => new Reply(404, "text/plain", []),
    });

    /// <summary>
    /// Reads the first chat message only; the assertions expect the persona, context, passages and
    /// question all inside that one message.
    /// </summary>
    private static string Prompt(Seen chat) => JsonNode.Parse(chat.Body)!["messages"]![0]!["content"]!.GetValue<string>();

    [Fact]
    public async Task Doki_answers_a_case_question_through_the_local_model()
    {
        using var server = Ollama();
        var ai = LocalAi.Create(server.BaseUrl);
        // Ready with no reason once /api/version answers and /api/tags lists DefaultModel.
        Assert.Equal((true, (string?)null), await ai.CheckAsync());

        var question = DokiConsult.Compose("¿Qué diagnósticos debo considerar?",
            new ConsultContext { Age = "30 años", Sex = "F", Systolic = 150, Diastolic = 95, Reason = "Cefalea  de tres días" });
        var passage = new Passage(1, "medlineplus-es", "MedlinePlus", "Fuente: MedlinePlus", "Presión arterial alta",
            "https://medlineplus.gov/spanish/highbloodpressure.html", null, "La presión arterial alta puede causar dolor de cabeza. Tomar 500 mg cada 8 horas.", false);
        var answer = await ai.AskAsync(question, AiPersonas.Find("medico-general"), [passage]);

        // The fake reply starts with a "<think>" block and a space; the answer keeps only the text
        // after it.
        Assert.Equal("Respuesta breve.", answer);
        var chat = server.Requests.Single(r => r.PathAndQuery == "/api/chat");
        Assert.Equal(LocalAi.DefaultModel, JsonNode.Parse(chat.Body)!["model"]!.GetValue<string>());
        var prompt = Prompt(chat);
        Assert.StartsWith(AiPersonas.Find("medico-general")!.Intro, prompt);
        // The passage is listed by its number and title, with the source name in brackets.
        Assert.Contains("[1] Presión arterial alta (MedlinePlus)", prompt);
        // "F" is written out as "femenino" and the two pressures are joined as PA
        // systolic/diastolic mmHg.
        Assert.Contains("Edad: 30 años\nSexo: femenino\nSignos vitales: PA 150/95 mmHg\nMotivo de consulta: Cefalea de tres días", prompt);
        Assert.EndsWith("Pregunta: ¿Qué diagnósticos debo considerar?", prompt);
    }

    [Fact]
    public async Task Ollama_stand_in_answers_from_a_pdf_of_the_library_and_lays_out_a_dictation()
    {
        // Port 0 lets the system choose a free port; the bound address is read from Urls after
        // StartAsync.
        await using var standIn = StandIns.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await standIn.StartAsync();
        var ai = LocalAi.Create(standIn.Urls.Single());
        Assert.True((await ai.CheckAsync()).Ready);

        using var host = new LocalTestHost();
        using var library = new DokiLibrary(host);
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(PageSize.A4).AddText("La neumonia adquirida en la comunidad se sospecha por fiebre, tos y crepitantes. El reposo ayuda.",
            10, new PdfPoint(40, 780), pdf.AddStandard14Font(Standard14Font.Helvetica));
        await library.AddPdfAsync("guia_respiratoria.pdf", pdf.Build());
        var question = "¿Cómo se sospecha una neumonía?";
        // No persona is passed; the passages come from searching the library for the same
        // question.
        var answer = await ai.AskAsync(question, null, library.Search(question));

        // Only the sentence that matches the question is kept, cited as [1]; "El reposo ayuda." is
        // left out.
        Assert.Equal("• La neumonia adquirida en la comunidad se sospecha por fiebre, tos y crepitantes. [1]", LocalAi.ToPlainText(answer));
        // The normalized dictation puts "indicaciones:" on its own line after the prescription
        // sentence.
        Assert.Equal("amoxicilina 500 mg cada 8 horas por 7 días.\nindicaciones: reposo",
            await ai.NormalizeDictationAsync("amoxicilina 500 mg cada 8 horas por 7 días. indicaciones: reposo"));
    }

    [Fact]
    public async Task Pull_reports_progress_and_a_pull_error_is_raised()
    {
        using var server = Ollama();
        var ai = LocalAi.Create(server.BaseUrl);
        var seen = new List<AiPullProgress>();

        // SyncProgress reports on the calling thread, unlike Progress<T> which posts to a captured
        // context, so seen is complete when PullAsync returns.
        await ai.PullAsync(new SyncProgress(seen.Add));

        Assert.Equal(["pulling manifest", "pulling 6a0746a1ec1a", "success"], seen.Select(p => p.Status));
        // The second line reports completed 250 of total 1000 = 0.25; the first line has no total,
        // so its Fraction is null.
        Assert.Equal(0.25, seen[1].Fraction);
        Assert.Null(seen[0].Fraction);
        // A pull line carrying an "error" field is turned into an exception.
        Assert.Throws<InvalidOperationException>(() => LocalAi.ParsePull("""{"error":"pull model manifest: file does not exist"}"""));
    }

    [Fact]
    public async Task Fast_copy_is_built_from_the_first_layer_and_measured()
    {
        using var server = Ollama();
        var ai = LocalAi.Create(server.BaseUrl);

        // The fast copy is created from the blob of the first FROM line and the stop parameter of
        // /api/show; after that, questions go to FastModel.
        Assert.True(await ai.PrepareFastAskAsync());
        var create = JsonNode.Parse(server.Requests.Single(r => r.PathAndQuery == "/api/create").Body)!;
        Assert.Equal(ai.FastModel, create["model"]!.GetValue<string>());
        Assert.Equal("sha256:" + Layer, create["files"]!["model.gguf"]!.GetValue<string>());
        // The quoted stop value from the parameters text is unquoted and sent as the first element
        // of an array.
        Assert.Equal("<end_of_turn>", create["parameters"]!["stop"]![0]!.GetValue<string>());
        Assert.Equal(ai.FastModel, ai.AskModel);

        var speed = await ai.MeasureAsync();
        // 40 tokens in 2,000,000,000 ns (2 s) is 20 tokens/s; /api/ps lists the fast copy with
        // 3000 of 4000 bytes in VRAM, a GPU share of 0.75.
        Assert.Equal((20, 0.75, "rápida"), (speed.TokensPerSecond, speed.GpuShare!.Value, speed.Verdict));
    }

    [Fact]
    public async Task Missing_model_stopped_server_and_failed_answer_are_reported()
    {
        using (var empty = Ollama(installed: false))
        {
            var (ready, why) = await LocalAi.Create(empty.BaseUrl).CheckAsync();
            Assert.False(ready);
            // An empty /api/tags list means the server is up but the model is absent.
            Assert.StartsWith("Falta instalar el modelo", why);
        }

        // /api/chat answers HTTP 500, and the raised message must carry that status code.
        using var broken = Ollama(chat: _ => Reply.Json("""{"error":"model requires more system memory"}""", 500));
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => LocalAi.Create(broken.BaseUrl).AskAsync("¿Qué es el asma?"));
        Assert.Contains("500", failure.Message);

        var url = broken.BaseUrl;
        // Disposing the server leaves its URL with nothing listening, which is the stopped-server
        // case.
        broken.Dispose();
        var down = LocalAi.Create(url);
        Assert.False(await down.IsRunningAsync());
        Assert.Contains("no está encendida", (await down.CheckAsync()).Why);
    }

    [Fact]
    public void Doki_picks_the_persona_of_the_profession_and_suggests_by_what_is_written()
    {
        // The profession text picks the persona; null falls back to the general-practice one.
        Assert.Equal("gineco-obstetricia", DokiConsult.DefaultPersona("Obstetra").Id);
        Assert.Equal("medico-general", DokiConsult.DefaultPersona(null).Id);
        // An empty context adds nothing, so the question comes back only trimmed.
        Assert.Equal("¿Qué es?", DokiConsult.Compose(" ¿Qué es? ", new ConsultContext()));

        var beforeDx = DokiConsult.Suggestions(new ConsultContext { Reason = "Tos" }).Select(s => s.Label).ToList();
        Assert.Contains("Diagnósticos a considerar", beforeDx);
        // Once a diagnosis is present, the suggestions switch from finding diagnoses to explaining
        // one.
        var withDx = DokiConsult.Suggestions(new ConsultContext { Diagnoses = ["J02.9 Faringitis aguda"] }).Select(s => s.Label).ToList();
        Assert.Contains("Explicar el diagnóstico", withDx);
        Assert.DoesNotContain("Diagnósticos a considerar", withDx);
        // A null context yields no suggestions rather than an error.
        Assert.Empty(DokiConsult.Suggestions(null));
    }

    /// <summary>
    /// Forwards each report straight to the given action, keeping the order PullAsync reports in.
    /// </summary>
    private sealed class SyncProgress(Action<AiPullProgress> report) : IProgress<AiPullProgress>
    {
        public void Report(AiPullProgress value) => report(value);
    }
}
