namespace RaldaRix.Lan;

/// <summary>El equipo vinculado al que pertenece la página abierta (un circuito de Blazor).</summary>
public sealed class LanCircuit
{
    public string DeviceId { get; internal set; } = "";
}
