using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Punto fijo del <see cref="TeleconsultRecorder"/>: al iniciarse monta la
/// escucha de la grabadora y la de la consola de la clínica. No dibuja nada.
/// </summary>
public class TeleconsultRecorderHost : ComponentBase
{
    /// <summary>
    /// Listening starts on initialization and is never stopped here, since this component has no
    /// Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        Recorder.EnsureListening();
        ClinicCalls.EnsureListening();
    }

    [Inject] private ClinicTeleconsult ClinicCalls { get; set; } = default!;
    [Inject] private TeleconsultRecorder Recorder { get; set; } = default!;
}
