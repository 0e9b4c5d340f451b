namespace RaldaRix.Core.Admin;

/// <summary>Una función que se publica por partes y las rutas de la app que le pertenecen.</summary>
public sealed record Feature(string Id, IReadOnlyList<string> Routes);

/// <summary>Las funciones con interruptor (<see cref="FeatureState"/>) y quién ve cada una.</summary>
public static class FeatureCatalog
{
    /// <summary>Las funciones, por id.</summary>
    public static readonly IReadOnlyList<Feature> All =
    [
        new("telesalud", ["telesalud"]),
        new("agenda", ["agenda"]),
        new("hce-clinica", ["clinica"]),
        new("planes", ["planes"]),
        new("directorio", ["profesionales"]),
    ];

    /// <summary>La función a la que pertenece una ruta («agenda», «/clinica/atencion/12»), o null si no
    /// pertenece a ninguna.</summary>
    public static Feature? ForRoute(string? href)
    {
        var path = (href ?? "").Trim().TrimStart('/');
        var cut = path.IndexOfAny(['?', '#']);
        if (cut >= 0) path = path[..cut];
        var first = path.Split('/')[0];
        return All.FirstOrDefault(f => f.Routes.Contains(first, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Si este usuario ve la función: apagada, nadie; en prueba, solo el superadmin; en beta o
    /// encendida, todos. Lo que no figura en el catálogo no tiene interruptor.
    /// </summary>
    public static bool Visible(FeatureState state, bool superAdmin, string featureId)
        => All.All(f => f.Id != featureId) || state switch
        {
            FeatureState.Apagada => false,
            FeatureState.Prueba => superAdmin,
            _ => true,
        };
}
