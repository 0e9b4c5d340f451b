using System.Security.Cryptography.X509Certificates;

namespace RaldaRix.Core.Card;

/// <summary>Lo que se encontró al recorrer la tarjeta, con el registro del recorrido.</summary>
public sealed record CardReport(
    IReadOnlyList<CardApplication> Applications,
    IReadOnlyList<CardCertificate> Certificates,
    IReadOnlyList<CardKey> Keys,
    IReadOnlyList<CardPin> Pins,
    IReadOnlyList<string> Log)
{
    /// <summary>AID de la aplicación PKCS#15 seleccionada, si se reconoció alguna.</summary>
    public byte[]? Pkcs15Aid { get; init; }
}

/// <summary>Aplicación conocida y si la tarjeta aceptó seleccionarla.</summary>
public sealed record CardApplication(string Name, byte[] Aid, bool Selected);

/// <summary>Certificado leído de la tarjeta con su etiqueta PKCS#15, identificador y ruta.</summary>
public sealed record CardCertificate(string Label, byte[] Id, byte[] Path, X509Certificate2 Certificate)
{
    /// <summary>
    /// Certificado de firma (no repudio), frente al de autenticación: por el uso de clave o,
    /// si no lo declara, por la etiqueta.
    /// </summary>
    public bool IsSigning
    {
        get
        {
            // The key usage extension, when present, decides alone: a certificate declaring usage
            // without non-repudiation is not signing, whatever its label says.
            if (Certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault() is { } usage)
                return usage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
            return Label.Contains("FIRMA", StringComparison.OrdinalIgnoreCase)
                || Label.Contains("sign", StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>Clave privada descrita en el PrKDF.</summary>
public sealed record CardKey(string Label, byte[] Id, int? KeyReference)
{
    /// <summary>
    /// Matched against CardPin.AuthId to find the PIN that protects this key.
    /// </summary>
    public byte[]? AuthId { get; init; }
    public byte[]? Path { get; init; }
    public bool? NonRepudiation { get; init; }
    public int? UserConsent { get; init; }

    /// <summary>Identificador del fichero de la clave: los dos últimos bytes de su ruta.</summary>
    public byte[] KeyFileId => Path is { Length: >= 2 } p ? p[^2..] : [0, 0];
}

/// <summary>PIN descrito en el AODF.</summary>
public sealed record CardPin(string Label, int? Flags)
{
    public byte[]? AuthId { get; init; }
    public int? MinLength { get; init; }
    public int? StoredLength { get; init; }
    public int? MaxLength { get; init; }
    public byte? PadChar { get; init; }
    public byte[]? Path { get; init; }

    /// <summary>Referencia del PIN en la tarjeta: el pinReference [0] del AODF, que llega en <see cref="Flags"/>.</summary>
    public int? Reference { get; init; } = Flags;
}

/// <summary>Estado de un PIN según la respuesta a VERIFY sin datos.</summary>
public sealed record PinStatus(int Reference, ushort StatusWord, int? AttemptsLeft)
{
    /// <summary>
    /// A counter of zero (63C0) and the 6983 status both mean no attempts remain.
    /// </summary>
    public bool Blocked => StatusWord is 0x63C0 or 0x6983;

    /// <summary>
    /// True for 9000 or any 63Cx, including 63C0, so callers must test Blocked before Exists.
    /// </summary>
    public bool Exists => StatusWord == 0x9000 || StatusWord >> 4 == 0x63C;
}
