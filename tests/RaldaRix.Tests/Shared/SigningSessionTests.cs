/*
 * Exercises SigningSession with a PKCS#12 file made on the spot. A wrong password is refused, the
 * right one opens the key for a set time, and the key signs a digest that the certificate's public
 * key verifies. Once the time runs out, the session closes. The fake clock lets the test move past
 * the one-hour limit without waiting.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class SigningSessionTests
{
    private readonly FakeTimeProvider _clock = new(DateTimeOffset.UtcNow);

    /// <summary>Un archivo .p12 de prueba, con su llave, protegido con una contraseña.</summary>
    private static byte[] Pkcs12(string password)
    {
        // Self-signed and valid from a day ago for a year, so it is in date when opened. The G and
        // SN parts of the name carry the names the session reads back.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=ANA TORRES, G=ANA, SN=TORRES", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return cert.Export(X509ContentType.Pkcs12, password);
    }

    [Fact]
    public void A_pkcs12_signature_opens_with_its_password_signs_and_closes_when_its_time_is_up()
    {
        var session = new SigningSession(_clock);
        var p12 = Pkcs12("clave-1");

        // Only the password differs from the call below; the wrong one is rejected with
        // SigningException.
        Assert.Throws<SigningException>(() => session.OpenPkcs12(p12, "otra", "firma.p12", TimeSpan.FromHours(1)));
        session.OpenPkcs12(p12, "clave-1", "firma.p12", TimeSpan.FromHours(1));

        Assert.True(session.IsOpen);
        Assert.Equal("ANA", session.GivenName);
        Assert.Equal("TORRES", session.Surname);
        var key = session.RequireKey();
        var digest = SHA256.HashData("receta"u8.ToArray());
        Assert.True(key.Certificate.GetRSAPublicKey()!.VerifyHash(digest, key.SignDigest(digest, HashAlgorithmName.SHA256),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // 61 minutes against a one-hour window: IsOpen turns false and RequireKey throws.
        _clock.Advance(TimeSpan.FromMinutes(61));
        Assert.False(session.IsOpen);
        Assert.Throws<SigningException>(() => session.RequireKey());
    }
}
