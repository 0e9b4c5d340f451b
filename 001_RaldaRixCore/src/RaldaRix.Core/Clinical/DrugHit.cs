namespace RaldaRix.Core.Clinical;

/// <summary>Producto con su puntaje de relevancia para una búsqueda.</summary>
public sealed record DrugHit(DrugProduct Product, double Score, int Matched, bool BrandMatch);
