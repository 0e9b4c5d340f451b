namespace RaldaRix.Shared.Components;

/// <summary>En qué va el pedido de firma de la historia clínica (página <c>/hce</c>).</summary>
public enum HceStage
{
    Idle,
    Loading,
    Review,
    Signing,
    Uploading,
    Done,
    Failed,
}
