using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RaldaRix.Core.Signing;

namespace RaldaRix.Core.Card;

/// <summary>
/// Firma con la clave privada del DNIe. Experimental: la secuencia APDU sale de
/// las unidades PKCS#15 si el chip las describe; si no, del camino clásico del
/// DNIe. El PIN no se pide por cada firma: se verifica una vez.
/// </summary>
public sealed class DnieSigningKey : ISigningKey, IDisposable
{
    /// <summary>
    /// Prepended to the 32-byte digest for variants with SendDigestInfo, so the card only has to
    /// add the PKCS#1 padding.
    /// </summary>
    private static readonly byte[] Sha256DigestInfoPrefix =
        Convert.FromHexString("3031300d060960864801650304020105000420");
    /// <summary>
    /// Tried last, after the references taken from the report, in this order.
    /// </summary>
    private static readonly int[] DefaultPinReferences = [0x00, 0x81, 0x01, 0x80, 0x82];
    /// <summary>
    /// Used only when no PrKDF entry announces a KeyReference.
    /// </summary>
    private static readonly int[] DefaultKeyReferences = [0x81, 0x82, 0x01, 0x02, 0x83, 0x84];

    private readonly IApduTransport _sm;
    private readonly SignVariant _variant;
    /// <summary>
    /// Keeps each signature's MSE:SET and PSO back to back, with no other signature's APDUs in
    /// between.
    /// </summary>
    private readonly Lock _gate = new();

    public X509Certificate2 Certificate { get; }
    public IReadOnlyList<X509Certificate2> Chain { get; }
    public string KeyAlgorithm => "RSA";
    public string Source => "DNIe (chip, experimental)";

    private DnieSigningKey(IApduTransport sm, X509Certificate2 cert, SignVariant variant,
        IEnumerable<X509Certificate2> extra)
    {
        _sm = sm;
        Certificate = cert;
        _variant = variant;
        // The signing certificate is always first in Chain, and report certificates equal to it
        // are dropped.
        var chain = new List<X509Certificate2> { cert };
        chain.AddRange(extra.Where(c => !c.Equals(cert)));
        Chain = chain.AsReadOnly();
    }

    /// <summary>
    /// Comprueba el contador de intentos del PIN (sin PIN, sin verificarlo).
    /// </summary>
    public static PinStatus ProbePin(IApduTransport sm, CardReport report, int? preferredRef, Action<string>? log = null)
    {
        // Candidate order: the caller's reference, then the PIN whose AuthId matches the
        // best-ranked key, then every described PIN, then the defaults. Distinct keeps the first
        // occurrence.
        var refs = new List<int>();
        if (preferredRef is { } p) refs.Add(p);
        // El objeto PKCS#15 que protege la clave de firma vale como referencia
        // inequívoca: su AuthId coincide con el de la unidad PrKDF.
        var keyAuthId = DnieSigningKey.OrderKeys(report).FirstOrDefault()?.AuthId;
        if (keyAuthId is { Length: > 0 } &&
            report.Pins.FirstOrDefault(p => p.AuthId.AsSpan().SequenceEqual(keyAuthId))?.Reference is { } cpr)
        {
            refs.Add(cpr);
        }
        refs.AddRange(report.Pins.Select(p => p.Reference).OfType<int>());
        refs.AddRange(DefaultPinReferences);

        var sawCwa = false;
        // P2 holds one byte, so references outside 0..FF are skipped.
        foreach (var r in refs.Where(r => r >= 0 && r <= 0xFF).Distinct())
        {
            // Selection errors are swallowed inside SelectPinContext, so the probe goes on in
            // whatever context is current.
            DnieSigningKey.SelectPinContext(sm, report, r);
            // VERIFY sin datos: solo informa de intentos restantes.
            var resp = sm.Transmit(new CommandApdu(0x00, 0x20, 0x00, (byte)r));
            // The low nibble of 63Cx is the number of tries left. For example, 63C3 gives 3.
            var attemptsLeft = resp.StatusWord is >= 0x63C0 and <= 0x63CF
                ? resp.StatusWord & 0x000F
                : (int?)null;
            var status = new PinStatus(r, resp.StatusWord, attemptsLeft);
            log?.Invoke($"PIN ref {r:X2}: {resp.StatusWord:X4} ({ApduResponse.Explain(resp.StatusWord)})");
            // Checked before Exists because 63C0 also satisfies Exists.
            if (status.Blocked) throw new CardException("El PIN del DNIe está bloqueado. Hay que desbloquearlo en RENIEC.");
            if (status.Exists) return status;
            // 6982 does not stop the loop, because a later reference may still answer. It only
            // matters if none does.
            if (resp.StatusWord == 0x6982) sawCwa = true; // seguridad (CWA) requerida
        }

        if (sawCwa)
        {
            throw new CardException(
                "El DNIe exige un canal de terminal adicional (CWA-14890); no se intentará saltarlo.");
        }

        // Falls back to the caller's reference, else the last described PIN, else 0. StatusWord 0
        // and null attempts mark the counter as unread.
        var fallback = preferredRef ?? report.Pins.Select(p => p.Reference).OfType<int>().LastOrDefault(0);
        log?.Invoke($"No se pudo leer el contador de intentos; se usará la referencia {fallback:X2}.");
        return new PinStatus(fallback, 0, null);
    }

    /// <summary>
    /// Verifica el PIN (enviado como texto ASCII) y prueba las combinaciones de
    /// firma candidatas hasta que una firma de prueba verifica con la clave
    /// pública del certificado de firma.
    /// </summary>
    public static DnieSigningKey Calibrate(IApduTransport sm, CardReport report,
        string pin, int pinRef, Action<string>? log = null)
    {
        // Only the first certificate recognised as signing is calibrated.
        var signingCert = report.Certificates.FirstOrDefault(c => c.IsSigning)
            ?? throw new CardException("No se encontró el certificado de FIRMA en el DNIe.");
        using var rsa = signingCert.Certificate.GetRSAPublicKey()
            ?? throw new CardException("El certificado de firma no es RSA (variante no soportada aún).");

        SelectPinContext(sm, report, pinRef);
        Verify(sm, report, pin, pinRef, log);

        // Variants follow OrderKeys, so the key that most likely matches the signing certificate
        // is tried first.
        var variants = DnieSigningKey.CandidateVariants(DnieSigningKey.OrderKeys(report));

        // The context left after VERIFY comes first. The PKCS#15 application is added only for a
        // reference without bit 0x80 and only when the report has its AID.
        var contexts = new List<(string Name, Action Select)> { ("actual", static () => { }) };
        if ((pinRef & 0x80) == 0 && report.Pkcs15Aid is { } aid)
            contexts.Add(("PKCS#15", () => Iso7816.SelectApplication(sm, aid)));

        // Fixed test digest. A signature over it that verifies with the certificate's key shows
        // the variant reached the signing key.
        var digest = SHA256.HashData("RaldaRix calibracion"u8);
        foreach (var (ctxName, ctxSelect) in contexts)
        {
            ctxSelect();
            foreach (var variant in variants)
            {
                var (status, sig) = TrySign(sm, variant, digest);
                if (sig is null)
                {
                    log?.Invoke($"[{ctxName}] {variant.Name}: {status}");
                    continue;
                }
                // A 9000 is not enough, because another key on the card could have signed. The
                // result is checked against the signing certificate.
                if (!rsa.VerifyHash(digest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    log?.Invoke($"[{ctxName}] {variant.Name}: firma no verifica con el certificado de firma");
                    continue;
                }
                log?.Invoke($"Firma calibrada: {variant.Name} (contexto {ctxName})");
                return new DnieSigningKey(sm, signingCert.Certificate, variant,
                    report.Certificates.Select(c => c.Certificate));
            }
        }
        throw new CardException(
            "No se encontró la combinación de firma del DNIe. Envíe el registro de diagnóstico para ajustarla.");
    }

    private static void Verify(IApduTransport sm, CardReport report, string pin, int pinRef, Action<string>? log)
    {
        var pinBytes = System.Text.Encoding.ASCII.GetBytes(pin);
        byte[]? padded = null;
        try
        {
            var resp = sm.Transmit(new CommandApdu(0x00, 0x20, 0x00, (byte)pinRef, pinBytes));

            // 6700 = "longitud incorrecta": la tarjeta espera el PIN rellenado
            // hasta su longitud almacenada. Se reintenta rellenando a la longitud
            // indicada en la descripción del PIN o, si no la hay, a 12 bytes.
            if (resp.StatusWord == 0x6700)
            {
                var pinInfo = report.Pins.FirstOrDefault(p => p.Reference == pinRef);
                // The stored length is used only if it is longer than the PIN and at most 64,
                // otherwise 12. For example, a 6-character PIN with StoredLength 8 gets 2 pad
                // bytes, 0xFF unless PadChar says otherwise.
                var target = pinInfo?.StoredLength is { } stored && stored > pinBytes.Length && stored <= 64 ? stored : 12;
                // A PIN already at or beyond the target is not resent, and the 6700 reaches
                // EnsureSuccess.
                if (pinBytes.Length < target)
                {
                    padded = new byte[target];
                    Array.Fill(padded, pinInfo?.PadChar ?? (byte)0xFF);
                    pinBytes.CopyTo(padded, 0);
                    log?.Invoke($"VERIFY 6700: se reintenta con el PIN rellenado a {target} bytes ({pinInfo?.PadChar ?? (byte)0xFF:X2}).");
                    resp = sm.Transmit(new CommandApdu(0x00, 0x20, 0x00, (byte)pinRef, padded));
                }
            }

            // Only 63C1..63CF mean a wrong PIN with tries left. 63C0 is handled as blocked just
            // below.
            if (resp.StatusWord is >= 0x63C1 and <= 0x63CF)
            {
                var left = resp.StatusWord & 0x0F;
                throw new CardException(left == 1
                    ? "PIN incorrecto. Le queda 1 intento: si se equivoca otra vez, el DNIe se bloquea."
                    : $"PIN incorrecto. Le quedan {left} intentos. Al llegar a 0 el DNIe se bloquea.");
            }
            if (resp.StatusWord is 0x63C0 or 0x6983)
                throw new CardException("El PIN del DNIe está bloqueado. Hay que desbloquearlo en RENIEC.");
            if (resp.StatusWord == 0x6982)
                throw new CardException("El DNIe exige un canal de terminal adicional (CWA-14890); no se intentará saltarlo.");
            resp.EnsureSuccess("Verificar PIN");
        }
        finally
        {
            // Both buffers are wiped even when a transmit or a check throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(pinBytes);
            if (padded is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(padded);
        }
    }

    private static void SelectPinContext(IApduTransport sm, CardReport report, int pinRef)
    {
        try
        {
            // References without bit 0x80 work from the master file. The rest use the PIN's path
            // when it starts at 3F00, else the PKCS#15 AID.
            if ((pinRef & 0x80) == 0)
            {
                Iso7816.SelectMasterFile(sm);
                return;
            }
            var path = report.Pins.FirstOrDefault(p => p.Reference == pinRef)?.Path;
            if (path is { Length: >= 2 } && path[0] == 0x3F && path[1] == 0x00)
            {
                Iso7816.SelectMasterFile(sm);
                // The path after 3F00 is selected two bytes at a time, and an odd trailing byte is
                // ignored.
                for (var i = 2; i + 1 < path.Length; i += 2)
                    Iso7816.SelectFile(sm, (ushort)((path[i] << 8) | path[i + 1]));
            }
            else if (report.Pkcs15Aid is { } aid)
            {
                Iso7816.SelectApplication(sm, aid);
            }
        }
        catch (CardException)
        {
            // No todas las tarjetas/simuladores aceptan todos los contextos. Si la
            // selección falla, se deja el contexto actual y la calibración decide.
        }
    }

    internal static IReadOnlyList<CardKey> OrderKeys(CardReport report)
    {
        // With no signing certificate, or an empty Id, the first criterion is false for every key.
        var certId = report.Certificates.FirstOrDefault(c => c.IsSigning)?.Id ?? [];
        // The ordering is stable, so keys tied on all three criteria keep report order.
        return report.Keys
            .OrderByDescending(k => certId.Length > 0 && k.Id.AsSpan().SequenceEqual(certId))
            .ThenByDescending(k => k.NonRepudiation == true)
            .ThenByDescending(k =>
                k.Label.Contains("firma", StringComparison.OrdinalIgnoreCase) ||
                k.Label.Contains("sign", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    internal static IReadOnlyList<SignVariant> CandidateVariants(IEnumerable<CardKey> keys)
    {
        var result = new List<SignVariant>();
        var seen = new HashSet<string>();
        // Variants with the same Key are dropped, and the first name added wins.
        void Add(SignVariant v) { if (seen.Add(v.Key)) result.Add(v); }

        var keyList = keys.ToList();

        // Primero las claves que describen su ruta de fichero.
        // El orden refleja el emparejamiento más probable: la unidad cuya Id
        // coincide con la del certificado de firma y, después, la referencia
        // etiquetada como clave de no repudio o firma.
        foreach (var key in keyList.Where(k => k.Path is { Length: >= 2 }))
        {
            var path = key.Path!;
            // The last path byte becomes the low byte of a two-byte reference. For example, a path
            // ending in 05 gives MSE data 84 02 01 05.
            var refNumber = path[^1];
            var id = key.KeyFileId;
            Add(new SignVariant($"{key.Label}: clave 01{refNumber:X2} (DNIe España), DigestInfo",
                [0x84, 0x02, 0x01, refNumber], SendDigestInfo: true));
            Add(new SignVariant($"{key.Label}: alg FF140100 + clave 01{refNumber:X2}, DigestInfo",
                [0x80, 0x04, 0xFF, 0x14, 0x01, 0x00, 0x84, 0x02, 0x01, refNumber], SendDigestInfo: true));
            // When the file id starts with 01, these would equal the two variants above.
            if (id[0] != 1)
            {
                Add(new SignVariant($"{key.Label}: clave {Convert.ToHexString(id)}, DigestInfo",
                    [0x84, 0x02, id[0], id[1]], SendDigestInfo: true));
                Add(new SignVariant($"{key.Label}: alg FF140100 + clave {Convert.ToHexString(id)}, DigestInfo",
                    [0x80, 0x04, 0xFF, 0x14, 0x01, 0x00, 0x84, 0x02, id[0], id[1]], SendDigestInfo: true));
            }
        }
        foreach (var keyRef in keyList.Select(k => k.KeyReference).OfType<int>().Distinct())
        {
            foreach (var variant in DnieSigningKey.Variants(keyRef)) Add(variant);
        }
        // Claves sin referencia anunciada: se usa el último byte de su ruta.
        foreach (var keyRef in keyList.Where(k => k.KeyReference is null && k.Path is { Length: >= 2 })
                 .Select(k => (int)k.Path![^1]).Distinct())
        {
            foreach (var variant in DnieSigningKey.Variants(keyRef)) Add(variant);
        }
        // Se cae a las referencias clásicas cuando el chip no anunció ninguna.
        if (keyList.All(k => k.KeyReference is null))
        {
            foreach (var keyRef in DnieSigningKey.DefaultKeyReferences)
            {
                foreach (var variant in DnieSigningKey.Variants(keyRef)) Add(variant);
            }
        }
        return result;
    }

    private static IEnumerable<SignVariant> Variants(int keyRef)
    {
        // Only the low byte of the reference is sent.
        var kr = (byte)keyRef;
        // Candidatas: MSE:SET con la referencia de clave y, en su caso, un
        // algoritmo; el digest se envía como DigestInfo o como hash.
        yield return new SignVariant($"key {kr:X2}, DigestInfo",
            [0x84, 0x01, kr], SendDigestInfo: true);
        yield return new SignVariant($"key {kr:X2}, alg 02, DigestInfo",
            [0x80, 0x01, 0x02, 0x84, 0x01, kr], SendDigestInfo: true);
        yield return new SignVariant($"key {kr:X2}, alg 42 (SHA-256), hash",
            [0x80, 0x01, 0x42, 0x84, 0x01, kr], SendDigestInfo: false);
        yield return new SignVariant($"key {kr:X2}, alg 12, DigestInfo",
            [0x80, 0x01, 0x12, 0x84, 0x01, kr], SendDigestInfo: true);
        // Variante IAS-ECC: PSO:HASH con el digest y después PSO:COMPUTE
        // DIGITAL SIGNATURE sin datos.
        yield return new SignVariant($"key {kr:X2}, alg 42, PSO:HASH + CDS (IAS-ECC)",
            [0x80, 0x01, 0x42, 0x84, 0x01, kr], SendDigestInfo: false, HashFirst: true);
        yield return new SignVariant($"key {kr:X2}, alg 12, PSO:HASH + CDS (IAS-ECC)",
            [0x80, 0x01, 0x12, 0x84, 0x01, kr], SendDigestInfo: false, HashFirst: true);
    }

    private static (string Status, byte[]? Signature) TrySign(IApduTransport sm, SignVariant variant, byte[] digest)
    {
        // PSO:COMPUTE DIGITAL SIGNATURE: CLA 00, INS 2A, P1 9E, P2 9A.
        var mse = sm.Transmit(new CommandApdu(0x00, 0x22, 0x41, 0xB6, variant.MseData));
        // A rejected MSE:SET ends the attempt without sending PSO.
        if (!mse.IsSuccess) return ($"MSE {mse.StatusWord:X4}", null);

        ApduResponse sig;
        if (variant.HashFirst)
        {
            // IAS-ECC: pasar el hash al chip (PSO:HASH con TLV 90) y luego
            // firmarlo (PSO:COMPUTE SIGNATURE 9E9A, Le=256).
            var hash = sm.Transmit(new CommandApdu(0x00, 0x2A, 0x90, 0xA0,
                Tlv.Encode(0x90, digest)));
            if (!hash.IsSuccess) return ($"PSO:HASH {hash.StatusWord:X4}", null);
            // Le 0x100 asks for up to 256 bytes, the size of a 2048-bit RSA signature.
            sig = sm.Transmit(new CommandApdu(0x00, 0x2A, 0x9E, 0x9A, Le: 0x100));
        }
        else
        {
            // La tarjeta completa el padding PKCS#1; el host no lo envía.
            byte[] payload = variant.SendDigestInfo
                ? [.. DnieSigningKey.Sha256DigestInfoPrefix, .. digest]
                : digest;
            sig = sm.Transmit(new CommandApdu(0x00, 0x2A, 0x9E, 0x9A, payload, Le: 0x100));
        }
        // A 6982 on PSO is flagged because SignDigest turns it into its own message about the PIN.
        return sig.IsSuccess
            ? ("9000", sig.Data)
            : ($"PSO {sig.StatusWord:X4}" +
               (sig.StatusWord == 0x6982 ? " (¿pide PIN por cada firma?)" : ""), null);
    }

    public byte[] SignDigest(byte[] digest, HashAlgorithmName hashAlgorithm)
    {
        // The DigestInfo prefix and the calibrated variants assume SHA-256.
        if (hashAlgorithm != HashAlgorithmName.SHA256)
            throw new SigningException("El DNIe se usa con SHA-256.");
        using (_gate.EnterScope())
        {
            var (status, sig) = TrySign(_sm, _variant, digest);
            if (sig is null)
            {
                throw new CardException(
                    status.StartsWith("PSO 6982", StringComparison.Ordinal)
                        ? "El DNIe pidió el PIN otra vez para esta firma. Vuelva a abrir la firma con DNIe."
                        : $"Firmar con el DNIe: la tarjeta respondió {status}.");
            }
            return sig;
        }
    }

    /// <summary>
    /// Disposing the key also disposes the transport it was calibrated with.
    /// </summary>
    public void Dispose() => _sm.Dispose();

    public sealed record SignVariant(string Name, byte[] MseData, bool SendDigestInfo, bool HashFirst = false)
    {
        /// <summary>
        /// Name is left out, so variants differing only in label count as one.
        /// </summary>
        public string Key => $"{Convert.ToHexString(MseData)}/{SendDigestInfo}/{HashFirst}";
    }
}
