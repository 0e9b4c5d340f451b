using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace RaldaRix.Core.Signing;

/// Whatever holds a key must give back its native resources.
public interface ISigningKey : IDisposable
{
    /// <summary>Signs a precomputed digest; the key, certificate and length are
    /// whatever they are on the device.</summary>
    byte[] SignDigest(byte[] digest, HashAlgorithmName hashAlgorithm);

    X509Certificate2 Certificate { get; }

    /// <summary>The issuer chain leaf-side first, not including the certificate itself.</summary>
    IReadOnlyList<X509Certificate2> Chain { get; }

    string KeyAlgorithm { get; }

    string Source { get; }
}

public enum SignatureStandard { PAdES, Pkcs7 }

public enum StampPosition { BottomRight, BottomLeft, TopRight, TopLeft, Custom, Auto, RightBottom = BottomRight }
