using RaldaRix.Core.Admin;

namespace RaldaRix.Shared.Services;

/// <summary>Usuario y contraseña del superadministrador; los comprueba el servidor.</summary>
public sealed record AdminLogin(string User, string Password);

/// <summary>Cómo está publicada cada función, por su id en <see cref="FeatureCatalog"/>.</summary>
public sealed record FeatureConfig(IReadOnlyDictionary<string, FeatureState> States);

/// <summary>De dónde salen las banderas de las funciones y quién puede cambiarlas.</summary>
public interface IFeatureSource
{
    /// <summary>La configuración vigente; null sin conexión o donde no hay ninguna.</summary>
    Task<FeatureConfig?> GetAsync(CancellationToken ct = default);

    /// <summary>Si el usuario y la contraseña son los del superadministrador.</summary>
    Task<bool> VerifyAsync(AdminLogin login, CancellationToken ct = default);

    /// <summary>Guarda la configuración con la cuenta del superadministrador; null si no se pudo.</summary>
    Task<FeatureConfig?> SaveAsync(FeatureConfig config, AdminLogin login, CancellationToken ct = default);
}

/// <summary>
/// Qué funciones y rutas ve este equipo. Una función sin estado conocido (sin conexión, sin
/// configuración) queda encendida, con lo que los planes siguen a la venta y lo que cobra el
/// plan sigue detrás de la licencia. La cuenta del superadministrador se guarda aquí.
/// </summary>
public sealed class FeatureFlags(IFeatureSource? source = null)
{
    private readonly object _gate = new();
    private Task? _init;
    private FeatureConfig? _config;

    /// <summary>Aviso de que cambió la configuración o la cuenta.</summary>
    public event Action? Changed;

    /// <summary>La cuenta del superadministrador abierta en este equipo, o null.</summary>
    public AdminLogin? Login { get; private set; }

    public bool IsSuperAdmin => Login is not null;

    /// <summary>Lee la configuración una vez por proceso. Sin red, quedan los valores de siempre.</summary>
    public Task InitializeAsync()
    {
        lock (_gate)
            return _init ??= LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (source is null) return;
        FeatureConfig? config;
        try { config = await source.GetAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { config = null; }
        if (config is null) return;
        _config = config;
        Changed?.Invoke();
    }

    /// <summary>El estado de la función; encendida si no se sabe.</summary>
    public FeatureState StateOf(string id)
        => _config?.States.TryGetValue(id, out var state) == true ? state : FeatureState.Encendida;

    /// <summary>Si este usuario ve la función.</summary>
    public bool IsVisible(string id) => FeatureCatalog.Visible(StateOf(id), IsSuperAdmin, id);

    /// <summary>Si este usuario ve la ruta: la de una función que ve, o una que no es de ninguna.</summary>
    public bool IsRouteVisible(string route) => FeatureCatalog.ForRoute(route) is not { } f || IsVisible(f.Id);

    /// <summary>Abre la cuenta del superadministrador si el servidor la reconoce.</summary>
    public async Task<bool> SignInAsync(AdminLogin login)
    {
        if (source is null || !await source.VerifyAsync(login)) return false;
        Login = login;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Guarda en el servidor cómo queda publicada cada función, con la cuenta abierta.</summary>
    public async Task<bool> SaveAsync(FeatureConfig config)
    {
        if (source is null || Login is null || await source.SaveAsync(config, Login) is not { } saved) return false;
        _config = saved;
        Changed?.Invoke();
        return true;
    }

    public void SignOut()
    {
        Login = null;
        Changed?.Invoke();
    }
}
