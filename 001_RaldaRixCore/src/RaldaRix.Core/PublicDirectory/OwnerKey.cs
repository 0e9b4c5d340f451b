namespace RaldaRix.Core.PublicDirectory;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The <c>/mio</c> key of a directory profile: unguessable, handed over once, and
/// kept as a hash.
/// </summary>
public static class OwnerKey
{
    /// <summary>A new key: 32 random bytes, never stored, ASCII so it survives any URL.</summary>
    public static string New()
    {
        // 32 bytes give 44 Base64 characters, one of them '=' padding, so a key has 43 characters.
        // The swaps make it URL-safe.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Whether <paramref name="key"/> has the shape <see cref="New"/> produces.</summary>
    public static bool IsWellFormed(string key)
    {
        return key != null && key.Length is >= 40 and <= 128
            && key.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
    }

    /// <summary>The value that is stored; the key itself never is.</summary>
    public static string Hash(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>Whether <paramref name="key"/> is the one behind <paramref name="hash"/>.</summary>
    public static bool Matches(string key, string hash)
    {
        // A SHA-256 hex hash has 64 characters. ToHexString writes upper case, which is why the
        // stored hash is upper-cased below.
        if (!IsWellFormed(key) || hash == null || hash.Length != 64) return false;
        // Hex hashes of ASCII keys, compared in upper case and in constant time.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(key)),
            Encoding.ASCII.GetBytes(hash.ToUpperInvariant()));
    }
}
