/*
 * Renders the clinic's Doki page: a chat panel beside a stage whose robot, colour, name and
 * tagline follow the selected persona, then a library card and, on an unlocked plan, a studies
 * card. The chat component reports back through callbacks, filling the persona id and the
 * listening/talking flags that the next render reads. OnInitialized must set the persona before
 * the first render. The page also subscribes to plan changes, and Dispose removes that
 * subscription.
 */
using RaldaRix.Core.Clinical;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Layout;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages.Clinica;

[Layout(typeof(ClinicLayout))]
[Route("/clinica/doki")]
public class Doki : ComponentBase, IDisposable
{
    /// <summary>
    /// Set by the framework before OnInitialized runs; the null! only silences the nullable
    /// warning.
    /// </summary>
    [Inject] private PlanService Plans { get; set; } = null!;
    [Inject] private ClinicSession Clinic { get; set; } = null!;

    /// <summary>
    /// Two-way bound with ClinicDoki: seeded in OnInitialized, then replaced through
    /// PersonaIdChanged.
    /// </summary>
    private string _persona = null!;
    /// <summary>
    /// Mood flags pushed by ClinicDoki through OnMood; they only drive the robot's animation
    /// parameters.
    /// </summary>
    private bool _listening, _talking;

    /// <summary>
    /// Falls back to the first persona when Find returns null, for example for an id it does not
    /// know.
    /// </summary>
    private AiPersona Current => AiPersonas.Find(_persona) ?? AiPersonas.All[0];

    /// <summary>
    /// Sequence numbers are hard-coded per source position so the diff matches frames across
    /// renders; the conditional studies card keeps 47 whether or not it appears.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Doki · HCE")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cz-page dkm");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "cz-head");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "eyebrow");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "brain");
        builder.CloseComponent();
        builder.AddMarkupContent(13, " Doki · Agentes de IA ");
        builder.AddMarkupContent(14, "<span class=\"badge brand\" title=\"Función de los planes de pago\">VIP</span>");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n            ");
        builder.AddMarkupContent(16, "<h1>Elija la especialidad y pregunte</h1>\n            ");
        builder.AddMarkupContent(17, "<p class=\"muted\">La IA funciona en la computadora de la clínica: sus preguntas no salen a internet. Dentro de una atención, el botón «Doki» ya conoce los datos clínicos de esa atención.</p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n\n    ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "dkm-grid");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "dkm-chat");
        builder.OpenComponent<ClinicDoki>(23);
        builder.AddComponentParameter(24, "Inline", true);
        // Passes null when no user is signed in.
        builder.AddComponentParameter(25, "ProfessionId", Clinic.User?.ProfessionId);
        // Item1 is listening and Item2 is talking; creating the callback with this as receiver
        // re-renders the page afterwards, so the robot updates.
        builder.AddComponentParameter(26, "OnMood", EventCallback.Factory.Create<(bool, bool)>(this, m =>
        {
            _listening = m.Item1;
            _talking = m.Item2;
        }));
        builder.AddComponentParameter(27, "PersonaId", _persona);
        // After this runs, the re-render recomputes Current, so the stage colour, name and tagline
        // follow the chosen persona.
        builder.AddComponentParameter(28, "PersonaIdChanged", EventCallback.Factory.Create<string>(this, value => _persona = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n        ");

        builder.OpenElement(30, "aside");
        builder.AddAttribute(31, "class", "dkm-stage");
        // Exposes the persona colour as a CSS custom property for the stage's styles.
        builder.AddAttribute(32, "style", "--role:" + Current.Color);
        builder.AddAttribute(33, "aria-live", "polite");
        builder.OpenComponent<DokiRobot>(34);
        builder.AddComponentParameter(35, "Size", 190);
        builder.AddComponentParameter(36, "Color", Current.Color);
        builder.AddComponentParameter(37, "Talking", _talking);
        builder.AddComponentParameter(38, "Listening", _listening);
        builder.CloseComponent();
        builder.AddMarkupContent(39, "\n            ");
        builder.OpenElement(40, "b");
        builder.AddContent(41, Current.Name);
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n            ");
        builder.OpenElement(43, "small");
        builder.AddContent(44, Current.Tagline);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(45, "\n\n    ");

        builder.OpenComponent<DokiLibraryCard>(46);
        builder.CloseComponent();
        // Checked on every render, so a plan change picked up by OnPlanChanged can show or hide
        // the card.
        if (Plans.DokiUnlocked)
        {
            builder.OpenComponent<DokiStudiesCard>(47);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Must run before the first render, because PersonaId and Current read this field.
        _persona = DokiConsult.DefaultPersona(Clinic.User?.ProfessionId).Id;
        Plans.Changed += OnPlanChanged;
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the renderer's context even if Changed is raised from
    /// elsewhere.
    /// </summary>
    private void OnPlanChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops PlanService from keeping and re-rendering a disposed page.
    /// </summary>
    public void Dispose() => Plans.Changed -= OnPlanChanged;
}
