/*
 * Turns a signing job into PDFs that are ready to sign, and then signs them. Prepare goes through
 * the job's documents in order. It either renders a prescription or sick-leave PDF from the job
 * data, or it fetches an external PDF and checks it. It pairs each PDF with a new verification id
 * and its stamp options, and any bad document throws, so no partial list comes back. Sign takes
 * that list, checks it against a human confirmation, and signs each PDF with the injected engine
 * and key. It returns the per-document results along with the signed bytes keyed by file name.
 * SignerMatches compares a certificate name with the prescriber's name word by word.
 */
using RaldaRix.Core.Documents;
using RaldaRix.Core.Signing;
using QRCoder;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RaldaRix.Core.Integration;
public sealed class SigningJobProcessor
{
    /// <summary>
    /// Fixed UTC-5 offset. Issue times are converted to it before their DateTime (offset-free) part
    /// is handed to the document models.
    /// </summary>
    private static readonly TimeSpan PeruOffset = TimeSpan.FromHours(-5);
    private readonly PdfSignEngine _engine;
    private readonly string _verificationBaseUrl;
    public SigningJobProcessor(PdfSignEngine engine, string verificationBaseUrl)
    {
        _engine = engine;
        _verificationBaseUrl = verificationBaseUrl;
    }
    // ------------------------------------------------------------------ preparar
    public IReadOnlyList<PreparedDocument> Prepare(SigningJob job,
        Func<JobDocument, byte[]>? externalPdf = null, DateTimeOffset? now = null)
    {
        // Computed once, so every document without its own IssuedAt in this job gets the same
        // timestamp.
        DateTimeOffset at = (now ?? DateTimeOffset.Now).ToOffset(PeruOffset);
        List<PreparedDocument> prepared = new(job.Documents.Count);
        foreach (JobDocument d in job.Documents)
        {
            // Each document gets its own fresh verification id, even within one job, and its URL
            // is built from the configured base.
            string verificationId = VerificationIds.New();
            string verificationUrl = VerificationIds.Url(_verificationBaseUrl, verificationId);
            switch (d.Type)
            {
                case JobDocumentTypes.Prescription:
                    {
                        // Text fields are trimmed, and optional ones become null when blank. A
                        // missing route defaults to "Vía oral" and a missing ValidDays to 30.
                        Prescription rx = new()
                        {
                            VerificationId = verificationId,
                            Prescriber = ToPrescriber(job.Prescriber),
                            Establishment = ToEstablishment(job.Establishment),
                            Patient = ToPatient(d.Patient),
                            Items = d.Items.Select(i => new PrescriptionItem(
                                i.Dci.Trim(), i.Concentration.Trim(), i.PharmaceuticalForm.Trim(),
                                i.Quantity.Trim(), i.Dose.Trim(), i.Frequency.Trim(), i.Duration.Trim(),
                                NullIfBlank(i.Route) ?? "Vía oral", NullIfBlank(i.Brand))).ToList(),
                            DiagnosisCie10 = NullIfBlank(d.DiagnosisCie10),
                            DiagnosisText = NullIfBlank(d.DiagnosisText),
                            Instructions = NullIfBlank(d.Instructions),
                            IssuedAt = (d.IssuedAt ?? at).ToOffset(PeruOffset).DateTime,
                            Place = NullIfBlank(d.Place),
                            ValidDays = d.ValidDays ?? 30,
                        };
                        // The renderer receives the base URL, not the per-document URL. Generated
                        // documents are stamped on page 1 in the renderer's own signature
                        // rectangle, with no QR URL passed to the stamp.
                        byte[] pdf = ClinicalPdf.Render(rx, _verificationBaseUrl);
                        prepared.Add(new PreparedDocument(d, verificationId, verificationUrl, pdf,
                            StampFor(job, d, "Prescripción médica",
                                ClinicalPdf.SignatureRect(isPrescription: true), 1, null)));
                        break;
                    }
                case JobDocumentTypes.SickLeave:
                    {
                        // From and To are required: a missing one throws inside the initializer,
                        // which aborts the whole Prepare call.
                        SickLeave cert = new()
                        {
                            VerificationId = verificationId,
                            Prescriber = ToPrescriber(job.Prescriber),
                            Establishment = ToEstablishment(job.Establishment),
                            Patient = ToPatient(d.Patient),
                            From = d.From ?? throw new IntegrationException($"Documento {d.DocumentId}: falta el inicio del descanso."),
                            To = d.To ?? throw new IntegrationException($"Documento {d.DocumentId}: falta el fin del descanso."),
                            DiagnosisCie10 = NullIfBlank(d.DiagnosisCie10),
                            DiagnosisText = NullIfBlank(d.DiagnosisText),
                            Observations = NullIfBlank(d.Observations),
                            IssuedAt = (d.IssuedAt ?? at).ToOffset(PeruOffset).DateTime,
                            Place = NullIfBlank(d.Place),
                        };
                        byte[] pdf = ClinicalPdf.Render(cert, _verificationBaseUrl);
                        prepared.Add(new PreparedDocument(d, verificationId, verificationUrl, pdf,
                            StampFor(job, d, "Certificado médico de descanso",
                                ClinicalPdf.SignatureRect(isPrescription: false), 1, null)));
                        break;
                    }
                case JobDocumentTypes.Pdf:
                    {
                        // External PDFs can only be prepared when the caller supplies a fetch
                        // function.
                        if (externalPdf is null)
                            throw new IntegrationException($"Documento {d.DocumentId}: no se pudo obtener el PDF.");
                        byte[] pdf = externalPdf(d);
                        CheckPdf(d, pdf);
                        // The registry kind picks the stamp reason. "receta" and "descanso" reuse
                        // the clinical wording, and anything else, including null, falls back to a
                        // generic authorship reason.
                        string reason = d.RegistryKind switch
                        {
                            "receta" => "Prescripción médica",
                            "descanso" => "Certificado médico de descanso",
                            _ => "Soy el autor del documento",
                        };
                        // Only the clinical reasons carry the verification URL onto the stamp, so
                        // a generic external PDF is stamped without one.
                        string? qr = reason == "Soy el autor del documento" ? null : verificationUrl;
                        prepared.Add(new PreparedDocument(d, verificationId, verificationUrl, pdf,
                            StampFor(job, d, reason, d.Signature?.Rect, d.Signature?.Page ?? 0, qr)));
                        break;
                    }
                default:
                    // Unknown types throw rather than being skipped, so the returned list always
                    // matches the job's document count.
                    throw new IntegrationException($"Documento {d.DocumentId}: tipo «{d.Type}» no soportado.");
            }
        }
        return prepared;
    }
    // ------------------------------------------------------------------ firmar
    public SignedJob Sign(SigningJob job, IReadOnlyList<PreparedDocument> docs,
        ISigningKey key, HumanConfirmation confirmation)
    {
        // The confirmation must name this job and the exact number of prepared documents, and an
        // empty list is rejected. Nothing is signed when this check fails.
        if (confirmation.JobId != job.JobId || confirmation.DocumentCount != docs.Count || docs.Count == 0)
            throw new IntegrationException("La confirmación no corresponde a este lote. No se firmó nada.");
        Dictionary<string, byte[]> files = new(StringComparer.Ordinal);
        List<JobDocumentResult> documents = new(docs.Count);
        foreach (PreparedDocument p in docs)
        {
            try
            {
                // Each document is signed on its own. A failure is recorded as a "failed" result
                // with the exception message, and the loop moves on to the next document.
                byte[] signed = _engine.Sign(p.UnsignedPdf, key, p.Options);
                // Keyed by file name, so a later document with the same FileName replaces the
                // earlier bytes.
                files[p.FileName] = signed;
                documents.Add(new JobDocumentResult
                {
                    DocumentId = p.Source.DocumentId,
                    Status = "signed",
                    VerificationId = p.VerificationId,
                    VerificationUrl = p.VerificationUrl,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(signed)),
                    FileName = p.FileName,
                    SignedAt = DateTimeOffset.Now,
                });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                documents.Add(new JobDocumentResult { DocumentId = p.Source.DocumentId, Status = "failed", Error = ex.Message });
            }
        }
        // Signer details come from the key's certificate whether or not any document was signed.
        // The issuer name uses the same simple-name lookup with forIssuer true.
        X509Certificate2 cert = key.Certificate;
        return new SignedJob(new SigningJobResult
        {
            JobId = job.JobId,
            Signer = new JobSigner
            {
                Name = cert.GetNameInfo(X509NameType.SimpleName, false),
                Issuer = cert.GetNameInfo(X509NameType.SimpleName, true),
                SerialNumber = cert.SerialNumber,
                NotAfter = new DateTimeOffset(cert.NotAfter),
            },
            CompletedAt = DateTimeOffset.Now,
            Documents = documents,
        }, files);
    }
    /// <summary>
    /// ¿El nombre del certificado corresponde al del prescriptor? Se ignoran títulos y palabras de una
    /// letra; basta con que coincidan dos palabras (o todas, si hay menos de dos).
    /// </summary>
    public static bool SignerMatches(string certificateName, string prescriberName)
    {
        // A blank prescriber name, or one made only of titles and one-letter words, matches any
        // certificate.
        if (string.IsNullOrWhiteSpace(prescriberName)) return true;
        HashSet<string> have = Words(certificateName);
        List<string> want = Words(prescriberName).Where(w => w.Length > 1 && !Titles.Contains(w)).ToList();
        if (want.Count == 0) return true;
        // Example: certificate "PEREZ GOMEZ JUAN" and prescriber "Dr. Juan Pérez" give want {JUAN,
        // PEREZ}, because DR is dropped as a title. Both words are found, and 2 >= min(2, 2), so
        // the result is true. A one-word name such as "Ana" needs just 1 hit.
        return want.Count(have.Contains) >= Math.Min(2, want.Count);
    }
    /// <summary>
    /// Compared after Words has uppercased the text and stripped its accents, so these entries are
    /// written in uppercase without punctuation.
    /// </summary>
    private static readonly HashSet<string> Titles = new()
        { "DR", "DRA", "MED", "MEDICO", "MEDICA", "LIC", "OBST", "CD", "MC" };
    private static HashSet<string> Words(string s)
    {
        // FormD splits accented letters into a base letter plus a combining mark. Dropping the
        // marks turns "Pérez" into "PEREZ".
        string raw = s.Normalize(NormalizationForm.FormD);
        System.Text.StringBuilder sb = new(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(raw[i]) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetter(raw[i]) ? char.ToUpperInvariant(raw[i]) : ' ');
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    }
    private static void CheckPdf(JobDocument d, byte[] bytes)
    {
        // The "%PDF-" header must appear within the first 1024 bytes, and anything shorter than 8
        // bytes is rejected.
        if (bytes.Length < 8 || bytes.AsSpan(0, Math.Min(bytes.Length, 1024)).IndexOf("%PDF-"u8) < 0)
            throw new IntegrationException($"Documento {d.DocumentId}: lo recibido no es un PDF.");
        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // The fetched bytes must hash to the SHA-256 declared in the job, compared without regard
        // to case, before they can be prepared.
        if (!hash.Equals(d.Pdf.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IntegrationException($"Documento {d.DocumentId}: el PDF recibido no coincide con su huella. Puede haber sido alterado; no se firma.");
    }
    private static SignOptions StampFor(SigningJob job, JobDocument d, string reason,
        float[]? rect, int page, string? qr) => new()
    {
        Reason = reason,
        Location = NullIfBlank(d.Place),
        Standard = SignatureStandard.PAdES,
        Stamp = new VisibleStamp
        {
            Page = page,
            Position = rect is { Length: 4 } ? StampPosition.Custom : StampPosition.Auto,
            Rect = rect,
            Subtitle = job.Prescriber?.Cmp is { Length: > 0 } cmp ? "CMP " + cmp : null,
            VerificationUrl = qr,
        },
    };
    private static Prescriber ToPrescriber(JobPrescriber p) => new(
        p.FullName.Trim(), p.Cmp.Trim(), NullIfBlank(p.Rne), NullIfBlank(p.Specialty),
        NullIfBlank(p.Profession) ?? "Médico Cirujano", "CMP");
    private static Establishment ToEstablishment(JobEstablishment e) => new(
        e.Name.Trim(), NullIfBlank(e.Ruc), NullIfBlank(e.Renipress), NullIfBlank(e.Address), NullIfBlank(e.Phone));
    private static Patient ToPatient(JobPatient p) => new(
        p.FullName.Trim(), p.DocumentType, p.DocumentNumber.Trim(), p.AgeYears, NullIfBlank(p.Sex), NullIfBlank(p.ClinicalRecord));
    /// <summary>
    /// Returns the trimmed value, or null for null, empty or whitespace-only input.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
