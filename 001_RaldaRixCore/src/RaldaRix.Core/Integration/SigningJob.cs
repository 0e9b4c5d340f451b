/*
 * Immutable, init-only records describe a signing job and the establishment, prescriber, patient
 * and prescription-item data it can carry, with empty-string or empty-object defaults for required
 * fields and nulls for optional ones.
 */
using System;
using System.Collections.Generic;

namespace RaldaRix.Core.Integration;

public sealed record SigningJob
{
    public int Version { get; init; } = 0;
    public string JobId { get; init; } = "";
    /// <summary>
    /// With no initializer, an unset expiry is default(DateTimeOffset), the minimum value at offset
    /// zero.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }
    public JobRequester? Requester { get; init; }
    /// <summary>
    /// Starts as a new empty instance, so it is never null when omitted, unlike the nullable
    /// Requester and Result.
    /// </summary>
    public JobEstablishment Establishment { get; init; } = new();
    public JobPrescriber Prescriber { get; init; } = new();
    /// <summary>
    /// Only the reference is init-only; items can still be added or removed, and record equality
    /// compares the list reference, not its contents.
    /// </summary>
    public List<JobDocument> Documents { get; init; } = new();
    public JobResultTarget? Result { get; init; }
    public string JobToken { get; init; } = "";
}

public sealed record JobRequester
{
    public string? System { get; init; }
    public string? User { get; init; }
}

public sealed record JobEstablishment
{
    public string Name { get; init; } = "";
    public string? Ruc { get; init; }
    public string? Renipress { get; init; }
    public string? Address { get; init; }
    public string? Phone { get; init; }
}

public sealed record JobPrescriber
{
    public string FullName { get; init; } = "";
    public string Cmp { get; init; } = "";
    public string? Rne { get; init; }
    public string? Specialty { get; init; }
    public string? Profession { get; init; }
}

public sealed record JobPatient
{
    public string FullName { get; init; } = "";
    public string DocumentType { get; init; } = "";
    public string DocumentNumber { get; init; } = "";
    /// <summary>
    /// Nullable, so a missing age stays distinct from an age of 0.
    /// </summary>
    public int? AgeYears { get; init; }
    public string? Sex { get; init; }
    public string? ClinicalRecord { get; init; }
}

public sealed record JobPrescriptionItem
{
    public string? Dci { get; init; }
    public string? Concentration { get; init; }
    public string? PharmaceuticalForm { get; init; }
    public string? Quantity { get; init; }
    public string? Dose { get; init; }
    public string? Frequency { get; init; }
    public string? Duration { get; init; }
    public string? Route { get; init; }
    public string? Brand { get; init; }
}
