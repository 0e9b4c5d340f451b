// Stand-ins for two outside services Doki calls: Ollama, the local language-model program that
// LocalAi talks to (Ollama.cs), and PubMed's E-utilities that PubMedSearch calls (EUtils.cs).
using System.Globalization;
using System.Text;

OllamaPubMed.StandIns.Build(args).Run();

namespace OllamaPubMed
{
    /// <summary>
    /// One program for both, on Ollama's address (setting <c>Urls</c>, by default
    /// http://127.0.0.1:11434): Ollama's API under /api/, the E-utilities under /entrez/eutils/.
    /// </summary>
    public static class StandIns
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // No appsettings.json: it would take the place of the server stand-in's beside the tests.
            if (string.IsNullOrEmpty(builder.Configuration["Urls"])) builder.WebHost.UseUrls("http://127.0.0.1:11434");
            var app = builder.Build();
            Ollama.Map(app);
            EUtils.Map(app);
            return app;
        }

        /// <summary>The text in lower case without accents, for comparing words.</summary>
        internal static string Fold(string text) => new(text.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .Select(char.ToLowerInvariant).ToArray());
    }
}
