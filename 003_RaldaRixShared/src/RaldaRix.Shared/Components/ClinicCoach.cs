/*
 * Shows the progress bar for the simulated-patient practice and its two actions. It keeps
 * ClinicPractice current by polling RefreshAsync with the page path on a timer, and also whenever
 * parameters are set. It re-renders when the practice raises Changed. Finishing or skipping
 * disables the buttons, stops the polling, lets the practice delete or skip, and then navigates to
 * «clinica». Dispose drops both the subscription and the timer.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>La barrita del paciente simulado: en qué paso va la práctica y qué hacer.</summary>
public class ClinicCoach : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ClinicSession Clinic { get; set; } = null!;
    [Inject] private ClinicPractice Practice { get; set; } = null!;

    [Parameter] public string Path { get; set; } = "";

    private System.Threading.Timer? _timer;

    protected override void OnInitialized()
    {
        Practice.Changed += Refresh;
        // The first poll comes after 300 ms, then every 1200 ms. The callback is queued through
        // InvokeAsync so RefreshAsync runs on the component's dispatcher rather than on the timer
        // thread.
        _timer = new System.Threading.Timer(
            _ => InvokeAsync(() => Practice.RefreshAsync(Path)),
            null, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(1200));
    }

    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Refreshes right away on the first parameter set and whenever Path changes, instead of
    /// waiting for the next poll.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await Practice.RefreshAsync(Path);

    private bool _busy;

    private async Task Finish()
    {
        _busy = true;
        // The timer is disposed before the practice is deleted, so no further refreshes are queued
        // once deletion starts.
        _timer?.Dispose();
        await Practice.DeleteAndFinishAsync();
        Nav.NavigateTo("clinica", forceLoad: false, replace: false);
    }

    private async Task Skip()
    {
        _busy = true;
        _timer?.Dispose();
        await Practice.SkipAsync();
        Nav.NavigateTo("clinica", forceLoad: false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cz-coach");
        __builder.AddAttribute(2, "role", "status");
        __builder.AddAttribute(3, "aria-live", "polite");

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "cz-coach-dots");
        __builder.AddAttribute(6, "aria-hidden", "true");
        foreach (var step in ClinicPractice.Steps)
        {
            __builder.OpenElement(7, "i");
            // Each dot compares its step number with the current step. With Step 3, steps 1 and 2
            // get «done», step 3 gets «now» and later steps get no class.
            __builder.AddAttribute(8, "class", step.Number < Practice.Step ? "done" : step.Number == Practice.Step ? "now" : "");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n");

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "cz-coach-text");
        __builder.OpenElement(12, "b");
        __builder.AddContent(13, "Paso ");
        __builder.AddContent(14, Practice.Step);
        __builder.AddContent(15, " de ");
        __builder.AddContent(16, ClinicPractice.Steps.Count);
        __builder.AddMarkupContent(17, " · ");
        __builder.AddContent(18, Practice.Current.Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n");
        __builder.OpenElement(20, "span");
        __builder.AddContent(21, Practice.Current.Help);
        __builder.CloseElement();
        __builder.CloseElement();

        // The delete button appears only on the last step, and it glows and pulses once
        // RecordVisited is true.
        if (Practice.Step == ClinicPractice.Steps.Count)
        {
            __builder.OpenElement(22, "button");
            __builder.AddAttribute(23, "class", "btn primary " + (Practice.RecordVisited ? "glow pulse" : ""));
            __builder.AddAttribute(24, "disabled", _busy);
            __builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Finish));
            __builder.OpenComponent<Icon>(26);
            __builder.AddComponentParameter(27, "Name", "trash");
            __builder.CloseComponent();
            __builder.AddMarkupContent(28, " Borrar la práctica");
            __builder.CloseElement();
        }

        __builder.OpenElement(29, "button");
        __builder.AddAttribute(30, "class", "link-btn small");
        __builder.AddAttribute(31, "disabled", _busy);
        __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Skip));
        __builder.AddMarkupContent(33, "Saltar práctica");
        __builder.CloseElement();

        __builder.CloseElement();
    }

    public void Dispose()
    {
        Practice.Changed -= Refresh;
        // Finish or Skip may already have disposed the timer; disposing a Timer a second time does
        // no harm.
        _timer?.Dispose();
    }
}
