using System.Threading.Tasks;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Arranque de la IA local: sin host que la instale ni la prenda (web, macOS/Linux,
/// y el Windows que aún nace sin este motor). Los botones de Práctica/Configuración
/// se apagan solos mientras <see cref="CanManage"/> sea falso.
/// </summary>
public sealed class NoLocalAiHost : ILocalAiHost
{
    public bool CanManage => false;
    public bool IsInstalled => false;
    public Task<bool> StartAsync() => Task.FromResult(false);
}
