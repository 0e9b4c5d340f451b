namespace RaldaRix.Shared.Services;

/// <summary>
/// Doki lee en voz alta con la voz del equipo, una respuesta a la vez: leer otra calla la anterior.
/// <see cref="CurrentKey"/> dice cuál se está leyendo, para el botón de cada respuesta.
/// </summary>
public sealed class DokiVoice(IVoiceOutput output)
{
    private VoiceOption? _voice;
    private CancellationTokenSource? _cts;

    public event Action? Changed;

    public bool IsSupported => output.IsSupported;

    /// <summary>Se está leyendo algo.</summary>
    public bool Speaking => CurrentKey is not null;

    /// <summary>La clave de lo que se está leyendo, o null.</summary>
    public string? CurrentKey { get; private set; }

    /// <summary>Lee el texto; lo que se estaba leyendo se calla.</summary>
    public async Task SpeakAsync(string text, string key)
    {
        Stop();
        var cts = _cts = new CancellationTokenSource();
        CurrentKey = key;
        Changed?.Invoke();
        try
        {
            _voice ??= (await output.GetVoicesAsync(cts.Token)) is var voices
                ? voices.FirstOrDefault(v => v.Language.StartsWith("es", StringComparison.OrdinalIgnoreCase)) ?? voices.FirstOrDefault()
                : null;
            await output.SpeakAsync(text, _voice, 1.0, cts.Token);
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(_cts, cts))
            {
                _cts = null;
                CurrentKey = null;
                Changed?.Invoke();
            }
            cts.Dispose();
        }
    }

    /// <summary>Calla.</summary>
    public void Stop()
    {
        if (_cts is not { } cts) return;
        _cts = null;
        CurrentKey = null;
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        _ = output.StopAsync();
        Changed?.Invoke();
    }
}
