namespace RaldaRix.Core.Hce;

// Los nombres de estos enums se guardan (JSON con JsonStringEnumConverter, y access_log.kind, que
// entra en la cadena de huellas): no se cambian. EncounterStatus se guarda por número en
// encounters.status, que los disparadores y las consultas comparan (0 y 1 abiertas, 2 cerrada, 3 anulada).

/// <summary>En qué punto está una atención.</summary>
public enum EncounterStatus
{
    EnEspera = 0,
    EnAtencion = 1,
    Cerrada = 2,
    Anulada = 3,
}

/// <summary>Tipo de atención.</summary>
public enum EncounterKind
{
    Presencial,
    Consulta,
    Control,
    Urgencia,
    Procedimiento,
    Teleconsulta,
}

/// <summary>Tipo de diagnóstico CIE-10 (HIS): presuntivo, definitivo o repetido.</summary>
public enum DiagnosisType
{
    Presuntivo,
    Definitivo,
    Repetido,
}

/// <summary>Los perfiles del personal; una persona puede tener varios.</summary>
[Flags]
public enum ClinicRole
{
    None = 0,
    Administrador = 1,
    /// <summary>Profesional de salud: escribe y firma las atenciones.</summary>
    Medico = 2,
    Enfermeria = 4,
    Admision = 8,
}

/// <summary>Lo que se pide hacer; <see cref="ClinicPermissions.Can"/> dice quién puede.</summary>
public enum ClinicAction
{
    ViewQueue,
    RegisterPatient,
    EditPatient,
    OpenEncounter,
    ViewClinicalRecord,
    AttachDocument,
    RecordTriage,
    WriteEncounter,
    CloseEncounter,
    AddAddendum,
    AnnulEncounter,
    ManageUsers,
    ManageSettings,
    ViewAccessLog,
    Backup,
}

/// <summary>Por qué falló una operación de la historia (<see cref="ClinicException.Error"/>).</summary>
public enum ClinicError
{
    /// <summary>Un dato no es válido.</summary>
    Invalid,
    NotFound,
    /// <summary>Otra persona guardó antes (versión distinta).</summary>
    Conflict,
    Duplicate,
    /// <summary>La atención ya está cerrada o anulada.</summary>
    Closed,
    /// <summary>Bloqueado: demasiados intentos, o la base no abre con esta llave.</summary>
    Locked,
    /// <summary>El perfil o la sesión no permiten la acción.</summary>
    NotAllowed,
}

/// <summary>Qué se anotó en el registro de accesos.</summary>
public enum AccessKind
{
    Other,
    Login,
    LoginFailed,
    Logout,
    UserChanged,
    SettingsSaved,
    PatientCreated,
    PatientChanged,
    PatientOpened,
    BackgroundEdited,
    EncounterOpened,
    EncounterViewed,
    TriageRecorded,
    EncounterEdited,
    EncounterClosed,
    EncounterAnnulled,
    AddendumAdded,
    DocumentAdded,
    DocumentOpened,
    BackupCreated,
    /// <summary>Se imprimió un documento de la historia (lo anota la pantalla con <see cref="IClinicStore.LogAsync"/>).</summary>
    DocumentPrinted,
    /// <summary>Se imprimió la historia completa.</summary>
    FullRecordPrinted,
    /// <summary>Se emitió una receta desde la atención.</summary>
    PrescriptionEmitted,
}
