using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RaldaRix.Core.Card;
using RaldaRix.Core.Signing;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La firma abierta del médico en este equipo: un certificado con su llave, abierto por un tiempo y
/// cerrado solo al vencer. Se abre desde un archivo PKCS#12 (.p12/.pfx) o un token PKCS#11 en cualquier
/// sistema, desde el almacén de certificados donde el sistema es Windows, o desde el chip del DNIe.
/// </summary>
public sealed class SigningSession(TimeProvider clock) : IDisposable
{
    private ISigningKey? _key;
    private DateTimeOffset? _until;

    /// <summary>Aviso de que se abrió o se cerró la firma.</summary>
    public event Action? Changed;

    /// <summary>Hay una firma abierta que no ha vencido.</summary>
    public bool IsOpen => _key is not null && _until > clock.GetUtcNow();

    /// <summary>Hasta qué hora queda abierta (hora local), o null.</summary>
    public DateTime? ExpiresAt => IsOpen ? _until!.Value.ToLocalTime().DateTime : null;

    /// <summary>El nombre del titular del certificado.</summary>
    public string SignerName { get; private set; } = "";
    public string GivenName { get; private set; } = "";
    public string Surname { get; private set; } = "";
    /// <summary>Quién emitió el certificado.</summary>
    public string IssuerName { get; private set; } = "";
    /// <summary>De dónde salió la llave («Archivo .p12», «Certificados de Windows»).</summary>
    public string Source => _key?.Source ?? "";
    /// <summary>Cuándo vence el certificado.</summary>
    public DateTime? CertificateExpires { get; private set; }

    /// <summary>La llave para firmar; si la firma no está abierta, lo dice.</summary>
    public ISigningKey RequireKey()
    {
        if (!IsOpen)
        {
            if (_key is not null) Close();
            throw new SigningException("Abra su firma en «Mi firma» para firmar.");
        }
        return _key!;
    }

    /// <summary>Abre la firma desde un archivo PKCS#12 con su contraseña.</summary>
    public void OpenPkcs12(byte[] bytes, string? secret, string? name, TimeSpan duration)
    {
        X509Certificate2Collection all;
        try { all = X509CertificateLoader.LoadPkcs12Collection(bytes, secret, X509KeyStorageFlags.EphemeralKeySet); }
        catch (CryptographicException ex)
        {
            throw new SigningException("No se pudo abrir el archivo" + (string.IsNullOrWhiteSpace(name) ? "" : $" «{name}»") + ": revise la contraseña.", ex);
        }
        var cert = all.Where(c => c.HasPrivateKey).OrderByDescending(c => c.NotAfter).FirstOrDefault()
            ?? throw new SigningException("El archivo no trae la llave de firma.");
        var chain = all.Where(c => !c.RawData.AsSpan().SequenceEqual(cert.RawData)).ToList();
        Open(new CertificateKey(cert, chain, "Archivo .p12"), duration);
    }

    /// <summary>Abre la firma con la llave de un token PKCS#11, con su PIN.</summary>
    public void OpenPkcs11(string libraryPath, ulong slotId, byte[] keyId, string? pin, TimeSpan duration)
        => Open(Pkcs11SigningKey.Open(libraryPath, slotId, keyId, pin), duration);

    /// <summary>Abre la firma con la llave del chip del DNIe, ya calibrada con su PIN.</summary>
    public void OpenDnie(DnieSigningKey key, TimeSpan duration) => Open(key, duration);

    /// <summary>Los certificados con llave del almacén de Windows; ninguno en otros sistemas.</summary>
    public static IReadOnlyList<CertificateInfo> ListWindowsStore(ProviderDirectory? directory)
    {
        if (!OperatingSystem.IsWindows()) return [];
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        return store.Certificates.Where(c => c.HasPrivateKey)
            .Select(c => CertificateProviders.Describe(c, directory, c.Thumbprint)).ToList();
    }

    /// <summary>Abre la firma con un certificado del almacén de Windows, por su huella.</summary>
    public void OpenWindowsStore(string thumbprint, TimeSpan duration)
    {
        if (!OperatingSystem.IsWindows())
            throw new SigningException("El almacén de certificados de Windows solo está en Windows. Abra su archivo .p12.");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var cert = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false)
            .FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new SigningException("Ese certificado ya no está en Windows o no tiene su llave.");
        using var builder = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
        builder.Build(cert);
        var chain = builder.ChainElements.Skip(1).Select(e => e.Certificate).ToList();
        Open(new CertificateKey(cert, chain, "Certificados de Windows"), duration);
    }

    /// <summary>Cierra la firma: la llave se suelta.</summary>
    public void Close()
    {
        var key = _key;
        _key = null;
        _until = null;
        SignerName = GivenName = Surname = IssuerName = "";
        CertificateExpires = null;
        key?.Dispose();
        Changed?.Invoke();
    }

    public void Dispose() => _key?.Dispose();

    private void Open(ISigningKey key, TimeSpan duration)
    {
        var now = clock.GetUtcNow().UtcDateTime;
        var cert = key.Certificate;
        if (cert.NotAfter.ToUniversalTime() < now)
        {
            key.Dispose();
            throw new SigningException($"El certificado venció el {cert.NotAfter:dd/MM/yyyy}.");
        }
        _key?.Dispose();
        _key = key;
        _until = clock.GetUtcNow() + duration;
        SignerName = CertificateProviders.HolderName(cert.SubjectName);
        GivenName = Part(cert.SubjectName, "2.5.4.42") ?? SignerName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        Surname = Part(cert.SubjectName, "2.5.4.4") ?? "";
        IssuerName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
        CertificateExpires = cert.NotAfter;
        Changed?.Invoke();
    }

    /// <summary>Un atributo del nombre del titular (G = 2.5.4.42, SN = 2.5.4.4), o null.</summary>
    private static string? Part(X500DistinguishedName name, string oid)
        => name.EnumerateRelativeDistinguishedNames()
            .Where(r => !r.HasMultipleElements && r.GetSingleElementType().Value == oid)
            .Select(r => r.GetSingleElementValue()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>Una llave de certificado X.509 que el sistema sabe usar (RSA o ECDSA).</summary>
    private sealed class CertificateKey(X509Certificate2 cert, IReadOnlyList<X509Certificate2> chain, string source) : ISigningKey
    {
        public X509Certificate2 Certificate => cert;
        public IReadOnlyList<X509Certificate2> Chain => chain;
        public string KeyAlgorithm => cert.GetRSAPublicKey() is not null ? "RSA" : "ECDSA";
        public string Source => source;

        public byte[] SignDigest(byte[] digest, HashAlgorithmName hashAlgorithm)
        {
            if (cert.GetRSAPrivateKey() is { } rsa)
                using (rsa) return rsa.SignHash(digest, hashAlgorithm, RSASignaturePadding.Pkcs1);
            if (cert.GetECDsaPrivateKey() is { } ec)
                using (ec) return ec.SignHash(digest);
            throw new SigningException("La llave de este certificado no sirve para firmar.");
        }

        public void Dispose() => cert.Dispose();
    }
}
