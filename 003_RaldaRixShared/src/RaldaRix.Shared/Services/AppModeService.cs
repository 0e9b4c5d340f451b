namespace RaldaRix.Shared.Services;

/// <summary>
/// La cara de la aplicación que eligió el usuario —la historia clínica o la firma y las
/// recetas— y si el selector del arranque ya se atendió. La elección se recuerda en el equipo.
/// </summary>
public sealed class AppModeService(FeatureFlags flags, IPlatformHost host)
{
    public const string FileName = "modo.txt";

    private AppZone? _last;
    private bool _read;

    /// <summary>Si este usuario ve la historia clínica (la función «hce-clinica»).</summary>
    public bool ClinicAvailable => flags.IsVisible("hce-clinica");

    /// <summary>El selector del arranque ya se mostró o ya no hace falta.</summary>
    public bool StartHandled { get; set; }

    /// <summary>La última cara elegida en este equipo, o null.</summary>
    public AppZone? Last
    {
        get
        {
            if (_read) return _last;
            _read = true;
            try
            {
                var path = Path.Combine(host.DataDirectory, FileName);
                _last = File.Exists(path) && Enum.TryParse<AppZone>(File.ReadAllText(path).Trim(), out var zone) ? zone : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _last = null; }
            return _last;
        }
    }

    public void Choose(AppZone zone)
    {
        _last = zone;
        _read = true;
        StartHandled = true;
        try
        {
            Directory.CreateDirectory(host.DataDirectory);
            File.WriteAllText(Path.Combine(host.DataDirectory, FileName), zone.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Recordarlo es comodidad: sin disco, se vuelve a preguntar la próxima vez.
        }
    }

    /// <summary>La ruta de inicio de cada cara.</summary>
    public string HomeOf(AppZone zone) => zone == AppZone.Clinica ? "clinica" : "";
}
