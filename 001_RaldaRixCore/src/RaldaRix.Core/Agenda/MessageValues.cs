/*
 * Holds the values a patient message needs, built from an Appointment by For: the first name only,
 * the place only for in-person visits, the link only when the appointment uses one, the price only
 * for teleconsults, and the consent code when consent exists.
 */
namespace RaldaRix.Core.Agenda;

public sealed record MessageValues(
    string Patient,
    DateTime Start,
    string Doctor,
    string? Place,
    string? Link,
    bool WhatsAppCall = false,
    bool Teleconsult = false,
    string? Price = null,
    string? Cmp = null,
    string? Office = null,
    string? Code = null)
{
    public static MessageValues For(Appointment a, string doctorName, string? cmp = null, string? office = null, string? price = null) =>
        new(
            MessageTemplates.FirstName(a.PatientName),
            a.Start,
            MessageTemplates.DoctorText(doctorName),
            a.IsTeleconsult ? null : a.Place,
            a.UsesLink ? a.VideoLink : null,
            a.IsWhatsAppCall,
            a.IsTeleconsult,
            a.IsTeleconsult ? price : null,
            cmp,
            office,
            a.Consent?.Code);
}
