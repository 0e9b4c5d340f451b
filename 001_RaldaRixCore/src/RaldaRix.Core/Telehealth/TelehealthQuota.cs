using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldaRix.Core.Telehealth;

/// <summary>Estado del plan de un paciente frente a su cuota.</summary>
public sealed record QuotaStatus(
    string PlanId,
    string PlanName,
    int Used,
    int? Limit)
{
    public int UsedThisMonth { get; init; }

    public int? MonthLimit { get; init; }

    /// <summary>
    /// FairUse only changes the text of Line. Remaining and Exhausted still apply the daily Limit.
    /// </summary>
    public bool FairUse { get; init; }

    public int? MaxCallMinutes { get; init; }

    /// <summary>Sin límite diario ni mensual.</summary>
    public bool Unlimited => Limit is null && MonthLimit is null;

    /// <summary>Lo que queda: el menor de lo que resta del día y del mes.
    /// Null si el plan no tiene ningún límite.</summary>
    public int? Remaining => Limit is null && MonthLimit is null
        ? null
        : Math.Max(0, Math.Min(
            Limit is { } daily ? daily - Used : int.MaxValue,
            MonthLimit is { } month ? month - UsedThisMonth : int.MaxValue));

    /// <summary>Agotado si se alcanza cualquiera de los dos límites.</summary>
    public bool Exhausted => Limit is { } l && Used >= l
        || MonthLimit is { } m && UsedThisMonth >= m;

    /// <summary>Texto de la cuota para mostrar: mensual, diaria o de uso justo.</summary>
    public string Line
    {
        get
        {
            // Only exactly 1 takes the singular, so 0 reads as plural.
            static string Calls(int n) => n == 1 ? "videollamada" : "videollamadas";
            // The monthly line wins when there is a monthly limit and the daily limit is absent or
            // only fair use. With UsedThisMonth 3 and MonthLimit 10 this shows "3 de 10".
            if (MonthLimit is { } m && (Limit is null || FairUse))
                return $"Este mes: {UsedThisMonth} de {m} {Calls(m)} · {PlanName}";
            // A hard daily limit with no monthly limit shows the day's count against that limit.
            // With both limits present and FairUse false, the monthly branch above is skipped and
            // this one runs.
            if (Limit is { } l && !FairUse)
                return $"Hoy: {Used} de {l} {Calls(l)} · {PlanName}";
            // This branch runs when there is no monthly limit and the daily limit is absent or
            // fair use. A fair-use daily value appears only as a note.
            return $"Hoy: {Used} {Calls(Used)} · {PlanName} " +
                   $"(sin límite{(Limit is { } u ? $", uso justo de {u} al día" : "")})";
        }
    }
}

/// <summary>
/// Qué plan tiene cada paciente: el asignado a su <c>sub</c> en <c>Assignments</c>
/// si lo hay; si no, el plan por defecto configurado o el del catálogo.
/// </summary>
public sealed class ConfiguredPlanResolver : IPlanResolver
{
    private readonly string? _defaultPlanId;
    private readonly IReadOnlyDictionary<string, string>? _assignments; // sub → planId

    public ConfiguredPlanResolver(
        PlanCatalog catalog,
        string? defaultPlanId = null,
        IReadOnlyDictionary<string, string>? assignments = null)
    {
        Catalog = catalog;
        _defaultPlanId = defaultPlanId;
        _assignments = assignments;
    }

    public PlanCatalog Catalog { get; }

    public TelehealthPlan PlanFor(string subject)
    {
        TelehealthPlan? plan = _assignments is not null
            && _assignments.TryGetValue(subject, out var id)
            ? Catalog.Find(id)
            : null;

        // If the assigned id or the configured default is not found, resolution falls through to
        // the catalog's default.
        return plan ?? Catalog.Find(_defaultPlanId) ?? Catalog.Default;
    }
}

/// <summary>Cálculos de cuota — puros, sin estado, testeables.</summary>
public static partial class PlanLimits
{
    /// <summary>¿Puede ese paciente iniciar una llamada ahora mismo?</summary>
    public static bool CanStart(TelehealthPlan plan, int usedToday, int usedThisMonth = 0) =>
        (plan.DailyCeiling is { } l && usedToday >= l) ||
        (plan.VideoCallsPerMonth is { } m && usedThisMonth >= m)
            ? false : true;

    /// <summary>
    /// El día en que se cuenta la cuota: el corte es la medianoche de Lima (UTC−5)
    /// y no la del servidor.
    /// </summary>
    public static DateOnly PeruDay(DateTimeOffset utc) =>
        DateOnly.FromDateTime(utc.ToOffset(TimeSpan.FromHours(-5)).DateTime);

    /// <summary>El mes en que se cuenta la cuota, según la hora de Lima.</summary>
    public static (int Year, int Month) PeruMonth(DateTimeOffset utc)
    {
        // Because the month comes from the Lima day, 03:00 UTC on the first of a month still
        // counts toward the previous month.
        var day = PeruDay(utc);
        return (day.Year, day.Month);
    }
}

/// <summary>
/// Cuota en memoria por paciente. Implementació mínima per a una sola instància.
/// </summary>
public sealed class MemoryCallQuota(IPlanResolver plans, TimeProvider clock) : ICallQuota
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Counter> _used = new(StringComparer.Ordinal);

    public QuotaStatus Status(string subject)
    {
        TelehealthPlan plan = plans.PlanFor(subject);
        lock (_gate)
        {
            var (used, thisMonth) = UsedLocked(subject);
            return PlanLimits.Status(plan, used, thisMonth);
        }
    }

    /// <summary>
    /// Comprova si el pacient pot iniciar una llamada amb el seu pla i, si pot,
    /// la compta al dia i al mes.
    /// </summary>
    public bool TryStartCall(string subject, out QuotaStatus status)
    {
        // The plan is resolved before taking the lock. Only the read, check and write of the
        // counter need to be atomic.
        TelehealthPlan plan = plans.PlanFor(subject);
        lock (_gate)
        {
            var (used, thisMonth) = UsedLocked(subject);
            if (!PlanLimits.CanStart(plan, used, thisMonth))
            {
                status = PlanLimits.Status(plan, used, thisMonth);
                return false;
            }
            // The check and the increment happen under one lock, so two concurrent starts cannot
            // both pass on the last free call. The counter is rewritten with today's day and
            // month, so stale values are replaced.
            DateTimeOffset now = clock.GetUtcNow();
            var w = _used[subject] = new Counter(
                PlanLimits.PeruDay(now), used + 1,
                PlanLimits.PeruMonth(now), thisMonth + 1);
            status = PlanLimits.Status(plan, w.DayCount, w.MonthCount);
            return true;
        }
    }

    // El comptador, circumscrit al dia i al mes de Lima.
    private sealed record Counter(
        DateOnly Day, int DayCount, (int Year, int Month) Month, int MonthCount);

    private (int, int) UsedLocked(string subject)
    {
        DateTimeOffset now = clock.GetUtcNow();
        DateOnly today = PlanLimits.PeruDay(now);
        (int Year, int Month) thisMonth = PlanLimits.PeruMonth(now);

        // Poda: en passar dels 50.000 subjectes es purguen els comptadors d'altres mesos.
        if (_used.Count > 50_000)
        {
            // The keys are copied to a list first, because the dictionary cannot be modified while
            // it is being enumerated. If every entry belongs to this month, nothing is removed and
            // this scan repeats on every call.
            foreach (var k in _used
                .Where(kv => kv.Value.Month != thisMonth) // Comptador del mes passat.
                .Select(kv => kv.Key)
                .ToList())
                _used.Remove(k);
        }

        // A counter from another month counts as zero for both the day and the month.
        if (!_used.TryGetValue(subject, out Counter? w) || w.Month != thisMonth)
            return (0, 0);
        // In the same month but on a new day, the daily count restarts while the monthly count
        // carries over.
        return (w.Day == today ? w.DayCount : 0, w.MonthCount);
    }
}
