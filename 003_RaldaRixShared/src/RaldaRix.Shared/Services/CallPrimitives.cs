using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Avance de una descarga: <paramref name="Got"/> de <paramref name="Size"/> bytes. El
/// porcentaje alimenta la barra que acompaña a un archivo del chat mientras baja, y se
/// oculta cuando llega completo.
/// </summary>
/// <param name="Direction">
/// <c>"in"</c> si lo recibe este dispositivo, <c>"out"</c> si lo baja la otra punta.
/// </param>
public sealed record FileProgress(
    [property: JsonPropertyName("got")] long Got,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("direction")] string Direction)
{
    /// <summary>
    /// Size 0 or below returns 0 to avoid dividing by zero, and Min caps at 100 if Got overshoots.
    /// Integer division truncates, e.g. Got 1023 of Size 1024 gives 99, and 512 of 2048 gives 25.
    /// </summary>
    public int Percent => Size <= 0 ? 0 : (int)Math.Min(100, Got * 100 / Size);
    /// <summary>
    /// With Size 0 this is already true while Percent stays at 0.
    /// </summary>
    public bool Done => Got >= Size;

    /// <summary>Si este dispositivo es el que lo recibe.</summary>
    public bool Incoming => Direction == "in";
}

/// <summary>
/// Datos del caso para el paciente ausente. La sesión no sabe de "pacientes y
/// atenciones", así que la forma la presta la página que ya los tiene a mano.
/// </summary>
public sealed record ClinicCallRef(
    string EncounterId,
    string PatientId,
    string? Professional,
    string? Registration,
    string? Office,
    string? DocumentType = null,
    string? DocumentNumber = null);

/// <summary>
/// Algo que pasó durante la llamada: un mensaje, un documento, con su verificación y
/// dónde quedó guardado si corresponde.
/// </summary>
public sealed record CallActivity(
    string Kind,
    DateTimeOffset AtUtc,
    string? Text = null,
    CallFile? File = null,
    string? VerificationId = null,
    string? SavedPath = null);

/// <summary>La identidad de este dispositivo para la telesalud.</summary>
public sealed class TelehealthIdentity
{
    private readonly IPlatformHost _host;

    public const string FileName = "telesalud-id.txt";
    private string? _subject;

    public TelehealthIdentity(IPlatformHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Null on hosts that cannot sign locally. Otherwise it is loaded or created once, then cached
    /// in _subject.
    /// </summary>
    public string? Subject => _host.CanSignLocally ? _subject ??= LoadOrCreate() : null;

    private string? LoadOrCreate()
    {
        try
        {
            var path = Path.Combine(_host.DataDirectory, FileName);
            var existente = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            // A missing or invalid stored value is replaced by a new subject and the file is
            // overwritten.
            if (RaldaRix.Core.Telehealth.RoomIds.IsValidSubject(existente)) return existente!;

            var nuevo = RaldaRix.Core.Telehealth.RoomIds.NewSubject();
            Directory.CreateDirectory(_host.DataDirectory);
            File.WriteAllText(path, nuevo);
            return nuevo;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin disco no hay dónde guardarlo; la identidad dura lo que dure la sesión.
            return _subject = RaldaRix.Core.Telehealth.RoomIds.NewSubject();
        }
    }
}

/// <summary>
/// Las aceptaciones del video recibidas en este equipo — en memoria y, en cada plataforma
/// con disco, también en un jsonl para que sobrevivan a un reinicio.
/// </summary>
public sealed class DeviceConsentEvidenceStore : IConsentEvidenceStore
{
    private readonly IPlatformHost _host;

    public const string FileName = "telesalud-consentimientos.jsonl";

    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = false };

    private readonly List<RaldaRix.Core.Telehealth.VideoConsentEvidence> _memory = [];

    private readonly object _gate = new();

    public DeviceConsentEvidenceStore(IPlatformHost host)
    {
        _host = host;
    }

    private string PathOf => Path.Combine(_host.DataDirectory, FileName);

    public bool Add(RaldaRix.Core.Telehealth.VideoConsentEvidence evidence)
    {
        // The lock covers both the list and the append, so two Adds on this instance never
        // interleave their lines.
        lock (_gate)
        {
            _memory.Add(evidence);
            // Without local signing, nothing is written and the result is always true. False only
            // means the jsonl append failed.
            if (!_host.CanSignLocally) return true; // en memoria nunca falla
            try
            {
                Directory.CreateDirectory(_host.DataDirectory);
                File.AppendAllText(PathOf,
                    JsonSerializer.Serialize(evidence, Json) + "\n");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false; // en memoria queda, que para esta sesión alcanza
            }
        }
    }

    public IReadOnlyList<RaldaRix.Core.Telehealth.VideoConsentEvidence> Recent(int max = 50)
    {
        lock (_gate)
        {
            // When the file exists, only the file is read, not _memory. The result is newest
            // first.
            if (!_host.CanSignLocally || !File.Exists(PathOf))
                return _memory.TakeLast(max).Reverse().ToList();

            var leidas = new List<RaldaRix.Core.Telehealth.VideoConsentEvidence>();
            try
            {
                foreach (var linea in File.ReadLines(PathOf))
                {
                    // Skips empty lines, such as one left by a partial write.
                    if (linea.Length == 0) continue;
                    try
                    {
                        var d = JsonSerializer.Deserialize<RaldaRix.Core.Telehealth.VideoConsentEvidence>(linea);
                        if (d is not null) leidas.Add(d);
                    }
                    catch (JsonException) { /* línea rota: se salta, no se pierden las demás */ }
                }
            }
            catch (IOException) { /* se devuelve lo que se alcanzó a leer */ }

            return leidas.TakeLast(max).Reverse().ToList();
        }
    }
}

/// <summary>
/// Per-document send times during calls. They are kept in memory and, when the host can sign
/// locally, also appended to a jsonl file.
/// </summary>
public sealed class CallTimingLog
{
    private readonly IPlatformHost _host;

    public const string FileName = "telesalud-tiempos.jsonl";

    private readonly List<CallTiming> _memory = [];

    private readonly object _gate = new();

    public CallTimingLog(IPlatformHost host)
    {
        _host = host;
    }

    private string PathOf => Path.Combine(_host.DataDirectory, FileName);

    public void Add(CallTiming t)
    {
        // Nunca rompe nada: si no se puede escribir, el jsonl se salta.
        lock (_gate)
        {
            _memory.Add(t);
            if (!_host.CanSignLocally) return; // en memoria solamente
            try
            {
                Directory.CreateDirectory(_host.DataDirectory);
                File.AppendAllText(PathOf, JsonSerializer.Serialize(t) + "\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { /* la telemetría no puede tumbar la app */ }
        }
    }

    public IReadOnlyList<CallTiming> Recent(int max = 200)
    {
        lock (_gate)
        {
            if (!_host.CanSignLocally || !File.Exists(PathOf))
                return _memory.TakeLast(max).ToList();

            var lista = new List<CallTiming>();
            try
            {
                foreach (var linea in File.ReadLines(PathOf))
                    try
                    {
                        if (linea.Length > 0)
                        {
                            var t = JsonSerializer.Deserialize<CallTiming>(linea);
                            if (t is not null) lista.Add(t);
                        }
                    }
                    catch (JsonException) { /* una línea pisada: se salta */ }
            }
            catch (IOException) { /* se devuelve lo que se alcanzó a leer */ }
            return lista.TakeLast(max).ToList();
        }
    }

    /// <summary>Mediana en segundos de las llamadas que sí se entregaron.</summary>
    public static string? Summary(IReadOnlyList<CallTiming> list, string kind)
    {
        // Only entries of this kind that were delivered count. With none, the result is null.
        var entregados = list.Where(t => t.Kind == kind && t.Delivered).Select(t => t.Seconds).Order().ToList();
        if (entregados.Count == 0) return null;
        // Integer median of the sorted seconds. For 30, 45, 90 it is 45; for 30, 45, 90, 120 it is
        // (45 + 90) / 2 = 67, truncated.
        var mediana = entregados.Count % 2 == 1
            ? entregados[entregados.Count / 2]
            : (entregados[entregados.Count / 2 - 1] + entregados[entregados.Count / 2]) / 2;
        // Seconds strictly below 60 count as under a minute, so exactly 60 does not.
        var rapidos = entregados.Count(s => s < 60);
        // Distinta redacción según lo que sea
        var que = kind == "descanso"
            ? entregados.Count == 1 ? "descanso enviado" : "descansos enviados"
            : entregados.Count == 1 ? "receta enviada" : "recetas enviadas";
        return $"Mediana {mediana} s en {entregados.Count} {que} · {rapidos} en menos de 1 minuto";
    }
}

/// <summary>
/// Cuánto tardó en salir un documento durante una llamada, si se firmó, si se entregó y
/// por qué vía.
/// </summary>
public sealed record CallTiming(
    DateTime At,
    string Kind,
    int Seconds,
    bool Signed,
    bool Delivered,
    string Method);
