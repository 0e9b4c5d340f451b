namespace RaldaRix.Shared.Services;

/// <summary>
/// Un evento del historial del equipo: qué se emitió, cuándo, su código de verificación y dónde quedó.
/// Se guarda como una línea JSON en <c>actividad-AAAA.jsonl</c>.
/// </summary>
public sealed record ActivityEntry(DateTime At, string Kind, string Title, string? VerificationId,
    string? SavedPath, bool Ok, string? Detail)
{
    public HistoryDocKind? Doc { get; init; }
    public bool? Signed { get; init; }
    public string? PatientDoc { get; init; }
    public string? Design { get; init; }
    public string? Codes { get; init; }
}

/// <summary>Un paso de la guía de práctica.</summary>
public sealed record PracticeStep(int Number, string Title, string Help);

/// <summary>La descarga de la biblioteca que corre: páginas hechas de cuántas.</summary>
public sealed record LibraryJob(string OfferId, string Name, int Done, int Total);

/// <summary>Lo que dijo la última descarga de la biblioteca al terminar.</summary>
public sealed record LibraryNotice(string Message, bool Ok);

/// <summary>Una fuente que se puede bajar a la biblioteca de Doki.</summary>
public sealed record LibraryOffer(string Id, string Name, string About, string Takes);

/// <summary>Un archivo de la teleconsulta, recibido o enviado.</summary>
public sealed record TeleconsultFile(string Name, string Mime, long Bytes, DateTimeOffset AtUtc, string File);
