/*
 * Carries the clinic services, clock and data folder that LanServer.Build registers and uses as
 * its content root.
 */
using System;
using RaldaRix.Shared.Services;

namespace RaldaRix.Lan;

public sealed class LanServerContext
{
    public required IPlatformHost AppHost { get; init; }
    public required ClinicRecord Record { get; init; }
    public required ProfileStore Profile { get; init; }
    public required ClinicalAssist Assist { get; init; }
    /// <summary>
    /// Plans may be null, and then no plan service is registered.
    /// </summary>
    public PlanService? Plans { get; init; }
    public required TimeProvider Clock { get; init; }
    public required string Folder { get; init; }
}
