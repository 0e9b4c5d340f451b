// Stand-in for Windows DPAPI (WindowsClinicKeyStore in 004): the key of the clinic's record is
// kept wrapped with ASP.NET Core Data Protection, its keys kept in the data folder, so the record
// opens encrypted (SQLite3MC) as on Windows.
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using RaldaRix.Shared.Services;

namespace RaldaRix.Desktop;

/// <summary>Custodia la llave de la clínica envuelta en el archivo <c>llave.dp</c> de su carpeta.</summary>
public sealed class DataProtectionClinicKeyStore(IDataProtectionProvider provider) : IClinicKeyStore
{
    public const string FileName = "llave.dp";

    private readonly IDataProtector _protector = provider.CreateProtector("RaldaRix.Clinica");

    public bool Supported => true;

    public byte[]? Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return null;
        try { return _protector.Unprotect(File.ReadAllBytes(path)); }
        catch (CryptographicException) { return null; }   // envuelta con otras llaves, o dañada
    }

    public void Save(string folder, byte[] key)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);
        File.WriteAllBytes(path + ".tmp", _protector.Protect(key));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
