namespace RaldaRix.Shared.Services;

/// <summary>
/// Lleva la historia clínica de su carpeta anterior a la nueva. Solo se mueve cuando hay una base en la
/// carpeta anterior y ninguna en la nueva: nunca se pisa una historia con otra.
/// </summary>
public static class ClinicRecordMove
{
    /// <summary>El nombre de la base dentro de la carpeta de la historia.</summary>
    public const string DatabaseFile = "clinica.db";

    /// <summary>
    /// Mueve todo lo de <paramref name="from"/> a <paramref name="to"/> si hace falta. Devuelve si movió.
    /// <paramref name="log"/> recibe una línea por cada cosa movida.
    /// </summary>
    public static bool Run(string from, string to, Action<string>? log)
    {
        // Full paths make relative and absolute spellings of one folder compare equal. The
        // comparison is ordinal, so folders that differ only in case count as different.
        var source = Path.GetFullPath(from);
        var target = Path.GetFullPath(to);
        if (string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), target.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal)
            || !File.Exists(Path.Combine(source, DatabaseFile))
            || File.Exists(Path.Combine(target, DatabaseFile)))
            return false;

        // The clash check runs before anything moves. A folder in the target with an entry's name,
        // or a file where a folder would go, stops the whole move untouched. Same-name files are
        // overwritten later instead.
        if (Directory.EnumerateFileSystemEntries(source).FirstOrDefault(e =>
                Directory.Exists(Path.Combine(target, Path.GetFileName(e)))
                || (Directory.Exists(e) && File.Exists(Path.Combine(target, Path.GetFileName(e))))) is { } taken)
            throw new IOException($"la carpeta nueva ya tiene «{Path.GetFileName(taken)}»");

        Directory.CreateDirectory(target);
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            var dest = Path.Combine(target, Path.GetFileName(entry));
            if (Directory.Exists(entry)) Directory.Move(entry, dest);
            else File.Move(entry, dest, overwrite: true);
            log?.Invoke(Path.GetFileName(entry));
        }
        // Non-recursive delete: it succeeds only if the source is empty after the moves.
        Directory.Delete(source);
        return true;
    }
}
