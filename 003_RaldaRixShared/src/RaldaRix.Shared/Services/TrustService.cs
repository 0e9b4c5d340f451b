using RaldaRix.Core.Verification;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La lista de confianza (TSL de INDECOPI) con la que se reconocen los prestadores de firma y se
/// verifican los PDF. Se lee del archivo que guarda el equipo; sin archivo, la lista está vacía.
/// </summary>
public sealed class TrustService(IPlatformHost host, TimeProvider clock)
{
    public const string FileName = "tsl-indecopi.xml";

    private TrustList? _list;
    private bool _missing;

    /// <summary>La lista vigente en este equipo.</summary>
    public TrustList List => _list ??= Load();

    /// <summary>La lista falta o ya pasó su próxima actualización.</summary>
    public bool IsStale => List is var list && (_missing || list.IsStale(clock.GetUtcNow()));

    /// <summary>
    /// Runs once per instance, because List caches whatever this returns, including the empty list.
    /// A file saved later is not read until a new instance is created.
    /// </summary>
    private TrustList Load()
    {
        var path = Path.Combine(host.DataDirectory, FileName);
        try
        {
            if (File.Exists(path)) return TrustList.FromTslXml(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException) { }
        // An unreadable or malformed file counts as missing, so IsStale reports true even though
        // the list loaded.
        _missing = true;
        return TrustList.FromCertificates([]);
    }
}
