namespace RaldaRix.Core.PublicDirectory;

using RaldaRix.Core.Admin;

/// <summary>
/// The gate of the public directory: who is let in, from reading the feature flag.
/// </summary>
public static class DirectoryGate
{
    /// <summary>ID of the feature flag inside <see cref="FeatureCatalog"/>.</summary>
    public const string FeatureId = "directorio";

    /// <summary>Whether a profile may publish its data now, as the feature flag shows it to this user.</summary>
    public static bool MayPublish(FeatureState state, bool superAdmin) => FeatureCatalog.Visible(state, superAdmin, FeatureId);

    /// <summary>Whether the directory pages are open: anything but off.</summary>
    public static bool PagesOpen(FeatureState state) => state != FeatureState.Apagada;

    /// <summary>Whether the directory pages may be indexed.</summary>
    public static bool PagesIndexable(FeatureState state) => state is FeatureState.Encendida or FeatureState.Beta;
}
