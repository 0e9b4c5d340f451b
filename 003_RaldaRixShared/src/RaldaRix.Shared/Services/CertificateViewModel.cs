namespace RaldaRix.Shared.Services;

/// <summary>
/// <para>Un prestador de firma digital, tal como lo ve el médico cuando lo elige.</para>
///
/// <para><c>Id</c> es la clave estable.</para>
/// </summary>
public sealed record CertProvider(string Id, string Name, string Initials)
{
    /// <summary>La entrada "Otro proveedor" del menú.</summary>
    public bool IsOther => Id == "otro";

    /// <summary>La entrada de RENIEC.</summary>
    public bool IsReniec => Id == "reniec";
}

/// <summary>
/// Vista de un certificado tal como se lista: titular, uso, vigencia, prestador y los datos del emisor y del sujeto.
/// </summary>
public sealed record CertificateInfo(
    string Id,
    string Holder,
    CertUse Use,
    bool CanSign,
    DateTime NotBefore,
    DateTime NotAfter,
    CertProvider Provider,
    string TrustedProvider,
    string IssuerDn,
    string SubjectDn,
    string SerialNumber,
    string Thumbprint)
{
    /// <summary>Si <paramref name="now"/> ya pasó su vencimiento: <c>NotAfter &lt; now</c>.</summary>
    public bool IsExpired(DateTime now) => NotAfter < now;

    /// <summary>Si sirve para firmar AHORA: firmable y dentro de vigencia en los dos bordes.</summary>
    public bool IsUsable(DateTime now) => CanSign && NotBefore <= now && NotAfter >= now;

    /// <summary>
    /// Any CertUse value without its own arm, including a value added later, is labeled "Firma", so
    /// the switch never throws for an unknown use.
    /// </summary>
    public string UseLabel => Use switch
    {
        CertUse.Professional => "Profesional",
        CertUse.Organization => "Empresa",
        CertUse.AuthenticationOnly => "Solo acceso",
        _ => "Firma",
    };
}

/// <summary>Los certificados agrupados por prestador.</summary>
public sealed record ProviderGroup(CertProvider Provider, IReadOnlyList<CertificateInfo> Certificates)
{
    /// <summary>
    /// Uses the same test as NotUsable, so for one `now` the two lists split Certificates with no
    /// overlap, keeping the original order. Both validity bounds are inclusive, and each call
    /// builds a new list.
    /// </summary>
    public IReadOnlyList<CertificateInfo> Usable(DateTime now) => Certificates.Where(c => c.IsUsable(now)).ToList();

    /// <summary>Lo que es de este prestador pero no sirve para firmar AHORA: fuera de vigencia, o que no firma.</summary>
    public IReadOnlyList<CertificateInfo> NotUsable(DateTime now) => Certificates.Where(c => !c.IsUsable(now)).ToList();
}
