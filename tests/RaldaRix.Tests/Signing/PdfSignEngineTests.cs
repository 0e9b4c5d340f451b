/*
 * Signs a generated PDF with PdfSignEngine and checks the result with PdfVerifier and with a raw
 * CMS check over the byte range. The cases cover an intact signature, one changed byte, a signer
 * outside the trust list, a second signature on an already signed file, and input that is not a
 * PDF. Each test makes its own CA and key through TestSigner.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;
using RaldaRix.Core.Signing;
using RaldaRix.Core.Verification;

namespace RaldaRix.Tests.Signing;

public sealed class PdfSignEngineTests
{
    /// <summary>
    /// Shared options with a visible stamp on page 1. Tests that need no stamp, or a different one,
    /// copy them with a with-expression.
    /// </summary>
    private static readonly SignOptions Options = new()
    {
        Reason = "Prescripción médica",
        Location = "Lima",
        Stamp = new VisibleStamp { Page = 1, Subtitle = "CMP 012345", VerificationUrl = "https://verifica.example/v/ABCDE-12345" },
    };

    [Fact]
    public void SignedPdf_VerifiesIntact_WithSignerName_CoveringTheWholeDocument()
    {
        using var ca = TestSigner.CreateCa();
        using var key = TestSigner.CreateKey(ca);

        byte[] signed = new PdfSignEngine().Sign(TestSigner.CreatePdf(), key, Options);
        // The trust list holds only the issuing CA, which is what makes the signer Trusted.
        var report = new PdfVerifier(TrustList.FromCertificates([ca], "CA de Prueba")).Verify(signed);

        var sig = Assert.Single(report.Signatures);
        Assert.True(sig.IntegrityOk);
        Assert.True(sig.CoversWholeDocument);
        Assert.Equal("Rosa Quispe Huamán", sig.SignerName);
        Assert.Equal(TrustLevel.Trusted, sig.Trust);
        // Options sets no Standard, so this subfilter is what the engine produces by default.
        Assert.Equal("ETSI.CAdES.detached", sig.SubFilter);
        Assert.Equal("Prescripción médica", sig.Reason);
        Assert.Equal("RaldaRix", sig.Creator);
        Assert.Empty(sig.Observations);
    }

    [Fact]
    public void Cms_ChecksOverTheByteRange_AndCarriesTheSigningCertificateAttribute()
    {
        using var ca = TestSigner.CreateCa();
        using var key = TestSigner.CreateKey(ca);
        byte[] signed = new PdfSignEngine().Sign(TestSigner.CreatePdf(), key, Options);

        string text = Encoding.Latin1.GetString(signed);
        // ByteRange reads as [start1 length1 start2 length2], and the first match is the only
        // signature in this file.
        var br = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
        int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(br.Groups[i].Value)).ToArray();
        // The second range ends at the last byte, so nothing after the signature contents is left
        // uncovered.
        Assert.Equal(signed.Length, r[2] + r[3]);
        // The signed bytes are the two ranges joined, skipping the gap that holds the signature.
        byte[] covered = [.. signed.AsSpan(r[0], r[1]), .. signed.AsSpan(r[2], r[3])];
        // The gap starts with '<' at r[1] and ends with '>' at r[2]-1, so the hex lies between
        // them. For [0 1000 9000 500] that is text[1001..8999].
        string hex = text[(r[1] + 1)..(r[2] - 1)];   // lo que queda entre los rangos: <hex>

        var cms = new SignedCms(new ContentInfo(covered), detached: true);
        cms.Decode(Convert.FromHexString(hex));
        // verifySignatureOnly checks the signature over the covered bytes without building or
        // trusting the certificate chain.
        cms.CheckSignature(verifySignatureOnly: true);
        Assert.Contains(cms.SignerInfos[0].SignedAttributes.Cast<CryptographicAttributeObject>(),
            a => a.Oid.Value == "1.2.840.113549.1.9.16.2.47");
        // The signer info must carry the signing key's own certificate.
        Assert.Equal(key.Certificate, cms.SignerInfos[0].Certificate);
    }

    [Fact]
    public void OneChangedByte_IsReported()
    {
        using var ca = TestSigner.CreateCa();
        using var key = TestSigner.CreateKey(ca);
        byte[] signed = new PdfSignEngine().Sign(TestSigner.CreatePdf(), key, Options);

        // Un byte del texto de la página, dentro del rango firmado.
        int at = Encoding.Latin1.GetString(signed).IndexOf("/Type", StringComparison.Ordinal) + 1;
        // IndexOf finds the '/' and +1 points at the 'T'. XOR with 0x20 flips the case bit and
        // turns 'T' into 't'.
        signed[at] ^= 0x20;
        var sig = Assert.Single(new PdfVerifier(TrustList.FromCertificates([ca])).Verify(signed).Signatures);

        Assert.False(sig.IntegrityOk);
        Assert.Equal(TrustLevel.Invalid, sig.Trust);
        Assert.NotEmpty(sig.Observations);
    }

    [Fact]
    public void SignerOutsideTheTrustList_IsIntactButUntrusted()
    {
        using var ca = TestSigner.CreateCa();
        using var other = TestSigner.CreateCa("Otra CA");
        using var key = TestSigner.CreateKey(ca);
        // With Stamp null there is no visible stamp, and the verifier below trusts only an
        // unrelated CA.
        byte[] signed = new PdfSignEngine().Sign(TestSigner.CreatePdf(), key, Options with { Stamp = null });

        var sig = Assert.Single(new PdfVerifier(TrustList.FromCertificates([other])).Verify(signed).Signatures);

        Assert.True(sig.IntegrityOk);
        Assert.Equal(TrustLevel.Untrusted, sig.Trust);
    }

    [Fact]
    public void SecondSignature_LeavesTheFirstValid_ButNoLongerCoveringTheWholeDocument()
    {
        using var ca = TestSigner.CreateCa();
        using var key = TestSigner.CreateKey(ca);
        var engine = new PdfSignEngine();
        byte[] once = engine.Sign(TestSigner.CreatePdf(), key, Options);
        // Signs the already signed bytes again, with the PKCS#7 standard and a top-left stamp. The
        // first signature stays intact but no longer reaches the end of the file.
        byte[] twice = engine.Sign(once, key, Options with { Standard = SignatureStandard.Pkcs7, Stamp = new VisibleStamp { Position = StampPosition.TopLeft } });

        var sigs = new PdfVerifier(TrustList.FromCertificates([ca])).Verify(twice).Signatures;

        Assert.Equal(2, sigs.Count);
        Assert.All(sigs, s => Assert.True(s.IntegrityOk));
        Assert.False(sigs[0].CoversWholeDocument);
        Assert.True(sigs[1].CoversWholeDocument);
        Assert.Equal("adbe.pkcs7.detached", sigs[1].SubFilter);
    }

    [Fact]
    public void NotAPdf_IsRefusedWithASigningException()
    {
        using var ca = TestSigner.CreateCa();
        using var key = TestSigner.CreateKey(ca);
        // Plain text bytes with no PDF structure.
        Assert.Throws<SigningException>(() => new PdfSignEngine().Sign("hola"u8.ToArray(), key, Options));
    }
}
