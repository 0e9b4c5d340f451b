/*
 * These tests check how contact data is normalised before notices are sent. Phones are stored in
 * +country form, e-mail is checked for shape, and video links get https. Reminder links carry the
 * text percent-encoded. Each case pairs typed input with the exact string stored or built, so the
 * expected values are the format rules.
 */
using RaldaRix.Core.Agenda;

namespace RaldaRix.Tests.Agenda;

/// <summary>El celular, el correo y los enlaces con los que se avisa al paciente.</summary>
public sealed class ContactTests
{
    [Fact]
    public void Peruvian_mobiles_are_stored_with_51_and_shown_in_groups_of_three()
    {
        // Every spelling of the same mobile ends as +51987654321 with no error, whether it has
        // spaces, dashes, parentheses, dots or a 51 or 0051 prefix. A foreign number keeps its own
        // prefix, and blank input gives neither number nor error, so the field is optional.
        foreach (var typed in new[] { "987 654 321", "+51 987-654-321", "51987654321", "0051 (987) 654.321" })
            Assert.Equal(new PhoneCheck("+51987654321", null), PhoneNumbers.Normalize(typed));
        Assert.Equal(new PhoneCheck("+34612345678", null), PhoneNumbers.Normalize("+34 612 345 678"));
        Assert.Equal(new PhoneCheck(null, null), PhoneNumbers.Normalize("  "));
        // Wrong lengths, these prefixes and a letter among the digits each give an Error rather
        // than a number.
        foreach (var wrong in new[] { "87 654 321", "01 234 5678", "+51 1 234 5678", "98765432a" })
            Assert.NotNull(PhoneNumbers.Normalize(wrong).Error);

        // Only +51 numbers are grouped in threes. Others are shown as stored, and null shows as
        // empty.
        Assert.Equal("+51 987 654 321", PhoneNumbers.Display("+51987654321"));
        Assert.Equal("+34612345678", PhoneNumbers.Display("+34612345678"));
        Assert.Equal("", PhoneNumbers.Display(null));
    }

    [Fact]
    public void Email_needs_one_at_and_a_domain_with_a_dot_but_may_be_left_empty()
    {
        // Blank is accepted and surrounding spaces are tolerated. A missing dot in the domain, a
        // doubled @ or dot, or a space is refused.
        Assert.All(new[] { "", "rosa.quispe@gmail.com", " medico@clinica.com.pe " }, e => Assert.True(EmailAddresses.IsValid(e)));
        Assert.All(new[] { "rosa", "rosa@gmail", "rosa@@gmail.com", "rosa quispe@gmail.com", "rosa@gmail..com" }, e => Assert.False(EmailAddresses.IsValid(e)));
    }

    [Fact]
    public void Video_links_get_https_and_name_their_platform()
    {
        Assert.Equal("https://meet.google.com/abc-defg-hij", VideoLinks.Normalize(" meet.google.com/abc-defg-hij "));
        Assert.Equal("https://us02web.zoom.us/j/123?pwd=x", VideoLinks.Normalize("https://us02web.zoom.us/j/123?pwd=x"));
        // Null is returned for empty or free text, a localhost host and a non-http scheme.
        Assert.All(new[] { "", "reunión mañana", "https://localhost/sala", "ftp://meet.google.com/x" }, l => Assert.Null(VideoLinks.Normalize(l)));

        Assert.Equal("Google Meet", VideoLinks.Platform("meet.google.com/abc-defg-hij"));
        Assert.Equal("Zoom", VideoLinks.Platform("https://us02web.zoom.us/j/123"));
        Assert.Equal("Microsoft Teams", VideoLinks.Platform("https://teams.microsoft.com/l/meetup-join/1"));
        Assert.Equal("Jitsi Meet", VideoLinks.Platform("https://meet.jit.si/ConsultaRosa"));
        // An unknown service is named by its host, with www dropped.
        Assert.Equal("whereby.com", VideoLinks.Platform("https://www.whereby.com/dra-rojas"));
    }

    [Fact]
    public void Reminder_links_carry_the_encoded_text_only_while_it_fits()
    {
        const string text = "Hola Rosa: su cita es mañana a las 9:00 & 30 min.\nResponda SÍ";
        // The + is dropped from the number. Spaces, the colon, & and the newline are encoded, and
        // accented letters become their UTF-8 bytes, ñ as %C3%B1.
        Assert.Equal("https://wa.me/51987654321?text=Hola%20Rosa%3A%20su%20cita%20es%20ma%C3%B1ana%20a%20las%209%3A00%20%26%2030%20min.%0AResponda%20S%C3%8D",
            ReminderLinks.WhatsAppWithText("+51987654321", text, desktop: false));
        Assert.StartsWith("whatsapp://send?phone=51987654321&text=Hola%20Rosa", ReminderLinks.WhatsAppWithText("+51987654321", text, desktop: true));
        Assert.Equal("https://wa.me/51987654321", ReminderLinks.WhatsAppChat("+51987654321", desktop: false));
        Assert.Equal("https://wa.me/?text=Hola", ReminderLinks.WhatsAppPickChat("Hola", desktop: false));

        var mail = ReminderLinks.Mailto("rosa@gmail.com", "Cita médica", "Línea 1\nLínea 2");
        // The newline in the body becomes CRLF, %0D%0A.
        Assert.Equal("mailto:rosa@gmail.com?subject=Cita%20m%C3%A9dica&body=L%C3%ADnea%201%0D%0AL%C3%ADnea%202", mail);
        Assert.True(ReminderLinks.MailtoFits("rosa@gmail.com", "Cita", text));

        // A text of MaxLength characters no longer fits once it is in the link, so the text link
        // is null and MailtoFits is false.
        var long_ = new string('a', ReminderLinks.MaxLength);
        Assert.Null(ReminderLinks.WhatsAppWithText("+51987654321", long_, desktop: false));
        Assert.False(ReminderLinks.MailtoFits("rosa@gmail.com", "Cita", long_));
    }
}
