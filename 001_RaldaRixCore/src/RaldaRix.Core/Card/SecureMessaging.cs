using System.Security.Cryptography;

namespace RaldaRix.Core.Card;

/// <summary>
/// Mensajería segura (SM) tras PACE: AES-CBC para los datos y CMAC para el MAC (BER-TLV).
///
/// Cada comando y cada respuesta viajan protegidos con dos claves de sesión:
/// Ksenc para cifrar los datos (0x87) y Ksmac para el MAC de fin de estructura (0x8E).
///
/// El contador de secuencia SSC, de 16 bytes, avanza una vez por comando y otra por
/// respuesta; el IV de cada cifrado es ECB(Ksenc, SSC).
/// </summary>
public sealed class SecureMessaging : IApduTransport
{
    private readonly IApduTransport _inner;
    private readonly byte[] _kEnc, _kMac;
    private readonly byte[] _ssc = new byte[16];

    public SecureMessaging(IApduTransport inner, byte[] kEnc, byte[] kMac)
    {
        _inner = inner;
        _kEnc = kEnc;
        _kMac = kMac;
    }

    /// <summary>
    /// Con un SSC inicial ya conocido. El valor se justifica por la derecha en el registro
    /// de 16 bytes.
    /// </summary>
    internal SecureMessaging(IApduTransport inner, byte[] kEnc, byte[] kMac, byte[] initialSsc)
        : this(inner, kEnc, kMac)
    {
        if (initialSsc.Length > 16) throw new ArgumentException("SSC de más de 16 bytes.", nameof(initialSsc));
        // Right-justified: an 8-byte initial value fills bytes 8 to 15 and leaves the first eight
        // at zero.
        initialSsc.CopyTo(_ssc, 16 - initialSsc.Length);
    }

    /// <summary>
    /// The bit size comes from the key length: a 16-byte key shows as AES-128.
    /// </summary>
    public string Description => $"{_inner.Description} + mensajería segura (AES-{_kEnc.Length * 8})";

    /// <summary>
    /// El cifrado, el relleno y el MAC ocupan parte de la respuesta: al tramo del transporte,
    /// que nunca pasa de 223, se le restan 32 bytes.
    /// </summary>
    public int MaxReadChunk => Math.Min(_inner.MaxReadChunk, 223) - 32;

    /// <inheritdoc />
    public ApduResponse Transmit(CommandApdu cmd)
    {
        CommandApdu protectedCmd = Wrap(cmd);
        ApduResponse rawResponse = _inner.Transmit(protectedCmd);
        return Unwrap(rawResponse);
    }

    // ---------------------------------------------------------------- Envoltura del comando

    internal CommandApdu Wrap(CommandApdu cmd)
    {
        // The command uses the counter after one increment and its response uses the next one, so
        // every Transmit advances the SSC by two. Wrap and Unwrap must alternate in this order.
        Increment(_ssc);

        // El CLA protegido marca el bit SM (00001100).
        byte cla = (byte)(cmd.Cla | 0x0C);

        // --- DO'87': datos cifrados (si los hubiera).
        // El IV es ECB(Ksenc, SSC), y los datos se cifran en CBC con ese mismo IV.
        byte[] do87 = Array.Empty<byte>();
        if (cmd.Data is { Length: > 0 } data)
        {
            // The IV depends on the current SSC, so the same data encrypts differently on each
            // command.
            byte[] iv = PaceCrypto.AesEcb(_kEnc, _ssc);
            byte[] enc = PaceCrypto.AesCbc(_kEnc, iv, PaceCrypto.Pad(data), true);
            var inner = new List<byte> { 0x01 };   // 01 = indicador de relleno
            inner.AddRange(enc);
            do87 = Tlv.Encode(0x87, inner.ToArray());
        }

        // --- DO'97': longitud esperada (si la hubiera).
        byte[] do97 = cmd.Le is int le ? Tlv.Encode(0x97, EncodeLe(le)) : Array.Empty<byte>();

        // --- DO'8E': MAC sobre SSC || cabecera protegida || DO'87 || DO'97.
        byte[] maculada = new List<byte>()
            .Concat(_ssc)
            .Concat(PaceCrypto.Pad(new byte[] { cla, cmd.Ins, cmd.P1, cmd.P2 }))
            .Concat(do87)
            .Concat(do97)
            .ToArray();

        // The MAC input is padded again as a whole before CMAC, and only the first 8 bytes are
        // sent.
        byte[] mac = PaceCrypto.Cmac(_kMac, PaceCrypto.Pad(maculada), 8); // truncado a 8 bytes
        byte[] do8e = Tlv.Encode(0x8E, mac);

        // --- Cuerpo protegido.
        byte[] body = [.. do87, .. do97, .. do8e];

        bool extendedNeeded = body.Length > 255 || (cmd.Le is int l && l > 256);
        // The protected Le asks for the maximum: 256 in short form, or 0x10000 once an extended
        // APDU is needed.
        return new CommandApdu(cla, cmd.Ins, cmd.P1, cmd.P2, body, extendedNeeded ? 0x10000 : 256);
    }

    // --------------------------------------------------------------- Desenvoltura de la respuesta

    internal ApduResponse Unwrap(ApduResponse raw)
    {
        Increment(_ssc);

        // The SSC has already advanced, so a data-less response still uses up its counter value.
        if (raw.Data.Length == 0) return raw;   // la tarjeta devolvió un SW de error sin más datos

        byte[]? do87 = null, do99 = null, do8e = null;
        // El MAC de la respuesta se calcula sobre SSC || DO'87 || DO'99 tal y como llegan en
        // la respuesta, así que se vuelven a codificar en ese mismo formato.
        var maculadaData = new List<byte>(_ssc);
        foreach (var (tag, value) in Tlv.Parse(raw.Data))
        {
            switch (tag)
            {
                case 0x87: do87 = value; maculadaData.AddRange(Tlv.Encode(0x87, value)); break;
                case 0x99: do99 = value; maculadaData.AddRange(Tlv.Encode(0x99, value)); break;
                case 0x8E: do8e = value; break;
            }
        }
        if (do8e is null) throw new CardException("La respuesta de la tarjeta no trae MAC: canal seguro roto.");

        // FixedTimeEquals also returns false when the lengths differ, for example when the card
        // sends a MAC that is not 8 bytes.
        byte[] expectedMac = PaceCrypto.Cmac(_kMac, PaceCrypto.Pad(maculadaData.ToArray()), 8);
        if (!CryptographicOperations.FixedTimeEquals(expectedMac, do8e))
            throw new CardException("MAC inválido en la respuesta: posible interferencia o tarjeta movida. Vuelva a acercar el DNIe.");

        byte[] data = Array.Empty<byte>();
        // The first byte of DO'87 is the padding indicator, so a length of 1 carries no
        // ciphertext.
        if (do87 is { Length: > 1 })
        {
            byte[] iv = PaceCrypto.AesEcb(_kEnc, _ssc);
            data = PaceCrypto.Unpad(PaceCrypto.AesCbc(_kEnc, iv, do87[1..], false));
        }
        // The protected status word from DO'99 takes precedence over the outer one.
        ushort sw = do99 is { Length: 2 } sl ? (ushort)((sl[0] << 8) | sl[1]) : raw.StatusWord;

        return new ApduResponse(data, sw);
    }

    // --------------------------------------------------------------- Utilidades

    /// <summary>Valor de Le en uno o dos bytes; 256 y 65536 o más se codifican con ceros.</summary>
    private static byte[] EncodeLe(int le) => le switch
    {
        256 or >= 65536 => le == 256 ? new byte[] { 0x00 } : new byte[] { 0x00, 0x00 },
        >= 256          => new byte[] { (byte)(le >> 8), (byte)le },
        _               => new byte[] { (byte)le },
    };

    /// <summary>Incremento del SSC tratado como entero de 128 bits.</summary>
    private static void Increment(byte[] counter)
    {
        // Big-endian carry: ...00 FF becomes ...01 00. An all-FF counter wraps to zero.
        for (int i = counter.Length - 1; i >= 0; i--)
        {
            counter[i]++;
            if (counter[i] != 0) break;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The constructor stores the caller's arrays without copying them, so those same arrays
        // are wiped here.
        CryptographicOperations.ZeroMemory(_kEnc);
        CryptographicOperations.ZeroMemory(_kMac);
        _inner.Dispose();
    }
}
