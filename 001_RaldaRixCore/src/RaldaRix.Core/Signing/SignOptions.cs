namespace RaldaRix.Core.Signing;

/// <summary>Cómo se firma un PDF: motivo, lugar, formato y sello visible (si lo hay).</summary>
public sealed record SignOptions
{
    public string Reason { get; init; } = "";
    public string? Location { get; init; }
    public SignatureStandard Standard { get; init; } = SignatureStandard.PAdES;

    /// <summary>Sello visible; null firma sin dibujar nada en la página.</summary>
    public VisibleStamp? Stamp { get; init; }
}

/// <summary>El sello visible de la firma, con el QR de verificación si se indica su dirección.</summary>
public sealed record VisibleStamp
{
    /// <summary>Página (la primera es 1); 0 o una página que no existe ponen el sello en la última.</summary>
    public int Page { get; init; }

    public StampPosition Position { get; init; } = StampPosition.BottomRight;

    /// <summary>Recuadro en puntos (llx, lly, urx, ury); si se da, manda sobre <see cref="Position"/>.</summary>
    public float[]? Rect { get; init; }

    /// <summary>Segunda línea bajo el nombre del firmante, p. ej. «CMP 012345».</summary>
    public string? Subtitle { get; init; }

    /// <summary>Dirección que codifica el QR del sello; sin ella no se dibuja QR.</summary>
    public string? VerificationUrl { get; init; }
}
