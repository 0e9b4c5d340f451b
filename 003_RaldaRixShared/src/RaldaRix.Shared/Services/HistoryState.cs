/*
 * Describes history items for display: each one pairs an activity entry with its record on disk,
 * and items are grouped by calendar day. HistoryItem.From converts an ActivityEntry into an item.
 * It works out the document kind and whether the item is signed, and takes the file name from the
 * saved path. HistoryDay holds a day's items under one header, and HistoryFile sizes a single file
 * for display.
 */
namespace RaldaRix.Shared.Services;

/// <summary>One ON-DISK file under a history entry (e.g. the signed card.pdf next to card.svg).</summary>
public sealed record HistoryFile(string Name, long Bytes, string Path)
{
    /// <summary>
    /// Whole megabytes get one optional decimal, kilobytes are whole and rounded down, and smaller
    /// sizes are shown in bytes. For example, 3670016 bytes gives "3.5 MB" and 1536 bytes gives "1
    /// KB".
    /// </summary>
    public string SizeLabel => Bytes >= 1024L * 1024
        ? $"{Bytes / (1024.0 * 1024):0.#} MB" : Bytes >= 1024L ? $"{Math.Max(1, Bytes / 1024)} KB" : $"{Bytes} B";
    public bool IsPdf => Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A history entry = an activity + its disk record.</summary>
public sealed record HistoryItem
{
    public required string Key { get; init; }               // stable key (verification id / file / index)
    public DateTime At { get; init; }
    public HistoryDocKind Kind { get; init; }
    public bool Signed { get; init; }
    public bool Ok { get; init; } = true;
    public string Title { get; init; } = "";
    public string? PatientDoc { get; init; }
    public string? VerificationId { get; init; }
    public string? SavedPath { get; init; }
    public string? FileName { get; init; }                  // the on-disk file for single-file entries
    public string? Design { get; init; }
    public string? Detail { get; init; }
    public long? Bytes { get; init; }
    public bool Annulled { get; init; }
    public string? Codes { get; init; }                     // diagnosis/medication codes — teleconsulta folder
    /// <summary>
    /// Otro, and any other value not listed here, is labelled "PDF firmado".
    /// </summary>
    public string KindLabel => Kind switch
    {
        HistoryDocKind.Receta => "Receta",
        HistoryDocKind.Descanso => "Descanso médico",
        HistoryDocKind.Teleconsulta => "Teleconsulta",
        HistoryDocKind.Consentimiento => "Consentimiento",
        HistoryDocKind.Odontograma => "Odontograma",
        _ => "PDF firmado",
    };
    /// <summary>
    /// Odontograma has no icon of its own, so it falls through to "file".
    /// </summary>
    public string Icon => Kind switch
    {
        HistoryDocKind.Receta => "rx",
        HistoryDocKind.Descanso => "bed",
        HistoryDocKind.Teleconsulta => "video",
        HistoryDocKind.Consentimiento => "check",
        _ => "file",
    };
    /// <summary>
    /// A teleconsulta whose saved path is not a .pdf is treated as a folder. Other kinds never
    /// count as folders.
    /// </summary>
    public bool IsFolder => Kind == HistoryDocKind.Teleconsulta && !string.IsNullOrEmpty(SavedPath)
        && !SavedPath!.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    public bool IsRecord => Kind is HistoryDocKind.Consentimiento or HistoryDocKind.Odontograma;

    /// <summary>Builds the item from the in-memory activity (adding the file name + shape).</summary>
    public static HistoryItem From(ActivityEntry e, string key)
    {
        // An explicit Doc value is used only if it is a defined enum member. Otherwise the kind
        // comes from the prefix of the Kind text, ignoring case. For example, "Receta sin firma"
        // gives Receta, and text with no known prefix gives Otro.
        HistoryDocKind kind = e.Doc is { } d && Enum.IsDefined(d) ? d
            : e.Kind.StartsWith("Receta", StringComparison.OrdinalIgnoreCase) ? HistoryDocKind.Receta
            : e.Kind.StartsWith("Descanso", StringComparison.OrdinalIgnoreCase) ? HistoryDocKind.Descanso
            : e.Kind.StartsWith("Teleconsulta", StringComparison.OrdinalIgnoreCase) ? HistoryDocKind.Teleconsulta
            : e.Kind.StartsWith("Consentimiento", StringComparison.OrdinalIgnoreCase) ? HistoryDocKind.Consentimiento
            : e.Kind.StartsWith("Odontograma", StringComparison.OrdinalIgnoreCase) ? HistoryDocKind.Odontograma
            : HistoryDocKind.Otro;
        // An explicit Signed value wins. Otherwise the item counts as signed only when Ok is true
        // and the Kind text lacks "sin firma".
        bool signed = e.Signed ?? (e.Ok && !e.Kind.Contains("sin firma", StringComparison.OrdinalIgnoreCase));
        // Bytes and Annulled are not set here, so they stay null and false.
        return new HistoryItem
        {
            Key = key, At = e.At, Kind = kind, Signed = signed, Ok = e.Ok, Title = e.Title,
            PatientDoc = e.PatientDoc, VerificationId = e.VerificationId, SavedPath = e.SavedPath,
            FileName = string.IsNullOrEmpty(e.SavedPath) ? null : Path.GetFileName(e.SavedPath),
            Design = e.Design, Detail = e.Detail, Codes = e.Codes,
        };
    }
}

/// <summary>All the history of one day.</summary>
public sealed record HistoryDay(
    DateOnly Day, string Label, string Summary, IReadOnlyList<HistoryItem> Items)
{
    /// <summary>
    /// With an empty summary the header is just the label, with no trailing separator.
    /// </summary>
    public string Header => Summary.Length == 0 ? Label : $"{Label} · {Summary}";
}
