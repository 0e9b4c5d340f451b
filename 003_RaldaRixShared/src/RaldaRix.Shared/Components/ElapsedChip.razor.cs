/*
 * Displays a minutes:seconds counter since Since. A timer created on initialization re-renders it
 * once a second and is disposed with the component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

public class ElapsedChip : ComponentBase, IDisposable
{
    private System.Threading.Timer? _timer;

    [Parameter, EditorRequired] public DateTime Since { get; set; }

    /// <summary>
    /// Measured against DateTime.Now, so Since must be local time. A Since in the future is clamped
    /// to 0.
    /// </summary>
    private int Seconds => Math.Max(0, (int)(DateTime.Now - Since).TotalSeconds);
    /// <summary>
    /// 125 seconds gives "2:05" and 42 gives "0:42". From 60 seconds on, the chip also gets the
    /// late class.
    /// </summary>
    private string Text => Seconds >= 60 ? $"{Seconds / 60}:{Seconds % 60:00}" : $"0:{Seconds:00}";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "elapsed-chip " + (Seconds >= 60 ? "late" : ""));
        __builder.AddAttribute(2, "role", "timer");
        __builder.AddAttribute(3, "aria-label", "Tiempo desde que empezó: " + Text);
        __builder.OpenComponent<Icon>(4);
        __builder.AddComponentParameter(5, "Name", "clock");
        __builder.CloseComponent();
        __builder.AddContent(6, " ");
        __builder.AddContent(7, Text);
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Timer callbacks run off the renderer's thread, so the repaint goes through InvokeAsync.
        _timer = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Dispose() => _timer?.Dispose();
}
