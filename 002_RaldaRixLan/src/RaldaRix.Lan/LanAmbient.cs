namespace RaldaRix.Lan;

/// <summary>
/// Los servicios del circuito que atiende la acción en curso, para los servicios únicos del
/// servidor (el host abre los archivos con el JavaScript de la página que los pidió).
/// </summary>
public static class LanAmbient
{
    private static readonly AsyncLocal<IServiceProvider?> _services = new();

    public static IServiceProvider? Services
    {
        get => _services.Value;
        set => _services.Value = value;
    }
}
