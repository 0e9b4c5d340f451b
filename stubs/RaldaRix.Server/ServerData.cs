// Stand-in for the product's own server (not in the first commit), hosting Core's logic:
// what the server keeps, each in one file of the data folder.
using System.Text.Json;
using System.Text.Json.Serialization;
using RaldaRix.Core.Admin;
using RaldaRix.Core.Billing;
using RaldaRix.Core.PublicDirectory;

namespace RaldaRix.Server;

/// <summary>
/// The server's data folder: <c>billing.json</c> (the price list, <see cref="BillingConfig"/>),
/// <c>funciones.json</c> (the feature states), <c>directorio.json</c> (<see cref="DirectoryFile"/>)
/// and <c>registro.json</c> (the verification register). Licensed subjects live in memory
/// (<see cref="LicensedSubjects"/>), as announced by the apps.
/// </summary>
public sealed class ServerData
{
    /// <summary>How the feature states travel and are kept: state names, camel-case keys.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object _gate = new();
    private readonly TimeProvider _clock;

    public ServerData(string folder, TimeProvider? clock = null, Action<string>? report = null)
    {
        Folder = folder;
        _clock = clock ?? TimeProvider.System;
        System.IO.Directory.CreateDirectory(folder);
        Profiles = new DirectoryFile(Path.Combine(folder, "directorio.json"), _clock, report);
    }

    public string Folder { get; }

    /// <summary>The public directory, kept by Core.</summary>
    public DirectoryFile Profiles { get; }

    /// <summary>Who announced a valid licence (telehealth quota).</summary>
    public LicensedSubjects Licensed { get; } = new();

    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    private string BillingPath => Path.Combine(Folder, "billing.json");
    private string FeaturesPath => Path.Combine(Folder, "funciones.json");

    /// <summary>The price list; the factory one until the superadmin saves one.</summary>
    public BillingConfig Billing()
    {
        lock (_gate)
            return File.Exists(BillingPath) && BillingConfig.Parse(File.ReadAllText(BillingPath)) is { } saved
                ? saved
                : BillingConfig.Defaults;
    }

    public BillingConfig SaveBilling(BillingConfig config)
    {
        var saved = config.Normalized(_clock.GetUtcNow());
        lock (_gate) Write(BillingPath, saved.ToJson());
        return saved;
    }

    /// <summary>The feature states; none known (so all on) until the superadmin saves them.</summary>
    public FeatureStates Features()
    {
        lock (_gate)
        {
            if (!File.Exists(FeaturesPath)) return new([]);
            try { return JsonSerializer.Deserialize<FeatureStates>(File.ReadAllText(FeaturesPath), Json) is { States: not null } kept ? kept : new([]); }
            catch (JsonException) { return new([]); }
        }
    }

    /// <summary>Keeps the states of the features in <see cref="FeatureCatalog"/>; others have no switch.</summary>
    public FeatureStates SaveFeatures(FeatureStates states)
    {
        var kept = new FeatureStates((states.States ?? [])
            .Where(s => FeatureCatalog.All.Any(f => f.Id == s.Key))
            .ToDictionary(s => s.Key, s => s.Value));
        lock (_gate) Write(FeaturesPath, JsonSerializer.Serialize(kept, Json));
        return kept;
    }

    /// <summary>The state of one feature; on when not known, as the app takes it.</summary>
    public FeatureState StateOf(string id) =>
        Features().States.TryGetValue(id, out var state) ? state : FeatureState.Encendida;

    /// <summary>Written beside and moved over, so a crash never leaves half a file.</summary>
    internal static void Write(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>The feature states by id (<see cref="FeatureCatalog"/>), as <c>{"states": {...}}</c>.</summary>
public sealed record FeatureStates(Dictionary<string, FeatureState> States);
