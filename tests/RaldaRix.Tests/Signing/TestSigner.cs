/*
 * Builds the signing test material: a self-signed CA, a signing key whose certificate that CA
 * issues, and a small PDF made with iText. CreateKey round-trips the key through a PKCS#12 export,
 * so the signer holds a certificate with its private key as if read from a .p12 file. PfxKey then
 * wraps it behind ISigningKey for the sign engine.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using RaldaRix.Core.Signing;

namespace RaldaRix.Tests.Signing;

/// <summary>Datos de prueba: una CA, un certificado de firma en PKCS#12 y un PDF, todos hechos aquí.</summary>
internal static class TestSigner
{
    public static X509Certificate2 CreateCa(string name = "CA de Prueba RaldaRix")
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={name}, O=Pruebas, C=PE", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a CA whose key may sign certificates and CRLs, with both
        // extensions critical.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // Valid from two days ago, so leaf certificates dated from one day ago fall inside its
        // period.
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(2));
    }

    /// <summary>Clave de firma leída de un PKCS#12 que emite <paramref name="ca"/>.</summary>
    public static PfxKey CreateKey(X509Certificate2 ca, string name = "Rosa Quispe Huamán")
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={name}, SERIALNUMBER=DNI 40123456, C=PE", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true));
        // Issued by the CA with a fixed serial number.
        using var issued = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), [1, 2, 3, 4]);
        using var withKey = issued.CopyWithPrivateKey(rsa);
        byte[] pfx = withKey.Export(X509ContentType.Pkcs12, "clave-de-prueba");
        // Exportable keeps the private key exportable after it is loaded back.
        var cert = X509CertificateLoader.LoadPkcs12(pfx, "clave-de-prueba", X509KeyStorageFlags.Exportable);
        // The chain holds a fresh copy of the CA made from its raw bytes, which carries no private
        // key.
        return new PfxKey(cert, [X509CertificateLoader.LoadCertificate(ca.RawData)]);
    }

    public static byte[] CreatePdf(int pages = 2)
    {
        using var ms = new MemoryStream();
        var doc = new Document(PageSize.A4);
        PdfWriter.GetInstance(doc, ms);
        doc.Open();
        for (int i = 1; i <= pages; i++)
        {
            // A page break goes only between pages, so the default of 2 gives two pages, each with
            // one paragraph.
            if (i > 1) doc.NewPage();
            doc.Add(new Paragraph($"Receta de prueba, página {i}"));
        }
        doc.Close();
        return ms.ToArray();
    }

    internal sealed class PfxKey(X509Certificate2 certificate, IReadOnlyList<X509Certificate2> chain) : ISigningKey
    {
        public X509Certificate2 Certificate => certificate;
        public IReadOnlyList<X509Certificate2> Chain => chain;
        public string KeyAlgorithm => "RSA";
        public string Source => "PKCS#12 de prueba";

        public byte[] SignDigest(byte[] digest, HashAlgorithmName hashAlgorithm)
        {
            // Takes the private key from the certificate on each call and disposes it after
            // signing, using PKCS#1 v1.5 padding.
            using var rsa = certificate.GetRSAPrivateKey()!;
            return rsa.SignHash(digest, hashAlgorithm, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Disposes only the leaf certificate and leaves the chain certificates alone.
        /// </summary>
        public void Dispose() => certificate.Dispose();
    }
}
