using Microsoft.JSInterop;
using System.Text.Json.Serialization;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La voz del navegador (speechSynthesis), en Android y Windows: no necesita
/// instalar nada más que lo que ya trae el sistema.
/// </summary>
public sealed class BrowserVoiceOutput(IJSRuntime js) : IVoiceOutput
{
    /// <summary>false: el navegador no devolvió ninguna lista de voces.</summary>
    private bool _supported = true;

    public bool IsSupported => _supported;

    public string EngineName => "Voces de su navegador";

    public async Task<IReadOnlyList<VoiceOption>> GetVoicesAsync(CancellationToken ct = default)
    {
        try
        {
            BrowserVoice[]? voices = await js.InvokeAsync<BrowserVoice[]?>("dfVoice.voices", ct);
            if (voices is null)
            {
                // Once the browser returns no voice list, IsSupported stays false for the life of
                // this instance; nothing here sets it back to true.
                _supported = false;
                return [];
            }
            // Voices without an id are dropped because the id is what SpeakAsync sends back. A
            // blank name falls back to the language, then to the id.
            return voices
                .Where(v => !string.IsNullOrEmpty(v.Id))
                .Select(v => new VoiceOption(v.Id!,
                    string.IsNullOrWhiteSpace(v.Name) ? v.Lang ?? v.Id! : v.Name!.Trim(),
                    VoicePicker.Tag(v.Lang, country: null)))
                .ToList();
        }
        catch (JSException) { return []; }
        catch (JSDisconnectedException) { return []; }
        catch (InvalidOperationException) { return []; }
        catch (TaskCanceledException) { return []; }
    }

    public async Task<bool> SpeakAsync(string text, VoiceOption? voice, double rate,
        CancellationToken ct = default)
    {
        // No voice or empty text returns false without calling into JavaScript.
        if (voice is null || text.Length == 0) return false;
        try
        {
            return await js.InvokeAsync<bool>("dfVoice.speak", ct, text, voice.Id,
                VoiceSettings.ClampRate(rate));
        }
        catch (TaskCanceledException)
        {
            // Cancelado por quien llamó: se detiene la lectura y no es un error.
            await StopAsync();
            // Cancellation reports true: the caller asked to stop, so the reading is ended and
            // counted as handled.
            return true;
        }
        catch (OperationCanceledException)
        {
            // TaskCanceledException derives from this type, so its handler must stay above this
            // one.
            await StopAsync();
            return true;
        }
        catch (JSException) { return false; }
        catch (JSDisconnectedException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    public async Task StopAsync()
    {
        // Errors from an absent or disconnected JS runtime are swallowed, so the cancel paths in
        // SpeakAsync can call this without throwing again.
        try { await js.InvokeVoidAsync("dfVoice.stop"); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException
            or InvalidOperationException or TaskCanceledException)
        { /* nada que detener */ }
    }

    /// <summary>El JSON de lo que devuelva la función del JavaScript.</summary>
    public sealed class BrowserVoice
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("lang")] public string? Lang { get; set; }
    }
}
