namespace RaldaRix.Shared.Services;

/// <summary>
/// El enlace de entrada: lo que el <b>sistema</b> entrega cuando algo abre
/// <c>raldarix:...</c> — en Windows, la línea de comandos del proceso; en macOS, la
/// apertura del documento (eso lo cablea la plataforma). <b>En
/// Shared para que la validación sea una sola y se pruebe sin plataforma</b>: una CLI decide
/// sola la misma superficie que la GUI.
/// </summary>
public static class IncomingLink
{
    /// <summary>Largo máximo aceptado: cualquier URI del mundo
    /// puede dispararse contra una app registrada — lo de afuera NO es motivo para
    /// asignarse memoria.</summary>
    public const int MaxLength = 2048;

    /// <summary>¿Luce como uno de los nuestros? Pura: sin navegación —
    /// se valida en seco.</summary>
    public static bool LooksLikeOurs(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        { return false; }
        var s = raw.Trim();
        if (s.Length > MaxLength || !s.StartsWith("raldarix:", StringComparison.OrdinalIgnoreCase))
        { return false; }
        // El espacio, los controles y las comillas no viven en una URI de RaldaRix — ni los
        // pegados de comandos o archivos.
        foreach (var c in s)
        { if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"') { return false; } }
        return true;
    }

    /// <summary>
    /// Del arranque por línea de comandos (Windows: argumentos ya tokenizados; o
    /// <see cref="SplitCommandLine"/> crudo): el primero que luce como nuestro — el
    /// sistema lo entrega sin comillas, con las raras se limpian.
    /// </summary>
    public static string? FromArgs(IEnumerable<string?>? args)
        => args?.Select(a => a?.Trim().Trim('"')).FirstOrDefault(LooksLikeOurs);

    /// <summary>Línea de comandos → <c>FromArgs</c> (passthrough / GetCommandLineW).</summary>
    public static string? FromCommandLine(string? commandLine)
        => FromArgs(SplitCommandLine(commandLine));

    /// <summary>
    /// Divide una línea de comandos en palabras: el espacio separa fuera de comillas, y
    /// las comillas alternan el modo sin formar parte de la palabra (la regla de comillas
    /// de CommandLineToArgvW, sin el tratamiento de barras invertidas).
    /// </summary>
    public static IReadOnlyList<string> SplitCommandLine(string? commandLine)
    {
        var args = new List<string>();
        if (string.IsNullOrEmpty(commandLine))
        { return args; }
        var cur = new System.Text.StringBuilder();
        bool quoted = false, hasToken = false;
        foreach (var c in commandLine)
        {
            if (c == '"') { quoted = !quoted; hasToken = true; }
            else if (!quoted && char.IsWhiteSpace(c))
            { if (hasToken) { args.Add(cur.ToString()); cur.Clear(); hasToken = false; } }
            else { cur.Append(c); hasToken = true; }
        }
        if (hasToken) { args.Add(cur.ToString()); }
        return args;
    }
}
