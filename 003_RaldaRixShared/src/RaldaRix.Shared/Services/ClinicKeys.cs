using System.Security.Cryptography;
using RaldaRix.Core.Hce;

namespace RaldaRix.Shared.Services;

/// <summary>
/// The one resolution of "which key opens this clinic's store on this machine". The host creates the key
/// when the store does not exist yet.
/// </summary>
public static class ClinicKeys
{
    /// <summary>The key's length in bytes — 32.</summary>
    public const int Bytes = 32;

    /// <summary>
    /// This clinic's key as hex digits, or null where there are no stored keys (the store then opens plain).
    /// Creates the key when none is stored, unless an encrypted store already exists, which without its key
    /// cannot be opened.
    /// </summary>
    public static string For(IClinicKeyStore keys, string folder, string databaseFile)
    {
        // Without a key service there is no key to give, and the caller then opens the store
        // plain.
        if (!keys.Supported)
            return null;

        var key = keys.Load(folder);
        if (key is null)
        {
            // A new key is created only when no database exists yet or the existing one is plain.
            // A fresh key over an encrypted file would never open it.
            if (File.Exists(databaseFile) && !SqliteClinicStore.IsPlain(databaseFile))
                throw new ClinicException("La historia clínica de esta computadora está cifrada y no se encontró su llave. Restaure su respaldo.", ClinicError.Locked);
            key = RandomNumberGenerator.GetBytes(Bytes);
            keys.Save(folder, key);
        }
        // 32 bytes give 64 hex digits.
        return Convert.ToHexString(key);
    }
}
