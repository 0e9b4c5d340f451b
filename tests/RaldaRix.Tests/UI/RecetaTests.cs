// Se compila cuando su pantalla entra en el build (ver el csproj de Shared: Receta, Descanso, Atencion y la agenda
// esperan ClinicalAssist y los servicios de la agenda; Routes espera CallDock). Quite el #if entonces.
#if RALDARIX_UI_WAITING
using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared.Pages;
using RaldaRix.Shared.Services;
using UglyToad.PdfPig;

namespace RaldaRix.Tests.UI;

public sealed class RecetaTests : UiContext
{
    public RecetaTests()
    {
        Services.GetRequiredService<RenewalService>().Accept();
        var profiles = Services.GetRequiredService<ProfileStore>();
        var p = profiles.Current;
        p.DoctorName = "Rosa Quispe Huamán";
        p.Cmp = "054321";
        p.EstablishmentName = "Consultorio San Martín";
        p.City = "Lima";
        profiles.Save(p);
    }

    /// <summary>Un renglón completo, como lo deja la tabla de medicamentos.</summary>
    private void OneMedicine() => Services.GetRequiredService<DraftStore>().Rx.Items.Add(new RxItem
    {
        Dci = "Paracetamol", Concentration = "500 mg", Form = "Tableta", Category = "medicamento",
        Dose = "1 tableta", Frequency = "cada 8 horas", Duration = "3 días", Route = "Vía oral", Quantity = "9 tabletas",
    });

    private static IElement Button(IRenderedComponent<Receta> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text, StringComparison.Ordinal));

    private static void Answer(IRenderedComponent<Receta> cut, string value)
    {
        cut.Find("input.wz-input, textarea.wz-input").Input(value);
        Button(cut, "Siguiente").Click();
    }

    [Fact]
    public void The_prescription_flow_emits_a_pdf_from_typed_answers()
    {
        OneMedicine();
        var cut = Render<Receta>();

        Button(cut, "Sí, continuar").Click();
        Answer(cut, "Lucía Mamani Condori");
        Answer(cut, "45678912");
        Answer(cut, "34");
        Button(cut, "Femenino").Click();
        Answer(cut, "Faringitis aguda");
        Button(cut, "Continuar con 1").Click();    // el renglón ya está completo: la tabla solo lo confirma
        Button(cut, "Listo").Click();
        Answer(cut, "Tomar abundante líquido.");
        Button(cut, "Emitir receta").Click();
        Button(cut, "Sin certificado").Click();

        cut.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")),
            TimeSpan.FromSeconds(30));
        var path = Directory.GetFiles(Host.DataDirectory, "Receta_45678912_*.pdf")[0];
        using var pdf = PdfDocument.Open(path);
        var text = string.Join(" ", pdf.GetPages().Select(page => page.Text));
        Assert.Contains("LUCÍA MAMANI CONDORI", text);
        Assert.Contains("Paracetamol", text, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void An_empty_patient_name_is_refused()
    {
        OneMedicine();
        var form = Services.GetRequiredService<DraftStore>().Rx;
        form.Doc = "45678912";
        form.Question = 8;                         // la revisión
        var cut = Render<Receta>();

        Button(cut, "Emitir receta").Click();

        Assert.Contains("Falta el nombre del paciente.", cut.Markup);
        Assert.Empty(Directory.Exists(Host.DataDirectory) ? Directory.GetFiles(Host.DataDirectory, "*.pdf") : []);
    }
}
#endif
