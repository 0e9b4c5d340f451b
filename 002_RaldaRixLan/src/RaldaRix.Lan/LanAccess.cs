using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldaRix.Shared.Services;

namespace RaldaRix.Lan;

/// <summary>
/// Quién entra al servidor de la red local: el código de 6 números que muestra la computadora
/// principal (sirve para un equipo y vence a los pocos minutos) y los equipos ya vinculados,
/// guardados en la carpeta de datos con su secreto cifrado por <see cref="ILanProtector"/>.
/// </summary>
public sealed class LanAccess
{
    public const string FileName = "equipos-red-local.json";

    /// <summary>Cuánto vale un código de vinculación.</summary>
    public static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);

    /// <summary>Intentos fallidos tras los que el código deja de valer.</summary>
    public const int CodeTries = 5;

    private static readonly TimeSpan SeenStep = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly string _path;
    private readonly ILanProtector _protector;
    private readonly TimeProvider _clock;
    private readonly List<Linked> _devices = new();
    private string? _code;
    private DateTimeOffset _codeUntil;
    private int _tries;

    public LanAccess(string folder, ILanProtector protector, TimeProvider clock)
    {
        _path = Path.Combine(folder, FileName);
        _protector = protector;
        _clock = clock;
        Load();
    }

    /// <summary>Cambió el código o la lista de equipos.</summary>
    public event Action? Changed;

    /// <summary>El código vigente y la hora (local) en que vence; null si no hay.</summary>
    public (string Code, DateTime ExpiresAt)? CurrentCode
    {
        get
        {
            lock (_gate)
            {
                if (_code is null || _clock.GetUtcNow() >= _codeUntil)
                    return null;
                return (_code, Local(_codeUntil));
            }
        }
    }

    public IReadOnlyList<LanDevice> Devices
    {
        get { lock (_gate) return _devices.Select(d => d.Device).ToList(); }
    }

    /// <summary>Un código nuevo; el anterior deja de valer.</summary>
    public string NewCode()
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate)
        {
            _code = code;
            _codeUntil = _clock.GetUtcNow() + CodeLife;
            _tries = 0;
        }
        Changed?.Invoke();
        return code;
    }

    /// <summary>
    /// Vincula el equipo que escribió <paramref name="code"/>: devuelve el valor de su cookie, o
    /// null con el motivo en <paramref name="error"/>.
    /// </summary>
    public string? Link(string? code, string name, out string? error)
    {
        var typed = (code ?? "").Replace(" ", "");
        name = (name ?? "").Trim();
        if (name.Length == 0)
        {
            error = "Escriba un nombre para este equipo.";
            return null;
        }
        if (name.Length > 40)
            name = name[..40];

        string cookie;
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            if (_code is null || now >= _codeUntil)
            {
                _code = null;
                error = "El código venció o ya se usó. Pida otro en la computadora principal.";
                return null;
            }
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(typed), Encoding.ASCII.GetBytes(_code)))
            {
                if (++_tries >= CodeTries)
                    _code = null;
                error = "El código no es correcto. Revíselo en la computadora principal.";
                return null;
            }

            _code = null;
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            var secret = RandomNumberGenerator.GetBytes(32);
            _devices.Add(new Linked(new LanDevice(id, name, Local(now), null), secret));
            Save();
            cookie = id + "." + Convert.ToHexString(secret);
        }
        Changed?.Invoke();
        error = null;
        return cookie;
    }

    /// <summary>El equipo vinculado dueño de la cookie, o null.</summary>
    public LanDevice? Find(string? cookie)
    {
        var dot = cookie?.IndexOf('.') ?? -1;
        if (dot < 1)
            return null;
        byte[] secret;
        try { secret = Convert.FromHexString(cookie.AsSpan(dot + 1)); }
        catch (FormatException) { return null; }
        var id = cookie![..dot];

        LanDevice device;
        var seen = false;
        lock (_gate)
        {
            var index = _devices.FindIndex(d => d.Device.Id == id);
            if (index < 0 || !CryptographicOperations.FixedTimeEquals(_devices[index].Secret, secret))
                return null;
            device = _devices[index].Device;
            var now = Local(_clock.GetUtcNow());
            if (device.LastSeenAt is not { } last || now - last >= SeenStep)
            {
                device = device with { LastSeenAt = now };
                _devices[index] = _devices[index] with { Device = device };
                Save();
                seen = true;
            }
        }
        if (seen)
            Changed?.Invoke();
        return device;
    }

    /// <summary>Quita un equipo: tendrá que vincularse otra vez.</summary>
    public void Unlink(string deviceId)
    {
        lock (_gate)
        {
            if (_devices.RemoveAll(d => d.Device.Id == deviceId) == 0)
                return;
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Si la dirección es de este equipo o de la red del local (rangos privados).</summary>
    public static bool IsLocalNetwork(IPAddress? address)
    {
        if (address is null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return true;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && (b[1] & 0xF0) == 16)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6 && (address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal);
    }

    private DateTime Local(DateTimeOffset when) => TimeZoneInfo.ConvertTime(when, _clock.LocalTimeZone).DateTime;

    private void Load()
    {
        if (!File.Exists(_path))
            return;
        List<Stored>? stored;
        try { stored = JsonSerializer.Deserialize<List<Stored>>(File.ReadAllText(_path)); }
        catch (JsonException) { return; }
        foreach (var s in stored ?? [])
        {
            byte[]? secret;
            try { secret = _protector.Unprotect(Convert.FromBase64String(s.Secret)); }
            catch (FormatException) { continue; }
            if (secret is not null)
                _devices.Add(new Linked(new LanDevice(s.Id, s.Name, s.LinkedAt, s.LastSeenAt), secret));
        }
    }

    // Un secreto que no se pudo cifrar no se guarda: ese equipo vale hasta que se cierre el programa.
    private void Save()
    {
        var stored = new List<Stored>();
        foreach (var d in _devices)
        {
            if (_protector.Protect(d.Secret) is { } protectedSecret)
                stored.Add(new Stored(d.Device.Id, d.Device.Name, d.Device.LinkedAt, d.Device.LastSeenAt, Convert.ToBase64String(protectedSecret)));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(stored));
        File.Move(temp, _path, overwrite: true);
    }

    private sealed record Linked(LanDevice Device, byte[] Secret);

    private sealed record Stored(string Id, string Name, DateTime LinkedAt, DateTime? LastSeenAt, string Secret);
}
