namespace RaldaRix.Shared.Services;

/// <summary>El tipo de documento de una línea del historial. Se guarda por su nombre en el navegador.</summary>
public enum HistoryDocKind { Receta, Descanso, Teleconsulta, Consentimiento, Odontograma, Otro, Pdf }

/// <summary>Cuánto del historial se muestra.</summary>
public enum HistoryRange { Hoy, Semana, Mes, Todo }

/// <summary>En qué quedó abrir WhatsApp o el correo con un mensaje.</summary>
public enum OpenResult { Opened, OpenedPasteText, Failed, NoContact, NoOptIn }

/// <summary>Por qué no respondió el directorio público.</summary>
public enum DirectoryFailure { None, Invalid, NotFound, Refused, Busy, Offline }

/// <summary>Para qué sirve un certificado, según su uso de llave y su política.</summary>
public enum CertUse { Signature, Professional, Organization, AuthenticationOnly, Exchange, Other }

/// <summary>La etapa de una videollamada.</summary>
public enum CallPhase { Idle, Starting, Connecting, Waiting, Consent, InCall, Ended, Failed }

/// <summary>Las dos caras de la aplicación: la historia clínica o la firma y las recetas.</summary>
public enum AppZone { Clinica, Firma }

/// <summary>Lo que la renovación de fin de mes puede dejar en pausa.</summary>
public enum Feature { SignedPdf, UnsignedPdf, PdfDesign, MedicalData, EmitSigned, EmitPlain, Dictation, CaptureSignature, Batch, Ai, ActiveLicence }
