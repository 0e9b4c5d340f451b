namespace RaldaRix.Lan;

/// <summary>
/// Cifra los secretos de los equipos vinculados y el certificado de la red local antes de guardarlos
/// en la carpeta de datos (en Windows, con DPAPI de la máquina). Devuelve <c>null</c> si no pudo:
/// entonces el secreto no se guarda.
/// </summary>
public interface ILanProtector
{
    byte[]? Protect(byte[] plain);
    byte[]? Unprotect(byte[] stored);
}
