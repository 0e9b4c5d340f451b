using System.Formats.Asn1;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;

namespace RaldaRix.Core.Card;

/// <summary>
/// PACE (BSI TR-03110) con mapeo genérico sobre curvas elípticas, usando el CAN impreso en el
/// DNIe como contraseña para abrir un canal seguro con la tarjeta.
/// </summary>
/// <remarks>
/// La secuencia es corta y está toda aquí:
/// <list type="number">
/// <item><description>MSE Set AT con el OID del protocolo, la referencia de la contraseña y el
/// identificador de los parámetros de dominio.</description></item>
/// <item><description>General Authenticate, paso 1: la tarjeta devuelve su nonce cifrado con Kπ.</description></item>
/// <item><description>Paso 2: mapeo. Cada lado genera un par efímero, se intercambian los puntos y
/// el generador nuevo es s·G + H, donde H es el secreto compartido del intercambio.</description></item>
/// <item><description>Paso 3: acuerdo de claves sobre el generador mapeado. La coordenada X del
/// secreto compartido y dos derivaciones dan K<sub>enc</sub> y K<sub>mac</sub>.</description></item>
/// <item><description>Paso 4: autenticación. Cada lado envía un CMAC de 8 bytes sobre la clave
/// pública del otro.</description></item>
/// </list>
/// Si la tarjeta responde con 63 Cx, el CAN es incorrecto y x indica los intentos que quedan.
/// </remarks>
public static class Pace
{
    /// <summary>
    /// Password reference values sent in tag 83 of MSE Set AT; Establish defaults to the CAN.
    /// </summary>
    public const byte PasswordMrz = 0x01;
    public const byte PasswordCan = 0x02;
    public const byte PasswordPin = 0x03;
    public const byte PasswordPuk = 0x04;

    /// <summary>
    /// Lee la lista de variantes PACE que publica la tarjeta. No requiere conocer ninguna clave ni
    /// ninguna AID: el fichero va sin cifrar y sin autenticar.
    /// </summary>
    public static IReadOnlyList<PaceInfo> ReadCardAccess(IApduTransport t)
    {
        // Primero se lee por identificador corto; si no da datos, se selecciona el fichero
        // desde el fichero maestro por su identificador.
        SelectedFile f;
        byte[] data;
        try
        {
            // 0x1C is the short identifier of EF.CardAccess and 0x011C its full identifier below.
            // 2048 is the read limit passed in both paths.
            data = Iso7816.ReadWholeFile(t, 0x1C, 2048, null);
            // An empty read is not treated as an answer; it falls through to selecting the file
            // explicitly.
            if (data.Length > 0) return CardAccessParser.Parse(data);
        }
        catch (CardException)
        {
            // Se prueba la vía alternativa más abajo.
        }

        Iso7816.SelectMasterFile(t);
        f = Iso7816.SelectFile(t, 0x011C);
        // Some cards only accept the selection when the FCI is requested, so a plain failure is
        // retried that way before giving up.
        if (!f.Ok) f = Iso7816.SelectWithFci(t, 0x011C);
        if (!f.Ok)
        {
            throw new CardException(
                $"Seleccionar EF.CardAccess: la tarjeta respondió {f.StatusWord:X4} ({ApduResponse.Explain(f.StatusWord)}).");
        }

        // Reads from the currently selected file (no short identifier), passing the Size returned
        // by the selection.
        return CardAccessParser.Parse(Iso7816.ReadWholeFile(t, null, 2048, f.Size));
    }

    /// <summary>Establece el canal seguro PACE. <paramref name="password"/> es el CAN de seis dígitos.</summary>
    public static SecureMessaging Establish(
        IApduTransport t, string password, PaceInfo info, byte passwordRef = PasswordCan, Action<string>? log = null)
    {
        if (!info.IsSupported)
            throw new CardException($"Variante PACE no soportada todavía: {info}.");

        if (string.IsNullOrWhiteSpace(password))
            throw new CardException("Falta el CAN (6 dígitos impresos en el DNIe).");

        int length = info.KeyLength;
        // IsSupported is checked first, so ParameterId is expected here; an id missing from
        // PaceCurves throws CardException.
        var domain = PaceCurves.Get(info.ParameterId!.Value);

        // 1. MSE Set AT -------------------------------------------------------
        byte[] oidBody = OidBody(info.Oid);
        // Tag 80 carries the OID content without its 06/length header, 83 the password reference,
        // and 84 the domain parameter id as one byte (the known ids are 8 to 18).
        byte[] mseData =
        [
            .. Tlv.Encode(0x80, oidBody),
            .. Tlv.Encode(0x83, [passwordRef]),
            .. Tlv.Encode(0x84, [(byte)info.ParameterId!.Value]),
        ];

        // P1-P2 C1 A4 is Set for the authentication template (AT).
        t.Transmit(new CommandApdu(0x00, 0x22, 0xC1, 0xA4, mseData, null))
         .EnsureSuccess("PACE: MSE Set AT");

        log?.Invoke($"PACE: protocolo {info}");

        // 2. Nonce de la tarjeta (cifrado con Kπ) -----------------------------
        byte[] encryptedNonce = GeneralAuthenticate(t, [], last: false, expectTag: 0x80, step: "PACE paso 1 (nonce)");

        // Kπ comes from the trimmed password's ASCII bytes with KDF counter 3. Non-ASCII
        // characters are encoded as '?'.
        byte[] kPi = PaceCrypto.Kdf(Encoding.ASCII.GetBytes(password.Trim()), PaceCrypto.KdfPi, length);
        // Zero IV and no padding: the encrypted nonce must be a whole number of 16-byte blocks.
        // The sign argument 1 reads the plaintext as an unsigned big-endian s.
        BigInteger s = new(1, PaceCrypto.AesCbc(kPi, new byte[16], encryptedNonce, encrypt: false));

        // 3. Mapeo: G' = s*G + H ---------------------------------------------
        BigInteger ephemeral = RandomScalar(domain.N);
        // This ephemeral scalar is used only for the mapping; step 3 draws a fresh one.
        ECPoint mapData = domain.G.Multiply(ephemeral).Normalize();

        byte[] mappedReply = GeneralAuthenticate(
            t, Tlv.Encode(0x81, mapData.GetEncoded(compressed: false)),
            last: false, expectTag: 0x82, step: "PACE paso 2 (mapeo)");

        ECPoint hIcc = DecodePoint(domain, mappedReply);
        ECPoint sharedPoint = hIcc.Multiply(ephemeral).Normalize();
        // An infinite H would make G' equal s·G alone, so the exchange is stopped.
        if (sharedPoint.IsInfinity)
            throw new CardException("PACE: punto de mapeo inválido.");

        // G' = s·G + H. Both sides must reach the same point or the tokens in step 4 will not
        // match.
        ECPoint mappedGenerator = domain.G.Multiply(s).Add(sharedPoint).Normalize();

        // 4. Acuerdo de claves sobre G' --------------------------------------
        BigInteger privateB = RandomScalar(domain.N);
        ECPoint pub = mappedGenerator.Multiply(privateB).Normalize();

        byte[] keyReply = GeneralAuthenticate(
            t, Tlv.Encode(0x83, pub.GetEncoded(compressed: false)),
            last: false, expectTag: 0x84, step: "PACE paso 3 (acuerdo de claves)");

        ECPoint icc = DecodePoint(domain, keyReply);
        // A card echoing our own point would give a shared secret both sides already know without
        // the CAN, so it is rejected.
        if (icc.Equals(pub)) throw new CardException("PACE: la tarjeta devolvió nuestra propia clave (ataque o error).");

        // Only the X coordinate feeds the KDF. BouncyCastle encodes it at full field length, so
        // leading zero bytes are kept.
        byte[] sharedSecret = icc.Multiply(privateB).Normalize().AffineXCoord.GetEncoded();

        byte[] kEnc = PaceCrypto.Kdf(sharedSecret, PaceCrypto.KdfEnc, length);
        byte[] kMac = PaceCrypto.Kdf(sharedSecret, PaceCrypto.KdfMac, length);

        // 5. Autenticación mutua ---------------------------------------------
        byte[] tPcd = PaceCrypto.Cmac(kMac, PublicKeyDataObject(info.Oid, keyReply), 8);

        // CLA 00 (last: true) ends the command chain opened by steps 1 to 3.
        byte[] authReply = GeneralAuthenticateRaw(
            t, Tlv.Encode(0x85, tPcd), last: true, step: "PACE paso 4 (autenticación)");

        byte[]? tIcc = Tlv.Find(authReply, 0x86);
        if (tIcc is null) throw new CardException("PACE: la tarjeta no envió su token.");

        // Each token is a MAC over the other side's public key: ours covers the card's point
        // (keyReply), and the card's covers our point.
        byte[] expectedIcc = PaceCrypto.Cmac(kMac, PublicKeyDataObject(info.Oid, pub.GetEncoded(compressed: false)), 8);
        // Tokens of different lengths compare as unequal. The comparison takes the same time
        // wherever the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(tIcc, expectedIcc))
            throw new CardException("PACE: token de la tarjeta inválido. ¿El CAN es correcto?");

        // Los datos de autenticación de chip (PACE-CAM) solo se anotan; no se verifican.
        if (info.Mapping == PaceMapping.EcdhChipAuth && Tlv.Find(authReply, 0x8A) is not null)
            log?.Invoke("PACE-CAM: la tarjeta envió datos de autenticación de chip (verificación pendiente de implementar).");

        log?.Invoke("PACE: canal seguro establecido.");
        // From here on, every APDU has to go through the returned SecureMessaging with these two
        // keys.
        return new SecureMessaging(t, kEnc, kMac);
    }

    private static readonly SecureRandom Rng = new();

    /// <summary>General Authenticate y el envoltorio 7C; devuelve el contenido de la plantilla.</summary>
    private static byte[] GeneralAuthenticate(IApduTransport t, byte[] dynamicData, bool last, int expectTag, string step)
    {
        byte[] data = GeneralAuthenticateRaw(t, dynamicData, last, step);
        return Tlv.Find(data, expectTag) ?? throw new CardException($"{step}: respuesta sin el dato esperado (tag {expectTag:X2}).");
    }

    private static byte[] GeneralAuthenticateRaw(IApduTransport t, byte[] dynamicData, bool last, string step)
    {
        // CLA 10 marks command chaining for every step except the last.
        CommandApdu cmd = new(
            Cla: last ? (byte)0x00 : (byte)0x10,
            Ins: 0x86, P1: 0x00, P2: 0x00,
            Data: Tlv.Encode(0x7C, dynamicData),
            Le: 256);

        ApduResponse r = t.Transmit(cmd);
        // 6700 (wrong length) is retried once without Le, for cards that reject Le 256.
        if (r.StatusWord == 0x6700) r = t.Transmit(cmd with { Le = null });

        // Checked before EnsureSuccess so the retry count reaches the user. For example, 63C2
        // reports 2 tries left.
        if (r.StatusWord is >= 0x63C0 and <= 0x63CF)
            throw new CardException(
                $"CAN incorrecto. Quedan {r.StatusWord & 0x0F} intentos antes de que la tarjeta se suspenda.");
        r.EnsureSuccess(step);

        return Tlv.Find(r.Data, 0x7C)
               ?? throw new CardException($"{step}: respuesta sin plantilla 7C.");
    }

    /// <summary>Public Key Data Object: 7F49 { 06 OID, 86 public point }.</summary>
    internal static byte[] PublicKeyDataObject(string oid, byte[] point)
    {
        // Unlike the MSE body, the PKDO keeps the full DER OID, including tag 06 and the length.
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.WriteObjectIdentifier(oid);
        byte[] oidDer = w.Encode();
        byte[] value = [.. oidDer, .. Tlv.Encode(0x86, point)];
        return Tlv.Encode(0x7F49, value);
    }

    /// <summary>
    /// DER de un OID dejando solo el contenido (sin el 06 y la longitud): es lo que espera el MSE.
    /// </summary>
    private static byte[] OidBody(string oid)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.WriteObjectIdentifier(oid);
        byte[] der = w.Encode();
        // Dropping two bytes assumes a short-form length, meaning the OID content is under 128
        // bytes.
        return der[2..];   // 06 len body...
    }

    /// <summary>
    /// Decodifica un punto de la curva comprobando que pertenece al dominio. Este paso no es
    /// opcional: el punto llega de la tarjeta y, sin comprobarlo, un punto fuera de la curva
    /// permitiría un ataque de curva inválida.
    /// </summary>
    private static ECPoint DecodePoint(X9ECParameters domain, byte[] encoded)
    {
        try
        {
            // Only ArgumentException from decoding is wrapped below; any other exception
            // propagates as it is.
            ECPoint point = domain.Curve.DecodePoint(encoded).Normalize();
            if (!point.IsValid())
                throw new CardException("PACE: la tarjeta envió un punto que no está en la curva.");
            return point;
        }
        catch (ArgumentException e)
        {
            throw new CardException("PACE: punto de curva mal formado.", e);
        }
    }

    /// <summary>Escalar aleatorio en [1, n).</summary>
    private static BigInteger RandomScalar(BigInteger n)
    {
        BigInteger x;
        // Rejection sampling: BitLength random bits give a value in [0, 2^bits), and zero or
        // values ≥ n are drawn again. More than half of the draws are accepted.
        do { x = new BigInteger(n.BitLength, Rng); }
        while (x.SignValue <= 0 || x.CompareTo(n) >= 0);
        return x;
    }
}

/// <summary>
/// Parámetros de dominio de las curvas que usan los chips PACE, con el identificador numérico que
/// manda el estándar.
/// </summary>
public static class PaceCurves
{
    /// <summary>
    /// The factories run on every Get, so each call builds its own parameter object.
    /// </summary>
    private static readonly Dictionary<int, (string Name, Func<X9ECParameters> Params)> Map = new()
    {
        [8]  = ("secp192r1",      () => Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp192r1")),
        [9]  = ("brainpoolP192r1", () => Org.BouncyCastle.Asn1.TeleTrust.TeleTrusTNamedCurves.GetByName("brainpoolP192r1")),
        [10] = ("secp224r1",      () => Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp224r1")),
        [11] = ("brainpoolP224r1", () => Org.BouncyCastle.Asn1.TeleTrust.TeleTrusTNamedCurves.GetByName("brainpoolP224r1")),
        [12] = ("secp256r1",      () => Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp256r1")),
        [13] = ("brainpoolP256r1", () => Org.BouncyCastle.Asn1.TeleTrust.TeleTrusTNamedCurves.GetByName("brainpoolP256r1")),
        [14] = ("brainpoolP320r1", () => Org.BouncyCastle.Asn1.TeleTrust.TeleTrusTNamedCurves.GetByName("brainpoolP320r1")),
        [15] = ("secp384r1",      () => Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp384r1")),
        [16] = ("brainpoolP384r1", () => Org.BouncyCastle.Asn1.TeleTrust.TeleTrusTNamedCurves.GetByName("brainpoolP384r1")),
        [17] = ("brainpoolP512r1", () => Org.BouncyCastle.Asn1.TeleTrust.TeleTrusTNamedCurves.GetByName("brainpoolP512r1")),
        [18] = ("secp521r1",      () => Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp521r1")),
    };

    public static bool IsKnown(int id) => Map.ContainsKey(id);

    public static string Name(int id) => Map.TryGetValue(id, out var v) ? v.Name : $"id {id}";

    public static X9ECParameters Get(int id) =>
        Map.TryGetValue(id, out var v) ? v.Params()
        : throw new CardException($"Parámetros de dominio PACE no soportados: {id}.");
}

/// <summary>
/// Primitivas de TR-03110: KDF propia del estándar, AES, CMAC y relleno ISO 9797-1 de método 2.
/// Ojo con el KDF: <i>no</i> es HKDF. Es SHA-1 o SHA-256 sobre el secreto seguido de un contador
/// de cuatro bytes donde el último es el del contador (el resto es cero), y la salida se trunca
/// a la longitud de la clave.
/// </summary>
public static class PaceCrypto
{
    /// <summary>Contadores del KDF del estándar.</summary>
    public const int KdfEnc = 1;
    public const int KdfMac = 2;
    public const int KdfPi = 3;

    public static byte[] Kdf(byte[] secret, int counter, int keyLength)
    {
        byte[] input = new byte[secret.Length + 4];
        secret.CopyTo(input, 0);
        // The counter fills only the last byte, so a value over 255 wraps. For example, a 32-byte
        // secret with counter 1 hashes 36 bytes ending in 00 00 00 01.
        input[^1] = (byte)counter;            // el contador va al final, en el último byte

        // A 16-byte key takes the first 16 of SHA-1's 20 bytes. Lengths 24 and 32 take SHA-256.
        // Anything over 32 fails on the slice.
        byte[] digest = keyLength <= 16
            ? SHA1.HashData(input)            // AES-128 pide SHA-1
            : SHA256.HashData(input);

        return digest[..keyLength];
    }

    public static byte[] AesCbc(byte[] key, byte[] iv, byte[] data, bool encrypt)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        // PaddingMode.None: callers pad or unpad themselves, and data must be whole blocks.
        return encrypt
            ? aes.EncryptCbc(data, iv, PaddingMode.None)
            : aes.DecryptCbc(data, iv, PaddingMode.None);
    }

    public static byte[] AesEcb(byte[] key, byte[] block)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptEcb(block, PaddingMode.None);
    }

    /// <summary>CMAC con AES, truncado a <paramref name="macLength"/> bytes. PACE usa 8.</summary>
    public static byte[] Cmac(byte[] key, byte[] data, int macLength = 8)
    {
        // The full CMAC is 16 bytes, so macLength must be 16 or less.
        Org.BouncyCastle.Crypto.Macs.CMac mac = new(new Org.BouncyCastle.Crypto.Engines.AesEngine(), 128);
        mac.Init(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key));
        mac.BlockUpdate(data, 0, data.Length);
        byte[] full = new byte[16];
        mac.DoFinal(full, 0);
        return full[..macLength];
    }

    /// <summary>Relleno ISO 9797-1 método 2: bit a uno y ceros hasta el límite de bloque.</summary>
    public static byte[] Pad(ReadOnlySpan<byte> data, int block = 16)
    {
        // Always adds at least one byte. For example, 5 bytes become 16, and 16 bytes become 32
        // with 0x80 at index 16.
        byte[] padded = new byte[(data.Length / block + 1) * block];
        data.CopyTo(padded);
        padded[data.Length] = 0x80;
        return padded;
    }

    public static byte[] Unpad(byte[] data)
    {
        // Trailing zeros are skipped and then a 0x80 is required. Empty or all-zero input throws.
        int i = data.Length - 1;
        while (i >= 0 && data[i] == 0x00) i--;
        if (i < 0 || data[i] != 0x80) throw new CardException("Relleno inválido en la respuesta cifrada de la tarjeta.");
        return data[..i];
    }
}
