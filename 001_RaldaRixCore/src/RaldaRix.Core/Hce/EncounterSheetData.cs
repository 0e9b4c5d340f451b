using RaldaRix.Core.Documents;

namespace RaldaRix.Core.Hce;

/// <summary>
/// Everything the PATIENT ENCOUNTER SHEET PDF needs — the consultation itself, set against
/// its context so the printed sheet is complete and timestamped without pulling more data at print time.
/// The sheet is for a professional and a patient, not an EHR.
/// </summary>
public sealed record EncounterSheetData
{
	public required ClinicSettings Clinic { get; init; }
	public required PatientRecord Patient { get; init; }
	public PatientBackground? Background { get; init; }
	public required Encounter Encounter { get; init; }

	public PdfDesign? Design { get; init; }

	/// <summary>Who pressed print, for the footer note. Null when unknown.</summary>
	public string? PrintedBy { get; init; }
	/// <summary>
	/// Required, unlike PrintedBy, so every printed sheet carries its timestamp. The record leaves
	/// the DateTime kind to the caller.
	/// </summary>
	public required DateTime PrintedAt { get; init; }
}
