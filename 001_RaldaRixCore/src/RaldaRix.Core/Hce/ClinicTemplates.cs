namespace RaldaRix.Core.Hce;

/// <summary>
/// Шаблон дневника приёма клиники.
/// </summary>
public sealed record ClinicTemplate(string Id, string Name, string Field, string Text, string? Service = null)
{
    /// <summary>Раздел шаблона: объективный осмотр.</summary>
    public const string FieldExam = "exam";
    /// <summary>Раздел шаблона: план.</summary>
    public const string FieldPlan = "plan";
    /// <summary>Раздел шаблона: лечение.</summary>
    public const string FieldTreatment = "treatment";
    /// <summary>Раздел шаблона: анамнез.</summary>
    public const string FieldHistory = "history";
}
