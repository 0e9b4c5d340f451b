namespace RaldaRix.Core.Billing;

/// <summary>
/// Qué titulares tienen licencia vigente para un plan de pago. La vigencia no se comprueba sólo al
/// registrarse: en cada consulta, en cuanto se cumple o la licencia está revocada, el plan deja de estar
/// vigente y el puesto se libera.
///
/// Cada licencia cubre un cupo de equipos. Un equipo que no se ve en <see cref="StaleDays"/> días cede su
/// puesto al siguiente que se registre con la misma licencia.
/// </summary>
public sealed class LicensedSubjects
{
    private readonly Dictionary<string, Entry> _bySubject = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// Días sin verse para dar por cerrada la conexión de un equipo, y así abrir un puesto en su cupo.
    public const int StaleDays = 7;

    /// Registra la licencia para la titularidad. Devuelve false si su cupo ya está ocupado por otros
    /// titulares vistos dentro de <see cref="StaleDays"/>.
    public bool Register(License license, string subject, DateOnly today)
    {
        var seats = Math.Max(1, Math.Max(license.Seats, license.Devices.Count));
        lock (_gate)
        {
            if (!(_bySubject.TryGetValue(subject, out var existing) && existing.Reference == license.Reference))
            {
                var others = _bySubject.Where(kv => kv.Key != subject && kv.Value.Reference == license.Reference).ToList();
                if (others.Count >= seats)
                {
                    var victim = others.Where(kv => kv.Value.Seen.AddDays(StaleDays) < today)
                        .OrderBy(kv => kv.Value.Seen).Select(kv => kv.Key).FirstOrDefault();
                    if (victim is null) return false;
                    _bySubject.Remove(victim);
                }
            }
            _bySubject[subject] = new Entry(license.PlanId, license.Until, license.Reference, today);
            return true;
        }
    }

    /// El plan vigente de la titularidad, o null si no hay, se cumplió la vigencia o la licencia está
    /// revocada. En esos dos últimos casos la titularidad se quita y puede volver a licenciarse.
    public string? PlanIdFor(string subject, DateOnly today, Func<string, bool>? isRevoked = null)
    {
        lock (_gate)
        {
            if (!_bySubject.TryGetValue(subject, out var entry)) return null;
            if (today <= entry.Until && !(isRevoked?.Invoke(entry.Reference) ?? false)) return entry.PlanId;
            _bySubject.Remove(subject);   // venció o se revocó: el cupo se libera
            return null;
        }
    }

    private sealed record Entry(string PlanId, DateOnly Until, string Reference, DateOnly Seen);
}
