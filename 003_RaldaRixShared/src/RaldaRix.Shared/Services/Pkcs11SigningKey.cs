using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using RaldaRix.Core.Signing;

namespace RaldaRix.Shared.Services;

/// <summary>Un certificado de un token PKCS#11: en qué ranura está y el id de su llave.</summary>
public sealed record Pkcs11CertificateInfo(ulong SlotId, byte[] KeyId, X509Certificate2 Certificate);

/// <summary>
/// La firma con un token o tarjeta por su biblioteca PKCS#11 (la que trae el fabricante): la sesión queda
/// abierta con el PIN mientras la llave viva, y la llave no sale del token.
/// </summary>
public sealed class Pkcs11SigningKey : ISigningKey
{
    private static readonly Pkcs11InteropFactories Factories = new();

    // DigestInfo DER de cada huella, para la firma RSA PKCS#1 v1.5 (CKM_RSA_PKCS firma lo que recibe).
    private static readonly Dictionary<string, byte[]> DigestInfo = new()
    {
        ["SHA256"] = Convert.FromHexString("3031300d060960864801650304020105000420"),
        ["SHA384"] = Convert.FromHexString("3041300d060960864801650304020205000430"),
        ["SHA512"] = Convert.FromHexString("3051300d060960864801650304020305000440"),
    };

    static Pkcs11SigningKey()
    {
        // Pkcs11Interop carga la biblioteca del token con dlopen de «libdl», que en los Linux de hoy
        // solo existe como libdl.so.2.
        if (OperatingSystem.IsLinux())
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, _, _) =>
                name == "libdl" && NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);
    }

    private readonly IPkcs11Library _library;
    private readonly ISession _session;
    private readonly IObjectHandle _key;
    private readonly bool _rsa;

    private Pkcs11SigningKey(IPkcs11Library library, ISession session, IObjectHandle key, X509Certificate2 certificate)
    {
        _library = library;
        _session = session;
        _key = key;
        Certificate = certificate;
        _rsa = certificate.GetRSAPublicKey() is not null;
    }

    public X509Certificate2 Certificate { get; }
    public IReadOnlyList<X509Certificate2> Chain => [];
    public string KeyAlgorithm => _rsa ? "RSA" : "ECDSA";
    public string Source => "Token PKCS#11";

    /// <summary>Los certificados de todos los tokens conectados a esa biblioteca.</summary>
    public static IReadOnlyList<Pkcs11CertificateInfo> ListCertificates(string libraryPath)
    {
        using var library = Load(libraryPath);
        var found = new List<Pkcs11CertificateInfo>();
        foreach (var slot in library.GetSlotList(SlotsType.WithTokenPresent))
        {
            ISession session;
            try { session = slot.OpenSession(SessionType.ReadOnly); }
            catch (Pkcs11Exception) { continue; }   // una ranura con un token sin preparar no tiene certificados
            using var opened = session;
            var search = new List<IObjectAttribute> { Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
            foreach (var handle in session.FindAllObjects(search))
            {
                var values = session.GetAttributeValue(handle, [CKA.CKA_VALUE, CKA.CKA_ID]);
                var der = values[0].GetValueAsByteArray();
                if (der is not { Length: > 0 }) continue;
                found.Add(new Pkcs11CertificateInfo(slot.SlotId, values[1].GetValueAsByteArray() ?? [], X509CertificateLoader.LoadCertificate(der)));
            }
        }
        return found;
    }

    /// <summary>Abre la llave del certificado con su PIN; queda lista para firmar hasta que se suelte.</summary>
    public static Pkcs11SigningKey Open(string libraryPath, ulong slotId, byte[] keyId, string? pin)
    {
        var library = Load(libraryPath);
        ISession? session = null;
        try
        {
            var slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.SlotId == slotId)
                ?? throw new SigningException("El token ya no está conectado.");
            session = slot.OpenSession(SessionType.ReadOnly);
            try { session.Login(CKU.CKU_USER, pin ?? ""); }
            catch (Pkcs11Exception ex) when (ex.RV is CKR.CKR_PIN_INCORRECT or CKR.CKR_PIN_LEN_RANGE)
            {
                throw new SigningException("El PIN del token no es correcto.", ex);
            }
            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_LOCKED)
            {
                throw new SigningException("El PIN del token está bloqueado.", ex);
            }
            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) { }

            IObjectHandle Find(CKO kind) => session.FindAllObjects(
            [
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, kind),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, keyId),
            ]).FirstOrDefault() ?? throw new SigningException("El token no tiene la llave de ese certificado.");

            var der = session.GetAttributeValue(Find(CKO.CKO_CERTIFICATE), [CKA.CKA_VALUE])[0].GetValueAsByteArray();
            return new Pkcs11SigningKey(library, session, Find(CKO.CKO_PRIVATE_KEY), X509CertificateLoader.LoadCertificate(der));
        }
        catch
        {
            session?.Dispose();
            library.Dispose();
            throw;
        }
    }

    public byte[] SignDigest(byte[] digest, HashAlgorithmName hashAlgorithm)
    {
        if (!_rsa)
            return _session.Sign(Factories.MechanismFactory.Create(CKM.CKM_ECDSA), _key, digest);
        if (!DigestInfo.TryGetValue(hashAlgorithm.Name ?? "", out var prefix))
            throw new SigningException($"El token no firma huellas {hashAlgorithm.Name}.");
        return _session.Sign(Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), _key, [.. prefix, .. digest]);
    }

    public void Dispose()
    {
        try { _session.Logout(); } catch (Pkcs11Exception) { }
        _session.Dispose();
        _library.Dispose();
        Certificate.Dispose();
    }

    private static IPkcs11Library Load(string libraryPath)
    {
        try { return Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath, AppType.MultiThreaded); }
        catch (Exception ex) when (ex is UnmanagedException or Pkcs11Exception or DllNotFoundException)
        {
            throw new SigningException("No se pudo cargar la biblioteca del token. Revise la ruta que indica su manual.", ex);
        }
    }
}
