using System.Text.Json;
using System.Text.Json.Serialization;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Professions;
using RaldaRix.Core.Signing;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Los datos del profesional en este equipo: lo que va en el membrete y en la firma de sus
/// documentos, el diseño de sus PDF y sus preferencias de firma. Se guarda en <c>perfil.json</c>.
/// </summary>
public sealed class Profile
{
    public string DoctorName { get; set; } = "";
    /// <summary>El nombre completo tal como se imprime; sin él, <see cref="DoctorName"/>.</summary>
    public string FullName { get; set; } = "";
    /// <summary>El trato que eligió («dr.», «dra.»…); null para el que escribió delante del nombre.</summary>
    public string? Salutation { get; set; }
    public string? ProfessionId { get; set; }
    /// <summary>El número de colegiatura.</summary>
    public string Cmp { get; set; } = "";
    public string Rne { get; set; } = "";
    public string Specialty { get; set; } = "";
    public string EstablishmentName { get; set; } = "";
    public string Ruc { get; set; } = "";
    public string Renipress { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string City { get; set; } = "";
    public string Facility { get; set; } = "";
    public string FacilityAddress { get; set; } = "";
    public string HealthcareId { get; set; } = "";
    public string Renae { get; set; } = "";
    public string SanitaryOversight { get; set; } = "";
    /// <summary>Dónde se verifican sus documentos: <c>{base}/v/{código}</c>.</summary>
    public string VerificationBaseUrl { get; set; } = "https://raldarix.example";

    // Firma
    public string Reason { get; set; } = "Firma digital";
    public bool VisibleStamp { get; set; } = true;
    public int SessionMinutes { get; set; } = 60;
    public string? LastWindowsThumbprint { get; set; }
    public string? Pkcs11Library { get; set; }
    /// <summary>Los sistemas de historia clínica que pueden pedirle firmas («Firmar con RaldaRix»).</summary>
    public List<string>? ConnectedSystems { get; set; }
    public bool AutoPreviewPdf { get; set; }

    // Diseño de los PDF
    public PdfStyle PdfStyle { get; set; } = PdfStyle.Clasico;
    public string? AccentHex { get; set; }
    public LogoPosition LogoPosition { get; set; } = LogoPosition.Izquierda;
    public LogoSize LogoSize { get; set; } = LogoSize.Mediano;
    public bool ShowWatermark { get; set; }
    public PaperFormat PaperFormat { get; set; } = PaperFormat.Auto;
    public bool Monochrome { get; set; }
    public bool ShowBrandMark { get; set; } = true;
    public NoLogoEmblem NoLogoEmblem { get; set; } = NoLogoEmblem.Iniciales;

    /// <summary>El logo del establecimiento; se guarda aparte, en su propio archivo.</summary>
    [JsonIgnore] public byte[]? Logo { get; set; }

    /// <summary>La profesión de la ficha, del catálogo.</summary>
    [JsonIgnore] public Profession ProfessionInfo => ProfessionCatalog.Embedded.Resolve(ProfessionId);

    /// <summary>Las siglas del colegio de su profesión (CMP, COP…).</summary>
    [JsonIgnore] public string CollegeAcronym => ProfessionInfo.CollegeAcronym;

    /// <summary>Lo mínimo para firmar un documento: su nombre y su colegiatura.</summary>
    [JsonIgnore] public bool IsComplete => !string.IsNullOrWhiteSpace(DoctorName) && !string.IsNullOrWhiteSpace(Cmp);

    public Prescriber ToPrescriber()
    {
        var prof = ProfessionInfo;
        return new Prescriber(
            (string.IsNullOrWhiteSpace(FullName) ? DoctorName : FullName).Trim(), Cmp.Trim(),
            Blank(Rne), Blank(Specialty), prof.Title, prof.CollegeAcronym);
    }

    public Establishment ToEstablishment()
        => new(EstablishmentName.Trim(), Blank(Ruc), Blank(Renipress), Blank(Address), Blank(Phone));

    /// <summary>Las opciones de firma del perfil: su motivo, su ciudad y, si lo quiere, el sello visible con su colegiatura.</summary>
    public SignOptions ToSignOptions(string? reason = null, string? location = null) => new()
    {
        Reason = string.IsNullOrWhiteSpace(reason) ? Reason : reason,
        Location = location ?? Blank(City),
        Stamp = VisibleStamp
            ? new VisibleStamp { Subtitle = Blank(Cmp) is { } cmp ? $"{CollegeAcronym} {cmp}" : null }
            : null,
    };

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>
/// El perfil del profesional de este equipo: uno por proceso, compartido con la red local.
/// </summary>
public sealed class ProfileStore
{
    public const string FileName = "perfil.json";
    public const string LogoFile = "logo.img";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly IPlatformHost _host;
    private readonly object _gate = new();
    private Profile? _current;

    public ProfileStore(IPlatformHost host) => _host = host;

    /// <summary>Aviso de que el perfil cambió.</summary>
    public event Action? Changed;

    /// <summary>
    /// Si el logo y el color propio salen en los PDF (el plan Pro). Sin respuesta, salen.
    /// </summary>
    public Func<bool>? BrandingAllowed { get; set; }

    /// <summary>El perfil guardado, leído la primera vez; vacío si no hay ninguno.</summary>
    public Profile Current
    {
        get
        {
            lock (_gate)
                return _current ??= Load();
        }
    }

    /// <summary>Guarda el perfil y avisa.</summary>
    public void Save(Profile profile)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_host.DataDirectory);
            File.WriteAllText(PathOf(FileName), JsonSerializer.Serialize(profile, Json));
            _current = profile;
        }
        Changed?.Invoke();
    }

    /// <summary>El logo guardado, o null.</summary>
    public Task<byte[]?> LogoAsync() => Task.FromResult(Current.Logo);

    /// <summary>Guarda el logo (null lo quita) junto con el perfil actual.</summary>
    public void SaveLogo(byte[]? logo)
    {
        var profile = Current;
        lock (_gate)
        {
            Directory.CreateDirectory(_host.DataDirectory);
            if (logo is null) File.Delete(PathOf(LogoFile));
            else File.WriteAllBytes(PathOf(LogoFile), logo);
            profile.Logo = logo;
        }
        Save(profile);
    }

    /// <summary>
    /// El diseño de los PDF del perfil. El logo y el color propio van solo donde
    /// <see cref="BrandingAllowed"/> lo permite; los estilos son de todos.
    /// </summary>
    public Task<PdfDesign> CurrentPdfDesignAsync()
    {
        var p = Current;
        var branded = BrandingAllowed?.Invoke() ?? true;
        return Task.FromResult(new PdfDesign
        {
            Style = p.PdfStyle,
            AccentHex = branded ? p.AccentHex : null,
            Monochrome = p.Monochrome,
            Logo = branded ? p.Logo : null,
            LogoPosition = p.LogoPosition,
            LogoSize = p.LogoSize,
            Emblem = p.NoLogoEmblem,
            Paper = p.PaperFormat,
            ShowWatermark = p.ShowWatermark,
            ShowBrandMark = p.ShowBrandMark,
        });
    }

    private string PathOf(string file) => Path.Combine(_host.DataDirectory, file);

    private Profile Load()
    {
        Profile profile;
        try
        {
            profile = File.Exists(PathOf(FileName))
                ? JsonSerializer.Deserialize<Profile>(File.ReadAllText(PathOf(FileName))) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            profile = new();   // un perfil ilegible no impide abrir el programa: se vuelve a llenar
        }
        try { profile.Logo = File.Exists(PathOf(LogoFile)) ? File.ReadAllBytes(PathOf(LogoFile)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return profile;
    }
}
