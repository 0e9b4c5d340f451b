/*
 * Builds a one-event iCalendar file for an appointment. For turns an Appointment into a
 * CalendarInvite with a Spanish summary, location and notes. Build then writes the VCALENDAR and
 * VEVENT lines and converts the local start and end to UTC through AgendaTime. It escapes text
 * values and folds each line to at most 75 UTF-8 octets, ending every line with CRLF. Bytes
 * encodes that text as UTF-8.
 */
using System.Globalization;
using System.Text;

namespace RaldaRix.Core.Agenda;

public sealed record CalendarInvite(
    string Uid,
    DateTime Start,
    int Minutes,
    string Summary,
    string Location,
    string? Url,
    string Description,
    int Sequence = 0);

public static class CalendarFile
{
    public const string ProductId = "-//NORREVIK//RaldaRix//ES";
    public const string UidDomain = "raldarix.norrevik.example";
    public const string ContentType = "text/calendar";

    /// <summary>
    /// Location depends on the mode: a WhatsApp teleconsult gets a fixed label, any other
    /// teleconsult gets its link or a generic label, and an in-person visit gets Place. Sequence is
    /// taken from the appointment's Revision.
    /// </summary>
    public static CalendarInvite For(Appointment a, string doctorName)
    {
        var doctor = MessageTemplates.DoctorText(doctorName);
        var link = a.UsesLink ? a.VideoLink : null;

        var notes = new StringBuilder();
        if (link is not null) notes.Append("Enlace de la videollamada: ").Append(link).Append('\n');
        if (a.IsWhatsAppCall)
            notes.Append("Le llamaremos por videollamada de WhatsApp a la hora de la cita.\n");
        notes.Append("Si no puede asistir, avise respondiendo el mensaje de su médico.");

        return new CalendarInvite(
            Uid: a.Id,
            Start: a.Start,
            Minutes: a.DurationMinutes,
            Summary: "Cita con " + doctor,
            Location: a.IsTeleconsult
                ? a.IsWhatsAppCall ? "Videollamada por WhatsApp" : link ?? "Videollamada"
                : a.Place,
            Url: link,
            Description: notes.ToString(),
            Sequence: a.Revision);
    }

    public static string FileName(DateTime start) => $"cita-{start:yyyy-MM-dd-HHmm}.ics";

    public static byte[] Bytes(CalendarInvite e, DateTime stampUtc) => Encoding.UTF8.GetBytes(Build(e, stampUtc));

    public static string Build(CalendarInvite e, DateTime stampUtc)
    {
        var lines = new List<string>
        {
            "BEGIN:VCALENDAR",
            "VERSION:2.0",
            $"PRODID:{ProductId}",
            "CALSCALE:GREGORIAN",
            "METHOD:PUBLISH",
            "BEGIN:VEVENT",
            $"UID:{Text(e.Uid)}@{UidDomain}",
            $"DTSTAMP:{Utc(stampUtc)}",
            $"DTSTART:{Utc(AgendaTime.ToUtc(e.Start))}",
            $"DTEND:{Utc(AgendaTime.ToUtc(e.Start.AddMinutes(e.Minutes)))}",
            $"SEQUENCE:{e.Sequence.ToString(CultureInfo.InvariantCulture)}",
            "STATUS:CONFIRMED",
            $"SUMMARY:{Text(e.Summary)}",
        };
        if (!string.IsNullOrWhiteSpace(e.Location)) lines.Add($"LOCATION:{Text(e.Location)}");
        // URL is written only when it parses as an absolute URI, and it does not pass through
        // Text, so it is not escaped.
        if (!string.IsNullOrWhiteSpace(e.Url) && Uri.TryCreate(e.Url, UriKind.Absolute, out _))
            lines.Add($"URL:{e.Url.Trim()}");
        if (!string.IsNullOrWhiteSpace(e.Description)) lines.Add($"DESCRIPTION:{Text(e.Description)}");

        // The alarm fires one hour before DTSTART and shows the summary again.
        lines.AddRange(new[]
        {
            "BEGIN:VALARM",
            "ACTION:DISPLAY",
            $"DESCRIPTION:{Text(e.Summary)}",
            "TRIGGER:-PT1H",
            "END:VALARM",
        });
        lines.AddRange(new[] { "END:VEVENT", "END:VCALENDAR" });

        var sb = new StringBuilder();
        foreach (var line in lines) Fold(sb, line);
        return sb.ToString();
    }

    static string Utc(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslash is escaped first so the backslashes added for ; and , are not doubled; CRLF and
    /// lone CR become LF, and each LF becomes a literal \n.
    /// </summary>
    internal static string Text(string s) => s.Trim()
        .Replace("\\", "\\\\")
        .Replace(";", "\\;")
        .Replace(",", "\\,")
        .Replace("\r\n", "\n")
        .Replace('\r', '\n')
        .Replace("\n", "\\n");

    const int MaxOctets = 75;

    static void Fold(StringBuilder sb, string line)
    {
        var octets = 0;
        for (var i = 0; i < line.Length; i++)
        {
            // A surrogate pair is kept together so a fold never splits one character; its cost is
            // that pair's UTF-8 byte count.
            var len = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
            var cost = Encoding.UTF8.GetByteCount(line.AsSpan(i, len));
            // A fold inserts CRLF plus one space, and that space counts as the first octet of the
            // continuation line.
            if (octets + cost > MaxOctets)
            {
                sb.Append("\r\n ");
                octets = 1;
            }
            sb.Append(line, i, len);
            octets += cost;
            // Skips the low surrogate that was already appended.
            i += len - 1;
        }
        sb.Append("\r\n");
    }
}
