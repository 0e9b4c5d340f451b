using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using iTextSharp.text.pdf;

namespace RaldaRix.Core.Verification;

/// <summary>
/// Verifica las firmas internas de un PDF: integridad del contenido, vigencia del certificado
/// y posición en la cadena de confianza de INDECOPI.
/// </summary>
/// <remarks>
/// Usa iText solo para ubicar los campos de firma y rescatar el ByteRange y el contenedor; lo
/// que decide la validez lo hacen <see cref="SignedCms"/> (hash y PKCS#7) y
/// <see cref="X509Chain"/> (cadena de confianza).
/// </remarks>
public sealed class PdfVerifier
{
    /// <summary>
    /// The roots and intermediates that a signer or timestamp chain must reach to be reported with
    /// a provider.
    /// </summary>
    private readonly TrustList _trust;

    public PdfVerifier(TrustList trust) => _trust = trust;

    /// <summary>Verifica todas las firmas del PDF, en orden.</summary>
    public VerificationReport Verify(byte[] pdf)
    {
        // The reader is closed in the finally even when a signature throws something VerifyOne
        // does not catch.
        var reader = new PdfReader(pdf);
        try
        {
            var fields = reader.AcroFields;

            var reports = new List<SignatureReport>();
            // One report per signature field, in the order iText lists the names.
            foreach (string name in fields.GetSignatureNames())
            {
                reports.Add(VerifyOne(pdf, fields, name));
            }
            return new VerificationReport(reports);
        }
        finally
        {
            reader.Close();
        }
    }

    private SignatureReport VerifyOne(byte[] pdf, AcroFields af, string name)
    {
        var observations = new List<string>();

        PdfDictionary sigDict = af.GetSignatureDictionary(name);

        // Kept for display without its leading slash. It does not influence the verdict.
        string? subfilter = sigDict.GetAsName(PdfName.Subfilter)?.ToString().TrimStart('/');

        // Datos visibles que el firmante declaró — informativos: solo el contenido firmado
        // (cubierto por las observaciones de integridad) los hace confiables.
        string? appName = sigDict
            .GetAsDict(new PdfName("Prop_Build"))?
            .GetAsDict(new PdfName("App"))?
            .GetAsName(PdfName.Name)?.ToString()
            .TrimStart('/')
            .Replace("#20", " ");

        // Reason, location and /M are declared by the signer and are not covered by the checks
        // below.
        string? reason = sigDict.GetAsString(PdfName.Reason)?.ToUnicodeString();
        string? location = sigDict.GetAsString(PdfName.Location)?.ToUnicodeString();
        DateTime? signingTime = ParsePdfDate(
            sigDict.GetAsString(PdfName.M)?.ToUnicodeString());

        // Lo que cubre la firma: ByteRange [0, len1, off2, len2] abarca todo menos /Contents.
        SignedCms cms;
        try
        {
            PdfArray byteRange = sigDict.GetAsArray(PdfName.Byterange);
            int start1 = byteRange.GetAsNumber(0).IntValue;
            int len1 = byteRange.GetAsNumber(1).IntValue;
            int start2 = byteRange.GetAsNumber(2).IntValue;
            int len2 = byteRange.GetAsNumber(3).IntValue;
            // ByteRange must start at byte 0, and its second range must end inside the file.
            // Example: for a 10000-byte file, [0, 840, 8034, 1966] covers 840 + 1966 = 2806 bytes.
            // Any range BlockCopy still rejects throws and lands in the catch below.
            if (start1 != 0 || start2 + len2 > pdf.Length || len1 < 0 || len2 < 0)
            {
                throw new InvalidDataException("ByteRange fuera del archivo.");
            }

            var covered = new byte[len1 + len2];
            Buffer.BlockCopy(pdf, start1, covered, 0, len1);
            Buffer.BlockCopy(pdf, start2, covered, len1, len2);

            // Detached: the PDF bytes are the content, and /Contents carries only the PKCS#7
            // signature over them.
            cms = new SignedCms(new ContentInfo(covered), detached: true);
            cms.Decode(sigDict.GetAsString(PdfName.Contents).GetOriginalBytes());
        }
        catch (Exception ex)
        {
            // An unreadable range or container is always Invalid, with "?" for the signer.
            // SigningTime is default(DateTime) when /M is absent.
            return new SignatureReport(
                FieldName: name,
                IntegrityOk: false,
                CoversWholeDocument: false,
                Trust: TrustLevel.Invalid,
                SignerName: "?",
                SignerSubject: "?",
                SignerIssuer: "?",
                TrustedProvider: null,
                SigningTime: signingTime ?? default,
                SignedTime: null,
                CertificateValidAtSigning: false,
                SubFilter: subfilter,
                Reason: reason,
                Location: location,
                SigningApp: appName,
                Observations: new[] { "No se pudo leer la firma: " + ex.Message });
        }

        // Only the first SignerInfo of the container is examined.
        SignerInfo signer = cms.SignerInfos[0];
        X509Certificate2? cert = signer.Certificate;
        if (cert == null)
        {
            return new SignatureReport(name, false, false, TrustLevel.Invalid,
                "?", "?", "?", null, signingTime ?? default, null, false,
                subfilter, reason, location, appName,
                new[] { "La firma no incluye el certificado del firmante." });
        }

        // 1) Integridad + firma correcta del contenido (SignedCms verifica el hash del
        //    rango firmado contra la firma PKCS#7 con la clave pública del firmante).
        bool integrityOk;
        try
        {
            // verifySignatureOnly checks the content hash and signature but not the certificate.
            // Validity and chain are judged in steps 4 and 5 at the signing time, not now.
            signer.CheckSignature(verifySignatureOnly: true);
            integrityOk = true;
        }
        catch (CryptographicException)
        {
            integrityOk = false;
        }
        if (!integrityOk)
        {
            observations.Add("El documento fue modificado después de firmarse o la firma está dañada.");
        }

        // 2) ¿Quedó algo fuera de los rangos cubiertos? Otra firma posterior o una edición.
        bool coversWhole = af.SignatureCoversWholeDocument(name);
        // Coverage only adds an observation. It does not lower the trust level.
        if (!coversWhole)
        {
            observations.Add("Hay cambios posteriores a esta firma (otra firma o una edición).");
        }

        // 3) Sello de tiempo RFC 3161 (atributo no firmado del firmante), si lo hay.
        DateTime? signedTime = null;
        foreach (CryptographicAttributeObject attr in signer.UnsignedAttributes)
        {
            // Only the signature time-stamp token attribute is considered. Other unsigned
            // attributes are skipped.
            if (attr.Oid.Value != "1.2.840.113549.1.9.16.2.14") continue;
            if (Rfc3161TimestampToken.TryDecode(attr.Values[0].RawData,
                    out Rfc3161TimestampToken? token, out _))
            {
                // The token must match this signer's signature, and its issuer must chain to the
                // trust list at the stamped instant. If several tokens are valid, the last one
                // wins.
                if (token.VerifySignatureForSignerInfo(signer, out X509Certificate2? tsaCert)
                    && tsaCert != null
                    && CheckChain(tsaCert,
                        token.AsSignedCms().Certificates.Cast<X509Certificate2>().ToList(),
                        token.TokenInfo.Timestamp.LocalDateTime).Provider != null)
                {
                    signedTime = token.TokenInfo.Timestamp.LocalDateTime;
                }
                else
                {
                    observations.Add("El sello de tiempo no corresponde a esta firma o su emisor no es de confianza.");
                }
            }
            else
            {
                observations.Add("Sello de tiempo ilegible.");
            }
        }

        // 4) ¿El certificado estaba vigente cuando se firmó? Manda el sello de tiempo,
        //    luego la hora declarada y, en último caso, la hora actual.
        signingTime ??= signer.SignedAttributes
            .Cast<CryptographicAttributeObject>()
            .Where(x => x.Oid.Value == "1.2.840.113549.1.9.5")
            .Select(x => (DateTime?)new Pkcs9SigningTime(x.Values[0].RawData).SigningTime.ToLocalTime())
            .FirstOrDefault();

        // Precedence: verified timestamp, then /M, then the CMS signing-time attribute, then the
        // current time. An unsigned claim can therefore set the check time when there is no
        // timestamp.
        DateTime checkTime = signedTime ?? signingTime ?? DateTime.Now;

        // Both bounds are inclusive and compared in local time, like checkTime.
        bool certWasValid = cert.NotBefore <= checkTime && checkTime <= cert.NotAfter;
        if (!certWasValid)
        {
            observations.Add(
                $"El certificado no estaba vigente al momento de firmar ({checkTime:dd/MM/yyyy}).");
        }

        // 5) ¿La cadena remonta a una entidad acreditada (TSL de INDECOPI)?
        (string? trustedProvider, List<string> chainObservations) =
            CheckChain(cert, cms.Certificates.Cast<X509Certificate2>().ToList(), checkTime);
        observations.AddRange(chainObservations);

        // Trusted needs intact content, a provider from the chain and a certificate valid at
        // checkTime. Intact content failing either of the last two is Untrusted.
        TrustLevel trust =
            !integrityOk ? TrustLevel.Invalid
            : trustedProvider != null && certWasValid ? TrustLevel.Trusted
            : TrustLevel.Untrusted;

        // SigningTime falls back to the time actually used for the check.
        return new SignatureReport(
            FieldName: name,
            IntegrityOk: integrityOk,
            CoversWholeDocument: coversWhole,
            Trust: trust,
            SignerName: cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            SignerSubject: cert.Subject,
            SignerIssuer: cert.Issuer,
            TrustedProvider: trustedProvider,
            SigningTime: signingTime ?? checkTime,
            SignedTime: signedTime,
            CertificateValidAtSigning: certWasValid,
            SubFilter: subfilter,
            Reason: reason,
            Location: location,
            SigningApp: appName,
            Observations: observations);
    }

    /// <summary>
    /// Parsea una fecha PDF (<c>D:YYYYMMDDHHmmSS±HH'mm'</c>) respetando su zona horaria.
    /// </summary>
    public static DateTime? ParsePdfDate(string? s)
    {
        // Null, blank, or shorter than the 14 digits yyyyMMddHHmmss gives null. Partial dates are
        // not accepted.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.StartsWith("D:")) s = s[2..];
        if (s.Length < 14 ||
            !DateTime.TryParseExact(s[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime local))
        {
            return null;
        }

        TimeSpan offset = TimeSpan.Zero;
        // Apostrophes are dropped, so "-05'00'" becomes "-0500" and "+05" stays "+05". A trailing
        // "Z", or no suffix, leaves the offset at zero.
        string rest = s[14..].Replace("'", "");
        if (rest.Length >= 3 && (rest[0] == '+' || rest[0] == '-'))
        {
            int hh = int.Parse(rest.Substring(1, 2));
            int mm = rest.Length >= 5 ? int.Parse(rest.Substring(3, 2)) : 0;
            // The sign applies to hours and minutes together: "-0530" is minus 5 h 30 min.
            offset = new TimeSpan(hh, mm, 0) * (rest[0] == '-' ? -1 : 1);
        }
        // The result is converted to this machine's local time.
        return new DateTimeOffset(local, offset).LocalDateTime;
    }

    /// <summary>
    /// Construye y evalúa la cadena del certificado contra la TSL. Devuelve el nombre de la
    /// entidad acreditada si la cadena llega a una raíz de INDECOPI.
    /// </summary>
    private (string? Provider, List<string> Observations) CheckChain(
        X509Certificate2 signer, List<X509Certificate2> extra, DateTime when)
    {
        var observations = new List<string>();

        using var chain = new X509Chain();
        // Only certificates from the trust list can act as roots. The system store plays no part.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(_trust.Certificates.ToArray());
        chain.ChainPolicy.ExtraStore.AddRange(extra.ToArray());
        // The trust list is also offered as intermediates, so a listed CA can complete a chain
        // whose root is not itself listed.
        chain.ChainPolicy.ExtraStore.AddRange(_trust.Certificates.ToArray()); // intermedios
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // online; no debe fallar offline
        // The chain is judged at the given time, so a certificate that has expired since then
        // still builds.
        chain.ChainPolicy.VerificationTime = when;

        bool ok = chain.Build(signer);

        // La autoridad que emitió el cert final (o algún intermedio) suele estar en la TSL
        // aunque su autofirmado no sea la raíz usada por la cadena.
        string? provider = null;
        // The first element found in the list wins, walking from the end certificate toward the
        // root.
        foreach (X509ChainElement element in chain.ChainElements)
        {
            provider ??= _trust.ProviderOf(element.Certificate);
        }

        // A failed build still yields the provider when the only failures are untrusted root or
        // partial chain and some element is listed. Any other status drops the provider.
        if (!ok)
        {
            // Untrusted-root and partial-chain statuses become a single list message, and only
            // when no element was listed. Every other status is reported on its own.
            var flags = chain.ChainStatus.Select(s => s.Status).Distinct().ToList();
            if (flags.Contains(X509ChainStatusFlags.UntrustedRoot)
                || flags.Contains(X509ChainStatusFlags.PartialChain))
            {
                if (provider == null)
                {
                    observations.Add("La entidad emisora del certificado no está en la lista de confianza (TSL de INDECOPI).");
                }
            }
            foreach (X509ChainStatus status in chain.ChainStatus
                .Where(s => s.Status is not (X509ChainStatusFlags.UntrustedRoot
                    or X509ChainStatusFlags.PartialChain)))
            {
                observations.Add("Cadena: " + status.StatusInformation.Trim());
            }
        }

        // El "Proveedor de confianza" del reporte indica la entidad acreditadora de la cadena.
        return (ok || (provider != null && chain.ChainStatus.All(s => s.Status is
            X509ChainStatusFlags.UntrustedRoot or X509ChainStatusFlags.PartialChain))
            ? provider : null, observations);
    }
}
