namespace RaldaRix.Shared.Services;

/// <summary>
/// El enlace <c>raldarix:</c> que entregó el sistema, esperando a la pantalla que lo atienda.
/// </summary>
public interface IIncomingLinkService
{
    /// <summary>Llegó un enlace.</summary>
    event Action? Received;

    /// <summary>Si hay un enlace sin atender.</summary>
    bool HasPending { get; }

    /// <summary>Guarda el enlace si es nuestro; falso si no lo es.</summary>
    bool Deliver(string raw);

    /// <summary>El enlace pendiente, que deja de estarlo; null si no hay.</summary>
    string? TakePending();
}

/// <summary>La IA local (Ollama): si este equipo sabe instalarla y prenderla.</summary>
public interface ILocalAiHost
{
    bool CanManage { get; }
    bool IsInstalled { get; }
    Task<bool> StartAsync();
}

/// <summary>Donde el sistema guarda la llave de la historia clínica de este equipo.</summary>
public interface IClinicKeyStore
{
    /// <summary>Si hay dónde guardar llaves; sin eso la historia se abre sin cifrar.</summary>
    bool Supported { get; }

    /// <summary>La llave guardada para esa carpeta, o null.</summary>
    byte[]? Load(string folder);

    void Save(string folder, byte[] key);
}

/// <summary>El dictado por voz del equipo.</summary>
public interface IVoiceInput
{
    bool IsSupported { get; }

    /// <summary>Lo que falta para dictar, dicho para el médico; null si está listo.</summary>
    string? Problem { get; }

    string EngineName { get; }

    /// <summary>Deja listo el motor (por ejemplo, baja el modelo). Falso si no se pudo.</summary>
    Task<bool> PrepareAsync(IProgress<double>? progress, CancellationToken ct = default);

    /// <summary>Empieza a escuchar; <paramref name="partial"/> recibe el texto mientras se habla.</summary>
    Task<IVoiceSession> StartAsync(Action<string>? partial, CancellationToken ct);
}

/// <summary>Un dictado en curso.</summary>
public interface IVoiceSession : IAsyncDisposable
{
    /// <summary>El texto entero, cuando termina.</summary>
    Task<string> Completion { get; }

    /// <summary>Deja de escuchar y termina el texto.</summary>
    void Stop();
}

/// <summary>Sin dictado: plataformas sin motor (la red local, la web, Linux).</summary>
public sealed class NoVoiceInput : IVoiceInput
{
    public bool IsSupported => false;
    public string? Problem => "El dictado por voz solo está en la app de Windows.";
    public string EngineName => "";
    public Task<bool> PrepareAsync(IProgress<double>? progress, CancellationToken ct) => Task.FromResult(false);
    public Task<IVoiceSession> StartAsync(Action<string>? partial, CancellationToken ct)
        => throw new NotSupportedException(Problem);
}

/// <summary>La etiqueta de idioma de una voz («es-PE»).</summary>
public static class VoicePicker
{
    /// <summary>El idioma en minúsculas y el país en mayúsculas, unidos por un guion; el país puede venir ya en el idioma («es_PE»).</summary>
    public static string Tag(string? language, string? country)
    {
        var parts = (language ?? "").Trim().Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
        var lang = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
        var region = !string.IsNullOrWhiteSpace(country) ? country.Trim().ToUpperInvariant()
            : parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
        return region.Length == 0 ? lang : lang.Length == 0 ? region : lang + "-" + region;
    }
}

/// <summary>Los ajustes de la lectura en voz alta.</summary>
public static class VoiceSettings
{
    public const double MinRate = 0.5;
    public const double MaxRate = 2.0;

    /// <summary>La velocidad dentro de lo que se entiende; 1 si no es un número.</summary>
    public static double ClampRate(double rate) => double.IsFinite(rate) ? Math.Clamp(rate, MinRate, MaxRate) : 1.0;
}
