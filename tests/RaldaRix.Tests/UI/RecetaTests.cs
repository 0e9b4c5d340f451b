/*
 * Drives the prescription page to PDF output in the data directory, both through the step-by-step
 * wizard and through typed dictation, and checks that a missing patient name is refused. Tests
 * that start at the review seed DraftStore.Rx directly and set Question to 8. A medicine row added
 * beforehand only needs confirming in the table step, not typing.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared.Pages;
using RaldaRix.Shared.Services;
using UglyToad.PdfPig;

namespace RaldaRix.Tests.UI;

public sealed class RecetaTests : UiContext
{
    public RecetaTests() => AcceptedDoctorProfile();

    /// <summary>Un renglón completo, como lo deja la tabla de medicamentos.</summary>
    private void OneMedicine() => Services.GetRequiredService<DraftStore>().Rx.Items.Add(new RxItem
    {
        Dci = "Paracetamol", Concentration = "500 mg", Form = "Tableta", Category = "medicamento",
        Dose = "1 tableta", Frequency = "cada 8 horas", Duration = "3 días", Route = "Vía oral", Quantity = "9 tabletas",
    });

    private static IElement Button(IRenderedComponent<Receta> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text, StringComparison.Ordinal));

    // Buscar y disparar en el hilo del renderizador: un redibujo de fondo no deja el manejador viejo.
    private static void Click(IRenderedComponent<Receta> cut, string text) =>
        cut.InvokeAsync(() => Button(cut, text).Click()).GetAwaiter().GetResult();

    /// <summary>
    /// The field is set through InvokeAsync, like the clicks, before Siguiente moves on.
    /// </summary>
    private static void Answer(IRenderedComponent<Receta> cut, string value)
    {
        cut.InvokeAsync(() => cut.Find("input.wz-input, textarea.wz-input").Input(value)).GetAwaiter().GetResult();
        Click(cut, "Siguiente");
    }

    [Fact]
    public void The_prescription_flow_emits_a_pdf_from_typed_answers()
    {
        // The complete row is in the draft before the page renders.
        OneMedicine();
        var cut = Render<Receta>();

        Click(cut, "o llenar paso a paso");    // la primera pantalla es la del dictado
        Click(cut, "Sí, continuar");
        Answer(cut, "Lucía Mamani Condori");
        Answer(cut, "45678912");
        Answer(cut, "34");
        Click(cut, "Femenino");
        Answer(cut, "Faringitis aguda");
        Click(cut, "Continuar con 1");    // el renglón ya está completo: la tabla solo lo confirma
        Click(cut, "Listo");
        Answer(cut, "Tomar abundante líquido.");
        Click(cut, "Emitir receta");
        Click(cut, "Sin certificado");

        cut.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")),
            TimeSpan.FromSeconds(30));
        var path = Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")[0];
        using var pdf = PdfDocument.Open(path);
        var text = string.Join(" ", pdf.GetPages().Select(page => page.Text));
        Assert.Contains("LUCÍA MAMANI CONDORI", text);
        Assert.Contains("Paracetamol", text, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void A_typed_dictation_without_dni_sex_or_brand_fills_both_medicines_into_the_pdf()
    {
        var cut = Render<Receta>();

        // The Escribir button switches dictation to a text area.
        cut.InvokeAsync(() => cut.Find("button[title=Escribir]").Click()).GetAwaiter().GetResult();
        cut.InvokeAsync(() => cut.Find("textarea.dictation-text").Input(
            "amoxicilina 500 mg cada 8 horas por 7 días, paracetamol 500 mg cada 6 horas por 3 días")).GetAwaiter().GetResult();
        // Both counts follow from doses per day times days: every 6 hours for 3 days is 4 × 3 = 12
        // tablets, and every 8 hours for 7 days is 3 × 7 = 21 capsules. The test waits up to 10
        // seconds for the parsed rows.
        cut.WaitForAssertion(() => Assert.Contains("12 tabletas", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("21 cápsulas", cut.Markup);

        // The dictation gave no DNI or sex, so the wizard still asks for them.
        Click(cut, "Revisar y completar");
        Click(cut, "Sí, continuar");
        Answer(cut, "Lucía Mamani Condori");
        Answer(cut, "45678912");
        Answer(cut, "34");
        Click(cut, "Femenino");
        Answer(cut, "Tomar abundante líquido.");    // los medicamentos ya están: pasa de largo a la revisión
        Click(cut, "Emitir receta");
        Click(cut, "Sin certificado");

        cut.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")),
            TimeSpan.FromSeconds(30));
        using var pdf = PdfDocument.Open(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")[0]);
        var text = string.Join(" ", pdf.GetPages().Select(page => page.Text));
        Assert.Contains("Amoxicilina", text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Paracetamol", text, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void Without_a_city_in_the_profile_the_date_line_starts_with_the_date()
    {
        var profiles = Services.GetRequiredService<ProfileStore>();
        var profile = profiles.Current;
        profile.City = "";                          // el paso del consultorio, omitido
        profiles.Save(profile);
        OneMedicine();
        var form = Services.GetRequiredService<DraftStore>().Rx;
        (form.Patient, form.Doc, form.Question) = ("Lucía Mamani Condori", "45678912", 8);    // la revisión
        var cut = Render<Receta>();

        Click(cut, "Emitir receta");
        Click(cut, "Sin certificado");

        cut.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")),
            TimeSpan.FromSeconds(30));
        using var pdf = PdfDocument.Open(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")[0]);
        // Spaces are removed before matching, so the check reads the date joined to the label that
        // follows it.
        var text = string.Concat(pdf.GetPages().Select(page => page.Text)).Replace(" ", "");
        var today = DateTime.Today.ToString("dd/MM/yyyy");
        // The date line must begin with today's date followed directly by ·Válida hasta, with no
        // comma before the date.
        Assert.Contains(today + "·Válidahasta", text);
        Assert.DoesNotContain("," + today, text);
    }

    [Fact]
    public void An_empty_patient_name_is_refused()
    {
        OneMedicine();
        var form = Services.GetRequiredService<DraftStore>().Rx;
        form.Doc = "45678912";
        form.Question = 8;                         // la revisión
        var cut = Render<Receta>();

        // The review already has a document number and a medicine, so the empty name is the only
        // gap.
        Click(cut, "Emitir receta");

        Assert.Contains("Falta el nombre del paciente.", cut.Markup);
        // The data directory may not exist yet if nothing was written, and its absence counts as
        // no PDFs.
        Assert.Empty(Directory.Exists(Host.DataDirectory) ? Directory.GetFiles(Host.DataDirectory, "*.pdf") : []);
    }
}
