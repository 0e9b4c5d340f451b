namespace RaldaRix.Core.Clinical;

/// <summary>
/// The pharmaceutical forms a prescription names, and what each implies: the unit a dose is
/// counted in, whether it is dispensed by the loose unit or by the container, its usual route.
/// </summary>
public static class PharmaForms
{
    private sealed record Form(string Name, string Unit, bool Countable, string? Container, string Route, bool Topical);

    private static readonly Form[] Forms =
    [
        new("Tableta", "tableta", true, null, "Vía oral", false),
        new("Cápsula", "cápsula", true, null, "Vía oral", false),
        new("Jarabe", "ml", false, "1 frasco", "Vía oral", false),
        new("Suspensión", "ml", false, "1 frasco", "Vía oral", false),
        new("Solución", "ml", false, "1 frasco", "Vía oral", false),
        new("Gotas", "gota", false, "1 frasco", "Vía oral", false),
        new("Sobre", "sobre", true, null, "Vía oral", false),
        new("Infusión", "taza", false, "1 caja", "Vía oral", false),
        new("Crema", "aplicación", false, "1 tubo", "Vía tópica", true),
        new("Ungüento", "aplicación", false, "1 tubo", "Vía tópica", true),
        new("Gel", "aplicación", false, "1 tubo", "Vía tópica", true),
        new("Loción", "aplicación", false, "1 frasco", "Vía tópica", true),
        new("Espuma", "aplicación", false, "1 frasco", "Vía tópica", true),
        new("Polvo", "aplicación", false, "1 frasco", "Vía tópica", true),
        new("Jabón", "aplicación", false, "1 barra", "Vía tópica", true),
        new("Champú", "aplicación", false, "1 frasco", "Vía tópica", true),
        new("Protector solar", "aplicación", false, "1 frasco", "Vía tópica", true),
        new("Colirio", "gota", false, "1 frasco", "Vía oftálmica", false),
        new("Inhalador", "inhalación", false, "1 inhalador", "Vía inhalatoria", false),
        new("Spray", "inhalación", false, "1 frasco", "Vía nasal", false),
        new("Óvulo", "óvulo", true, null, "Vía vaginal", false),
        new("Supositorio", "supositorio", true, null, "Vía rectal", false),
        new("Ampolla", "ampolla", true, null, "", false),
        new("Inyectable", "ampolla", true, null, "", false),
        new("Parche", "parche", true, null, "", false),
        new("Dispositivo", "unidad", true, null, "", false),
    ];

    private static readonly Dictionary<string, Form> ByKey = Forms.ToDictionary(f => SpanishText.Normalize(f.Name), StringComparer.Ordinal);

    /// <summary>The form names offered in a prescription.</summary>
    public static string[] All { get; } = [.. Forms.Select(f => f.Name)];

    private static Form? Of(string? form)
    {
        var key = SpanishText.Normalize(form ?? "");
        return ByKey.GetValueOrDefault(key) ?? ByKey.GetValueOrDefault(SpanishText.Singular(key));
    }

    /// <summary>The unit a dose of this form is counted in ("tableta", "ml", "gota", "aplicación"…); "unidad" for an unknown form.</summary>
    public static string Unit(string? form) => Of(form)?.Unit ?? "unidad";

    /// <summary>True when the form is dispensed by the loose unit (tablets, capsules, ampoules…), so its total is a count of them.</summary>
    public static bool Countable(string? form) => Of(form)?.Countable ?? false;

    /// <summary>The usual container to dispense of a form sold by the container ("1 frasco", "1 tubo"), or null.</summary>
    public static string? Container(string? form) => Of(form)?.Container;

    /// <summary>The natural route of the form ("Vía oral", "Vía tópica"…), or "" when it depends on the drug.</summary>
    public static string DefaultRoute(string? form) => Of(form)?.Route ?? "";

    /// <summary>True for a form applied on the skin or hair (cream, ointment, gel, lotion, soap, shampoo…).</summary>
    public static bool IsTopical(string? form) => Of(form)?.Topical ?? false;
}

/// <summary>The kind of product a catalog line is: a medicine, or a cosmetic, device, natural or nutritional product.</summary>
public static class DrugCategory
{
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["dermocosmetico"] = "Dermocosmético",
        ["dispositivo"] = "Dispositivo",
        ["natural"] = "Producto natural",
        ["nutricional"] = "Nutricional",
        ["sanitario"] = "Producto sanitario",
    };

    /// <summary>True for a medicine: no category, or "medicamento".</summary>
    public static bool IsMedicine(string? category) => SpanishText.Normalize(category ?? "") is "" or "medicamento";

    /// <summary>The badge for a product that is not a medicine; "" for a medicine.</summary>
    public static string Label(string? category)
    {
        var key = SpanishText.Normalize(category ?? "");
        if (key is "" or "medicamento") return "";
        return Labels.GetValueOrDefault(key) ?? SpanishText.Capitalize(category!.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// What a prescription line still lacks, named in Spanish; empty when it can be issued. A medicine
    /// needs everything, but a topical form goes without dose and quantity; a product that is not a
    /// medicine needs only its name and form.
    /// </summary>
    public static IReadOnlyList<string> Missing(string? category, string? dci, string? concentration, string? form,
        string? dose, string? frequency, string? duration, string? route, string? quantity)
    {
        var missing = new List<string>();
        void Need(string? value, string name) { if (string.IsNullOrWhiteSpace(value)) missing.Add(name); }

        Need(dci, "el nombre");
        var medicine = IsMedicine(category);
        if (medicine) Need(concentration, "la concentración");
        Need(form, "la forma");
        if (!medicine) return missing;
        var topical = PharmaForms.IsTopical(form);
        if (!topical) Need(dose, "la dosis");
        Need(frequency, "la frecuencia");
        Need(duration, "la duración");
        Need(route, "la vía");
        if (!topical) Need(quantity, "la cantidad");
        return missing;
    }
}
