using RaldaRix.Core.Documents;

namespace RaldaRix.Core.Hce;

/// <summary>
/// Everything the ORDERS SHEET PDF needs — the consultation's orders, set against who issued them
/// and who they are addressed to, so the printed page is a complete, timestamped clinical document
/// without pulling more data at print time.
/// </summary>
public sealed record OrdersSheetData
{
    public required ClinicSettings Clinic { get; init; }
    public required PatientRecord Patient { get; init; }
    public required Encounter Encounter { get; init; }
    /// <summary>
    /// Required here, unlike on the encounter sheet, because the orders must name who issued them.
    /// </summary>
    public required Prescriber Professional { get; init; }

    /// <summary>
    /// Place line for the signature block ("Τόπος/Πόλη"). Null omits the line.
    /// </summary>
    public string? Place { get; init; }

    public PdfDesign? Design { get; init; }

    /// <summary>Who pressed print, for the footer note. Null when unknown.</summary>
    public string? PrintedBy { get; init; }
    /// <summary>
    /// Required so printed orders always carry a timestamp, even when PrintedBy is null.
    /// </summary>
    public required DateTime PrintedAt { get; init; }
}
