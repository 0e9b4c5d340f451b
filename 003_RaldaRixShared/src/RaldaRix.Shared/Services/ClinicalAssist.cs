using RaldaRix.Core.Clinical;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La ayuda clínica del equipo, una por proceso: el catálogo de medicamentos y diagnósticos (el local
/// o, con <c>RALDARIX_CATALOG=supabase</c>, el de la nube), el lector del dictado, la IA local y la
/// biblioteca de Doki.
/// </summary>
public sealed class ClinicalAssist
{
    private readonly SupabaseCatalog? _remote;
    private (bool Ok, string Problem)? _aiStatus;

    public ClinicalAssist(IPlatformHost host, IPdfPageOcr? ocr = null)
    {
        Ai = LocalAi.Create(Environment.GetEnvironmentVariable("RALDARIX_OLLAMA_URL") is { Length: > 0 } url ? url : null);
        Parser = DictationParser.CreateDefault();
        Library = new DokiLibrary(host, ocr);
        if (SupabaseCatalog.Enabled) _remote = new SupabaseCatalog(RegistryOptions.FromEnvironment());
        _ = Task.Run(LoadCatalogAsync);
    }

    /// <summary>La IA local (Ollama).</summary>
    public LocalAi Ai { get; }

    /// <summary>El lector del dictado, con los medicamentos y diagnósticos del catálogo cuando termina de cargar.</summary>
    public DictationParser Parser { get; }

    /// <summary>La biblioteca de fuentes de Doki.</summary>
    public DokiLibrary Library { get; }

    /// <summary>El catálogo local, cuando terminó de cargar.</summary>
    public MedicalCatalog? Catalog { get; private set; }

    /// <summary>Donde se buscan medicamentos y diagnósticos: la nube si está elegida, si no el catálogo local.</summary>
    public ICatalogSearch? Search => _remote ?? (ICatalogSearch?)Catalog;

    /// <summary>Lo que trae el catálogo de la búsqueda, cuando ya se sabe.</summary>
    public CatalogInfo? SearchInfo { get; private set; }

    /// <summary>Por qué no hay catálogo, o null.</summary>
    public string? SearchProblem { get; private set; }

    /// <summary>Aviso de que el catálogo terminó de cargar (o no pudo).</summary>
    public event Action? CatalogLoaded;

    private async Task LoadCatalogAsync()
    {
        try
        {
            if (_remote is not null)
                SearchInfo = await _remote.InfoAsync();
            var catalog = MedicalCatalog.Open(MedicalCatalog.BundledPath);
            catalog.LoadInto(Parser.Drugs, Parser.Diagnoses);
            Catalog = catalog;
            if (_remote is null) SearchInfo = catalog.Info;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SearchProblem = "No se pudo abrir el catálogo médico: " + ex.Message;
        }
        CatalogLoaded?.Invoke();
    }

    /// <summary>Si la IA local está lista, y si no, por qué. Se pregunta una vez salvo que se pida de nuevo.</summary>
    public async Task<(bool Ok, string Problem)> AiStatusAsync(bool force)
    {
        if (!force && _aiStatus is { } known) return known;
        var (ready, why) = await Ai.CheckAsync();
        var status = (ready, why ?? "");
        _aiStatus = status;
        return status;
    }

    /// <summary>
    /// Doki responde con lo que encuentra en la biblioteca: la pregunta (con el caso, si se da) va a la IA
    /// local junto con los pasajes leídos, que vuelven como fuentes de la respuesta.
    /// </summary>
    public async Task<DokiAnswer> AskDokiAsync(string question, AiPersona? persona, ConsultContext? context, CancellationToken ct = default)
    {
        var passages = Library.Search(DokiAnswer.SearchText(question, context));
        var text = await Ai.AskAsync(DokiConsult.Compose(question, context), persona, passages, ct);
        return new DokiAnswer(LocalAi.ToPlainText(text), passages);
    }
}
