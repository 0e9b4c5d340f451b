using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Professions;

/// <summary>
/// Las profesiones de la salud del Perú que usan RaldaRix, con su colegio y lo que pueden emitir.
/// La lista va embebida en el ensamblado (<see cref="ResourceName"/>).
/// </summary>
public sealed class ProfessionCatalog
{
    /// <summary>Nombre del recurso embebido.</summary>
    public const string ResourceName = "RaldaRix.Core.Professions.profesiones.json";

    /// <summary>La profesión de quien no eligió ninguna: RaldaRix nació para médicos.</summary>
    public const string DefaultId = "medico";

    private static ProfessionCatalog? _embedded;

    /// <summary>Las profesiones, en el orden de la lista.</summary>
    public IReadOnlyList<Profession> All { get; }

    public ProfessionCatalog(IReadOnlyList<Profession> all)
    {
        if (all.Count == 0 || all.All(p => p.Id != DefaultId))
            throw new ArgumentException($"La lista de profesiones debe incluir «{DefaultId}».", nameof(all));
        All = all;
    }

    /// <summary>La lista embebida.</summary>
    public static ProfessionCatalog Embedded => _embedded ??= Parse(ReadResource());

    /// <summary>Lee la lista (<c>{"profesiones": [...]}</c>).</summary>
    public static ProfessionCatalog Parse(string json)
    {
        var file = JsonSerializer.Deserialize<FileShape>(json,
                       new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                   ?? throw new FormatException("Lista de profesiones vacía.");
        return new ProfessionCatalog(file.Professions ?? []);
    }

    /// <summary>La profesión con ese id, o null.</summary>
    public Profession? Find(string? id)
        => string.IsNullOrWhiteSpace(id) ? null : All.FirstOrDefault(p => p.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// La profesión de un perfil: la de su id; si no se conoce, la que se llama como
    /// <paramref name="fallbackTitle"/> (el título escrito a mano); si tampoco, la de médico.
    /// </summary>
    public Profession Resolve(string? id, string? fallbackTitle = null)
        => Find(id)
           ?? (string.IsNullOrWhiteSpace(fallbackTitle) ? null
               : All.FirstOrDefault(p => Fold(p.Title) == Fold(fallbackTitle) || Fold(p.Name) == Fold(fallbackTitle)))
           ?? Find(DefaultId)!;

    /// <summary>
    /// Lo que se le dice a quien pide una receta (<paramref name="prescriptionRequest"/>) o un descanso
    /// médico: que su profesión no lo emite, o que solo lo emite dentro de su campo. null si lo emite.
    /// </summary>
    public static string? Notice(Profession profession, bool prescriptionRequest)
    {
        var what = prescriptionRequest ? "recetas" : "descansos médicos";
        return (prescriptionRequest ? profession.Prescription : profession.SickLeave) switch
        {
            IssueRight.No => $"Su profesión ({profession.Name}) no emite {what}.",
            IssueRight.WithinField => $"Como {profession.Name.ToLowerInvariant()}, emita {what} solo dentro de su campo profesional.",
            _ => null,
        };
    }

    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.Trim().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private static string ReadResource()
    {
        using var stream = typeof(ProfessionCatalog).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException("Falta la lista de profesiones.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private sealed record FileShape(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("profesiones")] List<Profession>? Professions);
}
