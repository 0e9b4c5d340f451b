using System.Text.Json;
using RaldaRix.Core.Admin;
using RaldaRix.Core.PublicDirectory;

namespace RaldaRix.Shared.Services;

/// <summary>
/// El perfil público del médico en el directorio de profesionales, desde su equipo: la clave de dueño
/// se crea una vez y se guarda en el equipo; con ella se publica, se cambia y se quita el perfil. El
/// superadministrador modera la lista.
/// </summary>
public sealed class DirectoryService(IDirectorySource source, ProfileStore profiles, FeatureFlags flags,
    IPlatformHost host, TelehealthOptions options)
{
    public const string FileName = "directorio.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private Task? _init;
    private Own? _own;

    private sealed record Own(string OwnerKey, string? Slug);

    public event Action? Changed;

    /// <summary>Se preguntó al directorio al menos una vez.</summary>
    public bool Loaded { get; private set; }

    /// <summary>El directorio no respondió la última vez.</summary>
    public bool Offline { get; private set; }

    /// <summary>El perfil que este equipo publicó ya no está (lo quitó un moderador u otro equipo).</summary>
    public bool RemovedElsewhere { get; private set; }

    /// <summary>El perfil de este médico en el directorio, o null.</summary>
    public DirectoryListing? Mine { get; private set; }

    public bool HasProfile => Mine is not null;

    /// <summary>La tarjeta sale donde hay dónde guardar la clave y el directorio está abierto para este usuario.</summary>
    public bool ShowCard => host.CanSignLocally && DirectoryGate.MayPublish(flags.StateOf(DirectoryGate.FeatureId), flags.IsSuperAdmin);

    /// <summary>Se puede publicar o cambiar: se sabe qué hay y hay conexión.</summary>
    public bool CanEdit => Loaded && !Offline;

    /// <summary>Por qué no llegó la lista del moderador, o null.</summary>
    public string? ListError { get; private set; }

    /// <summary>Lee la clave del equipo y pregunta por su perfil, una vez.</summary>
    public Task InitializeAsync() => _init ??= InitCoreAsync();

    private async Task InitCoreAsync()
    {
        await flags.InitializeAsync();
        try
        {
            var path = Path.Combine(host.DataDirectory, FileName);
            _own = File.Exists(path) ? JsonSerializer.Deserialize<Own>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _own = null; }
        await RefreshAsync();
    }

    /// <summary>Vuelve a preguntar por el perfil de este equipo.</summary>
    public async Task RefreshAsync()
    {
        if (_own is { } own)
        {
            var reply = own.Slug is { } slug ? await source.MineAsync(slug, own.OwnerKey) : await source.FindMineAsync(own.OwnerKey);
            Offline = reply.Failure is DirectoryFailure.Offline or DirectoryFailure.Busy;
            if (reply.Ok) Mine = reply.Listing;
            else if (reply.Failure == DirectoryFailure.NotFound)
            {
                RemovedElsewhere = own.Slug is not null;
                Mine = null;
            }
        }
        else Offline = false;
        Loaded = true;
        Changed?.Invoke();
    }

    /// <summary>Lo que se muestra en el formulario: el perfil publicado, o uno armado con los datos del perfil del equipo.</summary>
    public PublicProfile Draft()
    {
        if (Mine is { } mine) return mine.Profile;
        var p = profiles.Current;
        return new PublicProfile
        {
            Name = p.DoctorName.Trim(),
            ProfessionId = p.ProfessionId ?? "",
            Specialty = string.IsNullOrWhiteSpace(p.Specialty) ? null : p.Specialty.Trim(),
            Registration = p.Cmp.Trim(),
            Renipress = string.IsNullOrWhiteSpace(p.Renipress) ? null : p.Renipress.Trim(),
            City = p.City.Trim(),
            Video = true,
            Audio = true,
        };
    }

    /// <summary>Publica o cambia el perfil. Null si quedó; si no, el motivo.</summary>
    public async Task<string?> SaveAsync(PublicProfile profile, bool consent)
    {
        if (!consent) return "Marque que acepta publicar sus datos en el directorio.";
        var own = _own ?? new Own(OwnerKey.New(), null);
        var request = new DirectoryRequest(profile, consent);
        var reply = Mine is { } mine
            ? await source.UpdateAsync(mine.Slug, request, own.OwnerKey, flags.Login)
            : await source.PublishAsync(request, own.OwnerKey, flags.Login);
        if (!reply.Ok) return reply.Message;
        Mine = reply.Listing;
        RemovedElsewhere = false;
        Remember(own with { Slug = Mine?.Slug });
        Changed?.Invoke();
        return null;
    }

    /// <summary>Quita el perfil del directorio. Null si se quitó; si no, el motivo.</summary>
    public async Task<string?> RemoveAsync()
    {
        if (Mine is not { } mine || _own is not { } own) return null;
        var reply = await source.RemoveAsync(mine.Slug, own.OwnerKey);
        if (!reply.Ok && reply.Failure != DirectoryFailure.NotFound) return reply.Message;
        Mine = null;
        Remember(own with { Slug = null });
        Changed?.Invoke();
        return null;
    }

    /// <summary>La dirección pública del perfil publicado, o null.</summary>
    public string? PublicLink(string baseUri)
        => Mine is { State: ProfileState.Published } mine ? SiteLink(DirectoryPages.ProfilePath(mine.Slug), baseUri) : null;

    /// <summary>Una página del sitio del directorio: en el servidor, o donde se sirve esta página si es la web.</summary>
    public string SiteLink(string path, string baseUri)
        => (host.CanSignLocally ? options.ServerUrl : baseUri).TrimEnd('/') + "/" + path.TrimStart('/');

    /// <summary>Todo el directorio, para el moderador; null si no llegó (<see cref="ListError"/> dice por qué).</summary>
    public async Task<IReadOnlyList<DirectoryListing>?> ListAllAsync()
    {
        if (flags.Login is not { } login)
        {
            ListError = "Abra primero su cuenta de superadministrador.";
            return null;
        }
        var reply = await source.ListAllAsync(login);
        ListError = reply.Error;
        return reply.Listings;
    }

    /// <summary>Verifica, oculta o quita un perfil, como moderador.</summary>
    public Task<DirectoryReply> ModerateAsync(string slug, DirectoryAction action, DateTimeOffset? seenUpdatedAt)
        => flags.Login is { } login
            ? source.ModerateAsync(slug, action, seenUpdatedAt, login)
            : Task.FromResult(new DirectoryReply(null, DirectoryFailure.Refused, "Abra primero su cuenta de superadministrador."));

    private void Remember(Own own)
    {
        _own = own;
        try
        {
            Directory.CreateDirectory(host.DataDirectory);
            File.WriteAllText(Path.Combine(host.DataDirectory, FileName), JsonSerializer.Serialize(own, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
