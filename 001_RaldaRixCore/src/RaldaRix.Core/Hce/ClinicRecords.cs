/*
 * Two enums listing the kinds of clinical order and patient document.
 */
namespace RaldaRix.Core.Hce;

public enum OrderKind { Laboratorio, Imagen, Interconsulta, Procedimiento, Otro }

public enum PatientDocumentKind { Receta, Descanso, HojaAtencion, Orden, Resultado, Consentimiento, Otro }
