/*
 * Drives the agenda board through creating an appointment and then sending its reminder. The typed
 * values are checked twice: in the IAgendaStore, where the date and the browser-style time become
 * one Start, and in the WhatsApp link that the host records as opened.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.UI;

public sealed class AgendaTests : UiContext
{
    [Fact]
    public void The_agenda_creates_an_appointment_and_opens_WhatsApp_with_its_message()
    {
        // Clinic is set to false, and the saved appointment is read back from the IAgendaStore
        // service, not from a clinic store.
        var cut = Render<AgendaBoard>(p => p.Add(x => x.Clinic, false));

        cut.FindAll("button").First(b => b.TextContent.Contains("Nueva cita")).Click();
        Input(cut, "Paciente").Input("Lucía Mamani Condori");
        Input(cut, "Celular para WhatsApp").Input("987654321");
        Input(cut, "Fecha").Change(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
        Input(cut, "Hora").Change("16:30:00");   // como lo manda el navegador
        Input(cut, "Aceptó recibir recordatorios").Change(true);
        cut.FindAll("button").First(b => b.TextContent.Contains("Guardar cita")).Click();

        var saved = Assert.Single(Services.GetRequiredService<IAgendaStore>().All());
        Assert.Equal("Lucía Mamani Condori", saved.PatientName);
        // Tomorrow's date plus "16:30:00" must become tomorrow at 16:30, so the seconds that the
        // time input sends must not break parsing.
        Assert.Equal(DateTime.Today.AddDays(1).AddHours(16).AddMinutes(30), saved.Start);

        cut.FindAll("button").First(b => b.TextContent.Trim() == "WhatsApp").Click();
        var link = Uri.UnescapeDataString(Assert.Single(Host.OpenedUris));
        // The nine-digit mobile 987654321 is expected with 51 in front, followed by the message as
        // the text value. The link is unescaped first so that plain substrings can match.
        Assert.StartsWith("https://wa.me/51987654321?text=", link);
        // The 24-hour 16:30 must appear in the message as 4:30 p. m., followed by a line break.
        Assert.Contains(" a las 4:30 p. m.\n", link);
        Assert.Contains("Se abrió WhatsApp con el mensaje listo", cut.Markup);
    }
}
