namespace RaldaRix.Core.Agenda;

// Los nombres se guardan tal cual en el archivo de la agenda (JsonStringEnumConverter):
// no se cambian sin convertir lo guardado.

/// <summary>En qué punto está la cita. Abiertas: <see cref="Programada"/> y <see cref="Confirmada"/>.</summary>
public enum AppointmentStatus
{
    /// <summary>Dada, todavía sin confirmar (también la reprogramada, que vuelve aquí).</summary>
    Programada,
    /// <summary>El paciente confirmó que viene.</summary>
    Confirmada,
    /// <summary>Se atendió.</summary>
    Atendida,
    /// <summary>No vino.</summary>
    NoAsistio,
    /// <summary>No se atiende.</summary>
    Cancelada,
}

/// <summary>Qué mensaje se le manda al paciente.</summary>
public enum MessageKind
{
    Confirmacion,
    Recordatorio,
    Reprogramacion,
    Cancelacion,
    /// <summary>El pedido de autorización de la teleconsulta (texto fijo, no se edita).</summary>
    Consentimiento,
}

/// <summary>Por dónde se le habló.</summary>
public enum MessageChannel
{
    WhatsApp,
    Email,
    /// <summary>Por otro medio (en persona, por teléfono): queda como hecho.</summary>
    Otro,
}

/// <summary>La autorización del paciente.</summary>
public enum ConsentStatus
{
    Pendiente,
    Recibido,
}

/// <summary>Cómo llegó la autorización.</summary>
public enum ConsentMethod
{
    /// <summary>El doctor la registró a mano, con la respuesta que recibió («ACEPTO código»).</summary>
    Manual,
    /// <summary>La dio en la videollamada de RaldaRix (<see cref="Telehealth.VideoConsentEvidence"/>).</summary>
    Videollamada,
    /// <summary>La firmó en papel, en el consultorio.</summary>
    Papel,
}

/// <summary>Dónde se atiende.</summary>
public enum AppointmentMode
{
    Consultorio,
    Teleconsulta,
}

/// <summary>Por dónde va la videollamada de una teleconsulta.</summary>
public enum CallChannel
{
    /// <summary>Videollamada de WhatsApp: la empieza el doctor; no hay enlace.</summary>
    WhatsApp,
    /// <summary>La sala de video de RaldaRix.</summary>
    RaldaRix,
    /// <summary>Un enlace de otro servicio (Meet, Zoom…) que pega el doctor.</summary>
    Link,
}
