using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Una voz del dispositivo: el id estable (sirve para guardar la preferencia y para
/// encontrarla entre las voces de hoy) y el nombre que lee el paciente.
/// </summary>
public sealed record VoiceOption(string Id, string Name, string Language);

/// <summary>
/// La voz de Escuchar (Practice). <b>Device-side</b> (la misma vía de la
/// dictación): los textos sensibles (resultados + interpretación) no salen del dispositivo
/// para esto. Compromiso de llamada (<c>IsSupported</c> +
/// <c>EngineName</c>, para el nombre del motor en el crédito). <b>Empty case</b> = no hay
/// voz (plataformas aún sin motor): el botón queda ausente.
/// </summary>
public interface IVoiceOutput
{
    /// <summary>Hay un motor que lea de verdad (escritorio).</summary>
    bool IsSupported { get; }
    /// <summary>El nombre del motor para el crédito; «» donde no hay motor.</summary>
    string EngineName { get; }

    /// <summary>Las voces instaladas en el sistema, para el panel de Configuración.</summary>
    Task<IReadOnlyList<VoiceOption>> GetVoicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Leer. Devuelve falso si no hay motor que lea.
    /// </summary>
    Task<bool> SpeakAsync(string text, VoiceOption? voice, double rate, CancellationToken ct = default);

    /// <summary>Callar (el botón de Parar, y antes de leer otra vez).</summary>
    Task StopAsync();
}

/// <summary>Sin voz: plataformas sin motor (web, macOS/Linux) y cajas sin superficie.</summary>
public sealed class NoVoiceOutput : IVoiceOutput
{
    public bool IsSupported => false;
    public string EngineName => "";
    public Task<IReadOnlyList<VoiceOption>> GetVoicesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<VoiceOption>>([]);
    public Task<bool> SpeakAsync(string text, VoiceOption? voice, double rate, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task StopAsync() => Task.CompletedTask;
}
