namespace RaldaRix.Shared.Services;

/// <summary>
/// Lo <b>puro</b> del registro del esquema <c>raldarix:</c> en Windows: la
/// forma de la clave y del comando se fija y se prueba <b>sin tocar el registro</b> — el
/// escritor lo hace el proceso de la plataforma.
/// </summary>
public static class WindowsUrlProtocol
{
    /// <summary>La clave bajo HKCU (por usuario y reversible).</summary>
    public const string KeyPath = @"Software\Classes\raldarix";

    /// <summary>El valor <c>Description</c> de la clave.</summary>
    public const string Description = "URL:RaldaRix";

    /// <summary>El <c>shell\open\command</c>: la exe entre comillas y el argumento
    /// posicional <c>%1</c>.</summary>
    public static string OpenCommand(string exePath) => $"\"{exePath}\" \"%1\"";

    /// <summary>El ícono por índice <b>0</b> (el de la exe).</summary>
    public static string Icon(string exePath) => $"\"{exePath}\",0";

    /// <summary>
    /// ¿<paramref name="command"/> es el nuestro? La <b>primera palabra</b> del comando del
    /// registro vs la exe real — <i>por full path</i>, sobre la división de la línea
    /// (<c>IncomingLink.SplitCommandLine</c>), <b>nunca</b> «sin comillas inicial AND contiene
    /// espacio» al tanteo. La forma de una plantilla ajena
    /// (<c>D:\Otra app\Otra.exe" /startup" "%1</c>) no engaña, porque se <b>parte</b>; y
    /// una comilla en mitad del token tampoco: la división entrega la ruta entera como
    /// token, no la mitad. El pegado <b>sin</b> comillas también entra.
    /// </summary>
    public static bool PointsTo(string? command, string exePath)
    {
        // A blank command or exe path leaves nothing to compare, so it is never ours.
        if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(exePath))
        { return false; }
        // The split keeps a quoted path with spaces as one token, so the first token is the whole
        // exe path.
        var tokens = IncomingLink.SplitCommandLine(command);
        var first = tokens.FirstOrDefault();
        if (first is null)
        { return false; } // sin palabras
        // Both sides go through GetFullPath so relative forms and ".." segments compare equal, and
        // case is ignored as Windows paths are. A path it rejects as malformed counts as not ours
        // instead of throwing.
        try { return string.Equals(Path.GetFullPath(first), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }
}
