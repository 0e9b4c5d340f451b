namespace RaldaRix.Core.Agenda;

/// <summary>
/// The identification a telemedicine appointment carries on a partner installation: the
/// pair of identifiers of who the procedure is held for and who attends, together with the display
/// data that let it be read and worked back without consulting anything else.
/// <para>
/// The identifiers are what <see cref="RaldaRix.Core.Clinica.TelemedicineClient"/> sends and what
/// the partner's WS08 downloads the procedure by. The names are kept
/// because the WebService does not serve them back: the appointment is the only place they live.
/// </para>
/// </summary>
/// <param name="PatientId">Installation-specific subject identifier — the internal identifier of the endpoint that registered it, or a national identity reference that endpoint has consented to expose.</param>
/// <param name="UserId">Installation-specific identifier of the user who attends the procedure.</param>
/// <param name="Professional">Display name of the professional.</param>
/// <param name="Registration">Registration of the professional, if any.</param>
/// <param name="Office">Office, if any.</param>
public sealed record AppointmentClinic(
    string PatientId,
    string UserId,
    string Professional,
    string? Registration = null,
    string? Office = null);
