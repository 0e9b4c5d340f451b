namespace RaldaRix.Core.Admin;

/// <summary>Cómo está publicada una función que todavía se pone a prueba.</summary>
public enum FeatureState
{
    /// <summary>No existe para nadie.</summary>
    Apagada,
    /// <summary>«Solo yo»: solo el superadmin la ve, para probarla; lo público no se indexa.</summary>
    Prueba,
    /// <summary>Abierta a todos, marcada como beta.</summary>
    Beta,
    /// <summary>Abierta a todos.</summary>
    Encendida,
}
