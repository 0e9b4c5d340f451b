namespace RaldaRix.Core.Billing;

/// <summary>
/// El libro de clientes: una fila por titular, derivada de las licencias emitidas y de los
/// avisos de revocación, sin tabla propia.
///
/// El plazo y los equipos salen de la licencia vigente de ese titular; el nombre y la nota
/// de cobro, de la última emitida.
/// </summary>
public sealed record ClientRow(
    string? Holder, string PlanId, DateOnly Until, int DaysLeft, ClientState State,
    int Devices, int Codes, DateTimeOffset Since, string? LastPaymentNote);

/// <summary>
/// Each row stands for one holder group; its dates and devices come from the license chosen in
/// From, while the name and payment note come from the most recently issued one.
/// </summary>
public sealed record ClientOverview(IReadOnlyList<ClientRow> Clients)
{
    /// <summary>
    /// Inclusive threshold: 15 days left is still ExpiresSoon, and 16 is Active.
    /// </summary>
    public const int SoonDays = 15;

    /// <summary>
    /// Agrupa las licencias por titular. Cada cliente cuenta por la licencia sin revocar que
    /// más lejos vence (si todas están revocadas, por la que más lejos vence de todas).
    /// </summary>
    public static ClientOverview From(
        IEnumerable<IssuedLicense> issued, Func<string, bool> isRevoked, DateOnly today)
    {
        var rows = new List<ClientRow>();

        // Entries without a license are dropped. Grouping uses the uppercased shown name, so "ana
        // ruiz" and "ANA  RUIZ" land in the same row.
        foreach (var group in issued.Where(i => i.License is not null)
                                    .GroupBy(i => Key(i.License!.Holder), StringComparer.Ordinal))
        {
            // El titular más reciente, y no el de la licencia vigente: tras una corrección de
            // nombre se muestra el último.
            IssuedLicense latest = group.OrderByDescending(i => i.License!.IssuedAt).First();
            // Sorted newest first, so the last element is the oldest license: that gives Since,
            // and Count gives Codes, revoked ones included.
            var by = group.OrderByDescending(i => i.License!.IssuedAt).ToList();

            // La vigente solo cuenta si no está revocada.
            List<IssuedLicense> surviving = by.Where(i => !isRevoked(i.License!.Reference)).ToList();
            License L = (surviving.Count > 0 ? surviving : by)
                .OrderByDescending(i => i.License!.Until).ThenByDescending(i => i.License!.IssuedAt)
                .First().License!;

            // Revoked wins only when every license of the holder is revoked; otherwise the state
            // comes from the surviving license with the latest Until.
            ClientState st = surviving.Count == 0 ? ClientState.Revoked
                : L.IsExpired(today) ? ClientState.Expired
                : L.DaysLeft(today) <= SoonDays ? ClientState.ExpiresSoon
                : ClientState.Active;
            // Expired and revoked rows report 0 days left rather than a negative count.
            int left = st is ClientState.Active or ClientState.ExpiresSoon ? L.DaysLeft(today) : 0;

            rows.Add(new ClientRow(Shown(latest.License!.Holder), L.PlanId, L.Until, left, st,
                L.Devices.Count, by.Count, by[by.Count - 1].License!.IssuedAt,
                string.IsNullOrWhiteSpace(latest.PaymentNote) ? null : latest.PaymentNote.Trim()));
        }

        // Los que hay que mirar primero van arriba; los demás, por plazo y por nombre.
        IReadOnlyList<ClientRow> ordered = [.. rows.OrderBy(r => r.State switch
        {
            ClientState.ExpiresSoon => 0, ClientState.Active => 1,
            ClientState.Expired => 2, _ => 3
        }).ThenBy(r => r.State is ClientState.Expired or ClientState.Revoked ? -r.Until.DayNumber : r.Until.DayNumber)
          .ThenBy(r => r.Holder, StringComparer.CurrentCultureIgnoreCase)];
        return new ClientOverview(ordered);
    }

    /// <summary>Sin nombre queda «(sin nombre)», que en una lista no se confunde con un cliente.</summary>
    private static string Shown(string? holder)
    {
        // Splitting on null collapses any whitespace run, so "  Ana   Ruiz " is shown as "Ana
        // Ruiz".
        string p = string.Join(' ', (holder ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return p.Length > 0 ? p : "(sin nombre)";
    }

    /// <summary>Clave de agrupación: el nombre mostrado, en mayúsculas.</summary>
    private static string Key(string? holder) => Shown(holder).ToUpperInvariant();

    /// <summary>Los vigentes (cuentan): al día y a punto de vencer.</summary>
    public int Valid         => Clients.Count(c => c.State is ClientState.Active or ClientState.ExpiresSoon);
    public int ExpiringSoon  => Clients.Count(c => c.State == ClientState.ExpiresSoon);
    public int Expired       => Clients.Count(c => c.State == ClientState.Expired);
    public int Revoked       => Clients.Count(c => c.State == ClientState.Revoked);
    /// <summary>Equipos contratados entre los vigentes.</summary>
    public int Devices       => Clients.Where(c => c.State is ClientState.Active or ClientState.ExpiresSoon).Sum(c => c.Devices);

    /// <summary>Los vigentes, por plan: para el reparto de la pantalla.</summary>
    public IReadOnlyList<(string PlanId, int Count)> ByPlan =>
        [.. BillingPlans.All
            .Select(p => (p.Id, Count: Clients.Count(c => c.PlanId == p.Id && c.State is ClientState.Active or ClientState.ExpiresSoon)))
            .Where(x => x.Count > 0)];

    public static ClientOverview Empty { get; } = new(Array.Empty<ClientRow>());
}
