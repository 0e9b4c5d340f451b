using RaldaRix.Shared.Services;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;

namespace RaldaRix.Services;

/// <summary>
/// Custodia la llave de la clínica con DPAPI del sistema operativo: el disco solo ve la llave
/// envuelta en el archivo <c>llave.dpapi</c>, sin usuario log-in ni clave maestra que recordar. El
/// ámbito LOCAL=machine es deliberado: cifra el archivo en reposo sin atarlo a una cuenta, así que
/// lo pueden abrir las distintas cuentas de Windows del mismo equipo. Caveat asumido: cualquier
/// cuenta de este equipo puede desenvolver la llave; para un archivo en reposo basta, y la
/// alternativa pedía contraseñas.
/// </summary>
public sealed class WindowsClinicKeyStore : IClinicKeyStore
{
    public const string FileName = "llave.dpapi";

    public bool Supported => true;

    /// <summary>
    /// Returns null when the file is absent or cannot be unwrapped.
    /// </summary>
    public byte[]? Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return null;
        try
        {
            // Se ejecuta en el pool para no bloquear el contexto de la interfaz.
            var buffer = Task.Run(async () => await new DataProtectionProvider()
                .UnprotectAsync(File.ReadAllBytes(path).AsBuffer())).GetAwaiter().GetResult();
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is not IOException && ex is not UnauthorizedAccessException)
        {
            // Envuelta por otro equipo, o dañada (pasa al formatear o mudar a nuevo hardware,
            // donde DPAPI no puede recuperar la llave): tampoco abrible, y la recuperación por clave
            // sigue disponible.
            return null;
        }
    }

    public void Save(string folder, byte[] key)
    {
        Directory.CreateDirectory(folder);
        var protect = Task.Run(async () => await new DataProtectionProvider("LOCAL=machine")
            .ProtectAsync(key.AsBuffer())).GetAwaiter().GetResult();
        var path = Path.Combine(folder, FileName);
        var tmp = path + ".tmp";
        // Writing to a temporary file and then replacing the target keeps the previous wrapped key
        // intact if the write fails midway.
        File.WriteAllBytes(tmp, protect.ToArray());
        File.Move(tmp, path, overwrite: true);
    }
}
