// Stand-in for Windows DPAPI (WindowsLanProtector in 004): the secrets of the linked tablets and the LAN's
// certificate are encrypted with ASP.NET Core Data Protection, its keys kept in the data folder.
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using RaldaRix.Lan;

namespace RaldaRix.Desktop;

/// <summary>Cifra los secretos de los equipos vinculados; null si no pudo.</summary>
public sealed class DataProtectionLanProtector(IDataProtectionProvider provider) : ILanProtector
{
    private readonly IDataProtector _protector = provider.CreateProtector("RaldaRix.Lan");

    public byte[]? Protect(byte[] plain) => _protector.Protect(plain);

    public byte[]? Unprotect(byte[] stored)
    {
        try { return _protector.Unprotect(stored); }
        catch (CryptographicException) { return null; }
    }
}
