using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaRix.Core.Agenda;

/// <summary>
/// Los mensajes al paciente (WhatsApp y correo): los textos de fábrica, los datos que se cambian
/// solos (<c>{paciente}</c>, <c>{fecha}</c>…) y las fechas y horas dichas como en el Perú.
/// </summary>
public static partial class MessageTemplates
{
    private static readonly string[] Days = ["domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado"];

    private static readonly string[] Months =
        ["enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "setiembre", "octubre", "noviembre", "diciembre"];

    /// <summary>La línea que dice cómo dejar de recibir avisos; si el doctor la quita, se agrega al final.</summary>
    public const string OptOutLine = "Si ya no desea recibir estos avisos, responda BAJA.";

    /// <summary>Los datos que se cambian solos, tal como se escriben en el texto.</summary>
    public static readonly IReadOnlyList<string> Placeholders =
        ["{paciente}", "{medico}", "{fecha}", "{hora}", "{lugar}", "{enlace}", "{precio}", "{cmp}", "{consultorio}", "{codigo}"];

    // Palabras que un recordatorio no debe llevar: especialidad, motivo, diagnóstico, documento y
    // publicidad. Se comparan sin tildes y como palabras enteras.
    private static readonly HashSet<string> Sensitive = new(StringComparer.Ordinal)
    {
        "diagnostico", "motivo", "enfermedad", "tratamiento", "resultado", "resultados", "examen", "examenes",
        "analisis", "dni", "documento", "especialidad", "psiquiatria", "psicologia", "ginecologia", "oncologia",
        "urologia", "embarazo", "vih", "cancer", "depresion", "oferta", "descuento", "promocion", "gratis", "sorteo",
    };

    /// <summary>«martes 19 de mayo».</summary>
    public static string DateText(DateTime d) => $"{Days[(int)d.DayOfWeek]} {d.Day} de {Months[d.Month - 1]}";

    /// <summary>«10:30 a. m.», «4:00 p. m.».</summary>
    public static string TimeText(DateTime d)
    {
        var h = d.Hour % 12 == 0 ? 12 : d.Hour % 12;
        return $"{h}:{d.Minute:00} {(d.Hour < 12 ? "a. m." : "p. m.")}";
    }

    /// <summary>Cómo se nombra al profesional en un mensaje: tal como lo escribió en su perfil
    /// («Dra. Ana Quispe»), o «su médico» si no hay nombre.</summary>
    public static string DoctorText(string? name)
        => string.IsNullOrWhiteSpace(name) ? "su médico" : string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>El primer nombre, con mayúscula inicial: «ROSA MARÍA QUISPE» → «Rosa».</summary>
    public static string FirstName(string fullName)
    {
        var first = (fullName ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (first is null) return "";
        return char.ToUpperInvariant(first[0]) + first[1..].ToLowerInvariant();
    }

    /// <summary>El texto de fábrica de cada mensaje.</summary>
    public static string Default(MessageKind kind) => kind switch
    {
        MessageKind.Confirmacion =>
            "Hola, {paciente}. Le confirmamos su cita con {medico} el {fecha} a las {hora}\n" +
            "Lugar: {lugar}\nEnlace de la videollamada: {enlace}\nCosto: {precio}\n" +
            "Si no puede asistir, avísenos respondiendo este mensaje.\n" + OptOutLine,
        MessageKind.Recordatorio =>
            "Hola, {paciente}. Le recordamos su cita con {medico} el {fecha} a las {hora}\n" +
            "Lugar: {lugar}\nEnlace de la videollamada: {enlace}\n" +
            "Si no puede asistir, avísenos respondiendo este mensaje.\n" + OptOutLine,
        MessageKind.Reprogramacion =>
            "Hola, {paciente}. Su cita con {medico} cambió de horario: ahora es el {fecha} a las {hora}\n" +
            "Lugar: {lugar}\nEnlace de la videollamada: {enlace}\n" +
            "Si no le queda bien, respóndanos este mensaje.\n" + OptOutLine,
        MessageKind.Cancelacion =>
            "Hola, {paciente}. Su cita con {medico} del {fecha} a las {hora} quedó cancelada.\n" +
            "Si desea una nueva cita, respóndanos este mensaje.\n" + OptOutLine,
        _ => ConsentText,
    };

    // El pedido de autorización, versión 1.0. No se edita: su huella queda en la cita.
    private const string ConsentText = "Hola, {paciente}. Antes de su teleconsulta con {medico} del {fecha} a las {hora}, necesitamos su autorización por escrito.\n\nSOBRE LA TELECONSULTA\n- Es una consulta a distancia por videollamada. El médico no puede examinarle físicamente: si hace falta, le pedirá una consulta presencial o exámenes.\n- No es para emergencias. Ante una emergencia, acuda de inmediato a la emergencia más cercana.\n- Al inicio mostrará su documento de identidad a la cámara; no se guarda una foto de su documento. La videollamada no se graba.\n- Si corresponde, recibirá su receta o su descanso médico en PDF, con un código QR para verificarlo.\n- Costo: {precio}\n- Puede no aceptar o retirar esta autorización cuando quiera, sin perder su derecho a atenderse en persona. Vale para sus próximas teleconsultas con este médico hasta que la retire.\n\nSOBRE SUS DATOS PERSONALES (Ley 29733)\n- Responsable: {medico}, {cmp}\n- Consultorio: {consultorio}\n- Sus datos de identificación, de contacto y de salud (datos sensibles) se usan solo para atenderle, llevar su historia clínica y emitir sus documentos. Se guardan en el equipo del médico. Son necesarios para la teleconsulta.\n- Para comunicarnos usamos WhatsApp, el correo y la videollamada, servicios que pueden guardar información fuera del Perú. Nadie vende ni cede sus datos.\n- Puede pedir ver, corregir o borrar sus datos, o retirar sus autorizaciones, respondiendo a este mismo chat o correo.\n\nSi acepta la teleconsulta y el uso de sus datos para esta atención, responda:\nACEPTO {codigo}\nAgregue 3 si también acepta recibir sus documentos por este medio, y 4 si acepta recordatorios de sus citas. Ejemplo: ACEPTO {codigo} 3 4\n(Texto versión 1.0)";

    /// <summary>
    /// El mensaje listo para mandar. Una línea con un dato que falta (el enlace de una cita
    /// presencial, el precio que no se fijó) no se envía; la línea de «responda BAJA» se agrega si
    /// se quitó. El pedido de autorización lleva siempre su texto fijo.
    /// </summary>
    public static string Render(MessageKind kind, string template, MessageValues v)
    {
        var text = kind == MessageKind.Consentimiento || string.IsNullOrWhiteSpace(template) ? Default(kind) : template;
        var values = ValuesOf(v);
        var lines = new List<string>();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var missing = false;
            var filled = Field().Replace(line, m =>
            {
                if (values.TryGetValue(m.Value, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
                missing |= values.ContainsKey(m.Value);
                return m.Value;
            });
            if (!missing) lines.Add(filled);
        }
        var result = string.Join('\n', lines).Trim();
        if (kind != MessageKind.Consentimiento && !result.Contains("BAJA", StringComparison.Ordinal))
            result += "\n" + OptOutLine;
        return result;
    }

    /// <summary>El asunto del correo.</summary>
    public static string Subject(MessageKind kind, MessageValues v)
    {
        var when = $"{DateText(v.Start)}, {TimeText(v.Start)}";
        return kind switch
        {
            MessageKind.Confirmacion => $"Confirmación de su cita del {when}",
            MessageKind.Recordatorio => $"Recordatorio de su cita del {when}",
            MessageKind.Reprogramacion => $"Nuevo horario de su cita: {when}",
            MessageKind.Cancelacion => $"Cita cancelada: {when}",
            _ => $"Autorización para su teleconsulta del {when}",
        };
    }

    /// <summary>Los <c>{datos}</c> del texto que no se reconocen (mal escritos), sin repetir.</summary>
    public static IReadOnlyList<string> Unknown(string text)
        => Field().Matches(text ?? "").Select(m => m.Value).Where(f => !Placeholders.Contains(f)).Distinct().ToList();

    /// <summary>Las palabras del texto que un recordatorio no debe decir, tal como están escritas.</summary>
    public static IReadOnlyList<string> SensitiveWords(string text)
        => Word().Matches(text ?? "").Select(m => m.Value).Where(w => Sensitive.Contains(Fold(w)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>El mensaje con el enlace de la videollamada.</summary>
    public static string RoomLink(string patientName, string? doctorName, string link)
        => $"Hola, {FirstName(patientName)}. Este es el enlace para su videollamada con {DoctorText(doctorName)}:\n{link}\n" +
           "Ábralo a la hora de su cita, desde el celular o la computadora.";

    /// <summary>El mensaje que acompaña la receta o el descanso médico en PDF.</summary>
    public static string DocumentSent(bool prescription, string patientName)
        => $"Hola, {FirstName(patientName)}. Le envío {(prescription ? "su receta" : "su certificado de descanso médico")} en PDF. " +
           "Puede verificarlo con el código QR que lleva impreso.";

    private static Dictionary<string, string?> ValuesOf(MessageValues v) => new(StringComparer.Ordinal)
    {
        ["{paciente}"] = v.Patient,
        ["{medico}"] = v.Doctor,
        ["{fecha}"] = DateText(v.Start),
        ["{hora}"] = TimeText(v.Start),
        // La teleconsulta no tiene dirección: se dice cómo es la llamada.
        ["{lugar}"] = !v.Teleconsult ? v.Place
            : v.WhatsAppCall ? "videollamada por WhatsApp (le llamaremos a la hora de la cita)" : "videollamada",
        ["{enlace}"] = v.Link,
        ["{precio}"] = v.Price,
        ["{cmp}"] = v.Cmp,
        ["{consultorio}"] = v.Office,
        ["{codigo}"] = v.Code,
    };

    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    [GeneratedRegex(@"\{[^{}\s]{1,30}\}")]
    private static partial Regex Field();

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex Word();
}
