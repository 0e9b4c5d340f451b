namespace RaldaRix.Core.Documents;

/// <summary>
/// Plantilla «Formato de PDF» del profesional: estilo, color, logo, papel y firma.
/// Se guarda con el perfil (JSON), por eso solo lleva propiedades simples.
/// </summary>
public sealed record PdfDesign
{
    /// <summary>Plantilla de fábrica: Clásico, acento del estilo, sin logo, papel automático, con firma digital.</summary>
    public static PdfDesign Default { get; } = new() { DigitalSignature = true };

    public PdfStyle Style { get; init; } = PdfStyle.Clasico;
    /// <summary>Acento elegido (#RRGGBB); null = el del logo o el del estilo.</summary>
    public string? AccentHex { get; init; }
    public bool Monochrome { get; init; }
    /// <summary>Logo del establecimiento (PNG/JPEG), o null.</summary>
    public byte[]? Logo { get; init; }
    public LogoPosition LogoPosition { get; init; } = LogoPosition.Izquierda;
    public LogoSize LogoSize { get; init; } = LogoSize.Mediano;
    /// <summary>Qué se dibuja cuando no hay logo.</summary>
    public NoLogoEmblem Emblem { get; init; } = NoLogoEmblem.Iniciales;
    public PaperFormat Paper { get; init; } = PaperFormat.Auto;
    public bool ShowWatermark { get; init; }
    public bool ShowBrandMark { get; init; } = true;
    /// <summary>Documento con firma digital (QR de verificación y caja de firma electrónica).</summary>
    public bool DigitalSignature { get; init; }
}

/// <summary>Los 5 estilos clásicos y los 15 diseños temáticos.</summary>
public enum PdfStyle
{
    Clasico, Moderno, Vibrante, Elegante, Minimal,
    Aurora, Circuito, Diagonal, Notarial, Diploma, ArtDeco, Suizo, Latido, Lateral, Gala,
    Botanico, Acuarela, Celeste, Menta, Oleaje,
}

/// <summary>Papel: Auto = A5 para recetas y A4 para certificados.</summary>
public enum PaperFormat { Auto, A4, A5, Ticket80, Ticket58 }

/// <summary>Modalidad de la atención (null en el documento = presencial).</summary>
public enum AttentionMode { Presencial, Teleconsulta }

public enum LogoPosition { Izquierda, Centro, Derecha }

/// <summary>Alto del logo: 30, 44 o 58 pt.</summary>
public enum LogoSize { Pequeno, Mediano, Grande }

/// <summary>Qué va en el lugar del logo cuando no hay uno.</summary>
public enum NoLogoEmblem { Iniciales, Essaludnet }
