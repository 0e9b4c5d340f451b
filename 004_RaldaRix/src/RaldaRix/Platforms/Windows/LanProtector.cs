using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;

namespace RaldaRix.Services;

/// <summary>
/// Encrypts the LAN pairing secrets with DPAPI, under the machine key rather
/// than the user's.
/// </summary>
public sealed class WindowsLanProtector : RaldaRix.Lan.ILanProtector
{
    public byte[] Protect(byte[] plain)
    {
        try
        {
            // Run off the calling thread and wait for the result there.
            var buffer = Task.Run(async () =>
                await new DataProtectionProvider("LOCAL=machine").ProtectAsync(plain.AsBuffer())).GetAwaiter().GetResult();
            return buffer.ToArray();
        }
        catch (Exception)
        {
            // Do not save the token at all rather than write it in the clear.
            return null;
        }
    }

    public byte[] Unprotect(byte[] stored)
    {
        try
        {
            // The parameterless provider is what unprotecting needs, because the blob itself
            // carries the machine descriptor.
            var buffer = Task.Run(async () => await new DataProtectionProvider().UnprotectAsync(stored.AsBuffer())).GetAwaiter().GetResult();
            return buffer.ToArray();
        }
        catch (Exception)
        {
            // Unreadable or foreign data gives null rather than an exception, and so does a null
            // input.
            return null;
        }
    }
}
