using System.Threading;
using System.Threading.Tasks;
using RaldaRix.Core.Admin;
using RaldaRix.Shared.Services;

namespace RaldaRix.Lan;

/// <summary>
/// Los equipos de la red local no administran funciones: no hay configuración que leer ni
/// guardar, y ningún acceso de administrador se acepta.
/// </summary>
internal sealed class NoFeatureSource : IFeatureSource
{
    /// <summary>
    /// There is never a configuration, VerifyAsync never accepts an admin login, and SaveAsync
    /// stores nothing and returns null.
    /// </summary>
    public Task<FeatureConfig?> GetAsync(CancellationToken ct = default) => Task.FromResult<FeatureConfig?>(null);
    public Task<bool> VerifyAsync(AdminLogin login, CancellationToken ct = default) => Task.FromResult(false);
    public Task<FeatureConfig?> SaveAsync(FeatureConfig config, AdminLogin login, CancellationToken ct = default)
        => Task.FromResult<FeatureConfig?>(null);
}
