/*
 * Shows a badge for a document's verification registry entry and publishes that entry once per
 * distinct Id. OnParametersSetAsync marks the Id as published and shows the working badge while
 * the registry initializes and publishes. It then maps the publish outcome to one of four states,
 * which BuildRenderTree turns into fixed markup.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Badge del registro de verificación del documento. Publica la entrada
/// en cuanto existe —también al recibir una entrada NUEVA si el badge
/// siguió montado— y una sola vez por entrada.
/// </summary>
public class RegistryBadge : ComponentBase
{
    private State _state = State.Working;
    private string? _publishedId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        switch (_state)
        {
            case State.Working:
                builder.AddMarkupContent(0, "<span class=\"badge\" title=\"Subiendo el código y la huella del PDF\">Registrando para verificación…</span>");
                break;
            case State.Done:
                builder.AddMarkupContent(1, "<span class=\"badge ok\" title=\"Cualquiera puede verificar este documento con su QR\">Registrado para verificación ✓</span>");
                break;
            case State.Queued:
                builder.AddMarkupContent(2, "<span class=\"badge warn\" title=\"Se reintentará al abrir la app o en la próxima emisión\">Sin conexión: se registrará luego</span>");
                break;
            case State.Off:
                builder.AddMarkupContent(3, "<a class=\"badge\" href=\"mi-firma\" title=\"Active el registro gratuito en Mi firma\">Registro de verificación desactivado</a>");
                break;
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // With a null Entry, or one whose Id was already published, the state stays as it is, so
        // re-renders with the same entry do not publish again.
        if (Entry is null || Entry.Id == _publishedId)
            return;

        // The Id is recorded before the awaits, so a parameter update that arrives mid-publish
        // with the same entry returns early instead of publishing twice.
        _publishedId = Entry.Id;
        _state = State.Working;

        await Registry.InitializeAsync();
        var outcome = await Registry.PublishAsync(Entry);
        // Any outcome other than Registered or Queued shows the badge that links to enabling the
        // registry.
        _state = outcome switch
        {
            PublishOutcome.Registered => State.Done,
            PublishOutcome.Queued => State.Queued,
            _ => State.Off,
        };
    }

    [Parameter] [EditorRequired] public RegistryEntry? Entry { get; set; }

    [Inject] private VerificationRegistry Registry { get; set; } = default!;

    private enum State { Working, Done, Queued, Off }
}
