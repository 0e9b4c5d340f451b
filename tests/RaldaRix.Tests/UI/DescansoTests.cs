/*
 * Walks the sick-leave wizard with typed answers and button choices, emits the document without a
 * certificate, and reads the resulting PDF from the host data directory. The patient name is
 * expected upper-cased in the text, and the end date follows from the start day and the day count.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared.Pages;
using RaldaRix.Shared.Services;
using UglyToad.PdfPig;

namespace RaldaRix.Tests.UI;

public sealed class DescansoTests : UiContext
{
    /// <summary>
    /// Every test in this class starts with an accepted doctor profile.
    /// </summary>
    public DescansoTests() => AcceptedDoctorProfile();

    private static IElement Button(IRenderedComponent<Descanso> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text, StringComparison.Ordinal));

    private static void Answer(IRenderedComponent<Descanso> cut, string value)
    {
        // Each question shows a single wz-input field, either an input or a textarea, so one
        // selector covers both.
        cut.Find("input.wz-input, textarea.wz-input").Input(value);
        Button(cut, "Siguiente").Click();
    }

    [Fact]
    public void The_sick_leave_wizard_emits_a_certificate_for_the_days_chosen()
    {
        var cut = Render<Descanso>();

        Answer(cut, "Lucía Mamani Condori");
        Answer(cut, "45678912");
        Answer(cut, "34");
        Button(cut, "Femenino").Click();
        Answer(cut, "Lumbalgia aguda");
        Button(cut, "Hoy").Click();
        // The button is matched by exact trimmed text, so a button whose label merely contains 3
        // is not taken.
        cut.FindAll("button").First(b => b.TextContent.Trim() == "3").Click();
        Answer(cut, "Reposo relativo.");
        Button(cut, "Emitir descanso").Click();
        Button(cut, "Sin certificado").Click();

        cut.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Host.DataDirectory, "Descanso_45678912_*.pdf")),
            TimeSpan.FromSeconds(30));
        using var pdf = PdfDocument.Open(Directory.GetFiles(Host.DataDirectory, "Descanso_45678912_*.pdf")[0]);
        var text = string.Join(" ", pdf.GetPages().Select(page => page.Text));
        Assert.Contains("LUCÍA MAMANI CONDORI", text);
        // Starting today with 3 days counts today as day one, so the last day is today + 2,
        // written as dd/MM/yyyy.
        Assert.Contains(DateTime.Today.AddDays(2).ToString("dd/MM/yyyy"), text);
    }
}
