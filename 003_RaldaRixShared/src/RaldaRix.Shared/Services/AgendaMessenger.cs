using RaldaRix.Core.Agenda;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Los mensajes al paciente que la aplicación prepara y el doctor envía:
/// recordatorios, vínculo de la videollamada y documentos.
/// Todo va desde el equipo del doctor, sin servidor propio. La lógica de
/// cada paso está en AgendaLogic; esto abre la app que toque y luego guarda
/// lo ya decidido.
/// </summary>
public sealed class AgendaMessenger(IAgendaStore store, ProfileStore profiles,
    IPlatformHost host, TimeProvider clock)
{
    public DateTime Now => AgendaTime.Now(clock);

    /// <summary>Así figura el doctor en los mensajes al paciente.</summary>
    public string DoctorName => profiles.Current.DoctorName;

    /// <summary>El establecimiento y la dirección del perfil activo: el lugar
    /// por defecto de las citas nuevas.</summary>
    public string DefaultPlace()
    {
        Profile p = profiles.Current;
        // Blank parts are skipped and the rest trimmed, e.g. " Clínica Sol " and "Av. Lima 120"
        // give "Clínica Sol, Av. Lima 120". Both blank gives an empty string.
        return string.Join(", ", new[] { p.EstablishmentName, p.Address }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
    }

    /// <summary>Desde el celular se habla de aplicaciones de WhatsApp y de
    /// correo; desde el escritorio, de WhatsApp Web y el correo del equipo
    /// (ReminderLinks decide cuál abre cada uno).</summary>
    public bool IsAndroid => host.PlatformName.Equals("Android", StringComparison.OrdinalIgnoreCase);

    public string TeleconsultPrice => store.TeleconsultPrice;

    /// <summary>
    /// A clinic appointment signs with the clinic's professional, registration and office.
    /// Otherwise the profile is used: college acronym plus the trimmed Cmp, and the default place.
    /// Each of these becomes null rather than an empty string when blank.
    /// </summary>
    private MessageValues Values(Appointment a) => a.Clinic is { } c
        ? MessageValues.For(a, c.Professional, c.Registration, c.Office, store.TeleconsultPrice)
        : MessageValues.For(a, DoctorName,
            profiles.Current.Cmp is { Length: > 0 } cmp ? profiles.Current.CollegeAcronym + " " + cmp.Trim() : null,
            DefaultPlace() is { Length: > 0 } place ? place : null,
            store.TeleconsultPrice);

    public string Text(Appointment a, MessageKind kind)
        => MessageTemplates.Render(kind, store.Template(kind), Values(a));

    public string Subject(Appointment a, MessageKind kind)
        => MessageTemplates.Subject(kind, Values(a));

    /// <summary>El pedido de autorización siempre se puede mandar; los demás
    /// solo si el paciente pidió ese servicio.</summary>
    public static bool Allowed(Appointment a, MessageKind kind)
        => kind == MessageKind.Consentimiento || a.RemindersOptIn;

    /// <summary>La cita como quedó guardada: los datos que se muestran en la
    /// ficha están arriba del messenger y pueden ser de hace una pantalla.</summary>
    private Appointment Fresh(Appointment a) => store.Find(a.Id) ?? a;

    /// <summary>Abre WhatsApp con el texto ya escrito. El mensaje se prepara,
    /// el doctor lo revisa y lo envía. El texto va en el enlace: si es muy
    /// largo no cabe, y entonces se cae a la conversación sola.</summary>
    public async Task<OpenResult> WhatsAppAsync(Appointment a, MessageKind kind)
    {
        // Re-read the stored appointment so the opt-in and contact checks use what was saved, not
        // the card's copy. If the store no longer finds it, the passed one is used as is.
        a = Fresh(a);
        // The opt-in is checked before the phone, so a patient without opt-in reports NoOptIn even
        // when no number is stored.
        if (!Allowed(a, kind)) return OpenResult.NoOptIn;
        string? phone = a.Phone;
        if (phone is not { Length: > 0 }) return OpenResult.NoContact;
        // El pedido de autorización se abre antes de escribir el mensaje que lo lleva.
        if (kind == MessageKind.Consentimiento) a = EnsureConsent(a);
        string text = Text(a, kind);
        bool desktop = await DesktopWhatsAppAsync();
        string? withText = ReminderLinks.WhatsAppWithText(phone, text, desktop);
        // Si el texto no cabe en el enlace, se abre la conversación sola.
        if (!await host.OpenUriAsync(withText ?? ReminderLinks.WhatsAppChat(phone, desktop)))
            return OpenResult.Failed;
        // Only reached after the link opened, so a failed open leaves no entry. Logged re-reads
        // the store, so a consent request saved by EnsureConsent just above is included.
        Logged(a, kind, MessageChannel.WhatsApp, text);
        return withText is null ? OpenResult.OpenedPasteText : OpenResult.Opened;
    }

    /// <summary>Lo mismo por correo. Si el texto cabe en el enlace se manda con
    /// su asunto; si no cabe, el cuerpo pide pegar el texto.</summary>
    public async Task<OpenResult> EmailAsync(Appointment a, MessageKind kind)
    {
        a = Fresh(a);
        if (!Allowed(a, kind)) return OpenResult.NoOptIn;
        string? email = a.Email;
        // An address that fails EmailAddresses.IsValid counts as no contact, the same as an empty
        // one.
        if (email is not { Length: > 0 } || !EmailAddresses.IsValid(email)) return OpenResult.NoContact;
        if (kind == MessageKind.Consentimiento) a = EnsureConsent(a);
        string text = Text(a, kind);
        // The fit check covers address, subject and body together. When it fails, the body is a
        // paste placeholder, yet the full text is what gets logged.
        bool fits = ReminderLinks.MailtoFits(email, Subject(a, kind), text);
        if (!await host.OpenUriAsync(ReminderLinks.Mailto(email, Subject(a, kind),
                fits ? text : "(Pegue aquí el texto copiado)")))
            return OpenResult.Failed;
        Logged(a, kind, MessageChannel.Email, text);
        return fits ? OpenResult.Opened : OpenResult.OpenedPasteText;
    }

    /// <summary>Abre un chat de WhatsApp, con ese texto si lo hay, sin guardar
    /// huella.</summary>
    public async Task<bool> OpenWhatsAppAsync(string e164, string? text)
    {
        bool desktop = await DesktopWhatsAppAsync();
        // With no text no text link is built, so only the bare chat opens.
        string? withText = text is null ? null : ReminderLinks.WhatsAppWithText(e164, text, desktop);
        return await host.OpenUriAsync(withText ?? ReminderLinks.WhatsAppChat(e164, desktop));
    }

    /// <summary>Abre el link de la videollamada para mandárselo, con el mensaje
    /// ya escrito. Sin número, el doctor elige el chat.</summary>
    public async Task<bool> ShareRoomLinkAsync(string? e164, string patientName, string? doctorName, string link)
    {
        string text = MessageTemplates.RoomLink(patientName, doctorName ?? DoctorName, link);
        bool desktop = await DesktopWhatsAppAsync();
        // With a number, a text too long for the link falls back to the bare chat. Without a
        // number, the text goes in a pick-chat link and the doctor chooses the recipient.
        string url = e164 is { Length: > 0 }
            ? ReminderLinks.WhatsAppWithText(e164, text, desktop) ?? ReminderLinks.WhatsAppChat(e164, desktop)
            : ReminderLinks.WhatsAppPickChat(text, desktop);
        return await host.OpenUriAsync(url);
    }

    /// <summary>Abre la conversación para mandarle el último documento emitido. No
    /// se guarda huella.</summary>
    public async Task<OpenResult> DocumentChatAsync(Appointment a, bool prescription)
    {
        a = Fresh(a);
        // Documents depend on DocumentsOptIn, not RemindersOptIn.
        if (!a.DocumentsOptIn) return OpenResult.NoOptIn;
        if (a.Phone is not { Length: > 0 } phone) return OpenResult.NoContact;
        return await OpenWhatsAppAsync(phone, MessageTemplates.DocumentSent(prescription, a.PatientName))
            ? OpenResult.Opened : OpenResult.Failed;
    }

    /// <summary>Abre la videollamada: por WhatsApp abre el chat (la llamada
    /// de verdad la empieza el doctor); por enlace abre el enlace.</summary>
    public async Task<bool> OpenVideoCallAsync(Appointment a)
    {
        a = Fresh(a);
        if (a.IsWhatsAppCall)
            return a.Phone is { Length: > 0 } p
                   && await OpenWhatsAppAsync(p, null);
        // No stored link returns false without opening anything.
        return a.VideoLink is { } link && await host.OpenUriAsync(link);
    }

    /// <summary>En el escritorio se prueba que haya WhatsApp instalado; de lo
    /// contrario se usa el chat abierto en el navegador.</summary>
    private async Task<bool> DesktopWhatsAppAsync()
        => !IsAndroid && await host.CanOpenUriAsync("whatsapp://send");

    /// <summary>Deja la cita en un archivo y se lo entrega al doctor: abre la
    /// carpeta donde quedó o el panel de compartir, según la plataforma. El
    /// archivo no se borra al terminar: el programa de agenda lo abre después.</summary>
    public async Task<string?> HandOverCalendarAsync(Appointment a)
    {
        string path;
        try
        {
            // Only I/O, permission and not-supported errors turn into null. Any other exception
            // reaches the caller.
            var invite = CalendarFile.For(a, DoctorName);
            byte[] bytes = CalendarFile.Bytes(invite, clock.GetUtcNow().UtcDateTime);
            path = await host.SaveHandoverFileAsync(CalendarFile.FileName(a.Start), bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;   // no hay dónde dejarlo
        }
        // Where the folder can be revealed, the path is returned whatever the reveal did. A
        // refused share returns null, but the file stays written.
        if (host.CanRevealFolder) await host.RevealAsync(path);
        else if (!await host.ShareFileAsync(path, "Cita")) return null;
        return path;
    }

    /// <summary>Marca este aviso como enviado.</summary>
    public void MarkDone(Appointment a, ReminderEntry entry)
        => store.Save(AgendaLogic.MarkDone(Fresh(a), entry, Now));

    /// <summary>El doctor avisó por otro medio: queda dicho.</summary>
    public void MarkNotified(Appointment a, MessageKind kind)
        => Log(a, kind, MessageChannel.Otro);

    /// <summary>Marca el estado a mano.</summary>
    public bool SetStatus(Appointment a, AppointmentStatus status)
        => store.Save(Fresh(a) with { Status = status });

    /// <summary>Cambia las autorizaciones de mensajes de la cita. Devuelve si se
    /// pudo, para que la ficha no dé por hecho un guardado que no ocurrió.</summary>
    public bool SetOptIns(Appointment a, bool? reminders, bool? documents)
        => store.Save(AgendaLogic.SetOptIns(Fresh(a), reminders, documents, Now));

    /// <summary>Abre un pedido de autorización si la cita no tiene ninguno.</summary>
    public Appointment EnsureConsent(Appointment a)
    {
        // A request is created and saved only when none exists, so repeated calls return the same
        // stored request instead of opening another.
        a = Fresh(a);
        if (a.Consent is not null) return a;
        a = AgendaLogic.EnsureConsent(a);
        store.Save(a);
        return a;
    }

    public bool ConsentReceived(Appointment a, ConsentMethod method, string? reply)
        => store.Save(AgendaLogic.ConsentReceived(Fresh(a), method, reply, Now));

    public bool ConsentWithdrawn(Appointment a) => store.Save(AgendaLogic.ConsentWithdrawn(Fresh(a)));

    /// <summary>«Seguir sin autorización» queda marcado: el doctor asume y lo ve después.</summary>
    public bool EmergencyWithoutConsent(Appointment a)
        => store.Save(Fresh(a) with { EmergencyWithoutConsentAt = Now });

    private void Log(Appointment a, MessageKind kind, MessageChannel channel)
        => store.Save(AgendaLogic.Log(Fresh(a), kind, channel, Now));

    /// <summary>El pedido de autorización queda guardado con su texto; los demás
    /// avisos quedan solo anotados.</summary>
    private void Logged(Appointment a, MessageKind kind, MessageChannel channel, string text)
        => store.Save(kind == MessageKind.Consentimiento
            ? AgendaLogic.ConsentRequested(Fresh(a), channel, text, Now)
            : AgendaLogic.Log(Fresh(a), kind, channel, Now));
}
