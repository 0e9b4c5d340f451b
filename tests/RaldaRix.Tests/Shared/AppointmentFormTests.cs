/*
 * Fills an appointment form for a teleconsult and checks the validation messages for a bad e-mail
 * and a bare video link. It then saves the appointment and reads it back to see the phone and the
 * link normalized.
 */
using RaldaRix.Core.Agenda;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class AppointmentFormTests
{
    [Fact]
    public void A_teleconsult_is_saved_with_the_phone_in_51_form_and_the_link_completed()
    {
        var form = AppointmentForm.New(new DateOnly(2026, 12, 14), new TimeOnly(10, 0), "Consultorio 3");
        form.Patient = "Rosa Quispe";
        form.Phone = "987 654 321";
        form.Email = "rosa@gmail";
        form.Mode = AppointmentMode.Teleconsulta;
        form.VideoLink = "meet";
        Assert.Equal(["Revise el correo (ejemplo: nombre@gmail.com).", "Pegue el enlace completo de la videollamada (empieza con https://)."], form.Errors());

        form.Email = "";
        form.VideoLink = "meet.google.com/abc-defg-hij";
        Assert.True(form.IsValid);
        var saved = form.ToAppointment(null, new DateTime(2026, 12, 10, 9, 0, 0));

        Assert.Equal(("+51987654321", "https://meet.google.com/abc-defg-hij", null), (saved.Phone, saved.VideoLink, saved.Email));
        Assert.Equal("+51 987 654 321", AppointmentForm.From(saved).Phone);
    }
}
