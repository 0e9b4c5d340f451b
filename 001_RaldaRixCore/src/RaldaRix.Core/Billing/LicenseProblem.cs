namespace RaldaRix.Core.Billing;

/// <summary>Por qué un código de activación no vale (<see cref="LicenseCodes.Verify"/>).</summary>
public enum LicenseProblem
{
    None,
    /// <summary>No se pegó nada.</summary>
    Empty,
    /// <summary>No tiene la forma <c>DF1.payload.firma</c>, o su contenido no se lee.</summary>
    Malformed,
    /// <summary>La firma no es de ninguna clave que el programa acepte.</summary>
    BadSignature,
    /// <summary>El plan no es uno de pago de <see cref="BillingPlans"/>.</summary>
    UnknownPlan,
    Expired,
    /// <summary>Es para otro equipo.</summary>
    OtherDevice,
    Revoked,
    /// <summary>Esta versión no trae claves: las activaciones están apagadas.</summary>
    NotEnabled,
    /// <summary>Sin licencia para esta función (equipo o instalación sin código).</summary>
    NotEntitled,
}
