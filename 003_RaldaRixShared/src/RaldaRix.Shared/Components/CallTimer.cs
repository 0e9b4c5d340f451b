using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Un reloj de la consulta: cuánto lleva la llamada y, cuando se conoce el corte del plan,
/// cuánto falta. El tono cambia según lo que queda.
/// </summary>
public class CallTimer : ComponentBase, IDisposable
{
    /// <summary>
    /// Ticks on a thread-pool thread. InvokeAsync moves the re-render onto the renderer's context.
    /// </summary>
    private Timer? _timer;

    /// <summary>Cuándo empezó la llamada. Mientras no se conozca, marca cero.</summary>
    [Parameter] public DateTimeOffset? Since { get; set; }

    /// <summary>
    /// El instante del corte del plan, cuando ya se conoce: el reloj dice también cuánto queda.
    /// </summary>
    [Parameter] public DateTimeOffset? EndsAt { get; set; }

    /// <summary>Cómo encaja en el sitio donde se pone, que no es el mismo en todas.</summary>
    [Parameter] public string Class { get; set; } = "";

    /// <summary>
    /// Time comes from TimeProvider rather than the system clock, so elapsed and remaining time
    /// follow whatever provider is injected.
    /// </summary>
    [Inject] private TimeProvider Clock { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Una vez por segundo, para que el reloj avance.
        _timer = new Timer(
            _ => InvokeAsync(StateHasChanged),
            null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private DateTimeOffset Now => Clock.GetUtcNow();

    /// <summary>
    /// Before Since is known, elapsed time shows as zero rather than nothing.
    /// </summary>
    private string ElapsedText => CallRoomUi.Elapsed(Since is { } since ? Now - since : TimeSpan.Zero);
    private string? RemainingText => CallRoomUi.Remaining(EndsAt, Now);
    private string Tone => CallRoomUi.RemainingTone(EndsAt, Now);

    /// <summary>
    /// The screen-reader label carries both elapsed and remaining time, because aria-live is off
    /// and the visible text changes every second.
    /// </summary>
    private string Label =>
        $"Tiempo en llamada: {ElapsedText}" + (RemainingText is { } left ? $", {left}" : "");

    private string Title =>
        CallRoomUi.EndsAtText(EndsAt) is { } clock
            ? $"Su plan permite la llamada {clock}"
            : "Tiempo desde que el paciente aceptó";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        // Tone may be empty, which leaves a double space in the class list. Class lets each host
        // page add its own fitting.
        __builder.AddAttribute(1, "class", "cd-timer " + Tone + " " + Class);
        __builder.AddAttribute(2, "role", "timer");
        __builder.AddAttribute(3, "aria-live", "off");
        __builder.AddAttribute(4, "aria-label", Label);
        __builder.AddAttribute(5, "title", Title);
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Name", "timer");
        __builder.CloseComponent();
        __builder.AddContent(8, " ");
        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "cd-timer-text");
        __builder.AddContent(11, ElapsedText);
        __builder.CloseElement();
        if (RemainingText is { } left)
        {
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "cd-timer-left");
            __builder.AddMarkupContent(14, "· ");
            __builder.AddContent(15, left);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Stops the per-second re-render once the component is gone.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
