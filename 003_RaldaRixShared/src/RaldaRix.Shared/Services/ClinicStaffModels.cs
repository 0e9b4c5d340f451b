/*
 * Wraps a single PlanService in an immutable record with value-based equality.
 */
namespace RaldaRix.Shared.Services;

public sealed record ClinicPcPlan(PlanService Plans);
