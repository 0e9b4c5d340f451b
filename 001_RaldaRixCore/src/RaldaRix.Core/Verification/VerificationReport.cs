namespace RaldaRix.Core.Verification;

/// <summary>Resultado de verificar un PDF: una entrada por firma, en orden.</summary>
public sealed record VerificationReport(IReadOnlyList<SignatureReport> Signatures)
{
    public bool HasSignatures => Signatures.Count > 0;
}

/// <summary>Lo que se comprobó de una firma del PDF.</summary>
public sealed record SignatureReport(
    string FieldName,
    bool IntegrityOk,
    bool CoversWholeDocument,
    TrustLevel Trust,
    string SignerName,
    string SignerSubject,
    string SignerIssuer,
    string? TrustedProvider,
    DateTime SigningTime,
    DateTime? SignedTime,
    bool CertificateValidAtSigning,
    string? SubFilter,
    string? Reason,
    string? Location,
    string? SigningApp,
    IReadOnlyList<string> Observations)
{
    /// <summary>Hora del sello de tiempo (<see cref="SignedTime"/>), con el nombre que usa la pantalla.</summary>
    public DateTime? TimestampTime => SignedTime;

    /// <summary>Emisor del certificado (<see cref="SignerIssuer"/>).</summary>
    public string IssuerSubject => SignerIssuer;

    /// <summary>Programa que firmó (<see cref="SigningApp"/>).</summary>
    public string? Creator => SigningApp;

    /// <summary>Observaciones (<see cref="Observations"/>).</summary>
    public IReadOnlyList<string> Problems => Observations;
}
