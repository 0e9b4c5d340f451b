namespace RaldaRix.Shared.Services;

/// <summary>No key service: the clinic's store opens plain.</summary>
public sealed class NoClinicKeyStore : IClinicKeyStore
{
    /// <summary>
    /// False makes ClinicKeys.For return null before Load or Save.
    /// </summary>
    public bool Supported => false;
    public byte[] Load(string folder) => null;
    public void Save(string folder, byte[] key) { }
}
