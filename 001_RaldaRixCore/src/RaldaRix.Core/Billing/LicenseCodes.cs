using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Billing;

/// <summary>
/// Códigos de activación — cómo un plan de pago llega al equipo del cliente.
///
/// Un código es el payload firmado de un <see cref="License"/>:
///
///     DF1.&lt;payload-base64url&gt;.&lt;firma-ECDSA-P256&gt;
///
/// <para>
/// El cliente NO puede fabricar un código: sólo la clave privada del servidor
/// (Mission Control) puede firmar. El programa trae embebida la clave pública
/// correspondiente — por eso <see cref="EmbeddedPublicKeys"/> es una lista: al
/// rotar la clave, el programa nuevo acepta códigos viejos Y nuevos por igual.
/// </para>
/// </summary>
public static class LicenseCodes
{
    /// <summary>
    /// The prefix is part of the signed bytes, so changing it invalidates every code already
    /// issued.
    /// </summary>
    public const string Prefix = "DF1";
    /// <summary>
    /// Split allows twice this length before cleaning, to leave room for whitespace and formatting
    /// characters, and this length after cleaning.
    /// </summary>
    public const int MaxCodeLength = 1200;

    /// <summary>
    /// Claves públicas aceptadas, en base64 (SPKI de P-256).
    ///
    /// Una por generación de clave. Rotar = generar la nueva, firmar con ella
    /// de aquí en adelante, y agregar su pública acá en la siguiente versión.
    ///
    /// Mientras esté vacía, las activaciones siguen apagadas (ver
    /// <see cref="LicenseProblem.NotEnabled"/>).
    /// </summary>
    public static readonly IReadOnlyList<string> EmbeddedPublicKeys =
    [
        // Generación DF-LICENSE-2026-06.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEis45bjo2XzMmm32DaMOi1D9Qc0hGPNalp8Q5S9p/Be7f9E+xwIWaR72HzPMvYKIV3YxETaEMCpo14H8zavtTmg==",
    ];

    /// <summary>
    /// Fields holding their type's default, such as zero or null, are left out to keep the code
    /// short. On reading, absent fields fall back to the record's initializers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    // ─── Claves (solo para Mission Control y las pruebas) ──────────────────

    /// <summary>Genera un par ECDSA P-256 y lo devuelve en base64 (PKCS#8 / SPKI).</summary>
    public static (string PrivateKeyBase64, string PublicKeyBase64) NewKeyPair()
    {
        // Signatures on P-256 are 64 bytes in the format used here, and that is the exact length
        // Split requires.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (
            Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Comprueba que la clave privada es válida y devuelve su pública.
    /// Útil para confirmar, al configurar Mission Control, que éste firma con
    /// la clave que el programa lleva embebida.
    /// </summary>
    public static string? PublicKeyOf(string privateKeyBase64)
    {
        try
        {
            // No curve is given because the imported PKCS#8 key carries its own.
            using var ecdsa = ECDsa.Create();
            // Null and surrounding whitespace are tolerated so a pasted config value works.
            // Anything undecodable returns null instead of throwing.
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String((privateKeyBase64 ?? "").Trim()), out _);
            return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        }
        catch (FormatException) { return null; }
        catch (CryptographicException) { return null; }
    }

    // ─── Emisión (Mission Control) ─────────────────────────────────────────

    /// <summary>
    /// Firma una licencia con la clave privada del servidor y devuelve el código
    /// que se le entrega al cliente.
    ///
    /// Antes de firmar normaliza el titular, los puestos, la referencia y los
    /// equipos de <paramref name="license"/>.
    /// </summary>
    public static string Issue(License license, string privateKeyBase64)
    {
        // Verify rejects unpaid plans as UnknownPlan, so issuing one would produce a code no
        // client accepts.
        if (!BillingPlans.IsPaid(license.PlanId))
            throw new ArgumentException("Plan desconocido.", nameof(license));

        // CoversDevice compares normalized codes ordinally, so devices are normalized and
        // deduplicated here. An invalid code aborts issuance rather than being dropped.
        var devices = license.Devices
            .Select(d => DeviceCode.Normalize(d) ?? throw new ArgumentException($"Código de equipo no válido: {d}", nameof(license)))
            .Distinct()
            .ToList();

        // Holder is cut to 80 characters and Seats is clamped to 1..500, so Seats 0 becomes 1 and
        // 900 becomes 500. References are upper-cased to agree with the case-insensitive
        // revocation check.
        var holder = license.Holder.Trim();
        var normalized = license with
        {
            Devices   = devices,
            Holder    = holder.Length > 80 ? holder[..80] : holder,
            Seats     = Math.Clamp(license.Seats, 1, 500),
            Reference = string.IsNullOrWhiteSpace(license.Reference)
                ? NewReference()
                : license.Reference.Trim().ToUpperInvariant(),
            IssuedAt  = license.IssuedAt == default ? DateTimeOffset.UtcNow : license.IssuedAt,
        };

        // These exact bytes are signed and travel verbatim inside the code, so the verifier checks
        // them without re-serializing.
        var payload = JsonSerializer.SerializeToUtf8Bytes(normalized, Json);

        using var ecdsa = ECDsa.Create();
        try
        {
            // Decode and import failures both become ArgumentException, so callers handle a bad
            // server key in one way.
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64.Trim()), out _);
        }
        catch (FormatException)
        {
            throw new ArgumentException("La clave de licencias del servidor no es válida.", nameof(privateKeyBase64));
        }
        catch (CryptographicException)
        {
            throw new ArgumentException("La clave de licencias del servidor no es válida.", nameof(privateKeyBase64));
        }
        // P1363 gives a fixed 64-byte signature, which Split requires. DER output would vary in
        // length and be rejected.
        var signature = ecdsa.SignData(Signed(payload), HashAlgorithmName.SHA256,
                                       DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        // Base64url without padding keeps the code free of '+', '/' and '='.
        return $"{Prefix}.{B64(payload)}.{B64(signature)}";
    }

    // ─── Verificación (programa del cliente) ───────────────────────────────

    /// <summary>
    /// Mira un código sin verificar la firma — para pintar "este código es para
    /// la agencia X" mientras se teclea. NUNCA decide nada por sí solo.
    /// </summary>
    public static License? Peek(string? code)
        => Split(code) is { } parts ? ParsePayload(parts.Payload) : null;

    /// <summary>
    /// Verifica un código para un equipo concreto.
    /// </summary>
    /// <param name="code">Lo que el cliente pegó. Puede traer espacios o saltos de línea.</param>
    /// <param name="deviceCode">Este equipo — ver <see cref="DeviceCode"/>.</param>
    /// <param name="today">Hoy, en la hora local del equipo.</param>
    /// <param name="revoked">Referencias anuladas.</param>
    /// <param name="publicKeys">Claves aceptadas; por defecto las del programa.</param>
    /// <param name="anyDevice">True para vista previa: no pide coincidencia de equipo.</param>
    public static LicenseCheck Verify(
        string?                    code,
        string                     deviceCode,
        DateOnly                   today,
        IEnumerable<string>?       revoked   = null,
        IReadOnlyList<string>?     publicKeys = null,
        bool                       anyDevice  = false)
    {
        if (string.IsNullOrWhiteSpace(code))
            return new(null, LicenseProblem.Empty);

        var keys = publicKeys ?? EmbeddedPublicKeys;
        // With no keys no code can pass, so this reports activations as off instead of a bad
        // signature.
        if (keys.Count == 0)
            return new(null, LicenseProblem.NotEnabled);

        if (Split(code) is not { } parts)
            return new(null, LicenseProblem.Malformed);

        // La firma manda sobre el contenido: si no cierra, ni miramos el JSON.
        var signed = keys.Any(k => SignatureMatches(k, parts.Payload, parts.Signature));
        if (!signed)
            return new(null, LicenseProblem.BadSignature);

        // Parsing happens only after some key accepted the signature, so unsigned JSON is never
        // read here.
        if (ParsePayload(parts.Payload) is not { } license)
            return new(null, LicenseProblem.Malformed);

        // From here on the license is returned with the problem, so the caller can still show what
        // the code contains.
        if (!BillingPlans.IsPaid(license.PlanId))
            return new(license, LicenseProblem.UnknownPlan);

        // Only the first failure is reported. An expired code for another device reports
        // OtherDevice.
        if (!anyDevice && !license.CoversDevice(deviceCode))
            return new(license, LicenseProblem.OtherDevice);

        if (license.IsExpired(today))
            return new(license, LicenseProblem.Expired);

        // An empty reference can never be revoked. Matching ignores case.
        if (revoked is not null && license.Reference.Length > 0 &&
            revoked.Contains(license.Reference, StringComparer.OrdinalIgnoreCase))
            return new(license, LicenseProblem.Revoked);

        return new(license, LicenseProblem.None);
    }

    /// <summary>Referencia corta de seis caracteres para localizar la licencia.</summary>
    public static string NewReference() => DeviceCode.New().Replace("DF-", "").Replace("-", "")[..6];

    /// <summary>Lo que se firma es el prefijo más el payload, para que nadie pueda
    /// cambiar la versión del formato sin invalidar la firma.</summary>
    private static byte[] Signed(byte[] payload)
    {
        // The signature covers "DF1." plus the payload. These bytes always use the constant, so
        // the casing of a pasted prefix does not affect verification.
        var head = Encoding.ASCII.GetBytes(Prefix + ".");
        var signed = new byte[head.Length + payload.Length];
        head.CopyTo(signed, 0);
        payload.CopyTo(signed, head.Length);
        return signed;
    }

    private static bool SignatureMatches(string publicKeyBase64, byte[] payload, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // A key that fails to decode or import counts as a non-match, so the remaining keys
            // are still tried.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(Signed(payload), signature, HashAlgorithmName.SHA256,
                                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Separa <c>DF1.payload.firma</c> en sus dos partes, ya decodificadas.</summary>
    private static (byte[] Payload, byte[] Signature)? Split(string? code)
    {
        // Oversized input is rejected before the cleaned copy is built.
        if (code is null || code.Length > MaxCodeLength * 2) return null;
        // Lo que el cliente pudo pegar: espacios al partir la línea, y asteriscos
        // o comillas invertidas si pasó por un chat que le da formato.
        var clean = new string(code.Where(c => !char.IsWhiteSpace(c) && c != '*' && c != '`').ToArray());
        if (clean.Length > MaxCodeLength) return null;

        var parts = clean.Split('.');
        // The code must have exactly three dot-separated parts.
        if (parts.Length != 3 || !parts[0].Equals(Prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var payload = FromB64(parts[1]);
        var signature = FromB64(parts[2]);
        // An empty payload, a signature that is not 64 bytes, or undecodable base64 is treated as
        // malformed.
        if (payload is not { Length: > 0 } || signature is not { Length: 64 })
            return null;

        return (payload, signature);
    }

    private static License? ParsePayload(byte[] payload)
    {
        try
        {
            var license = JsonSerializer.Deserialize<License>(payload, Json);
            // A payload without a plan id is treated as unreadable.
            return license is { PlanId: { Length: > 0 } } ? license : null;
        }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// '+' and '/' become '-' and '_' and padding is dropped. FromB64 reverses this.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Decodifica base64url tolerando el relleno que se pierde al copiar.</summary>
    private static byte[]? FromB64(string s)
    {
        try
        {
            var raw = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four: length 10 gets two '=' and length 12 gets
            // none. A length with remainder 1 cannot decode, so it throws and returns null.
            return Convert.FromBase64String(raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '='));
        }
        catch (FormatException) { return null; }
    }
}

/// <param name="License">Presente si el código se pudo leer y la firma es válida.</param>
public sealed record LicenseCheck(License? License, LicenseProblem Problem)
{
    /// <summary>
    /// A failure found before parsing carries no license, so both conditions are checked.
    /// </summary>
    public bool Ok => Problem == LicenseProblem.None && License is not null;

    /// <summary>Lo que se le muestra al cliente — en su idioma, sin culpar.</summary>
    public string Message => Problem switch
    {
        LicenseProblem.None         => "Código correcto.",
        LicenseProblem.Empty        => "Pegue el código de activación que le enviamos.",
        LicenseProblem.Malformed    => "Ese código está incompleto. Cópielo entero, desde «DF1.» hasta el final.",
        LicenseProblem.BadSignature => "Ese código no es válido. Cópielo de nuevo tal como se lo enviamos.",
        LicenseProblem.UnknownPlan  => "Ese código es de un plan que esta versión no conoce. Actualice RaldaRix y pruebe otra vez.",
        LicenseProblem.Expired      => "Ese código ya venció. Renueve su plan para recibir uno nuevo.",
        LicenseProblem.OtherDevice  => "Ese código es de otro equipo. Envíenos el código de ESTE equipo y le damos el suyo.",
        LicenseProblem.Revoked      => "Ese código fue anulado. Escríbanos si cree que es un error.",
        LicenseProblem.NotEnabled   => "Las activaciones todavía no están habilitadas en esta versión.",
        _ => "Las activaciones todavía no están habilitadas en esta versión.",
    };
}
