namespace RaldaRix.Core.PublicDirectory;

/// <summary>
/// Los 25 departamentos del Perú. Es una lista fija con décadas de estabilidad:
/// el directorio la usa para NORMALIZAR lo que el profesional tipeó ("san martin"
/// y "San Martín" son el mismo departamento), de modo que filtrar por
/// departamento no dependa de cómo se escribió.
/// </summary>
public static class PeruDepartments
{
    public static readonly IReadOnlyList<string> All =
    [
        "Amazonas", "Áncash", "Apurímac", "Arequipa", "Ayacucho", "Cajamarca",
        "Callao", "Cusco", "Huancavelica", "Huánuco", "Ica", "Junín",
        "La Libertad", "Lambayeque", "Lima", "Loreto", "Madre de Dios",
        "Moquegua", "Pasco", "Piura", "Puno", "San Martín", "Tacna",
        "Tumbes", "Ucayali",
    ];

    /// <summary>Devuelve el nombre canónico, o <c>null</c> si no es un departamento.</summary>
    public static string? Find(string typed)
    {
        // Clean runs before Fold so extra spaces and decomposed accents still match. "  san
        // martin " becomes "san martin", the same key as Fold("San Martín").
        var key = PlainText.Fold(PlainText.Clean(typed));
        if (key.Length == 0)
            return null;
        // Returns the spelling stored in All, never the typed text.
        return All.FirstOrDefault(d => PlainText.Fold(d) == key);
    }
}
