/*
 * Shows the patient link of the open teleconsultation with buttons to copy it or send it by
 * WhatsApp or email, plus a status line reporting how the last action went. What it offers depends
 * on the call's appointment: there may be none (an ad-hoc call), one whose patient accepted agenda
 * messages, or one whose patient did not. It re-renders when the call or clinic teleconsult
 * services raise Changed. Each button handler stores its result text through Say, and the next
 * render shows it.
 */
using RaldaRix.Core.Agenda;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// El enlace del paciente de la tele-consulta abierta, mientras la
/// llamada no termina. El enlace no lleva datos del paciente: la
/// invitación viaja aparte, por correo o WhatsApp, abriendo la app del
/// sistema.<para/>
/// Copiar (portapapeles), enviar (un toque) o nada (copia manual).
/// </summary>
public class RoomLinkCard : ComponentBase, IDisposable
{
    /// <summary>
    /// The last status message and whether it reports success; null hides the status line. Handlers
    /// set these without calling StateHasChanged, because callbacks created with this as receiver
    /// re-render the component after the handler finishes.
    /// </summary>
    private string? _say;
    private bool _sayOk;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var link = Call.PatientLink;
        // Once there is no link or the call has ended, nothing at all is rendered.
        if (link is null || Call.Phase == CallPhase.Ended)
            return;

        var a = CurrentAppointment;
        // Without an appointment there is no consent to check, so messaging is offered; with one,
        // the agenda's rule for reminder messages decides.
        var canMessage = a is null || AgendaMessenger.Allowed(a, MessageKind.Recordatorio);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tele-link " + Class);
        builder.AddMarkupContent(2, "<span class=\"small muted\">Enlace del paciente (no lleva datos del paciente)</span>\n        ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tele-link-row");

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "readonly");
        builder.AddAttribute(7, "value", link);
        builder.AddAttribute(8, "aria-label", "Enlace del paciente");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n            ");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "btn primary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(link)));
        builder.AddAttribute(14, "title", "Copiar el enlace");
        builder.OpenComponent<Icon>(15);
        builder.AddComponentParameter(16, "Name", "copy");
        builder.CloseComponent();
        builder.AddContent(17, " Copiar");
        builder.CloseElement();

        // With an appointment, WhatsApp needs consent plus a phone on the appointment. With no
        // appointment the button is still shown, and the WhatsApp handler shares the link instead.
        if (canMessage && (a is null || a.Phone is not null))
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "btn wa");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => WhatsApp(a, link)));
            builder.AddAttribute(22, "title", "Enviar el enlace por WhatsApp");
            builder.AddAttribute(23, "aria-label", "Enviar el enlace por WhatsApp");
            builder.OpenComponent<WhatsAppIcon>(24);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Closes the link row; the outer card div stays open until the final CloseElement.
        builder.CloseElement();

        // The opt-out note replaces the send area only when an appointment exists and its patient
        // refused messages; calls without an appointment always get the send area.
        if (a is not null && !canMessage)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "small muted");
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Name", "info");
            builder.CloseComponent();
            builder.AddContent(29, " ");
            builder.AddContent(30, MessageTemplates.FirstName(a.PatientName));
            builder.AddMarkupContent(31, " no aceptó mensajes de la agenda: copie el enlace y compártalo por el medio que el paciente eligió.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "tele-send");
            // This is also null when there is no appointment, so ad-hoc calls never get the email
            // button.
            if (a?.Email is not null)
            {
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "btn");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendMail(a)));
                builder.OpenComponent<Icon>(38);
                builder.AddComponentParameter(39, "Name", "mail");
                builder.CloseComponent();
                builder.AddContent(40, " Enviar por correo");
                builder.CloseElement();
            }
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "small muted");
            builder.AddContent(43, WhatsAppHint(a));
            builder.AddContent(44, " Vence ");
            builder.AddContent(45, ExpiresText);
            builder.AddContent(46, ".");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_say is not null)
        {
            builder.OpenElement(47, "p");
            builder.AddAttribute(48, "class", "small " + (_sayOk ? "tele-say ok" : "tele-say"));
            builder.AddAttribute(49, "role", "status");
            builder.OpenComponent<Icon>(50);
            builder.AddComponentParameter(51, "Name", _sayOk ? "check" : "info");
            builder.CloseComponent();
            builder.AddContent(52, " ");
            builder.AddContent(53, _say);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    [Parameter] public string? Class { get; set; }

    protected override void OnInitialized()
    {
        // Either service's Changed event triggers a re-render. Dispose removes the same handlers,
        // so a disposed card is not asked to render and the services do not keep it referenced
        // through the delegates.
        Call.Changed += Refresh;
        ClinicCalls.Changed += Refresh;
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's synchronization context, because the
    /// events may be raised from other threads.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Call.Changed -= Refresh;
        ClinicCalls.Changed -= Refresh;
    }

    /// <summary>La cita de la llamada abierta, si la hay.</summary>
    private Appointment? CurrentAppointment
        => Call.AppointmentId is { } id ? Agenda.Find(id) : null;

    /// <summary>
    /// The expiry is shown in Peru's offset as day/month and 24-hour time; when the call has no
    /// expiry, the text falls back to 24 hours.
    /// </summary>
    private string ExpiresText
        => Call.ExpiresAt is { } at
            ? "el " + at.ToOffset(AgendaTime.PeruOffset).ToString("dd/MM 'a las' HH:mm")
            : "en 24 horas";

    /// <summary>
    /// Explains what the green button will do and matches the branches of WhatsApp. In the clinic
    /// console with a linked phone the chat opens directly; otherwise the user picks the chat. With
    /// an appointment, a phone is required.
    /// </summary>
    private string WhatsAppHint(Appointment? a)
    {
        if (a is null)
            return Call.Clinic is null || ClinicCalls.LinkPhone is null
                ? "El botón verde abre su WhatsApp con el mensaje listo: elija el chat del paciente y pulse Enviar."
                : "El botón verde abre su WhatsApp en el chat del paciente (el celular de su historia), con el mensaje listo; usted pulsa Enviar.";

        return a.Phone is not null
            ? "El botón verde abre su WhatsApp con el mensaje de la cita; usted pulsa Enviar."
            : "Falta el celular del paciente en la cita: copie el enlace.";
    }

    private async Task WhatsApp(Appointment? a, string link)
    {
        if (a is not null)
        {
            // With an appointment, the messenger builds and opens the reminder message itself, and
            // Report turns its result into text.
            Report(await Messenger.WhatsAppAsync(a, MessageKind.Recordatorio), true);
            return;
        }

        // Sin cita: en la consola de la clínica se abre el chat del
        // celular de la historia; si no hay, el médico elige el chat a mano.
        var clinic = Call.Clinic is not null;
        var opened = await Messenger.ShareRoomLinkAsync(
            clinic ? ClinicCalls.LinkPhone : null,
            clinic ? ClinicCalls.LinkPatientName : null,
            Call.Clinic?.Professional,
            link);
        // Success here means only that WhatsApp opened; the wording then depends on whether a
        // clinic phone was available to target.
        Say(
            opened
                ? clinic && ClinicCalls.LinkPhone is not null
                    ? "Se abrió WhatsApp en el chat del paciente: pulse Enviar allí."
                    : "Se abrió WhatsApp con el mensaje: elija el chat del paciente y pulse Enviar."
                : "No se pudo abrir WhatsApp en este equipo. Copie el enlace.",
            opened);
    }

    private async Task SendMail(Appointment a)
        => Report(await Messenger.EmailAsync(a, MessageKind.Recordatorio), whatsApp: false);

    /// <summary>
    /// Only Opened counts as success; OpenedPasteText is shown as information because the user
    /// still has to paste. The whatsApp flag only picks which app the Opened text names, and
    /// unlisted results fall to the generic failure text.
    /// </summary>
    private void Report(OpenResult r, bool whatsApp)
        => Say(r switch
        {
            OpenResult.Opened when whatsApp => "Se abrió WhatsApp con el enlace: pulse Enviar allí.",
            OpenResult.Opened => "Se abrió su correo con el enlace: pulse Enviar allí.",
            OpenResult.OpenedPasteText => "Se abrió el chat; el texto es largo: péguelo (ya está copiado).",
            OpenResult.NoOptIn => "El paciente no aceptó mensajes: copie el enlace y compártalo como él prefiera.",
            OpenResult.NoContact => "Falta el celular o el correo del paciente en la cita.",
            _ => "No se pudo abrir la app de mensajes en este equipo. Copie el enlace.",
        }, ok: r == OpenResult.Opened);

    private async Task Copy(string text)
    {
        // Clipboard writes go through the browser's navigator.clipboard. A refusal by the browser,
        // JS interop being unavailable or a lost connection all end in the manual-copy hint, while
        // other exceptions propagate.
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Say("Enlace copiado. Péguelo en el chat o el correo del paciente.", ok: true);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or JSDisconnectedException)
        {
            Say("No se pudo copiar: seleccione el enlace y cópielo a mano.");
        }
    }

    private void Say(string text, bool ok = false)
    {
        _say = text;
        _sayOk = ok;
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ClinicTeleconsult ClinicCalls { get; set; } = default!;
    [Inject] private AgendaMessenger Messenger { get; set; } = default!;
    [Inject] private IAgendaStore Agenda { get; set; } = default!;
    [Inject] private TelehealthCall Call { get; set; } = default!;
}
