namespace RaldaRix.Core.Settings;

/// <summary>Opciones de la plantilla de documentos.</summary>
public static class DocTemplate
{
    /// <summary>Cómo se rotula cada medicamento de la receta: en lista, numerado o con marcador.</summary>
    public enum RxItemDesign { Lista, Numerado, Marcador }
}
