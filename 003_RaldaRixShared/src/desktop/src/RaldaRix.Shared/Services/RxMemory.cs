namespace RaldaRix.Shared.Services;

/// Una receta recordada: su fecha, medicamentos, diagnóstico e indicaciones.
public sealed record RxMemoryEntry(DateTime At, IReadOnlyList<RxTemplateItem> Items, string? Cie, string? Dx, string? Instructions, int ValidDays)
{
    public string Summary => string.Join(", ", Items.Select(i => i.Dci).Take(3)) + (Items.Count > 3 ? "…" : "");
}
