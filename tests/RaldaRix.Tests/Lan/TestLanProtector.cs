using System.Security.Cryptography;
using RaldaRix.Lan;

namespace RaldaRix.Tests.Lan;

/// <summary>
/// Hace las veces de DPAPI de Windows (WindowsLanProtector) en las pruebas de la red local: cifra con
/// AES bajo una llave que dura lo que dura este objeto, así que al disco no llega el secreto en claro.
/// </summary>
internal sealed class TestLanProtector : ILanProtector
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public byte[]? Protect(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        var iv = RandomNumberGenerator.GetBytes(16);
        // The 16-byte random IV is stored in front of the ciphertext. Unprotect reads it back from
        // those same first 16 bytes.
        return [.. iv, .. aes.EncryptCbc(plain, iv)];
    }

    public byte[]? Unprotect(byte[] stored)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        // A wrong key or damaged data yields null instead of an exception.
        try { return aes.DecryptCbc(stored.AsSpan(16), stored.AsSpan(0, 16)); }
        catch (CryptographicException) { return null; }
    }
}
