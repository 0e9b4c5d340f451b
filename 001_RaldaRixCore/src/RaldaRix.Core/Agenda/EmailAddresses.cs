using System.Text.RegularExpressions;

namespace RaldaRix.Core.Agenda;

/// <summary>El correo del paciente, para los avisos por correo.</summary>
public static partial class EmailAddresses
{
    /// <summary>
    /// Si lo escrito parece un correo: algo antes de una sola @ y un dominio con punto, sin
    /// espacios. Vacío vale: el correo no es obligatorio.
    /// </summary>
    public static bool IsValid(string? email)
        => string.IsNullOrWhiteSpace(email) || Shape().IsMatch(email.Trim());

    // nombre@dominio.pe: partes del dominio sin puntos seguidos y terminación de letras.
    [GeneratedRegex(@"^[^@\s]+@(?:[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$")]
    private static partial Regex Shape();
}
