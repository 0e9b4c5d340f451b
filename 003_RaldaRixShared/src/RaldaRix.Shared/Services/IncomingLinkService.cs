using System.Threading;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Un solo servicio: lo entregan la cola de activación (plataforma,
/// <c>ActivationRouter</c>) o la cara web (la caja), sin singleton de la plataforma.
/// La caja: cualquier hilo → cualquier hilo; el suscriptor habla <i>siempre</i> desde
/// el subproceso de la UI.
/// </summary>
public sealed class IncomingLinkService : IIncomingLinkService
{
    // Una caja en memoria, y el evento se dispara <i>fuera</i> del gate.
    private readonly Lock _gate = new();
    private string? _pending;

    public event Action? Received;
    public bool HasPending { get { lock (_gate) { return _pending is not null; } } }

    public bool Deliver(string raw)
    {
        if (!IncomingLink.LooksLikeOurs(raw))
        { return false; }
        lock (_gate) { _pending = raw.Trim(); }
        Received?.Invoke(); // un punto: el suscriptor se pinta solo (créditos)
        return true;
    }

    public string? TakePending()
    {
        lock (_gate)
        {
            var p = _pending;
            _pending = null;
            return p;
        }
    }
}
