using RaldaRix.Shared.Services;
using Microsoft.Maui.Devices;

namespace RaldaRix.Services;

/// <summary>
/// Lectura en voz alta con el TextToSpeech de .NET MAUI: SAPI/OneCore en Windows, texto a voz de
/// Google en Android. Los idiomas los pone el sistema operativo: en Windows `es-MX`/`es-ES`/`es-US`,
/// en Android cada idioma de Google ("Español de México", "Español de Estados Unidos"…). Esta clase
/// guarda la lista de locales del dispositivo, la traduce a voces y habla con la velocidad elegida.
/// </summary>
public sealed class MauiVoiceOutput : IVoiceOutput
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<Microsoft.Maui.Media.Locale>? _locales;
    private CancellationTokenSource? _current;

    public bool IsSupported => true;

    public string EngineName =>
        DeviceInfo.Current.Platform == DevicePlatform.Android ? "Voces de Android" : "Voces de Windows";

    public async Task<IReadOnlyList<VoiceOption>> GetVoicesAsync(CancellationToken ct = default)
    {
        var locales = await LocalesAsync(ct);
        return locales.Select(ToOption).ToList();
    }

    private async Task<IReadOnlyList<Microsoft.Maui.Media.Locale>> LocalesAsync(CancellationToken ct)
    {
        // Fast path without the lock. An empty list never counts as loaded, so a failed or empty
        // lookup is retried on the next call.
        if (_locales is { Count: > 0 }) return _locales;
        await _gate.WaitAsync(ct);
        try
        {
            // Una vez cargados, los idiomas del dispositivo se reutilizan sin volver a pedirlos.
            if (_locales is not { Count: > 0 })
            {
                try
                {
                    _locales = (await Microsoft.Maui.Media.TextToSpeech.Default.GetLocalesAsync()).ToList();
                }
                catch (Exception) // sin motor de voz o sin plataforma soportada
                {
                    _locales = Array.Empty<Microsoft.Maui.Media.Locale>();
                }
            }
            return _locales;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// With no engine id, the language-country tag serves as the id. ToOption and SpeakAsync both
    /// go through this, so ids from GetVoicesAsync match again here.
    /// </summary>
    private static string IdOf(Microsoft.Maui.Media.Locale l) =>
        string.IsNullOrWhiteSpace(l.Id) ? VoicePicker.Tag(l.Language, l.Country) : l.Id;

    private static VoiceOption ToOption(Microsoft.Maui.Media.Locale l)
    {
        var tag = VoicePicker.Tag(l.Language, l.Country);
        return new VoiceOption(IdOf(l), string.IsNullOrWhiteSpace(l.Name) ? tag : l.Name.Trim(), tag);
    }

    public async Task<bool> SpeakAsync(string text, VoiceOption? voice, double rate, CancellationToken ct = default)
    {
        // El sintetizador de Windows interpreta las marcas como instrucciones (SSML): `<paciente>`
        // hace desaparecer del habla todo lo escrito entre medias y `&` cancela el resto. El texto
        // viene de la nota del médico y del paciente —no es confiable—, así que marcas y entidades
        // se convierten en espacios antes de leerlo.
        text = text.Replace('<', ' ').Replace('>', ' ').Replace('&', ' ').Trim();
        // Text that was only markup or whitespace speaks nothing and reports false.
        if (text.Length == 0) return false;
        var locales = await LocalesAsync(ct);
        // An id not found on this device leaves the locale null, so the engine's default voice is
        // used.
        var selected = voice is null ? null : locales.FirstOrDefault(l => IdOf(l) == voice.Id);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Publishing the new source cancels any utterance still playing, so only the latest call
        // speaks.
        Cancel(Interlocked.Exchange(ref _current, cts));
        try
        {
            await Microsoft.Maui.Media.TextToSpeech.Default.SpeakAsync(text, new Microsoft.Maui.Media.SpeechOptions
            {
                Locale = selected,
                Rate = (float)VoiceSettings.ClampRate(rate),
                Pitch = 1,
                Volume = 1,
            }, cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return true; // se interrumpió a propósito (nuevo audio o aplicación cerrándose)
        }
        finally
        {
            // Clears the slot only if it still holds this source, because a newer call may already
            // have replaced it.
            Interlocked.CompareExchange(ref _current, null, cts);
            cts.Dispose();
        }
    }

    public Task StopAsync()
    {
        Cancel(Interlocked.Exchange(ref _current, null));
        return Task.CompletedTask;
    }

    private static void Cancel(CancellationTokenSource? cts)
    {
        if (cts is null) return;
        // The swapped-out source may already have been disposed by its own call's finally block.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
