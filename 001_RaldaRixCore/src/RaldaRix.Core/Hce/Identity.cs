using System;
using System.Collections.Generic;
namespace RaldaRix.Core.Hce;
/// <summary>
/// The access model. One staff member can be several things at once — a doctor who also
/// administers, a nurse who also admits — so roles are flags rather than a single choice. What
/// one person may do is the union of what each role allows.
/// </summary>
public sealed record ClinicUser
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public ClinicRole Roles { get; init; }
    public bool Active { get; init; } = true;
    public bool HasPin { get; init; }
    public string? ProfessionId { get; init; }
    public string? CollegeNumber { get; init; }
    public string? Rne { get; init; }
    public string? Specialty { get; init; }
    public DateTime CreatedAt { get; init; }
}
/// <summary>Who an operation is attributed to, for the audit log and for signatures.</summary>
public sealed record ClinicActor(string UserId, string DisplayName, ClinicRole Roles)
{
    // Operations performed before anyone signed in (creating the admin) are attributed to setup.
    public static readonly ClinicActor Setup = new("setup", "Configuración inicial", ClinicRole.Administrador);
    public static ClinicActor Of(ClinicUser u) => new(u.Id, u.DisplayName, u.Roles);
}
public static class ClinicPermissions
{
    public static bool Can(ClinicRole roles, ClinicAction action)
    {
        // With no role, even ViewQueue is denied, although it is open to any role at all.
        if (roles == ClinicRole.None) return false;
        var admin = roles.HasFlag(ClinicRole.Administrador);
        var doctor = roles.HasFlag(ClinicRole.Medico);
        var nurse = roles.HasFlag(ClinicRole.Enfermeria);
        return action switch
        {
            // The queue is shared: everyone sees who is waiting.
            ClinicAction.ViewQueue => true,
            ClinicAction.RegisterPatient or ClinicAction.EditPatient or ClinicAction.OpenEncounter => true,
            ClinicAction.ViewClinicalRecord or ClinicAction.AttachDocument => doctor || nurse || admin,
            ClinicAction.RecordTriage => doctor || nurse,
            ClinicAction.WriteEncounter or ClinicAction.CloseEncounter or ClinicAction.AddAddendum => doctor,
            ClinicAction.AnnulEncounter => doctor || admin,
            ClinicAction.ManageUsers or ClinicAction.ManageSettings or ClinicAction.ViewAccessLog or ClinicAction.Backup => admin,
            _ => false,
        };
    }
    public static string RoleLabel(ClinicRole roles)
    {
        var parts = new System.Collections.Generic.List<string>(4);
        if (roles.HasFlag(ClinicRole.Administrador)) parts.Add("Administración");
        if (roles.HasFlag(ClinicRole.Medico)) parts.Add("Profesional de salud");
        if (roles.HasFlag(ClinicRole.Enfermeria)) parts.Add("Enfermería");
        if (roles.HasFlag(ClinicRole.Admision)) parts.Add("Admisión");
        // Labels always follow this fixed order. For Administrador plus Medico the result is
        // "Administración · Profesional de salud".
        return parts.Count == 0 ? "Sin perfil" : string.Join(" · ", parts);
    }
}
/// <summary>What can go wrong while using the record, carrying why in Spanish.</summary>
public sealed class ClinicException : Exception
{
    /// <summary>
    /// When no error is given, Invalid is used.
    /// </summary>
    public ClinicException(string message, ClinicError error = ClinicError.Invalid) : base(message)
        => Error = error;
    public ClinicError Error { get; }
}
/// <summary>The clinic's own details and workstation preferences.</summary>
public sealed record ClinicSettings
{
    public string Name { get; init; } = "";
    public string Ruc { get; init; } = "";
    public string Renipress { get; init; } = "";
    public string Address { get; init; } = "";
    public string City { get; init; } = "";
    public string Phone { get; init; } = "";
    public IReadOnlyList<string> Services { get; init; } = ["Medicina general"];
    // Automatic lock when nobody has touched the workstation, in minutes.
    public int LockMinutes { get; init; } = 15;
    // When the last backup was made.
    public DateTime? LastBackupAt { get; init; }
}
