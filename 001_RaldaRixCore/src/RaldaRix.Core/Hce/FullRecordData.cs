using System.Collections.Generic;
using RaldaRix.Core.Documents;

namespace RaldaRix.Core.Hce;

/// <summary>
/// Everything the PATIENT'S FULL RECORD PDF needs — the patient, their standing background, the whole
/// history (every consultation) and the vault index. Files themselves are NOT carried:
/// the PDF lists what the vault holds so the reader knows what is on file.
/// </summary>
public sealed record FullRecordData
{
	public required ClinicSettings Clinic { get; init; }
	public required PatientRecord Patient { get; init; }
	public PatientBackground? Background { get; init; }

	/// <summary>
	/// Defaults to a shared empty array, so a record built without history lists no consultations
	/// instead of holding null.
	/// </summary>
	public IReadOnlyList<Encounter> Encounters { get; init; } = Array.Empty<Encounter>();

	/// <summary>
	/// The vault index gets the same empty default.
	/// </summary>
	public IReadOnlyList<PatientDocument> Documents { get; init; } = Array.Empty<PatientDocument>();

	public PdfDesign? Design { get; init; }

	/// <summary>Who pressed print, for the footer note. Null when unknown.</summary>
	public string? PrintedBy { get; init; }
	public required DateTime PrintedAt { get; init; }
}
