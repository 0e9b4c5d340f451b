using System.Security.Cryptography;

namespace RaldaRix.Core.Agenda;

public static class AgendaLogic
{
    /// <summary>
    /// Bounds are strict, so back-to-back appointments, where one ends exactly when the next
    /// starts, do not overlap. The candidate itself and closed appointments are ignored.
    /// </summary>
    public static List<Appointment> Overlaps(IEnumerable<Appointment> all, Appointment candidate)
        => all.Where(a => a.Id != candidate.Id && a.IsOpen
                          && a.Start < candidate.End && candidate.Start < a.End)
              .OrderBy(a => a.Start).ToList();

    /// <summary>Ya se avisó de este horario. Un aviso viejo, de cuando estaba en otro lado, no
    /// cuenta: mandar de nuevo es exactamente lo que hay que hacer.</summary>
    public static bool Reminded(Appointment a)
        => a.Reminders.Any(r => r.Kind == MessageKind.Recordatorio && r.Revision == a.Revision);

    /// <summary>Turnos para mañana, o para lo que queda de hoy, que todavía no tienen aviso del
    /// horario vigente.</summary>
    public static List<Appointment> PendingReminders(IEnumerable<Appointment> all, DateTime now)
    {
        var tomorrow = now.Date.AddDays(1);
        // Today's appointments count only if they have not started yet. Only a Recordatorio for
        // the current revision counts as already sent.
        return all.Where(a => a.IsOpen && !Reminded(a)
                              && (a.Start.Date == tomorrow || (a.Start.Date == now.Date && a.Start > now)))
                  .OrderBy(a => a.Start).ToList();
    }

    public static List<Appointment> OnDay(IEnumerable<Appointment> all, DateOnly day)
        => all.Where(a => DateOnly.FromDateTime(a.Start) == day)
              .OrderBy(a => a.Start).ThenBy(a => a.PatientName, StringComparer.CurrentCultureIgnoreCase)
              .ToList();

    /// <summary>Los turnos entre dos fechas, día por día. Cada día lleva su encabezado:
    /// "Hoy"/"Mañana"/"Ayer" o su fecha.</summary>
    public static List<AgendaDay> GroupByDay(IEnumerable<Appointment> all,
                                             DateOnly from, DateOnly to, DateOnly today)
        => all.Where(a => { var d = DateOnly.FromDateTime(a.Start); return d >= from && d <= to; })
              .GroupBy(a => DateOnly.FromDateTime(a.Start))
              .OrderBy(g => g.Key)
              .Select(g => new AgendaDay(g.Key, DayLabel(g.Key, today),
                                         g.OrderBy(a => a.Start).ToList()))
              .ToList();

    public static string DayLabel(DateOnly day, DateOnly today)
    {
        if (day == today) return "Hoy";
        if (day == today.AddDays(1)) return "Mañana";
        if (day == today.AddDays(-1)) return "Ayer";
        var text = MessageTemplates.DateText(day.ToDateTime(TimeOnly.MinValue));
        if (day.Year != today.Year) text += $" de {day.Year}";
        // Only the first character is upper-cased; DateText must return a non-empty string.
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    public static string RangeLabel(DateOnly from, DateOnly to, DateOnly today)
    {
        // Assumes DateText contains " de "; the month is the piece after the first one.
        string Month(DateOnly d) => MessageTemplates.DateText(d.ToDateTime(TimeOnly.MinValue)).Split(" de ")[1];
        // A range that crosses years names both years. A range inside a year other than today's
        // names it once, at the end.
        var year = to.Year != today.Year || from.Year != to.Year ? $" de {to.Year}" : "";
        // A single day reuses DayLabel, so it can read "Hoy" or "Mañana".
        if (from == to) return DayLabel(from, today);
        if (from.Month == to.Month && from.Year == to.Year)
            return $"Del {from.Day} al {to.Day} de {Month(to)}{year}";
        var from_year = from.Year != to.Year ? $" de {from.Year}" : "";
        return $"Del {from.Day} de {Month(from)}{from_year} al {to.Day} de {Month(to)}{year}";
    }

    /// <summary>El próximo mensaje que tocaría: la cancelación si ya no se atiende, un
    /// reprogramar si no hubo aviso del horario vigente, el recordatorio si el turno se acerca
    /// o ya se confirmó, y la confirmación en cualquier otro caso.</summary>
    public static MessageKind SuggestedKind(Appointment a, DateTime now)
    {
        if (a.Status == AppointmentStatus.Cancelada)
            return MessageKind.Cancelacion;
        // Consent requests and cancellations don't count as having told the patient about the
        // current schedule. A moved appointment keeps asking for a reschedule notice until some
        // other message is logged for its revision.
        if (a.Revision > 0 && !a.Reminders.Any(r => r.Revision == a.Revision &&
                r.Kind is not (MessageKind.Cancelacion or MessageKind.Consentimiento)))
            return MessageKind.Reprogramacion;
        // This also covers today and past days, not only tomorrow.
        if (a.Start.Date <= now.Date.AddDays(1))
            return MessageKind.Recordatorio;
        if (a.Last(MessageKind.Confirmacion) is not null)
            return MessageKind.Recordatorio;
        return MessageKind.Confirmacion;
    }

    /// <summary>Registra un contacto: queda en el historial como mensaje y, si fue por otro
    /// canal, como hecho con la misma fecha.</summary>
    public static Appointment Log(Appointment a, MessageKind kind, MessageChannel channel,
                                  DateTime now)
        => a with
        {
            Reminders = [.. a.Reminders,
                new ReminderEntry(kind, channel, now)
                {
                    Revision = a.Revision,
                    DoneAt = channel == MessageChannel.Otro ? now : null
                }]
        };

    public static Appointment MarkDone(Appointment a, ReminderEntry entry, DateTime now)
    {
        var all = a.Reminders.ToList();
        // Matching uses record value equality on every field. With identical entries, only the
        // last one is marked. An entry that isn't found leaves the appointment unchanged.
        var i = all.LastIndexOf(entry);
        if (i < 0) return a;
        all[i] = entry with { DoneAt = now };
        return a with { Reminders = all };
    }

    /// <summary>Deja lista la autorización sin mandar nada. El código se fija ahora para que el
    /// texto difundido y el que después responda sean el mismo.</summary>
    public static Appointment EnsureConsent(Appointment a)
        => a.Consent is not null ? a : a with { Consent = ConsentRecord.New() };

    /// <summary>Se abrió el mensaje para pedirle que toque SÍ y se copió el texto de autorización.</summary>
    public static Appointment ConsentRequested(Appointment a, MessageChannel channel,
                                               string text, DateTime now)
        => Log(a with
        {
            Consent = EnsureConsent(a).Consent! with
            {
                // Log runs on the updated appointment, so the consent entry carries the current
                // revision. EnsureConsent keeps an existing code, so the code in the sent text
                // stays the one to match.
                RequestedAt = now,
                RequestChannel = channel,
                RequestSha256 = ConsentRecord.Sha256(text),
                TextVersion = "1.0"
            }
        }, MessageKind.Consentimiento, channel, now);

    public static Appointment ConsentReceived(Appointment a, ConsentMethod method,
                                              string reply, DateTime now)
    {
        // A code must exist before the reply can be parsed against it; New always sets one.
        var consent = EnsureConsent(a).Consent!;
        // Con el sí llegan también, si se los dejó, los dos permisos: aviso del día anterior y
        // síntesis después de cada consulta, todo en el mismo paso.
        var parsed = method == ConsentMethod.Manual ? ConsentReply.Parse(reply, consent.Code!) : null;
        var signed = a with
        {
            Consent = consent with
            {
                Status = ConsentStatus.Recibido,
                Method = method,
                ReceivedAt = now,
                Reply = string.IsNullOrWhiteSpace(reply) ? null : reply.Trim()
            }
        };
        // A parsed reply can only turn permissions on. A "no" or an absent answer passes null,
        // which keeps what was already stored.
        return parsed is null
            ? signed
            : SetOptIns(signed, parsed.Reminders ? true : null, parsed.Documents ? true : null, now);
    }

    /// <summary>Lo que dijo en la videollamada: la autorización y, con ella, los mismos permisos
    /// que se piden por mensaje —avisos e informes—. Vale lo mismo que el "sí" por mensaje.</summary>
    public static Appointment ConsentFromVideo(Appointment a,
                                               RaldaRix.Core.Telehealth.VideoConsentEvidence e,
                                               DateTime now)
    {
        var consent = EnsureConsent(a).Consent!;
        // With no prior written request, the request time falls back to the moment of the video
        // answer.
        var b = a with
        {
            Consent = consent with
            {
                Status = ConsentStatus.Recibido,
                Method = ConsentMethod.Videollamada,
                ReceivedAt = now,
                Reply = e.ReplyLine(),
                TextVersion = e.TextVersion,
                RequestSha256 = e.TextSha256,
                RequestedAt = consent.RequestedAt ?? now
            },
            // El DNI dicho en la videollamada. Lo que ya estaba cargado manda.
            Dni = string.IsNullOrWhiteSpace(a.Dni) ? e.DocumentNumber : a.Dni
        };
        // As with a message reply, the video answer can only switch permissions on, never off.
        return SetOptIns(b, e.Reminders ? true : null, e.Documents ? true : null, now);
    }

    /// <summary>Lo que estaba firmado queda sin efecto: como si el paciente nunca hubiera
    /// respondido. De nuevo, hace falta una firma nueva.</summary>
    public static Appointment ConsentWithdrawn(Appointment a)
        => a with { Consent = ConsentRecord.New() };

    /// <summary>La autorización más reciente de otro turno del mismo paciente, identificado por
    /// su documento. Solo cuando este no tiene la suya.</summary>
    public static Appointment? PriorConsent(IEnumerable<Appointment> all, Appointment a)
    {
        var doc = a.Dni?.Trim();
        // Documents are compared trimmed and case-insensitively. Without a document, or when this
        // appointment already has consent, nothing is offered.
        if (string.IsNullOrEmpty(doc) || a.HasConsent) return null;
        return all.Where(x => x.Id != a.Id && x.HasConsent
                              && string.Equals(x.Dni?.Trim(), doc, StringComparison.OrdinalIgnoreCase))
                  .OrderByDescending(x => x.Consent!.ReceivedAt).FirstOrDefault();
    }

    /// <summary>Copia la autorización que firmó en otra consulta.</summary>
    public static Appointment ReuseConsent(Appointment a, Appointment from)
        => a with { Consent = from.Consent };

    /// <summary>Los dos permisos que se le piden después de aceptar: avisos y documentos.
    /// null en uno de los dos no cambia nada.</summary>
    public static Appointment SetOptIns(Appointment a, bool? reminders, bool? documents, DateTime now)
    {
        // An opt-in timestamp moves only on a change from off to on. Setting true again keeps the
        // first time, false clears it, and null leaves both value and time as they were. Example:
        // opted in at t0, then true at t1, keeps t0.
        return a with
        {
            RemindersOptIn = reminders ?? a.RemindersOptIn,
            RemindersOptInAt = reminders is null ? a.RemindersOptInAt
                             : reminders == true ? (a.RemindersOptIn ? a.RemindersOptInAt : now) : null,
            DocumentsOptIn = documents ?? a.DocumentsOptIn,
            DocumentsOptInAt = documents is null ? a.DocumentsOptInAt
                             : documents == true ? (a.DocumentsOptIn ? a.DocumentsOptInAt : now) : null
        };
    }

    /// <summary>Un reprogramado no arranca desde cero: la revisión nueva es la que obliga a
    /// avisar otra vez, y lo ya hecho queda como historial.</summary>
    public static Appointment Reschedule(Appointment a, DateTime start, int minutes)
    {
        // Same start: at most the duration changes, and the revision stays put, so existing
        // notices remain valid. A new start bumps the revision, so earlier reminders stop counting
        // for Reminded and SuggestedKind.
        if (a.Start == start)
            return a.DurationMinutes == minutes ? a : a with { DurationMinutes = minutes };
        return a with
        {
            Start = start,
            DurationMinutes = minutes,
            Revision = a.Revision + 1,
            Status = a.Status == AppointmentStatus.Atendida ? a.Status : AppointmentStatus.Programada
        };
    }
}

/// <summary>Un mensaje dicho por un canal, y si ya se hizo: el aviso del día anterior al turno y el
/// del horario nuevo cuando se reprograma. La revisión amarra cada aviso al horario del que se habló.</summary>
public sealed record ReminderEntry(MessageKind Kind, MessageChannel Channel, DateTime At)
{
    /// <summary>Cuándo se habló con la persona. null: no se habló (solo se mandó).</summary>
    public DateTime? DoneAt { get; init; }

    /// <summary>El horario del turno cuando se mandó el aviso.</summary>
    public int Revision { get; init; }
}

/// <summary>Autorización para avisos y sobre el uso de la información del paciente.
/// Código de 6 dígitos para contrastar la respuesta; versión del texto y su hash para saber,
/// años más tarde, exactamente qué pidieron.</summary>
public sealed record ConsentRecord
{
    /// <summary>Código de 6 dígitos que identifica el mensaje; quien responde lo devuelve.</summary>
    public required string Code { get; init; }

    public ConsentStatus Status { get; init; } = ConsentStatus.Pendiente;

    /// <summary>Versión del texto. Cambia solo cuando cambia el alcance de los permisos;
    /// cambiar esto obliga a pedir de nuevo.</summary>
    public string TextVersion { get; init; } = "1.0";

    public DateTime? RequestedAt { get; init; }
    public MessageChannel? RequestChannel { get; init; }

    /// <summary>Huella de lo que se difundió: se puede demostrar después qué texto exacto firmó.</summary>
    public string? RequestSha256 { get; init; }
    public ConsentMethod? Method { get; init; }
    public DateTime? ReceivedAt { get; init; }

    /// <summary>Lo que llegó: el "sí" exacto que se tocó, o el código leído del mensaje.</summary>
    public string? Reply { get; init; }

    /// <summary>
    /// Every call draws a fresh code, so a withdrawn consent is asked for again under a new code.
    /// </summary>
    public static ConsentRecord New() => new() { Code = NewCode() };

    /// <summary>
    /// The upper bound is exclusive, so values run 0 to 999999, zero-padded; 42 becomes "000042".
    /// </summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>
    /// Lowercase hex over the UTF-8 bytes. Any change to the text, even whitespace, gives a
    /// different hash.
    /// </summary>
    public static string Sha256(string text)
        => Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
}
