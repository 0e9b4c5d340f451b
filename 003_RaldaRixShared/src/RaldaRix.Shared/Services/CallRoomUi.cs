namespace RaldaRix.Shared.Services;

/// <summary>
/// Reglas puras de la sala de llamada: rutas de la sala, tiempo hablado, tiempo que le queda al plan, archivos
/// enviados durante la llamada y el contador de notas del médico. Viven fuera del razor para poder probarlas.
/// </summary>
public static class CallRoomUi
{
    /// <summary>Dónde vive la sala.</summary>
    public const string RoomRoute = "telesalud";

    /// <summary>Ruta de la sala de teleconsulta de la clínica.</summary>
    public const string ClinicRoomRoute = "clinica/teleconsulta";

    /// <summary>Tope de bytes para una imagen enviada en línea.</summary>
    public const int MaxInlineImageBytes = 4 * 1024 * 1024;

    /// <summary>A qué ruta llevar al médico: la sala de la clínica (<c>clinica/teleconsulta</c>) si la llamada es del
    /// plan, y la sala nueva (<c>telesalud</c>) si no.</summary>
    public static string RoomHref(bool clinicCall) => clinicCall ? ClinicRoomRoute : RoomRoute;

    /// <summary>Qué pestaña abre la ficha al volver de una llamada que cerró recetando o dando descanso. El id va con
    /// <c>EscapeDataString</c>.</summary>
    public static string ClinicEncounterHref(string encounterId, bool prescription)
        => "clinica/atencion/" + Uri.EscapeDataString(encounterId)
            + "?ir=" + (prescription ? "receta" : "descanso");

    /// <summary>Si esta vista es o no la sala. Sin una elección del médico manda la ruta.</summary>
    public static bool IsRoom(string uri, bool? viewOverride)
        => viewOverride ?? IsRoomRoute(uri);

    /// <summary>Si la ruta es la de alguna de las dos salas.</summary>
    public static bool IsRoomRoute(string uri)
    {
        // A null or blank route is never a room.
        if (string.IsNullOrWhiteSpace(uri)) return false;
        // Se compara sin query ni fragmento y sin distinguir mayúsculas.
        var path = Uri.TryCreate(uri, UriKind.Absolute, out var abs) ? abs.AbsolutePath : uri.Split('?', '#')[0];
        path = path.Trim('/');
        return path.Equals(RoomRoute, StringComparison.OrdinalIgnoreCase)
            || path.Equals(ClinicRoomRoute, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Cronómetro de una llamada: <c>3:41</c> bajo la hora, y con horas cuando ya pasaron <c>3600</c> segundos.</summary>
    public static string Elapsed(TimeSpan t)
    {
        // A negative span shows as 0:00 rather than with a minus sign.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        var secs = (int)t.TotalSeconds;
        // Fractional seconds are truncated. For example, 221 s gives "3:41" and 3725 s gives
        // "1:02:05".
        return secs < 3600 ? $"{secs / 60}:{secs % 60:00}" : $"{secs / 3600}:{secs / 60 % 60:00}:{secs % 60:00}";
    }

    /// <summary>Los minutos que le quedan a un plan, redondeados hacia arriba y nunca negativos. <c>null</c> = no consta.</summary>
    public static int? MinutesLeft(DateTimeOffset? endsAt, DateTimeOffset now)
        => endsAt is { } t ? Math.Max(0, (int)Math.Ceiling((t - now).TotalMinutes)) : null;

    /// <summary>El recordatorio de lo que le queda al plan. Nulo cuando no consta.</summary>
    public static string? Remaining(DateTimeOffset? endsAt, DateTimeOffset now)
        => MinutesLeft(endsAt, now) switch
        {
            null => null,
            0 => "se acabó el tiempo de su plan",
            1 => "queda 1 min",
            var m => $"quedan {m} min",
        };

    /// <summary>El color del recordatorio: al pie de acabarse, y más fuerte cuando ya pasó.</summary>
    public static string RemainingTone(DateTimeOffset? endsAt, DateTimeOffset now)
        => MinutesLeft(endsAt, now) switch
        {
            null => "",
            <= 0 => "over",
            <= 5 => "late",
            _ => "",
        };

    /// <summary>Fin del plan en hora de Perú. Nulo cuando no consta.</summary>
    public static string? EndsAtText(DateTimeOffset? endsAt)
        => endsAt is { } t ? "hasta las " + t.ToOffset(Core.Agenda.AgendaTime.PeruOffset).ToString("HH:mm") : null;

    /// <summary>
    /// Consulted only when the MIME type is empty or application/octet-stream, and compared against
    /// the lowercased extension.
    /// </summary>
    static readonly string[] ImageExtensions =
        { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".bmp" };

    /// <summary>Si el archivo se puede enviar: imagen o PDF por su tipo, o por la extensión cuando el tipo falta o es
    /// genérico.</summary>
    public static bool IsAllowedFile(string name, string mime)
    {
        // A null type counts as empty, so the decision falls through to the file name.
        var type = (mime ?? "").Trim().ToLowerInvariant();
        if (type.StartsWith("image/", StringComparison.Ordinal) || type == "application/pdf")
            return true;

        // Tipo vacío o genérico: decidirlo por el nombre.
        if (type.Length > 0 && type != "application/octet-stream")
            return false;

        // The extension keeps its dot and is lowercased, so "scan.PDF" gives ".pdf". A name with
        // no extension is rejected.
        var ext = Path.GetExtension(name ?? "").ToLowerInvariant();
        return ext == ".pdf" || ImageExtensions.Contains(ext);
    }

    /// <summary>Por qué no se puede enviar el archivo. Nulo si se puede.</summary>
    public static string? FileProblem(long size, string name, string mime)
        => size <= 0 ? "El archivo está vacío."
         : size > TelehealthCall.MaxFileBytes ? "El archivo pesa " + SizeLabel(size) + "; el máximo es 10 MB."
         : !IsAllowedFile(name, mime) ? "Solo se pueden enviar fotos (JPG, PNG…) o PDF."
         : null;

    /// <summary>Tamaño legible en KB o MB.</summary>
    public static string SizeLabel(long size)
        => size >= 1048576 ? $"{size / 1024d / 1024d:0.#} MB" : $"{Math.Max(1L, size / 1024)} KB";

    /// <summary>Mensaje en español para un código de error del canal.</summary>
    public static string SendError(string? code) => code switch
    {
        "size" => "El archivo es demasiado grande para enviarlo por la videollamada (máximo 10 MB).",
        "channel" => "No hay conexión con el paciente en este momento.",
        "timeout" => "El celular del paciente no confirmó que lo recibió.",
        "hash" => "El archivo llegó incompleto. Vuelva a intentarlo.",
        _ => "No se pudo enviar el archivo.",
    };

    /// <summary>Ícono para el tipo de archivo.</summary>
    public static string FileIcon(string mime, string name)
    {
        // Images are recognised only by their type. A PDF sent as octet-stream still gets the file
        // icon through its extension.
        var type = (mime ?? "").ToLowerInvariant();
        if (type.StartsWith("image/", StringComparison.Ordinal)) return "image";
        if (type == "application/pdf" || Path.GetExtension(name ?? "").Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return "file";
        return "paperclip";
    }

    /// <summary>Línea bajo el nombre en la lista de archivos: quién lo mandó, cuánto pesa y a qué hora.</summary>
    public static string FileLine(CallFile f)
        => $"{(f.FromPatient ? "del paciente" : "enviado")} · {f.SizeLabel} · {f.AtUtc.ToOffset(Core.Agenda.AgendaTime.PeruOffset):HH:mm}";

    /// <summary>Cuenta de caracteres sobre el tope, con espacio de miles.</summary>
    public static string NotesCounter(int length)
        => $"{Group(length)} / {Group(TelehealthCall.MaxNotesChars)}";

    /// <summary>Miles con espacio.</summary>
    static string Group(int n)
    {
        // Negative counts show as 0.
        var s = Math.Max(0, n).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A space goes in every three digits from the right. For example, 12345 gives "12 345" and
        // 123456 gives "123 456". The loop stops before index 0, so there is never a leading
        // space.
        for (var i = s.Length - 3; i > 0; i -= 3) s = s[..i] + " " + s[i..];
        return s;
    }
}
