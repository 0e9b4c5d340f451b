using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaldaRix.Core.Telehealth;

public sealed record VideoConsentEvidence
{
    /// <summary>Server reference for the accepted agreement.</summary>
    public required string Id { get; init; }
    /// <summary>The cita it belongs to.</summary>
    public string? AppointmentId { get; init; }
    /// <summary><see cref="ConsentOffer.Version"/> as sent; the text in <see cref="Text"/>.</summary>
    public required string TextVersion { get; init; }
    /// <summary>Our own SHA-256 of <see cref="Text"/>, for the certificate.</summary>
    public required string TextSha256 { get; init; }
    public required string Text { get; init; }
    public required string PatientName { get; init; }
    public required string DocumentType { get; init; }
    public required string DocumentNumber { get; init; }
    public bool Teleconsultation { get; init; }
    public bool PersonalData { get; init; }
    public bool Documents { get; init; }
    public bool Reminders { get; init; }
    /// <summary>Patient's local date/time of the tap, as their device reported it. Display only.</summary>
    public string? PatientClock { get; init; }
    /// <summary>Our clock — the one that counts if the two ever disagree.</summary>
    public DateTimeOffset ReceivedAtUtc { get; init; }
    /// <summary>How it was given; kept so the PDF certificate can say where the signature came from.</summary>
    public string Channel { get; init; } = "Página de videollamada de RaldaRix";

    /// <summary>
    /// "ACEPTO" plus the numbers of the ticked boxes, in numbered order, followed by the patient's name
    /// and document. Recomputed from the stored ticks, not stored itself.
    /// </summary>
    public string ReplyLine()
    {
        // Box numbers come from array position, not from the property names: Teleconsultation is 1
        // and Reminders is 4. With everything but Reminders ticked, this gives "1 2 3". OfType
        // drops the nulls left by unticked boxes.
        var ticked = string.Join(' ', new[] { Teleconsultation, PersonalData, Documents, Reminders }
            .Select((b, i) => b ? (i + 1).ToString(CultureInfo.InvariantCulture) : null)
            .OfType<string>());
        return $"ACEPTO en la página de la videollamada · casillas {ticked} · {PatientName} · {DocumentType} {DocumentNumber}";
    }
}

public static partial class ConsentAcceptance
{
    /// <summary>
    /// The wire form is our own small object; no reason to accept megabytes of it.
    /// </summary>
    public const int MaxJsonLength = 4096;

    /// <summary>
    /// Applied after spaces are collapsed, inclusive at both ends (3 to 120).
    /// </summary>
    public const int MaxNameLength = 120;

    /// <summary>
    /// What the signing page sends back the instant the patient marks the boxes: the four tick states,
    /// name and document. Fields are optional so an incomplete page comes out as a readable refusal
    /// rather than a parse failure. Property names follow the page's JS names (<c>docType</c>).
    /// </summary>
    private sealed record Wire(
        [property: System.Text.Json.Serialization.JsonPropertyName("t")] string? Type,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] string? Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string? Sha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("items")] bool[]? Items,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("docType")] string? DocType,
        [property: System.Text.Json.Serialization.JsonPropertyName("docNumber")] string? DocNumber,
        [property: System.Text.Json.Serialization.JsonPropertyName("at")] string? At);

    /// <summary>
    /// Parses and validates what the signing page sent. <paramref name="error"/> is a Spanish sentence
    /// for whoever is running the session (shown, not interpreted) — and null means the evidence came
    /// back.
    /// </summary>
    public static VideoConsentEvidence? Parse(string json, ConsentOffer sent, DateTimeOffset receivedUtc,
                                              string? appointmentId, out string? error)
    {
        error = null;
        // Length is counted in UTF-16 characters, and the check runs before any parsing.
        if (string.IsNullOrEmpty(json) || json.Length > MaxJsonLength)
            { error = "Respuesta vacía o demasiado larga."; return null; }

        Wire? w;
        try { w = JsonSerializer.Deserialize<Wire>(json); }
        catch (JsonException) { error = "Respuesta ilegible."; return null; }
        // A literal JSON null deserializes to null rather than throwing. The type check is
        // case-sensitive.
        if (w is null || w.Type != "consent-accept") { error = "No es una aceptación."; return null; }

        // The page echoes what it was shown; comparing against what we KEPT is what ties the signature
        // to the exact words rather than to whatever version last loaded in that tab.
        if (w.Version != sent.Version) { error = "La versión del texto no coincide."; return null; }
        if (!string.Equals(w.Sha256, sent.Sha256, StringComparison.OrdinalIgnoreCase))
            { error = "El texto aceptado no es el que se envió."; return null; }

        var items = w.Items;
        // Exactly four entries, in the same order as the ReplyLine numbering. Extra or missing
        // entries are rejected, not padded.
        if (items is null || items.Length != 4) { error = "Faltan las casillas."; return null; }
        // Only boxes 1 and 2 are mandatory. That is why the evidence below sets Teleconsultation
        // and PersonalData to true instead of copying them.
        if (!items[0] || !items[1])
            { error = "El paciente no marcó las dos casillas necesarias."; return null; }

        var name = NormalizeName(w.Name);
        if (name is null) { error = "Nombre no válido."; return null; }

        // Shape checks only. A DNI that looks right passes here — this is a guard against typos and
        // wrong bytes, not an identity system.
        var (dt, dn) = ((w.DocType ?? "").Trim().ToUpperInvariant(), (w.DocNumber ?? "").Trim().ToUpperInvariant());
        // The type must be exactly DNI, CE or PAS. A missing docType becomes "" and fails here.
        if (!IsValidDocument(dt, dn)) { error = "Documento no válido."; return null; }

        // The Id is 8 random bytes, which gives 16 lowercase hex characters. The hash is
        // lowercased because the comparison above ignores case. A PatientClock longer than 40
        // characters is dropped entirely, not truncated.
        return new VideoConsentEvidence
        {
            Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            AppointmentId = appointmentId,
            TextVersion = sent.Version,
            TextSha256 = sent.Sha256.ToLowerInvariant(),
            Text = sent.Text,
            PatientName = name, DocumentType = dt, DocumentNumber = dn,
            Teleconsultation = true, PersonalData = true,
            Documents = items[2], Reminders = items[3],
            PatientClock = w.At is { Length: <= 40 } a ? a : null,
            ReceivedAtUtc = receivedUtc,
        };
    }

    /// <summary>Shape checks only — real issuance rules differ per document.</summary>
    public static bool IsValidDocument(string type, string number) => type switch
    {
        "DNI" => DniRx().IsMatch(number),
        // CE/Pasaporte: letters and digits together, bounded; a CE is never shorter than 9.
        "CE" or "PAS" => AlnumRx().IsMatch(number) && number.Length >= (type == "CE" ? 9 : 6) && number.Length <= 12,
        _ => false,
    };

    /// <summary>
    /// One line, no invisible characters, between 3 and <see cref="MaxNameLength"/>. Letters (any
    /// language), spaces, hyphens, apostrophes and periods — Spanish names carry all three
    /// ("O'Ryan", a compound surname "de la Cruz").
    /// </summary>
    public static string? NormalizeName(string? name)
    {
        // Only spaces are collapsed. For example, "  Ana   Ruiz " becomes "Ana Ruiz". Tabs and
        // line breaks survive this step, and the regex then rejects them, which is what keeps the
        // name on one line.
        var collapsed = string.Join(' ', (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (collapsed.Length is < 3 or > MaxNameLength) return null;
        // The first character must be a letter. Combining marks and separators are allowed only
        // after it.
        return NameRx().IsMatch(collapsed) ? collapsed : null;
    }

    /// <summary>
    /// Exactly eight ASCII digits, with no letter.
    /// </summary>
    [GeneratedRegex("^[0-9]{8}$")] private static partial Regex DniRx();
    /// <summary>
    /// Uppercase only. Callers must trim and upper-case first, as Parse does, or lowercase input
    /// fails.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]+$")] private static partial Regex AlnumRx();
    // \p{L} covers accents and Ñ without enumerating them; the trailing class keeps the separators.
    [GeneratedRegex(@"^[\p{L}][\p{L}\p{M} '.\-]*$")] private static partial Regex NameRx();
}
