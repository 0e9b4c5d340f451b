using RaldaRix.Core.Card;

namespace RaldaRix.Shared.Services;

/// <summary>El lector de tarjetas del equipo, para firmar con el DNIe.</summary>
public interface ICardReaderService
{
    /// <summary>Qué es, para el médico («Lector de tarjetas»).</summary>
    string Kind { get; }

    /// <summary>
    /// NoCardReader reports false here and throws from WaitForCardAsync.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>Lo que falta para leer la tarjeta, dicho para el médico; null si está listo.</summary>
    string? Problem { get; }

    /// <summary>Espera a que se ponga una tarjeta y devuelve el canal con ella.</summary>
    Task<IApduTransport> WaitForCardAsync(CancellationToken ct);
}

/// <summary>Sin lector: equipos donde no se lee el DNIe (la red local, la web, Linux).</summary>
public sealed class NoCardReader : ICardReaderService
{
    public string Kind => "Lector de tarjetas";
    public bool IsSupported => false;
    public string? Problem => "El DNIe se lee solo en la app de Windows con un lector de tarjetas.";
    /// <summary>
    /// Being expression-bodied and not async, this throws at the call itself rather than returning
    /// a faulted task, with Problem as the message.
    /// </summary>
    public Task<IApduTransport> WaitForCardAsync(CancellationToken ct) => throw new NotSupportedException(Problem);
}
