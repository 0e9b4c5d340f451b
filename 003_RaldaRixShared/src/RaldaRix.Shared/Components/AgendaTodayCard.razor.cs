/*
 * Renders the dashboard card with today's appointments. It reads every appointment from the
 * injected store and keeps those on the current date that are not cancelled. It lists up to
 * MaxShown of them, each with time, patient, visit type and a status or consent badge. Below the
 * list it may add a line about tomorrow, which becomes a reminders link when reminders are
 * pending. The card subscribes to the store's Changed event on initialization and unsubscribes on
 * dispose, so every change redraws it.
 */
using RaldaRix.Core.Agenda;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>Tarjeta del tablero: la agenda del día. Se redibuja cuando cambia la agenda.</summary>
public class AgendaTodayCard : ComponentBase, IDisposable
{
    /// <summary>
    /// Cap on listed rows: with 9 appointments today, 6 are shown and the footer reads "y 3 más".
    /// </summary>
    private const int MaxShown = 6;

    [Inject] private IAgendaStore Store { get; set; } = null!;
    [Inject] private AgendaMessenger Messenger { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel-card glass strong ag-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-title");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "chip-ico grad");
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", "calendar");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(10, "<h2>Agenda de hoy</h2>");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n        ");
        builder.AddMarkupContent(12, "<a class=\"link-btn small\" href=\"agenda\">Ver agenda</a>");
        builder.CloseElement();

        // Everything is recomputed from the full store on each render, so the card keeps no cached
        // data. One reading of now feeds today's date, the past-row check and the reminder count.
        var all = Store.All();
        var now = Messenger.Now;
        // Cancelled appointments are dropped before counting, so they affect neither the empty
        // message nor the "más" footer.
        var today = AgendaLogic.OnDay(all, DateOnly.FromDateTime(now))
            .Where(a => a.Status != AppointmentStatus.Cancelada)
            .ToList();
        var tomorrow = AgendaUi.TomorrowLine(all, now);
        int reminders = AgendaLogic.PendingReminders(all, now).Count;

        if (today.Count == 0)
        {
            builder.AddMarkupContent(13, "<div class=\"empty small\">Hoy no tiene citas. <a href=\"agenda?nueva=1\">Anotar una</a></div>");
        }
        else
        {
            builder.OpenElement(14, "ul");
            builder.AddAttribute(15, "class", "activity ag-card-list");
            foreach (var appt in today.Take(MaxShown))
            {
                builder.OpenElement(16, "li");
                // A row gets the past class only when its end time is already behind now and it is
                // still open; closed appointments that ended keep an empty class.
                builder.AddAttribute(17, "class", appt.End < now && appt.IsOpen ? "past" : "");
                builder.SetKey(appt.Id);

                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "ag-card-time");
                builder.AddContent(20, appt.Start.ToString("HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n                    ");

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "what");
                builder.OpenElement(24, "b");
                builder.AddContent(25, appt.PatientName);
                builder.CloseElement();
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "muted small");
                builder.OpenComponent<Icon>(28);
                builder.AddComponentParameter(29, "Name", appt.IsTeleconsult ? "video" : "user");
                builder.CloseComponent();
                builder.AddContent(30, " ");
                builder.AddContent(31, appt.IsTeleconsult ? "Teleconsulta" : "Presencial");
                builder.CloseElement();
                builder.CloseElement();

                // While an appointment is open and lacks consent, the consent warning takes the
                // badge slot instead of the status badge.
                if (appt.IsOpen && appt.NeedsConsent)
                {
                    builder.AddMarkupContent(32, "<span class=\"badge bad\">Falta consentimiento</span>");
                }
                else
                {
                    builder.OpenElement(33, "span");
                    builder.AddAttribute(34, "class", "badge " + AgendaUi.StatusClass(appt.Status));
                    builder.AddContent(35, Appointment.StatusLabel(appt.Status));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The footer reports how many rows Take(MaxShown) left out.
            if (today.Count > MaxShown)
            {
                builder.OpenElement(36, "p");
                builder.AddAttribute(37, "class", "small muted");
                builder.AddContent(38, "y ");
                builder.AddContent(39, today.Count - MaxShown);
                builder.AddContent(40, " más");
                builder.CloseElement();
            }
        }

        // The tomorrow line appears only when TomorrowLine returns text. Pending reminders only
        // change its class, link target and call to action, so reminders with no tomorrow line
        // show nothing here.
        if (tomorrow != null)
        {
            builder.OpenElement(41, "a");
            builder.AddAttribute(42, "class", "ag-card-next " + (reminders > 0 ? "due" : ""));
            builder.AddAttribute(43, "href", reminders > 0 ? "agenda?ver=recordatorios" : "agenda");
            builder.OpenComponent<Icon>(44);
            builder.AddComponentParameter(45, "Name", "bell");
            builder.CloseComponent();
            builder.AddContent(46, " ");
            builder.OpenElement(47, "span");
            builder.AddContent(48, tomorrow);
            builder.CloseElement();
            if (reminders > 0)
            {
                builder.OpenElement(49, "b");
                builder.AddContent(50, "Enviar recordatorios ");
                builder.OpenComponent<Icon>(51);
                builder.AddComponentParameter(52, "Name", "arrow");
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Pairs with the removal in Dispose, so the store stops calling back once the card is gone.
    /// </summary>
    protected override void OnInitialized() => Store.Changed += Refresh;

    /// <summary>
    /// InvokeAsync dispatches the redraw to the renderer's context, whatever thread raised the
    /// store event.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose() => Store.Changed -= Refresh;
}
