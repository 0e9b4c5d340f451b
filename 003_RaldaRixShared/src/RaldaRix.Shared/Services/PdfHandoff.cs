using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace RaldaRix.Shared.Services;

/// <summary>
/// En el navegador, el PDF emitido no se guarda en disco: queda aquí un rato y el navegador lo baja
/// por <c>pdf/{token}</c>. Cada token sirve una sola vez y vence a los pocos minutos.
/// </summary>
public sealed class PdfHandoff(TimeProvider clock)
{
    /// <summary>Cuánto espera un PDF a que el navegador lo pida.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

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

    /// <summary>El PDF del token, que deja de estar; null si no existe o venció.</summary>
    public (string Name, byte[] Bytes)? Take(string token)
        => _offers.TryRemove(token ?? "", out var offer) && offer.Until > clock.GetUtcNow() ? (offer.Name, offer.Bytes) : null;
}
