/*
 * These tests check the smart-card command layer. They cover short and extended APDU encoding,
 * chaining and GET RESPONSE, status-word texts, whole-file reads in chunks, and reading PACE
 * entries from CardAccess. Card replies come from lambdas or FileCard, which record the exact
 * bytes sent, so each test checks both the wire format and the order of exchanges.
 */
using System.Formats.Asn1;
using RaldaRix.Core.Card;

namespace RaldaRix.Tests.Card;

public sealed class ApduTests
{
    /// <summary>
    /// The four ISO cases are header only, Le only, Lc with data, and Lc with data and Le. A short
    /// Le of 256 is written as 00. Above 256, the extended form adds a 00 byte and a two-byte Le,
    /// where 65536 is 0000.
    /// </summary>
    [Theory]
    [InlineData(0, null, "00A4040C")]                        // caso 1
    [InlineData(0, 256, "00B0000000")]                       // caso 2 corto, 256 → 00
    [InlineData(2, null, "00A4000C023F00")]                  // caso 3 corto
    [InlineData(2, 16, "00A40004023F0010")]                  // caso 4 corto
    [InlineData(0, 512, "00B00000000200")]                   // caso 2 extendido
    [InlineData(0, 65536, "00B00000000000")]                 // caso 2 extendido, 65536 → 0000
    public void Encode_ShortAndExtendedForms(int dataLength, int? le, string expected)
    {
        // Cases without data read when Le is set and select otherwise. Cases with data select
        // 3F00, with P2 0C without Le and 04 with it.
        var cmd = dataLength == 0
            ? new CommandApdu(0x00, le is null ? (byte)0xA4 : (byte)0xB0, le is null ? (byte)0x04 : (byte)0, le is null ? (byte)0x0C : (byte)0, null, le)
            : new CommandApdu(0x00, 0xA4, 0x00, le is null ? (byte)0x0C : (byte)0x04, [0x3F, 0x00], le);

        Assert.Equal(expected, Convert.ToHexString(cmd.Encode()));
    }

    [Fact]
    public void Encode_LongDataUsesExtendedLcAndLe()
    {
        byte[] data = Enumerable.Repeat((byte)0xAB, 300).ToArray();
        byte[] apdu = new CommandApdu(0x00, 0x2A, 0x9E, 0x9A, data, 256).Encode();

        // 300 bytes is more than a short Lc holds, so the header is followed by 00 and a two-byte
        // Lc of 012C (300). The two-byte Le of 0100 (256) comes last, for 7 + 300 + 2 bytes.
        Assert.Equal("002A9E9A00012C", Convert.ToHexString(apdu[..7]));
        Assert.Equal(7 + 300 + 2, apdu.Length);
        Assert.Equal("0100", Convert.ToHexString(apdu[^2..]));
    }

    [Fact]
    public void Chaining_SplitsLongDataAndMarksAllButTheLastPart()
    {
        var sent = new List<byte[]>();
        byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

        // The 300 bytes go out as 255 plus 45. Every exchange is answered 9000.
        var r = ApduChaining.Transmit(new CommandApdu(0x00, 0x2A, 0x9E, 0x9A, data, 256),
            apdu => { sent.Add(apdu); return new ApduResponse([], 0x9000); });

        Assert.True(r.IsSuccess);
        Assert.Equal(2, sent.Count);
        // The 1 in CLA 10 is the chaining bit, and FF is 255. Only the last part carries Le.
        Assert.Equal("102A9E9AFF", Convert.ToHexString(sent[0][..5]));      // CLA con el bit de cadena, 255 bytes, sin Le
        Assert.Equal(5 + 255, sent[0].Length);
        Assert.Equal("002A9E9A2D", Convert.ToHexString(sent[1][..5]));      // último tramo: 45 bytes y Le
        Assert.Equal(data[255..], sent[1][5..^1]);
        // An Le of 256 becomes a single 00 in the short last part.
        Assert.Equal(0x00, sent[1][^1]);
    }

    [Fact]
    public void Chaining_CollectsWithGetResponse_AndResendsWithTheLeTheCardAsks()
    {
        var sent = new List<string>();
        // 6C20 asks for a resend with Le 0x20. 6102 returns two bytes and says two more wait, and
        // 9000 ends.
        var replies = new Queue<byte[]>([
            Convert.FromHexString("6C20"),                // Le incorrecto: quiere 0x20
            Convert.FromHexString("01026102"),            // dos bytes y quedan otros dos
            Convert.FromHexString("03049000"),
        ]);

        var r = ApduChaining.Transmit(new CommandApdu(0x00, 0xB0, 0x00, 0x00, null, 256),
            apdu => { sent.Add(Convert.ToHexString(apdu)); return ApduResponse.Parse(replies.Dequeue()); });

        // The resend has Le 20, then GET RESPONSE (C0) asks for 02. Data from the 61 and 90
        // replies is joined as 1, 2, 3, 4.
        Assert.Equal(["00B0000000", "00B0000020", "00C0000002"], sent);
        Assert.Equal(0x9000, r.StatusWord);
        Assert.Equal([1, 2, 3, 4], r.Data);
    }

    /// <summary>
    /// 63Cx gives the tries left as x. 6Cxx and 61xx give the length byte in decimal: 0x10 is 16
    /// and 0x23 is 35.
    /// </summary>
    [Theory]
    [InlineData(0x9000, "correcto")]
    [InlineData(0x63C2, "verificación fallida; quedan 2 intentos")]
    [InlineData(0x6983, "método de autenticación bloqueado")]
    [InlineData(0x6A82, "fichero o aplicación no encontrado")]
    [InlineData(0x6C10, "longitud esperada incorrecta; la tarjeta tiene 16 bytes")]
    [InlineData(0x6123, "quedan 35 bytes de respuesta por recoger")]
    [InlineData(0x9999, "estado desconocido")]
    public void Explain_GivesTheStatusWordInSpanish(int sw, string text) => Assert.Equal(text, ApduResponse.Explain(sw));

    [Fact]
    public void EnsureSuccess_NamesTheStepAndTheStatus()
    {
        var ex = Assert.Throws<CardException>(() => new ApduResponse([], 0x6982).EnsureSuccess("Leer certificado"));
        Assert.Equal("Leer certificado: la tarjeta respondió 6982 (condiciones de seguridad no satisfechas).", ex.Message);
        // One byte is too short to hold a status word, so Parse throws.
        Assert.Throws<CardException>(() => ApduResponse.Parse([0x90]));
    }

    [Fact]
    public void ReadWholeFile_ReadsInChunksUntilTheCardRunsOut()
    {
        byte[] file = Enumerable.Range(0, 500).Select(i => (byte)(i * 7)).ToArray();
        using var card = new FileCard(file);

        byte[] read = Iso7816.ReadWholeFile(card, shortFileId: 0x1C);

        Assert.Equal(file, read);
        // The first read sets 0x80 with the short id in P1, 9C = 0x80 | 0x1C, at offset 0. Later
        // reads use P1P2 offsets 00DF (223) and 01BE (446), each with Le DF. At 446 only 54 bytes
        // remain, and no fourth read is sent.
        Assert.Equal(["00B09C00DF", "00B000DFDF", "00B001BEDF"], card.Sent);
    }

    [Fact]
    public void CardAccess_ListsThePaceInfos()
    {
        var w = new AsnWriter(AsnEncodingRules.BER);   // BER: el SET queda en el orden escrito
        using (w.PushSetOf())
        {
            PaceInfo(w, "0.4.0.127.0.7.2.2.4.2.2", 13);             // ECDH-GM, AES-128, brainpoolP256r1
            using (w.PushSequence())                                  // ChipAuthenticationInfo: se salta
            {
                w.WriteObjectIdentifier("0.4.0.127.0.7.2.2.3.2.4");
                w.WriteInteger(1);
            }
            PaceInfo(w, "0.4.0.127.0.7.2.2.4.6.4", 12);             // ECDH-CAM, AES-256, secp256r1
            PaceInfo(w, "0.4.0.127.0.7.2.2.4.1.1", null);           // DH-GM, 3DES, sin parámetros
        }

        var infos = CardAccessParser.Parse(w.Encode());

        Assert.Equal(3, infos.Count);
        // Key length follows the cipher: AES-128 gives 16 and AES-256 gives 32. ParameterId is the
        // optional third integer, and the DH generic entry is listed but not supported.
        Assert.Equal((PaceMapping.EcdhGeneric, 16, 13, true), (infos[0].Mapping, infos[0].KeyLength, infos[0].ParameterId, infos[0].IsSupported));
        Assert.Equal((PaceMapping.EcdhChipAuth, 32, true), (infos[1].Mapping, infos[1].KeyLength, infos[1].IsSupported));
        Assert.Equal((PaceMapping.DhGeneric, (int?)null, false), (infos[2].Mapping, infos[2].ParameterId, infos[2].IsSupported));
        Assert.Contains("brainpoolP256r1", infos[0].ToString());
        // The SET claims 5 bytes but only 2 follow, which is reported as a CardException.
        Assert.Throws<CardException>(() => CardAccessParser.Parse([0x31, 0x05, 0x30, 0x03]));
    }

    /// <summary>
    /// Writes a PACE entry as its OID, version 2, and the parameter id only when one is given.
    /// </summary>
    private static void PaceInfo(AsnWriter w, string oid, int? parameterId)
    {
        using (w.PushSequence())
        {
            w.WriteObjectIdentifier(oid);
            w.WriteInteger(2);
            if (parameterId is int p) w.WriteInteger(p);
        }
    }

    /// <summary>Tarjeta que contesta READ BINARY sobre un fichero fijo, de a 223 bytes.</summary>
    private sealed class FileCard(byte[] file) : IApduTransport
    {
        public List<string> Sent { get; } = [];
        public string Description => "tarjeta de prueba";
        /// <summary>
        /// 223 shows up as Le DF in every read, so ReadWholeFile takes its chunk size from here.
        /// </summary>
        public int MaxReadChunk => 223;

        public ApduResponse Transmit(CommandApdu command)
        {
            byte[] apdu = command.Encode();
            Sent.Add(Convert.ToHexString(apdu));
            // This mirrors READ BINARY addressing. With bit 0x80 in P1 a short file id is named
            // and the offset is 0; otherwise P1P2 is the offset. Length is clamped to the bytes
            // left, so a read near the end returns fewer than asked.
            int offset = (command.P1 & 0x80) != 0 ? 0 : (command.P1 << 8) | command.P2;
            int length = Math.Min(command.Le ?? 0, file.Length - offset);
            return new ApduResponse(file[offset..(offset + length)], 0x9000);
        }

        public void Dispose() { }
    }
}
