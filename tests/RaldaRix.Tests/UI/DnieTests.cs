/*
 * Runs the whole chip signing path against a software DNIe. MiFirma leads to the Dnie page, which
 * gets the card from OneCardReader, opens a PACE channel with the CAN, reads the certificate,
 * verifies the PIN and opens the SigningSession. The prescription page then signs a PDF, and
 * PdfVerifier checks it against that one certificate. TestDnie holds the channel state: before
 * PACE completes it answers only CardAccess and the authentication steps. Once session keys exist,
 * every command must arrive wrapped in secure messaging, and every answer is wrapped the same way.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using RaldaRix.Core.Card;
using RaldaRix.Core.Verification;
using RaldaRix.Shared.Pages;
using RaldaRix.Shared.Services;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;

namespace RaldaRix.Tests.UI;

public sealed class DnieTests : UiContext
{
    /// <summary>
    /// The same RSA key signs the self-signed certificate and, through TestDnie, the prescription
    /// hash, so the PDF signature matches _cert.
    /// </summary>
    private readonly RSA _rsa = RSA.Create(2048);
    private readonly X509Certificate2 _cert;

    public DnieTests()
    {
        // The subject carries CN, given name and surname, and the page is expected to show the CN
        // after reading the certificate. The critical NonRepudiation usage marks it as a signing
        // certificate.
        var request = new CertificateRequest("CN=ROSA QUISPE HUAMÁN, G=ROSA, SN=QUISPE HUAMÁN", _rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation, true));
        _cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The reader is registered as the ICardReaderService and hands out the one TestDnie, which
        // has CAN 482913 and PIN Clave7.
        Services.AddSingleton<ICardReaderService>(new OneCardReader(new TestDnie(_rsa, _cert, "482913", "Clave7")));
        AcceptedDoctorProfile();
    }

    /// <summary>
    /// Finding and clicking run on the renderer's dispatcher, and the call blocks until they
    /// finish, so the click reaches the handler of the current render.
    /// </summary>
    private static void Click(IRenderedComponent<IComponent> cut, string text) =>
        cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains(text, StringComparison.Ordinal)).Click()).GetAwaiter().GetResult();

    [Fact]
    public void The_chip_opens_the_signature_with_can_and_pin_and_the_prescription_signs_with_it()
    {
        var nav = Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("mi-firma?volver=/hce");    // «Abrir mi firma» desde un pedido de firma
        var firma = Render<MiFirma>();
        Click(firma, "RENIEC");
        // The key-option link's href becomes the current location before Dnie renders, so the page
        // sees the query string that MiFirma built.
        nav.NavigateTo(firma.Find("a.key-option").GetAttribute("href")!);    // «Directo al chip»
        var cut = Render<Dnie>();

        Click(cut, "Leer el DNIe");
        cut.WaitForAssertion(() => Assert.Contains("Canal seguro", cut.Markup), TimeSpan.FromSeconds(30));
        cut.InvokeAsync(() => Input(cut, "CAN").Input("482913")).GetAwaiter().GetResult();
        Click(cut, "Conectar con el DNIe");
        // The expected text matches the 0x63C3 status that TestDnie returns for a VERIFY with no
        // data while the PIN is still unverified.
        cut.WaitForAssertion(() => Assert.Contains("Le quedan 3 intentos.", cut.Markup), TimeSpan.FromSeconds(30));
        Assert.Contains("ROSA QUISPE HUAMÁN", cut.Markup);   // el certificado, leído por el canal
        cut.InvokeAsync(() => Input(cut, "PIN").Input("Clave7")).GetAwaiter().GetResult();
        Click(cut, "Abrir la firma");

        var session = Services.GetRequiredService<SigningSession>();
        cut.WaitForAssertion(() => Assert.True(session.IsOpen), TimeSpan.FromSeconds(30));
        Assert.Equal("DNIe (chip, experimental)", session.Source);
        // After the session opens, the page returns to MiFirma with volver escaped as %2Fhce, and
        // a fresh MiFirma then links back to hce.
        cut.WaitForAssertion(() => Assert.EndsWith("mi-firma?volver=%2Fhce", nav.Uri));
        Assert.Equal("hce", Render<MiFirma>().FindAll("a").First(a => a.TextContent.Contains("Ir a firmar")).GetAttribute("href"));

        var rx = Services.GetRequiredService<DraftStore>().Rx;
        rx.Patient = "Lucía Mamani Condori";
        rx.Doc = "45678912";
        rx.Items.Add(new RxItem
        {
            Dci = "Paracetamol", Concentration = "500 mg", Form = "Tableta", Category = "medicamento",
            Dose = "1 tableta", Frequency = "cada 8 horas", Duration = "3 días", Route = "Vía oral", Quantity = "9 tabletas",
        });
        rx.Question = 8;                           // la revisión
        var receta = Render<Receta>();
        Click(receta, "Emitir receta");
        Click(receta, "Con certificado");

        receta.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")),
            TimeSpan.FromSeconds(30));
        var pdf = File.ReadAllBytes(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")[0]);
        // Exactly one signature is expected in the emitted PDF.
        var signature = Assert.Single(new PdfVerifier(TrustList.FromCertificates([_cert])).Verify(pdf).Signatures);
        Assert.True(signature.IntegrityOk);
        Assert.Equal(TrustLevel.Trusted, signature.Trust);   // la única ancla es el certificado del chip
    }

    /// <summary>Un lector con una tarjeta ya puesta.</summary>
    private sealed class OneCardReader(IApduTransport card) : ICardReaderService
    {
        public string Kind => "Lector de prueba";
        public bool IsSupported => true;
        public string? Problem => null;
        /// <summary>
        /// Nothing is awaited: the card is returned as already present.
        /// </summary>
        public Task<IApduTransport> WaitForCardAsync(CancellationToken ct) => Task.FromResult(card);
    }

    /// <summary>
    /// Un DNIe hecho aquí: publica PACE (ECDH-GM, AES-128, brainpoolP256r1) en EF.CardAccess, abre el
    /// canal con su CAN y solo por el canal deja leer su certificado (3F00/6004), verificar su PIN y firmar.
    /// </summary>
    private sealed class TestDnie(RSA rsa, X509Certificate2 cert, string can, string pin) : IApduTransport
    {
        /// <summary>
        /// Protocol identifier written into CardAccess and into every key object that the PACE
        /// tokens cover.
        /// </summary>
        private const string Oid = "0.4.0.127.0.7.2.2.4.2.2";
        /// <summary>
        /// Domain parameters are chosen by id 13, the same number that CardAccess publishes, so
        /// both sides compute on one curve.
        /// </summary>
        private readonly Org.BouncyCastle.Asn1.X9.X9ECParameters _domain = PaceCurves.Get(13);
        private readonly SecureRandom _random = new();
        /// <summary>
        /// Send sequence counter. It is all zero when the channel opens, and Increment advances it
        /// before each unwrap and before each wrap.
        /// </summary>
        private readonly byte[] _ssc = new byte[16];
        private BigInteger _nonce = BigInteger.Zero, _ephemeral = BigInteger.Zero;
        private ECPoint? _generator, _pcdKey, _chipKey;
        /// <summary>
        /// Session keys. _kEnc being null means there is no channel yet, and setting it switches
        /// Transmit to the secure path for every later command.
        /// </summary>
        private byte[]? _kEnc, _kMac;
        private byte[] _file = [];
        /// <summary>
        /// Set only by a VERIFY whose PIN matches; a later VERIFY with a wrong PIN clears it again.
        /// </summary>
        private bool _pinOk;

        public string Description => "DNIe de prueba";
        /// <summary>
        /// Reported to callers as the largest chunk to request per READ BINARY.
        /// </summary>
        public int MaxReadChunk => 223;
        public void Dispose() { }

        /// <summary>
        /// Unwraps a secure-messaging command, runs it through Secure and wraps the answer. The
        /// counter is incremented once for the command and once for the response, so each exchange
        /// moves it by two. The current counter value feeds both the AES IV and the MAC input.
        /// </summary>
        public ApduResponse Transmit(CommandApdu c)
        {
            if (_kEnc is null) return Plain(c);
            Increment();
            var body = c.Data ?? [];
            // DO87 holds a padding-indicator byte and then the ciphertext. The byte is skipped,
            // and the rest is decrypted with AES-CBC, using the counter encrypted under _kEnc as
            // the IV, then unpadded. Without DO87 the command has no data.
            var data = Tlv.Find(body, 0x87) is { } do87
                ? PaceCrypto.Unpad(PaceCrypto.AesCbc(_kEnc, PaceCrypto.AesEcb(_kEnc, _ssc), do87[1..], false)) : null;
            // DO97 carries Le. One byte 0 means 256. Two bytes are read big-endian, with 0 meaning
            // 65536; for example 00 DF gives 223. Without DO97, Le is null.
            int? le = Tlv.Find(body, 0x97) switch { [0] => 256, [var b] => b, [var h, var l] => (h << 8 | l) is 0 ? 65536 : h << 8 | l, _ => null };
            var r = Secure(c with { Data = data, Le = le });
            Increment();
            // An empty answer gets no DO87. Otherwise the data is padded, encrypted with the
            // counter-derived IV and prefixed with the 0x01 indicator byte.
            var enc = r.Data.Length == 0 ? [] : Tlv.Encode(0x87,
                [0x01, .. PaceCrypto.AesCbc(_kEnc, PaceCrypto.AesEcb(_kEnc, _ssc), PaceCrypto.Pad(r.Data), true)]);
            // DO99 holds the status word, high byte first, and is part of the MACed data.
            byte[] signed = [.. enc, .. Tlv.Encode(0x99, [(byte)(r.StatusWord >> 8), (byte)r.StatusWord])];
            // The CMAC covers the padded counter followed by DO87 and DO99. It is cut to 8 bytes
            // and sent as DO8E.
            var mac = PaceCrypto.Cmac(_kMac!, PaceCrypto.Pad([.. _ssc, .. signed]), 8);
            return new ApduResponse([.. signed, .. Tlv.Encode(0x8E, mac)], r.StatusWord);
        }

        /// <summary>Sin canal: EF.CardAccess y los pasos de PACE; lo demás, condiciones de seguridad no satisfechas.</summary>
        private ApduResponse Plain(CommandApdu c)
        {
            // A READ BINARY with P1 0x9C returns the CardAccess content: a set holding one
            // sequence with the protocol OID, version 2 and parameter id 13.
            if (c.Ins == 0xB0 && c.P1 == 0x9C)
            {
                var w = new AsnWriter(AsnEncodingRules.DER);
                using (w.PushSetOf())
                using (w.PushSequence()) { w.WriteObjectIdentifier(Oid); w.WriteInteger(2); w.WriteInteger(13); }
                return new ApduResponse(w.Encode(), 0x9000);
            }
            // An MSE with P1 0xC1 is accepted without looking at its data.
            if (c.Ins == 0x22 && c.P1 == 0xC1) return Ok([]);
            // Every other command except General Authenticate is refused with 0x6982 until the
            // channel exists.
            if (c.Ins != 0x86) return new ApduResponse([], 0x6982);
            // The object inside the 7C dynamic authentication data picks the step; an empty 7C
            // becomes tag 0, which is the first step.
            var (tag, value) = Tlv.Parse(Tlv.Find(c.Data!, 0x7C)!).DefaultIfEmpty((0, [])).First();
            switch (tag)
            {
                case 0:
                    // Step one: a random 16-byte nonce is kept as a positive integer and sent
                    // encrypted with AES-CBC, zero IV, under a key derived from the CAN. Only a
                    // reader with the same CAN recovers the same nonce.
                    var nonce = RandomNumberGenerator.GetBytes(16);
                    _nonce = new BigInteger(1, nonce);
                    var kPi = PaceCrypto.Kdf(Encoding.ASCII.GetBytes(can), PaceCrypto.KdfPi, 16);
                    return Ok(Tlv.Encode(0x7C, Tlv.Encode(0x80, PaceCrypto.AesCbc(kPi, new byte[16], nonce, true))));
                case 0x81:
                    // Mapping: the chip picks x in [1, n−1] and builds the new generator as
                    // nonce·G plus x times the reader's mapping key. It answers with x·G so the
                    // reader can build the same point.
                    var x = BigIntegers.CreateRandomInRange(BigInteger.One, _domain.N.Subtract(BigInteger.One), _random);
                    _generator = _domain.G.Multiply(_nonce).Add(Point(value).Multiply(x)).Normalize();
                    return Ok(Tlv.Encode(0x7C, Tlv.Encode(0x82, _domain.G.Multiply(x).Normalize().GetEncoded(false))));
                case 0x83:
                    // Key agreement: the chip's ephemeral key is taken on the mapped generator,
                    // and the reader's key is kept for the shared secret.
                    _ephemeral = BigIntegers.CreateRandomInRange(BigInteger.One, _domain.N.Subtract(BigInteger.One), _random);
                    _pcdKey = Point(value);
                    _chipKey = _generator!.Multiply(_ephemeral).Normalize();
                    return Ok(Tlv.Encode(0x7C, Tlv.Encode(0x84, _chipKey.GetEncoded(false))));
                default:
                    // The shared secret is the x coordinate of ephemeral · reader key. A wrong CAN
                    // gives the reader a different nonce, and therefore a different generator and
                    // secret, so its token (a CMAC over the chip's key object) fails this check.
                    var secret = _pcdKey!.Multiply(_ephemeral).Normalize().AffineXCoord.GetEncoded();
                    var kMac = PaceCrypto.Kdf(secret, PaceCrypto.KdfMac, 16);
                    if (!value.AsSpan().SequenceEqual(PaceCrypto.Cmac(kMac, KeyObject(_chipKey!), 8)))
                        return new ApduResponse([], 0x63C2);   // CAN incorrecto
                    (_kEnc, _kMac) = (PaceCrypto.Kdf(secret, PaceCrypto.KdfEnc, 16), kMac);
                    return Ok(Tlv.Encode(0x7C, Tlv.Encode(0x86, PaceCrypto.Cmac(kMac, KeyObject(_pcdKey), 8))));
            }
        }

        /// <summary>Por el canal: SELECT, READ BINARY, VERIFY, MSE y PSO: COMPUTE DIGITAL SIGNATURE.</summary>
        private ApduResponse Secure(CommandApdu c)
        {
            switch (c.Ins)
            {
                case 0xA4 when c.Data is [0x3F, 0x00]: return Ok([]);
                // Selecting 6004 loads the certificate bytes as the current file. With P2 0x04 the
                // answer is FCP 62 holding the size in two big-endian bytes; for example, 900
                // bytes gives 03 84.
                case 0xA4 when c.Data is [0x60, 0x04]:
                    _file = cert.RawData;
                    return Ok(c.P2 == 0x04 ? Tlv.Encode(0x62, Tlv.Encode(0x80, [(byte)(_file.Length >> 8), (byte)_file.Length])) : []);
                case 0xA4: return new ApduResponse([], 0x6A82);
                // The offset comes from P1 and P2, and the slice stops after Le bytes (256 if
                // absent) or at the file end. With a 900-byte file, offset 892 and Le 223 return
                // the last 8 bytes. An offset at or past the end gives 0x6B00.
                case 0xB0:
                    var offset = c.P1 << 8 | c.P2;
                    return offset >= _file.Length ? new ApduResponse([], 0x6B00)
                        : Ok(_file[offset..Math.Min(_file.Length, offset + (c.Le ?? 256))]);
                // A VERIFY with no data only reports the PIN state and changes nothing.
                case 0x20 when c.Data is null: return new ApduResponse([], _pinOk ? (ushort)0x9000 : (ushort)0x63C3);
                case 0x20:
                    _pinOk = Encoding.ASCII.GetString(c.Data) == pin;
                    return new ApduResponse([], _pinOk ? (ushort)0x9000 : (ushort)0x63C2);
                // MSE and the signature command both need a verified PIN first.
                case 0x22 or 0x2A when !_pinOk: return new ApduResponse([], 0x6982);
                case 0x22: return Ok([]);
                // 51 bytes is a SHA-256 DigestInfo: a 19-byte header followed by the 32-byte hash.
                // Only the hash is passed on, because SignHash with PKCS#1 v1.5 builds the
                // DigestInfo itself.
                case 0x2A when c.Data is { Length: 51 } digestInfo:
                    return Ok(rsa.SignHash(digestInfo[19..], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                default: return new ApduResponse([], 0x6A80);
            }
        }

        private static ApduResponse Ok(byte[] data) => new(data, 0x9000);

        private ECPoint Point(byte[] encoded) => _domain.Curve.DecodePoint(encoded).Normalize();

        /// <summary>El objeto de clave pública 7F49 sobre el que se calcula cada token de PACE.</summary>
        private static byte[] KeyObject(ECPoint key)
        {
            // Key object 7F49 holds the protocol OID followed by DO86 with the uncompressed point.
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.WriteObjectIdentifier(Oid);
            return Tlv.Encode(0x7F49, [.. w.Encode(), .. Tlv.Encode(0x86, key.GetEncoded(false))]);
        }

        private void Increment()
        {
            // Big-endian increment: each byte that wraps to 0 carries into the byte before it, so
            // ...00 FF becomes ...01 00.
            for (var i = _ssc.Length - 1; i >= 0 && ++_ssc[i] == 0; i--) { }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The certificate and the RSA key belong to the test class and are released with it.
        if (disposing) { _cert.Dispose(); _rsa.Dispose(); }
        base.Dispose(disposing);
    }
}
