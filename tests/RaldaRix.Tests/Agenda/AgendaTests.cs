/*
 * These tests check the agenda rules against one fixed clock, so every comparison of due date and
 * time always comes out the same. Each test builds appointments with At and chains pure calls. Log
 * records a sent message and Reschedule returns a moved copy. SuggestedKind, PendingReminders and
 * the calendar and message builders then read the result, so the order of those calls is part of
 * what is checked.
 */
using RaldaRix.Core.Agenda;

namespace RaldaRix.Tests.Agenda;

public class AgendaTests
{
    /// <summary>
    /// This is the reference instant at 9:00 that every test measures from. The expected overlap
    /// and reminder sets below are worked out from it, so changing it changes which appointments
    /// count as past, later today or tomorrow.
    /// </summary>
    private static readonly DateTime Now = new(2026, 5, 18, 9, 0, 0);

    /// <summary>
    /// Builds an open appointment with a fresh id, 30 minutes long and in status Programada by
    /// default. Tests pass only the value under test, and use with-expressions afterwards for Id,
    /// Revision or Mode.
    /// </summary>
    private static Appointment At(DateTime start, int minutes = 30, AppointmentStatus status = AppointmentStatus.Programada) => new()
    {
        Id = Appointment.NewId(), PatientName = "ROSA MARÍA QUISPE", Start = start, DurationMinutes = minutes, Status = status,
        Place = "Jr. Ejemplo 123",
    };

    [Fact]
    public void Overlaps_finds_only_open_appointments_that_share_time()
    {
        var a = At(Now.AddHours(1));                                     // 10:00-10:30
        var touching = At(Now.AddHours(1).AddMinutes(30));               // 10:30-11:00
        var cancelled = At(Now.AddHours(1), status: AppointmentStatus.Cancelada);
        var candidate = At(Now.AddHours(1).AddMinutes(15));              // 10:15-10:45

        // The expected result is a and touching, in list order. Both intersect the candidate's
        // 10:15-10:45 by 15 minutes. The cancelled one is skipped because of its status, and the
        // candidate is never reported against itself, which the next assert confirms with a single
        // item.
        var found = AgendaLogic.Overlaps([a, touching, cancelled, candidate], candidate);

        Assert.Equal([a.Id, touching.Id], found.Select(x => x.Id));
        Assert.Empty(AgendaLogic.Overlaps([a], a));
    }

    [Fact]
    public void Reschedule_moves_the_revision_so_a_new_notice_is_due()
    {
        var a = At(Now.AddDays(3), status: AppointmentStatus.Confirmada);
        a = AgendaLogic.Log(a, MessageKind.Confirmacion, MessageChannel.WhatsApp, Now);
        Assert.Equal(MessageKind.Recordatorio, AgendaLogic.SuggestedKind(a, Now));

        // Moving the start by a day raises Revision from 0 to 1 and puts the status back to
        // Programada. The logged confirmation then belongs to the old revision, so SuggestedKind
        // asks for a rescheduling notice.
        var moved = AgendaLogic.Reschedule(a, a.Start.AddDays(1), 45);

        Assert.Equal(1, moved.Revision);
        Assert.Equal(AppointmentStatus.Programada, moved.Status);
        Assert.Equal(MessageKind.Reprogramacion, AgendaLogic.SuggestedKind(moved, Now));
        // Solo cambia la duración: mismo horario, misma revisión.
        Assert.Equal(0, AgendaLogic.Reschedule(a, a.Start, 60).Revision);
    }

    [Fact]
    public void Reminders_are_due_for_tomorrow_and_the_rest_of_today_until_sent_for_the_current_time()
    {
        var later = At(Now.AddHours(3));
        var earlier = At(Now.AddHours(-1));
        var tomorrow = At(Now.AddDays(1));
        var inTwoDays = At(Now.AddDays(2));

        // Two are due: 12:00 today and tomorrow. The one an hour ago has passed, and the one two
        // days out is not due yet.
        var due = AgendaLogic.PendingReminders([later, earlier, tomorrow, inTwoDays], Now);
        Assert.Equal([later.Id, tomorrow.Id], due.Select(x => x.Id));

        // Logging a reminder at Now marks it as sent for the appointment's current revision, which
        // takes it off the pending list.
        var reminded = AgendaLogic.Log(tomorrow, MessageKind.Recordatorio, MessageChannel.WhatsApp, Now);
        Assert.DoesNotContain(AgendaLogic.PendingReminders([reminded], Now), x => x.Id == tomorrow.Id);
        // Un aviso de un horario anterior no cuenta.
        var moved = AgendaLogic.Reschedule(reminded, reminded.Start.AddHours(2), 30);
        Assert.Single(AgendaLogic.PendingReminders([moved], Now));
    }

    [Fact]
    public void Calendar_file_has_the_event_in_utc_and_folded_lines()
    {
        // Fixing Id and Revision makes the UID and SEQUENCE lines exact; Revision 2 shows as
        // SEQUENCE:2.
        var a = At(new DateTime(2026, 5, 19, 10, 30, 0)) with { Id = "abc123", Revision = 2 };
        var ics = CalendarFile.Build(CalendarFile.For(a, "Dra. Ana Torres, con un nombre muy largo para que la línea se pliegue"),
                                     new DateTime(2026, 5, 18, 14, 0, 0, DateTimeKind.Utc));

        Assert.StartsWith("BEGIN:VCALENDAR\r\n", ics);
        Assert.Contains("UID:abc123@" + CalendarFile.UidDomain, ics);
        Assert.Contains("DTSTART:20260519T153000Z", ics);   // 10:30 en Lima = 15:30 UTC
        // The end is the start plus the default 30 minutes: 15:30Z becomes 16:00Z.
        Assert.Contains("DTEND:20260519T160000Z", ics);
        Assert.Contains("SEQUENCE:2", ics);
        Assert.Contains("LOCATION:Jr. Ejemplo 123", ics);
        // The limit is 75 bytes in UTF-8, so an accented letter counts as two. The long name is
        // there so that SUMMARY has to fold.
        Assert.All(ics.Split("\r\n"), l => Assert.True(System.Text.Encoding.UTF8.GetByteCount(l) <= 75));
        // Removing each CRLF followed by a space undoes the folding, so the whole SUMMARY can be
        // matched; the comma in the name appears escaped as \,.
        var unfolded = ics.Replace("\r\n ", "");
        Assert.Contains("SUMMARY:Cita con Dra. Ana Torres\\, con un nombre muy largo para que la línea se pliegue", unfolded);
        Assert.Equal("cita-2026-05-19-1030.ics", CalendarFile.FileName(a.Start));
    }

    [Fact]
    public void Consent_reply_with_the_code_signs_and_sets_the_opt_ins()
    {
        // EnsureConsent gives a teleconsultation a consent request with a code, and NeedsConsent
        // stays true until a reply is recorded.
        var a = AgendaLogic.EnsureConsent(At(Now.AddDays(1)) with { Mode = AppointmentMode.Teleconsulta });
        var code = a.Consent!.Code;
        Assert.True(a.NeedsConsent);

        // The reply has the code and the digit 4 but no 3, so only reminders are opted in, stamped
        // with Now.
        var signed = AgendaLogic.ConsentReceived(a, ConsentMethod.Manual, $"Sí, acepto {code} 4", Now);

        Assert.True(signed.HasConsent);
        Assert.True(signed.RemindersOptIn);
        Assert.Equal(Now, signed.RemindersOptInAt);
        Assert.False(signed.DocumentsOptIn);
    }

    [Fact]
    public void Consent_reply_is_read_only_with_this_request_code()
    {
        // A reply counts only with ACEPTO in any case plus this request's code, and the digits
        // that follow set the opt-ins. A wrong code, a missing ACEPTO or a refusal give null
        // rather than a reply.
        Assert.Equal(new ConsentReply(true, true), ConsentReply.Parse("ACEPTO 123456 3 4", "123456"));
        Assert.Equal(new ConsentReply(false, false), ConsentReply.Parse("acepto 123456", "123456"));
        Assert.Null(ConsentReply.Parse("ACEPTO 654321 3 4", "123456"));
        Assert.Null(ConsentReply.Parse("123456 3 4", "123456"));
        Assert.Null(ConsentReply.Parse("No, no acepto 123456", "123456"));
    }

    [Fact]
    public void Message_leaves_out_lines_without_their_data_and_keeps_the_opt_out()
    {
        var a = At(new DateTime(2026, 5, 19, 16, 0, 0));
        var v = MessageValues.For(a, "Dr. Luis Rojas");

        // The appointment has no link, so the whole {enlace} line is dropped. The patient is named
        // by first name in title case, and OptOutLine is still added at the end.
        var text = MessageTemplates.Render(MessageKind.Recordatorio, "Hola {paciente}, {fecha} a las {hora} con {medico}.\nEnlace: {enlace}", v);

        Assert.Equal("Hola Rosa, martes 19 de mayo a las 4:00 p. m. con Dr. Luis Rojas.\n" + MessageTemplates.OptOutLine, text);
        // Unknown lists placeholders it does not recognise, such as a misspelling. SensitiveWords
        // lists clinical words that should not go in a notice.
        Assert.Equal(["{fehca}"], MessageTemplates.Unknown("{paciente} {fehca}"));
        Assert.Equal(["diagnóstico"], MessageTemplates.SensitiveWords("Traiga su diagnóstico."));
    }

    [Fact]
    public void Consent_request_always_uses_the_fixed_text_with_the_code()
    {
        var a = AgendaLogic.EnsureConsent(At(Now.AddDays(1)) with { Mode = AppointmentMode.Teleconsulta });
        // For Consentimiento the given template is ignored and the fixed text is used, with the
        // code and the doctor's registration.
        var text = MessageTemplates.Render(MessageKind.Consentimiento, "otro texto", MessageValues.For(a, "Dr. Luis Rojas", "CMP 12345"));

        Assert.Contains("ACEPTO " + a.Consent!.Code, text);
        Assert.Contains("Responsable: Dr. Luis Rojas, CMP 12345", text);
        Assert.DoesNotContain("Costo:", text);   // sin precio, esa línea no va
        Assert.EndsWith("(Texto versión 1.0)", text);
    }
}
