using System.Linq;
using RaldaRix.Core.Card;
using RaldaRix.Shared.Services;

namespace RaldaRix.Services;

/// <summary>
/// Lector en Windows a través de PC/SC: el lector de tarjetas de un puesto de
/// trabajo.
/// </summary>
public sealed class PcscCardReader : ICardReaderService
{
    public string Kind => "Lector de tarjetas";

    public bool IsSupported => true;

    /// <summary>
    /// Comprueba que hay un lector, no solo que el servicio PC/SC responde. Sin
    /// esto, Windows se da por listo porque está Virtual Card Services y luego
    /// nada funciona, sin que el administrador sepa por qué.
    /// </summary>
    public string? Problem
    {
        get
        {
            try
            {
                var lectores = PcscTransport.ListReaders();
                // Only virtual readers count as no reader at all; null means a real reader is
                // present.
                return lectores.Any(r => !PcscTransport.IsVirtual(r))
                    ? null
                    : "Conecte el lector de tarjetas USB.";
            }
            catch (CardException ex)
            {
                // The PC/SC failure text is shown to the user as the problem.
                return ex.Message;
            }
        }
    }

    public async Task<IApduTransport> WaitForCardAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Every CardException counts as no card yet, so this retries every 700 ms until a
                // card connects or ct is cancelled, which throws.
                return PcscTransport.Connect(null);
            }
            catch (CardException)
            {
                // Aún no hay tarjeta; esperamos y reintentamos.
                await Task.Delay(700, ct);
            }
        }
    }
}
