/*
 * Lets staff pick which message to send about one appointment, previews its text, and hands it to
 * WhatsApp, the email client, the clipboard or an .ics calendar file. It also logs what was sent.
 * The selected kind is owned by the parent through Kind/KindChanged, while this component keeps
 * only a busy flag and one status message. Each send or export goes through AgendaMessenger, and
 * each OpenResult is turned into guidance text by Report. Opt-in is checked before anything is
 * sent: without RemindersOptIn, every sending and copy button renders disabled, and a checkbox for
 * recording consent is shown instead. The last four log entries can be marked as sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RaldaRix.Core.Agenda;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// «Avisar al paciente» from an agenda appointment: prepare the reminder or the
/// confirmation, hand it over to WhatsApp or the email client, export the .ics calendar file, and
/// record what was sent.
/// </summary>
public class AppointmentMessages : ComponentBase
{
    /// <summary>
    /// The appointment rendered and mutated through the messenger; it is read again on every
    /// render, so the markup reflects its current status, revision, opt-ins and log.
    /// </summary>
    [Parameter, EditorRequired] public Appointment A { get; set; } = null!;
    /// <summary>Which of the messages is shown (two-way bound).</summary>
    [Parameter] public MessageKind Kind { get; set; }
    /// <summary>
    /// Pick only raises this callback and never assigns Kind itself, so the pill selection changes
    /// only after the parent passes the new value back.
    /// </summary>
    [Parameter] public EventCallback<MessageKind> KindChanged { get; set; }

    /// <summary>
    /// True while a WhatsApp, email or calendar hand-over is awaited. Blazor re-renders when the
    /// handler first yields, so those buttons show as disabled during the call.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Selects the "ok" or "info" styling and icon of the status alert; set together with _say by
    /// Say.
    /// </summary>
    bool _sayOk;
    string? _say;

    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] IPlatformHost Host { get; set; } = null!;
    [Inject] AgendaMessenger Messenger { get; set; } = null!;

    /// <summary>
    /// A cancelled appointment offers only Cancelacion. Otherwise every kind but Cancelacion is
    /// listed, and Confirmacion only once Revision is above 0 or when it is already selected. For
    /// example, at Revision 0 with another kind selected, Confirmacion is hidden.
    /// </summary>
    IEnumerable<MessageKind> Kinds => A.Status == AppointmentStatus.Cancelada ? new[] { MessageKind.Cancelacion }
                                     : System.Enum.GetValues<MessageKind>()
                                         .Where(k => k is not MessageKind.Cancelacion
                                                     && (k != MessageKind.Confirmacion || A.Revision > 0 || Kind == k));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ag-sec");
        builder.AddAttribute(2, "aria-label", "Avisar al paciente");

        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "class", "ag-sec-head");
        AddIcon(builder, 5, "message");
        builder.AddContent(7, " Avisar al paciente");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pills small ag-pills");
        builder.AddAttribute(11, "role", "tablist");
        builder.AddAttribute(12, "aria-label", "Mensaje");
        // The sequence numbers inside the loop are constant per iteration, as Blazor expects for
        // repeated content; each pill's lambda captures its own `kind`.
        foreach (var kind in Kinds)
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "pill " + (Kind == kind ? "on" : ""));
            builder.AddAttribute(16, "role", "tab");
            builder.AddAttribute(17, "aria-selected", Kind == kind ? "true" : "false");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(kind)));
            builder.AddContent(19, Appointment.KindLabel(kind));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "ag-msg");
        builder.AddAttribute(23, "aria-label", "Mensaje que recibirá el paciente");
        // The preview uses the same Messenger.Text call as Copy, so the copied text matches what
        // is shown.
        builder.AddContent(24, Messenger.Text(A, Kind));
        builder.CloseElement();

        // Without reminders consent, a notice and a consent checkbox are shown. The hint about
        // missing phone and email appears only when consent exists.
        if (!A.RemindersOptIn)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "alert note ag-optin");
            AddIcon(builder, 27, "lock");
            builder.OpenElement(30, "div");
            builder.AddMarkupContent(31, "<b>El paciente aún no aceptó recibir mensajes.</b> Pregúnteselo (en persona o por llamada) antes de escribirle por WhatsApp o correo.\r\n                ");
            builder.OpenElement(32, "label");
            builder.AddAttribute(33, "class", "check");
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "type", "checkbox");
            builder.AddAttribute(36, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OptIn(e.Value is true)));
            builder.CloseElement();
            builder.AddContent(37, " ");
            builder.AddContent(38, "Aceptó recibir recordatorios de sus citas por WhatsApp o correo");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (A.Phone == null && A.Email == null)
        {
            builder.AddMarkupContent(39, "<p class=\"small muted\">No tiene celular ni correo del paciente. Agréguelos con «Editar».</p>");
        }

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "ag-btns");
        if (A.Phone != null)
        {
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "btn primary glow");
            // The WhatsApp and email buttons, like the calendar one, are blocked both by a pending
            // hand-over and by missing consent.
            builder.AddAttribute(45, "disabled", _busy || !A.RemindersOptIn);
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WhatsApp));
            AddIcon(builder, 47, "message");
            builder.AddContent(49, " WhatsApp");
            builder.CloseElement();
        }
        if (A.Email != null)
        {
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "btn");
            builder.AddAttribute(53, "disabled", _busy || !A.RemindersOptIn);
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Email));
            AddIcon(builder, 55, "mail");
            builder.AddContent(57, " Correo");
            builder.CloseElement();
        }
        // The calendar export is hidden for the cancellation message and for cancelled
        // appointments.
        if (Kind != MessageKind.Cancelacion && A.Status != AppointmentStatus.Cancelada)
        {
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "btn");
            builder.AddAttribute(61, "disabled", _busy || !A.RemindersOptIn);
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calendar));
            builder.AddAttribute(63, "title", "Archivo .ics para el calendario del paciente");
            AddIcon(builder, 64, "calendar");
            builder.AddContent(66, " Agregar al calendario");
            builder.CloseElement();
        }
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "type", "button");
        builder.AddAttribute(69, "class", "btn ghost");
        // Copy is not tied to _busy, so the text can still be copied while a hand-over is pending.
        builder.AddAttribute(70, "disabled", !A.RemindersOptIn);
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
        AddIcon(builder, 72, "copy");
        builder.AddContent(74, " Copiar texto");
        builder.CloseElement();
        builder.CloseElement();

        if (A.RemindersOptIn && A.Phone != null)
        {
            builder.OpenElement(75, "p");
            builder.AddAttribute(76, "class", "small muted ag-hint");
            builder.AddMarkupContent(77, "Se abrirá WhatsApp con el mensaje listo; solo pulse Enviar. ");
            builder.AddContent(78, "Le recomendamos usar WhatsApp Business (app gratuita) para escribir a sus pacientes.");
            builder.CloseElement();
        }

        if (_say != null)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "alert " + (_sayOk ? "ok" : "info"));
            builder.AddAttribute(81, "role", "status");
            AddIcon(builder, 82, _sayOk ? "check" : "info");
            builder.AddContent(84, " ");
            builder.OpenElement(85, "div");
            builder.AddContent(86, _say);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (A.Reminders.Count > 0)
        {
            builder.OpenElement(87, "ul");
            builder.AddAttribute(88, "class", "ag-log");
            builder.AddAttribute(89, "aria-label", "Mensajes de esta cita");
            // The static LINQ Reverse yields a reversed sequence without reordering A.Reminders,
            // so the newest four entries are shown first.
            foreach (var entry in Enumerable.Reverse(A.Reminders).Take(4))
            {
                builder.OpenElement(90, "li");
                AddIcon(builder, 91, entry.DoneAt.HasValue ? "check" : "clock");
                builder.OpenElement(94, "span");
                builder.AddContent(95, AgendaUi.LogLine(entry));
                builder.AddMarkupContent(96, " · ");
                builder.AddContent(97, AgendaUi.When(entry.At, Messenger.Now));
                // Entries recorded under a different revision than the appointment's current one
                // are labelled as belonging to an earlier date.
                builder.AddContent(98, entry.Revision != A.Revision ? " (fecha anterior)" : "");
                builder.CloseElement();
                if (!entry.DoneAt.HasValue)
                {
                    builder.OpenElement(99, "button");
                    builder.AddAttribute(100, "type", "button");
                    builder.AddAttribute(101, "class", "link-btn small");
                    // Only entries with no DoneAt get this button; MarkDone receives the entry
                    // itself.
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Messenger.MarkDone(A, entry)));
                    builder.AddMarkupContent(103, "Ya lo envié");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Offered for open or cancelled appointments, to record a notice given outside the app for
        // the selected kind.
        if (A.IsOpen || A.Status == AppointmentStatus.Cancelada)
        {
            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "type", "button");
            builder.AddAttribute(106, "class", "link-btn small ag-other");
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Notified));
            builder.AddMarkupContent(108, "Ya le avisé por otro medio (llamada, en persona)");
            builder.CloseElement();
        }

        // Withdrawing consent goes through OptIn(false), which clears only the reminders flag.
        if (A.RemindersOptIn)
        {
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "type", "button");
            builder.AddAttribute(111, "class", "link-btn small ag-other");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OptIn(false)));
            builder.AddMarkupContent(113, "El paciente pidió no recibir más mensajes (BAJA)");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Clears the status line so a message about the previous kind is not left showing, then lets
    /// the parent change the selection.
    /// </summary>
    Task Pick(MessageKind k) { _say = null; return KindChanged.InvokeAsync(k); }

    /// <summary>
    /// ok defaults to false, so plain calls show the neutral "info" style.
    /// </summary>
    void Say(string text, bool ok = false) { _say = text; _sayOk = ok; }

    /// <summary>
    /// Passes null for documents, which leaves the appointment's document consent to the other
    /// component.
    /// </summary>
    void OptIn(bool accepted)
    {
        Messenger.SetOptIns(A, reminders: accepted, documents: null);
        Say(accepted ? "Anotado: el paciente aceptó recibir mensajes de sus citas."
                     : "Anotado: no se le abrirán más mensajes de citas.",
            ok: true);
    }

    async Task WhatsApp()
    {
        // The finally block resets _busy even if the messenger throws, so the buttons cannot stay
        // disabled.
        _busy = true;
        try { Report(await Messenger.WhatsAppAsync(A, Kind), "WhatsApp"); }
        finally { _busy = false; }
    }

    async Task Email()
    {
        _busy = true;
        try { Report(await Messenger.EmailAsync(A, Kind), "correo"); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Turns a hand-over outcome into guidance text. `app` is compared to "WhatsApp" to pick
    /// wording, and any other value is treated as email.
    /// </summary>
    void Report(OpenResult r, string app)
    {
        var wa = app == "WhatsApp";
        switch (r)
        {
            case OpenResult.Opened:
                // The `+` binds tighter than `?:`, so the calendar hint is appended only to the
                // email message, and only when the kind is not Cancelacion.
                Say(wa
                    ? "Se abrió WhatsApp con el mensaje listo. Pulse Enviar allí y luego «Ya lo envié»."
                    : "Se abrió su correo con el mensaje listo. Revíselo y pulse Enviar."
                       + (Kind != MessageKind.Cancelacion
                            ? " Para el calendario, adjunte el archivo de «Agregar al calendario»." : ""),
                    ok: true); break;
            // Covers a message too long to pre-fill: the app opened empty, so the user is pointed
            // to Copy.
            case OpenResult.OpenedPasteText:
                Say($"El mensaje es largo: se abrió {(wa ? "el chat" : "su correo")} sin texto. "
                    + "Use «Copiar texto», péguelo allí y pulse Enviar.", ok: true); break;
            case OpenResult.Failed:
                Say(wa
                    ? "No se pudo abrir WhatsApp en este equipo. Use «Copiar texto» y péguelo en el chat del paciente."
                    : "No hay una app de correo configurada en este equipo. Use «Copiar texto» y péguelo en su correo.");
                break;
            case OpenResult.NoOptIn:
                Say("El paciente aún no aceptó recibir mensajes. Pregúnteselo y marque la casilla."); break;
            // Every remaining result falls here and is reported as a missing phone or email,
            // matching the channel.
            default:
                Say(wa ? "Falta el celular del paciente: agréguelo con «Editar»."
                       : "Falta el correo del paciente: agréguelo con «Editar».");
                break;
        }
    }

    /// <summary>
    /// HandOverCalendarAsync returns the file's path or null; only the file name is shown to the
    /// user.
    /// </summary>
    async Task Calendar()
    {
        _busy = true;
        try
        {
            var file = await Messenger.HandOverCalendarAsync(A);
            // A null path ends the attempt with an info message; the finally block still clears
            // _busy.
            if (file == null) { Say("No se pudo preparar el archivo del calendario."); return; }
            if (Host.CanRevealFolder)
                Say($"Se abrió la carpeta con «{System.IO.Path.GetFileName(file)}»: adjúntelo a su correo. "
                    + "Al abrirlo, el paciente agrega la cita a su calendario.", ok: true);
            else Say("Elija su correo para enviar el archivo de la cita.", ok: true);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Writes the preview text to the browser clipboard through JS interop.
    /// </summary>
    async Task Copy()
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Messenger.Text(A, Kind));
            Say("Texto copiado. Péguelo en el chat o el correo del paciente.", ok: true);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            // Reached only for JS, invalid-operation and cancellation failures; any other
            // exception propagates.
            Say("No se pudo copiar en este equipo. Seleccione el texto del recuadro y cópielo.");
        }
    }

    /// <summary>
    /// Records a notice for the current kind through MarkNotified, then confirms it in the same
    /// wording as the log.
    /// </summary>
    void Notified()
    {
        Messenger.MarkNotified(A, Kind);
        // The entry built here only feeds LogLine for the confirmation text, with channel Otro and
        // the messenger's clock, lower-cased to fit mid-sentence.
        Say($"Anotado: {AgendaUi.LogLine(new ReminderEntry(Kind, MessageChannel.Otro, Messenger.Now)).ToLowerInvariant()}.",
            ok: true);
    }
}
