namespace RaldaRix.Core.Telehealth;

public static partial class PlanLimits
{
    /// <summary>La cuota de un plan con lo ya usado hoy y este mes (hora de Lima). Un plan sin
    /// tope diario pero con uso justo muestra ese uso justo como límite del día.</summary>
    public static QuotaStatus Status(TelehealthPlan plan, int usedToday, int usedThisMonth) =>
        new(plan.Id, plan.Name, usedToday, plan.DailyCeiling)
        {
            UsedThisMonth = usedThisMonth,
            MonthLimit = plan.VideoCallsPerMonth,
            FairUse = plan.VideoCallsPerDay is null && plan.FairUsePerDay is not null,
            MaxCallMinutes = plan.MaxCallMinutes,
        };
}
