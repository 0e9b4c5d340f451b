using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace RaldaRix.Shared.Services;

/// <summary>
/// En el navegador, el PDF emitido no se guarda en disco: queda aquí un rato y el navegador lo baja
/// por <c>pdf/{token}</c>, para verlo en la página y descargarlo. Cada token sirve su PDF hasta que
/// vence, 15 minutos después de ofrecerlo (lo que dicen la vista previa y la página de privacidad).
/// </summary>
public sealed class PdfHandoff(TimeProvider clock)
{
    /// <summary>Cuánto dura el enlace de un PDF.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    private readonly ConcurrentDictionary<string, (string Name, byte[] Bytes, DateTimeOffset Until)> _offers = new();

    /// <summary>Deja el PDF listo para bajarlo; devuelve su token.</summary>
    public string Offer(string name, byte[] bytes)
    {
        var now = clock.GetUtcNow();
        foreach (var old in _offers.Where(o => o.Value.Until <= now).Select(o => o.Key).ToList())
            _offers.TryRemove(old, out _);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _offers[token] = (name, bytes, now + Lifetime);
        return token;
    }

    /// <summary>El PDF del token; null si no existe o venció.</summary>
    public (string Name, byte[] Bytes)? Find(string token)
        => _offers.TryGetValue(token ?? "", out var offer) && offer.Until > clock.GetUtcNow() ? (offer.Name, offer.Bytes) : null;
}
