/*
 * Turns a signing job's JSON text into a SigningJob and checks it against business rules,
 * gathering every rule failure as a user-facing message instead of stopping at the first. Parse
 * rejects empty, oversized or malformed input with a single message, then passes the deserialized
 * job to Validate. Validate walks the job-level fields, the authorship data and each document by
 * its type, sharing the patient and diagnosis checks through helpers. ResolveSameOrigin stands
 * apart: it turns a path or address from the job into a Uri and throws unless
 * SigningLink.SameOrigin accepts it against the given origin.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaldaRix.Core.Integration;

/// <summary>Lee y valida el trabajo de firma (JSON del contrato integrador).</summary>
public static partial class SigningJobParser
{
    /// <summary>
    /// The limit is 1 MiB measured in UTF-8 bytes, not characters, so 600,000 two-byte characters
    /// (1,200,000 bytes) are refused even though the string is shorter.
    /// </summary>
    public const int MaxJsonBytes = 1_048_576;
    public const int MaxDocuments = 50;
    public const int MaxItems = 30;

    /// <summary>Un trabajo no vive más de 24 h.</summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// All patterns are anchored at both ends, so a partial match inside a longer value never
    /// passes; JobIdRx is internal so other code can reuse the same job id rule.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{16,128}$")] internal static partial Regex JobIdRx();
    [GeneratedRegex(@"^[A-Za-z0-9._-]{1,64}$")] private static partial Regex DocIdRx();
    [GeneratedRegex(@"^[0-9a-fA-F]{64}$")] private static partial Regex Sha256Rx();
    [GeneratedRegex(@"^[0-9]{3,8}$")] private static partial Regex CmpRx();
    [GeneratedRegex(@"^[0-9]{8}$")] private static partial Regex DniRx();
    /// <summary>
    /// One uppercase letter, two digits, then optionally a dot with one or two digits or X: "J06.9"
    /// and "A09" match, while "j06" and "J06." do not.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][0-9]{2}(\.[0-9X]{1,2})?$")] private static partial Regex Cie10Rx();
    /// <summary>
    /// Matched with Contains, which is exact and case-sensitive, so "dni" is rejected.
    /// </summary>
    private static readonly string[] DocumentTypes = ["DNI", "CE", "PAS", "SD"];

    public static SigningJobParseResult Parse(string json, DateTimeOffset now, bool enforceExpiry = true)
    {
        if (string.IsNullOrWhiteSpace(json)) return Fail("El trabajo de firma llegó vacío.");
        // Size is checked before deserializing, so an oversized text never reaches the parser.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
            return Fail("El trabajo de firma es demasiado grande (máximo 1 MB).");

        SigningJob? job;
        try
        {
            // The shared options use web defaults (case-insensitive property names) and MaxDepth
            // 16, so deeper nesting throws a JsonException and lands in the catch below.
            job = JsonSerializer.Deserialize<SigningJob>(json, SigningJobJson.Options);
        }
        catch (JsonException ex)
        {
            // Sin volcar el contenido clínico (puede ir en campos inválidos): solo dónde está el fallo.
            return Fail($"El trabajo de firma no es un JSON válido ({ex.Path ?? "raíz"}).");
        }
        // The JSON literal null deserializes to a null job without throwing.
        if (job is null) return Fail("El trabajo de firma llegó vacío.");

        var validation = Validate(job, now, enforceExpiry);
        // The job is returned only when the error list is empty, which is what makes
        // SigningJobParseResult.Ok true exactly when validation passed.
        return new SigningJobParseResult(validation.Count == 0 ? job : null, validation);
    }

    /// <summary>Reglas de negocio del trabajo.</summary>
    public static List<string> Validate(SigningJob job, DateTimeOffset now, bool enforceExpiry = true)
    {
        var errors = new List<string>();

        // Only version 1 is accepted; any other value, including an absent 0, adds an error.
        if (job.Version != 1)
            errors.Add($"Versión de trabajo no soportada ({job.Version}). Esta versión de RaldaRix entiende la 1.");
        if (!JobIdRx().IsMatch(job.JobId))
            errors.Add("El identificador del trabajo no es válido (16 a 128 letras, números, '-' o '_').");

        if (enforceExpiry)
        {
            // The checks are chained, so at most one expiry error appears; a default value means
            // expiresAt was absent. With now at 10:00, an expiry at exactly 10:00 the next day is
            // accepted, while one minute later exceeds MaxLifetime.
            if (job.ExpiresAt == default)
                errors.Add("El trabajo no indica hasta cuándo es válido (expiresAt).");
            else if (job.ExpiresAt <= now)
                errors.Add("El trabajo de firma ya venció. Vuelva a pulsar «Firmar con RaldaRix» en la historia clínica.");
            else if (job.ExpiresAt - now > MaxLifetime)
                errors.Add("El trabajo de firma dura demasiado (máximo 24 horas). Por seguridad no se acepta.");
        }

        // An empty list and one with more than 50 documents give separate errors.
        if (job.Documents.Count == 0) errors.Add("El trabajo no trae documentos.");
        if (job.Documents.Count > MaxDocuments)
            errors.Add($"El trabajo trae {job.Documents.Count} documentos; el máximo por lote es {MaxDocuments}.");

        // Establecimiento y médico se exigen para todo documento que RaldaRix genere
        // (recetas y certificados); no para los PDF que trae el propio sistema.
        bool needsAuthorship = job.Documents.Any(d => !d.IsPdf);
        // Authorship is required as soon as any document is not a PDF, so a batch mixing one
        // prescription with PDFs still needs establishment and prescriber.
        if (needsAuthorship)
        {
            if (job.Establishment is null || Blank(job.Establishment.Name))
                errors.Add("Falta el nombre del establecimiento.");
            if (job.Prescriber is null || Blank(job.Prescriber.FullName))
                errors.Add("Falta el nombre del médico.");
            // Checked only when a prescriber exists; a missing CMP becomes "" and fails the 3 to 8
            // digit rule.
            if (job.Prescriber is not null && !CmpRx().IsMatch(job.Prescriber.Cmp ?? ""))
                errors.Add("El CMP del médico no es válido (solo números).");
        }
        // Si vino un CMP (aunque todos los documentos sean PDF), tiene que tener formato sano.
        if (!needsAuthorship && job.Prescriber?.Cmp is { Length: > 0 } cmpPdf && !CmpRx().IsMatch(cmpPdf))
            errors.Add("El CMP del médico no es válido (solo números).");

        // Len flags only text over the limit; null or missing fields pass here.
        Len(errors, job.Requester?.System, 120, "Nombre del sistema");
        Len(errors, job.Requester?.User, 120, "Usuario");
        Len(errors, job.Establishment?.Name, 160, "Establecimiento");
        Len(errors, job.Establishment?.Address, 200, "Dirección");
        Len(errors, job.Prescriber?.FullName, 120, "Médico");

        // Case-insensitive, so "A1" and "a1" count as the same identifier and the second is
        // reported as repeated.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Documents are numbered from 1 so messages match what a user would count.
        foreach (var (d, n) in job.Documents.Select((d, i) => (d, i + 1)))
        {
            string tag = $"Documento {n}";
            if (!DocIdRx().IsMatch(d.DocumentId))
                errors.Add($"{tag}: identificador no válido (1 a 64 letras, números, '.', '-' o '_').");
            else
            {
                // Once the identifier is valid, messages name the document by its id instead of
                // its position.
                tag = $"Documento {d.DocumentId}";
                if (!ids.Add(d.DocumentId)) errors.Add($"{tag}: identificador repetido en el lote.");
            }
            Len(errors, d.Title, 160, $"{tag}, título");

            // Type matching is case-sensitive, so "Receta" falls into the default branch.
            switch (d.Type)
            {
                case "receta":
                    ValidatePatient(errors, tag, d.Patient);
                    ValidateDiagnosis(errors, tag, d);
                    // A null list and an empty list both count as no medicines; items are only
                    // inspected when the count is between 1 and MaxItems.
                    if (d.Items is not { Count: > 0 })
                        errors.Add($"{tag}: la receta no tiene medicamentos.");
                    else if (d.Items.Count > MaxItems)
                        errors.Add($"{tag}: la receta tiene más de {MaxItems} medicamentos.");
                    else
                        foreach (var (it, m) in d.Items.Select((it, i) => (it, i + 1)))
                        {
                            if (Blank(it.Dci)) errors.Add($"{tag}, medicamento {m}: falta la DCI (nombre genérico).");
                            if (Blank(it.Concentration) || Blank(it.PharmaceuticalForm) || Blank(it.Quantity) ||
                                Blank(it.Dose) || Blank(it.Frequency) || Blank(it.Duration))
                                errors.Add($"{tag}, medicamento {m}: faltan concentración, forma, cantidad, dosis, frecuencia o duración.");
                            // Route and Brand are length-checked here but not required by the
                            // blank check above.
                            foreach (var s in new[] { it.Dci, it.Concentration, it.PharmaceuticalForm, it.Quantity,
                                                      it.Dose, it.Frequency, it.Duration, it.Route, it.Brand })
                                Len(errors, s, 120, $"{tag}, medicamento {m}");
                        }
                    Len(errors, d.Instructions, 2000, $"{tag}, indicaciones");
                    // Validity days are optional; when given they must be 1 to 365 inclusive.
                    if (d.ValidDays is { } days && (days < 1 || days > 365))
                        errors.Add($"{tag}: la vigencia debe estar entre 1 y 365 días.");
                    break;

                case "descanso":
                    ValidatePatient(errors, tag, d.Patient);
                    ValidateDiagnosis(errors, tag, d);
                    // The day count is inclusive: a rest from and to the same date is 1 day, and
                    // 2024-01-01 to 2025-01-01 gives 366 + 1 = 367, which is rejected.
                    if (d.From is not { } from || d.To is not { } to)
                        errors.Add($"{tag}: faltan las fechas del descanso (from, to).");
                    else if (to < from)
                        errors.Add($"{tag}: la fecha final del descanso es anterior a la inicial.");
                    else if (to.DayNumber - from.DayNumber + 1 > 366)
                        errors.Add($"{tag}: el periodo de descanso supera el límite técnico de 366 días.");
                    Len(errors, d.Observations, 2000, $"{tag}, observaciones");
                    break;

                case "pdf":
                    // The length check runs only when the PDF address is present and not blank.
                    if (d.Pdf is null || Blank(d.Pdf.Url)) errors.Add($"{tag}: falta la dirección del PDF.");
                    else if (d.Pdf.Url.Length > 500) errors.Add($"{tag}: la dirección del PDF es demasiado larga.");
                    // The fingerprint must be exactly 64 hexadecimal characters in either case.
                    if (d.Pdf is null || !Sha256Rx().IsMatch(d.Pdf.Sha256 ?? ""))
                        errors.Add($"{tag}: falta la huella SHA-256 del PDF o no es válida.");
                    // An absent kind is treated as "documento" before checking it against
                    // JobDocumentTypes.RegistryKinds.
                    if (!JobDocumentTypes.RegistryKinds.Contains(d.Kind ?? "documento"))
                        errors.Add($"{tag}: tipo «{d.Kind}» no válido (receta, descanso o documento).");
                    if (d.Signature is { } sig)
                    {
                        if (sig.Page < 0) errors.Add($"{tag}: la página de la firma no es válida.");
                        // Without a rectangle only the page is checked; break leaves the switch.
                        if (sig.Rect is not { } r) break;
                        // Accepted rectangles have four values, each between 0 and 5000 and not
                        // NaN, at least 60 wide and 25 high: [100, 100, 160, 125] passes, [100,
                        // 100, 159, 125] fails. The break skips the error below.
                        if (r.Length == 4 &&
                            !r.Any(v => v < 0 || float.IsNaN(v) || v > 5000) &&
                            r[2] - r[0] >= 60 && r[3] - r[1] >= 25)
                            break;
                        errors.Add($"{tag}: el recuadro de la firma no es válido (llx, lly, urx, ury en puntos; mínimo 60 × 25).");
                    }
                    break;

                default:
                    errors.Add($"{tag}: tipo «{d.Type}» no soportado (receta, descanso o pdf).");
                    break;
            }
        }
        return errors;
    }

    private static void ValidatePatient(List<string> e, string tag, JobPatient? p)
    {
        // Without a patient name the remaining patient checks are skipped.
        if (p is null || Blank(p.FullName)) { e.Add($"{tag}: falta el nombre del paciente."); return; }
        Len(e, p.FullName, 160, $"{tag}, paciente");
        // SD passes with no number check; only DNI, CE and PAS constrain the number.
        if (!DocumentTypes.Contains(p.DocumentType)) e.Add($"{tag}: tipo de documento del paciente no válido (DNI, CE, PAS o SD).");
        else if (p.DocumentType == "DNI" && !DniRx().IsMatch(p.DocumentNumber)) e.Add($"{tag}: el DNI del paciente debe tener 8 dígitos.");
        else if ((p.DocumentType == "CE" || p.DocumentType == "PAS") && (Blank(p.DocumentNumber) || p.DocumentNumber.Length > 20))
            e.Add($"{tag}: el número de documento del paciente no es válido.");
        // Age is optional; when given it must be 0 to 130.
        if (p.AgeYears is { } age && (age < 0 || age > 130)) e.Add($"{tag}: la edad del paciente no es válida.");
        Len(e, p.ClinicalRecord, 40, $"{tag}, N.º de historia");
    }

    private static void ValidateDiagnosis(List<string> e, string tag, JobDocument d)
    {
        // A null or empty code is allowed; only a present code must match the format.
        if (d.DiagnosisCie10 is { Length: > 0 } c && !Cie10Rx().IsMatch(c))
            e.Add($"{tag}: el código CIE-10 «{c}» no tiene un formato válido (ej. J06.9).");
        Len(e, d.DiagnosisText, 300, $"{tag}, diagnóstico");
        Len(e, d.Place, 80, $"{tag}, lugar");
    }

    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    private static void Len(List<string> e, string? s, int max, string what)
    {
        if (s is not null && s.Length > max) e.Add($"{what}: texto demasiado largo (máximo {max} caracteres).");
    }

    /// <summary>
    /// Builds a failed result carrying one message and no job.
    /// </summary>
    private static SigningJobParseResult Fail(string message)
        => new(null, [message]);

    /// <summary>Resuelve una ruta o dirección del trabajo y exige que sea del mismo servidor que el origen.</summary>
    public static Uri ResolveSameOrigin(string pathOrUrl, Uri origin)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
            throw new IntegrationException("Falta una dirección en el trabajo de firma.");

        Uri? target;
        // Only a single leading slash counts as a path on the origin; "//" would name another host
        // and backslashes are refused. Anything else must parse as an absolute address.
        if (pathOrUrl.StartsWith('/') && !pathOrUrl.StartsWith("//") && !pathOrUrl.Contains('\\'))
            target = new Uri(origin, pathOrUrl);
        else if (!Uri.TryCreate(pathOrUrl, UriKind.Absolute, out target))
            throw new IntegrationException("Una dirección del trabajo de firma no es válida.");

        // The same-origin test runs on the resolved Uri, so relative paths and absolute addresses
        // are judged alike; the message shows the scheme and authority that were refused.
        if (!SigningLink.SameOrigin(target, origin))
            throw new IntegrationException($"El trabajo intenta usar otro servidor ({target.Scheme}://{target.Authority}). Por seguridad no se firma.");
        return target;
    }
}
