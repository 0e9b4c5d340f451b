using RaldaRix.Core.Agenda;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Lo que las pantallas de la agenda muestran. Solo presentación: lo que
/// significa cada estado y cada aviso se decide en AgendaLogic.
/// </summary>
public static class AgendaUi
{
    /// <summary>Concordancia en femenino o masculino para los rótulos de envío.</summary>
    private static string GenderEnding(MessageKind k) => k == MessageKind.Recordatorio ? "o" : "a";

    /// <summary>Lo que queda dicho de un aviso. Ninguno dice si el paciente lo leyó.</summary>
    public static string LogLine(ReminderEntry e)
    {
        string what = Appointment.KindLabel(e.Kind);
        // "Otro" entries read "dado/dada por otro medio" whether or not DoneAt is set.
        if (e.Channel == MessageChannel.Otro) return what + " dad" + GenderEnding(e.Kind) + " por otro medio";
        bool whatsApp = e.Channel == MessageChannel.WhatsApp;
        // A null DoneAt means the app was only opened with the message; it becomes "enviado" once
        // marked done.
        return e.DoneAt is null
            ? $"{what} abiert{GenderEnding(e.Kind)} en {(whatsApp ? "WhatsApp" : "su correo")}"
            : $"{what} enviad{GenderEnding(e.Kind)} por {(whatsApp ? "WhatsApp" : "correo")}";
    }

    /// <summary>Hora si es hoy, fecha y hora si es otro día.</summary>
    public static string When(DateTime at, DateTime now)
        => at.Date == now.Date ? at.ToString("HH:mm") : at.ToString("dd/MM HH:mm");

    /// <summary>Color uniforme de cada estado en toda la interfaz.</summary>
    public static string StatusClass(AppointmentStatus s) => s switch
    {
        AppointmentStatus.Atendida => "ok",
        AppointmentStatus.NoAsistio => "warn",
        AppointmentStatus.Cancelada => "bad",
        _ => "",
    };

    /// <summary>
    /// Una línea de estado o aviso para la ficha de la cita, con el tono del
    /// texto. <c>null</c> si no hay nada que decir.
    /// </summary>
    public static (string Text, bool Warn)? CardLine(Appointment a, DateTime now)
    {
        // The last entry is shown only when its Revision matches the appointment's current one, or
        // when the appointment is no longer open. An entry from an earlier revision of an open
        // appointment is hidden.
        if (a.Reminders.Count > 0 && (a.Reminders[^1].Revision == a.Revision || !a.IsOpen))
            return (LogLine(a.Reminders[^1]) + " · " + When(a.Reminders[^1].At, now), false);
        // The warning is only for open, unreminded appointments tomorrow or later today. At 10:00,
        // a 09:00 appointment today gets no warning.
        if (a.IsOpen && !AgendaLogic.Reminded(a)
            && (a.Start.Date == now.Date.AddDays(1) || (a.Start.Date == now.Date && a.Start > now)))
            return ("Sin recordatorio", true);
        return null;
    }

    /// <summary>Para la línea de autorización de la ficha.</summary>
    public static string ConsentLine(Appointment a, DateTime now)
    {
        var c = a.Consent;
        if (c is { Status: ConsentStatus.Recibido })
        {
            string when = c.ReceivedAt is { } r ? " · " + When(r, now) : "";
            return c.Method == ConsentMethod.Papel ? "Firmado en papel" + when
                : "Respondió «" + (c.Reply ?? "ACEPTO " + c.Code) + "»" + when;
        }
        return c?.RequestedAt is { } req
            ? "Pedido por " + (c.RequestChannel == MessageChannel.Email ? "correo" : "WhatsApp") + " · " + When(req, now)
            : "Aún no se pidió";
    }

    /// <summary>Rótulo del reenvío rápido por WhatsApp.</summary>
    public static string QuickWhatsApp(MessageKind k) => Appointment.KindLabel(k) + " por WhatsApp";

    /// <summary>
    /// Línea de la agenda sobre mañana, para mirar el día de entrada: cuántas citas
    /// hay y cuántas siguen sin aviso. <c>null</c> si no hay nada que decir.
    /// </summary>
    public static string? TomorrowLine(IReadOnlyCollection<Appointment> all, DateTime now)
    {
        int tomorrow = all.Count(a => a.IsOpen && a.Start.Date == now.Date.AddDays(1));
        int pending = AgendaLogic.PendingReminders(all, now).Count;
        if (tomorrow == 0 && pending == 0) return null;
        // 0, 1 and more citas get their own wording; e.g. 3 with 1 pending gives "Mañana tiene 3
        // citas · 1 sin recordatorio".
        string n = tomorrow switch { 0 => "Mañana no tiene citas", 1 => "Mañana tiene 1 cita", _ => $"Mañana tiene {tomorrow} citas" };
        return pending == 0 ? n + " · todas con recordatorio" : $"{n} · {pending} sin recordatorio";
    }
}
