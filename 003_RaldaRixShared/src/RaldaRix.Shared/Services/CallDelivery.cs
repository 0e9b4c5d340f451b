namespace RaldaRix.Shared.Services;

/// <summary>
/// La receta o el descanso que se le manda al paciente por la videollamada: se prepara al emitirlo,
/// se envía, y queda en qué terminó y cuánto tardó desde que se empezó a escribir.
/// </summary>
public sealed class CallDelivery
{
    public enum State { Idle, Sending, Sent, Failed }

    private byte[]? _pdf;
    private string _name = "";
    private string? _verifyUrl;
    private DateTime? _startedAt;
    private bool _signed;
    private string _method = "manual";

    public State Status { get; private set; }
    public bool Prescription { get; private set; }
    public string? Error { get; private set; }
    /// <summary>Los segundos desde que se empezó el documento hasta que llegó.</summary>
    public int Seconds { get; private set; }
    /// <summary>Falló y el documento sigue aquí para volver a intentarlo.</summary>
    public bool CanRetry => Status == State.Failed && _pdf is not null;

    /// <summary>Deja listo el documento para enviarlo.</summary>
    public void Prepare(byte[] pdf, string fileName, bool prescription, string? verifyUrl, DateTime? startedAt, bool signed, string method)
    {
        _pdf = pdf; _name = fileName; Prescription = prescription; _verifyUrl = verifyUrl;
        _startedAt = startedAt; _signed = signed; _method = method;
        Status = State.Idle; Error = null; Seconds = 0;
    }

    /// <summary>Lo manda por la llamada; <paramref name="changed"/> repinta la pantalla en cada paso.</summary>
    public async Task SendAsync(TelehealthCall call, Func<Task> changed)
    {
        if (_pdf is null) return;
        Status = State.Sending;
        Error = null;
        await changed();
        var started = _startedAt ?? DateTime.Now;
        var result = await call.SendDocumentAsync(_pdf, _name, Prescription, _verifyUrl, started, _signed, _method);
        if (result.Ok)
        {
            Status = State.Sent;
            Seconds = Math.Max(0, (int)Math.Round((DateTime.Now - started).TotalSeconds));
        }
        else
        {
            Status = State.Failed;
            Error = CallRoomUi.SendError(result.Error);
        }
        await changed();
    }

    public void Clear()
    {
        _pdf = null;
        Status = State.Idle;
        Error = null;
        Seconds = 0;
    }

    /// <summary>«45 s», «2 min 5 s».</summary>
    public static string Format(int seconds)
    {
        seconds = Math.Max(0, seconds);
        return seconds < 60 ? $"{seconds} s"
            : seconds % 60 == 0 ? $"{seconds / 60} min"
            : $"{seconds / 60} min {seconds % 60} s";
    }
}
