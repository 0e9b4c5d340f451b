using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using RaldaRix.Core.Hce;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Services;

namespace RaldaRix.Lan;

/// <summary>
/// El servidor de la red local en la computadora principal: lo enciende y apaga con los servicios
/// de este equipo, recuerda si quedó encendido, da los códigos de vinculación y quita equipos.
/// </summary>
public sealed class ClinicLan : IClinicLan, IAsyncDisposable
{
    /// <summary>Existe mientras el acceso desde otros equipos está encendido.</summary>
    public const string EnabledFile = "red-local-encendida.txt";

    /// <summary>El certificado propio con que se sirve HTTPS, cifrado como los secretos de los equipos.</summary>
    public const string CertificateFile = "red-local-certificado.pfx";

    private readonly LanServerContext _context;
    private readonly LanAccess _access;
    private readonly ILanProtector _protector;
    private readonly LanServiceOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;
    private X509Certificate2? _certificate;
    private LanStatus _status = LanStatus.Off;

    public ClinicLan(IPlatformHost host, ClinicRecord record, ProfileStore profile, ClinicalAssist assist, PlanService plans,
                     TimeProvider clock, ILanProtector protector, LanServiceOptions options)
    {
        _context = new LanServerContext
        {
            AppHost = host, Record = record, Profile = profile, Assist = assist, Plans = plans, Clock = clock,
            Folder = host.DataDirectory,
        };
        _access = new LanAccess(host.DataDirectory, protector, clock);
        _access.Changed += () => Changed?.Invoke();
        _protector = protector;
        _options = options;
    }

    public bool Supported => true;
    public bool Enabled => File.Exists(EnabledPath);
    public LanStatus Status => _status;
    public event Action? Changed;
    public IReadOnlyList<LanDevice> Devices => _access.Devices;
    public (string Code, DateTime ExpiresAt)? CurrentCode => _access.CurrentCode;

    private string EnabledPath => Path.Combine(_context.Folder, EnabledFile);

    public async Task StartAsync(ClinicActor actor)
    {
        Require(actor);
        if (!await ProUnlockedAsync())
            throw new ClinicException(PlanService.ProNotice, ClinicError.NotAllowed);
        Directory.CreateDirectory(_context.Folder);
        await File.WriteAllTextAsync(EnabledPath, "encendida");
        await RunAsync();
    }

    public async Task StopAsync(ClinicActor actor)
    {
        Require(actor);
        File.Delete(EnabledPath);
        await _gate.WaitAsync();
        try { await StopServerAsync(); }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    public async Task StartIfEnabledAsync()
    {
        // Sin el plan Pro, lo que quedó encendido no vuelve a encenderse solo.
        if (Enabled && await ProUnlockedAsync())
            await RunAsync();
    }

    public string NewCode(ClinicActor actor)
    {
        Require(actor);
        if (!_status.Running)
            throw new ClinicException("Encienda primero el acceso desde otros equipos.");
        return _access.NewCode();
    }

    public void Unlink(ClinicActor actor, string deviceId)
    {
        Require(actor);
        _access.Unlink(deviceId);
    }

    public byte[] QrPng(string address) => PdfSignEngine.QrPng(address);

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try { await StopServerAsync(); }
        finally { _gate.Release(); }
    }

    private static void Require(ClinicActor actor)
    {
        if (!ClinicPermissions.Can(actor.Roles, ClinicAction.ManageSettings))
            throw new ClinicException("Solo Administración maneja el acceso desde otros equipos.", ClinicError.NotAllowed);
    }

    /// <summary>Atender a otros equipos es del plan Pro.</summary>
    private async Task<bool> ProUnlockedAsync()
    {
        if (_context.Plans is not { } plans)
            return true;
        await plans.InitializeAsync();
        return plans.ProUnlocked;
    }

    private async Task RunAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_app is not null)
                return;
            _certificate ??= Certificate();
            var options = new LanServerOptions { WebRoot = _options.WebRoot, LoopbackOnly = _options.LoopbackOnly, Port = _options.Port, Certificate = _certificate };
            var app = LanServer.Build(_context, _access, options);
            try
            {
                await app.StartAsync();
            }
            catch (IOException ex)
            {
                await app.DisposeAsync();
                _status = new LanStatus(false, [], "No se pudo encender: el puerto " + _options.Port + " está ocupado por otro programa (" + ex.Message + ").", null!);
                return;
            }
            _app = app;
            _status = new LanStatus(true, Addresses(LanServer.BoundPort(app)), null!,
                string.Join(":", _certificate.GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2"))));
        }
        finally
        {
            _gate.Release();
            Changed?.Invoke();
        }
    }

    private async Task StopServerAsync()
    {
        if (_app is { } app)
        {
            _app = null;
            await app.StopAsync();
            await app.DisposeAsync();
        }
        _status = LanStatus.Off;
    }

    /// <summary>Las direcciones con que los otros equipos llegan a este: las de la red del local.</summary>
    private IReadOnlyList<string> Addresses(int port)
    {
        var found = _options.LoopbackOnly
            ? []
            : NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && LanAccess.IsLocalNetwork(a))
                .Distinct()
                .ToList();
        if (found.Count == 0)
            found.Add(IPAddress.Loopback);
        return found.Select(a => $"https://{a}:{port}/").ToList();
    }

    /// <summary>
    /// El certificado de la red local: se hace una vez y queda en la carpeta de datos, así los equipos
    /// ven el aviso del navegador una sola vez. Si no se pudo cifrar no se guarda y vale hasta cerrar
    /// el programa; vencido, se hace otro (825 días, lo más que aceptan iPhone y iPad).
    /// </summary>
    private X509Certificate2 Certificate()
    {
        var path = Path.Combine(_context.Folder, CertificateFile);
        var now = _context.Clock.GetUtcNow();
        if (File.Exists(path) && _protector.Unprotect(File.ReadAllBytes(path)) is { } kept
            && X509CertificateLoader.LoadPkcs12(kept, null) is var stored && stored.NotAfter > now)
            return stored;

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=RaldaRix " + Environment.MachineName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Environment.MachineName);
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(824));
        var pfx = made.Export(X509ContentType.Pfx);
        if (_protector.Protect(pfx) is { } protectedPfx)
        {
            Directory.CreateDirectory(_context.Folder);
            File.WriteAllBytes(path, protectedPfx);
        }
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}
