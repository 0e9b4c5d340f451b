/*
 * Shows the live state of one CallDelivery: nothing while idle, a spinner while sending, a
 * confirmation with the elapsed time once sent, and on failure the error plus whichever fallbacks
 * apply. Rendering reads Delivery.Status on every pass. Retry hands the delivery a callback that
 * re-renders through the component's dispatcher. Share keeps its outcome in _say, which only the
 * failure branch shows.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Confirmación en vivo de un documento que la consulta acaba de enviarle al paciente por la
/// videollamada. Pasa de «Enviando» a «Enviado» con el tiempo que tardó.
///
/// Si no fue posible, el mensaje lo dice sin vueltas y ofrece lo que sigue: volver a intentarlo
/// o compartir el PDF por WhatsApp/correo.
/// </summary>
public class CallSendCard : ComponentBase
{
    /// <summary>
    /// Required: the render reads its Status, Prescription, Seconds, Error and CanRetry on every
    /// pass, so it must be set before the first render.
    /// </summary>
    [Parameter, EditorRequired] public CallDelivery Delivery { get; set; } = null!;

    /// <summary>Ruta del PDF ya guardado, si el documento se emitió por acá.</summary>
    [Parameter] public string? SavedPath { get; set; }

    /// <summary>Hay cita: queda «Enviar al paciente» como respaldo.</summary>
    [Parameter] public bool HasAppointment { get; set; }

    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private TelehealthCall Tele { get; set; } = null!;

    /// <summary>
    /// Note left by the last Share attempt. Null hides it, and it is rendered only inside the
    /// Failed branch.
    /// </summary>
    private string? _say;

    /// <summary>
    /// Starts a new send over the call. The callback wraps StateHasChanged in InvokeAsync, so
    /// whenever the delivery calls it, from any thread, the card re-renders on the component's
    /// dispatcher and picks up the new Status.
    /// </summary>
    private Task Retry() => Delivery.SendAsync(Tele, () => InvokeAsync(StateHasChanged));

    private async Task Share(string path)
    {
        // Cleared first so a note from an earlier attempt does not linger after a later one
        // succeeds.
        _say = null;
        // A true result means the platform share window took the file and nothing more is shown.
        // The title is «Receta» for a prescription and «Descanso médico» otherwise.
        if (await Host.ShareFileAsync(path, Delivery.Prescription ? "Receta" : "Descanso médico")) return;
        // Fallback when sharing fails: open the folder that holds the PDF so it can be dragged by
        // hand. Where folders cannot be revealed, the note just says sharing did not open.
        if (Host.CanRevealFolder)
        {
            await Host.RevealAsync(path);
            _say = "Se abrió la carpeta con el PDF: arrástrelo al chat o al correo del paciente.";
        }
        else
        {
            _say = "No se pudo abrir la ventana para compartir.";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Idle renders nothing at all, not even the wrapper div.
        if (Delivery.Status != CallDelivery.State.Idle)
        {
            var title = Delivery.Prescription ? "Receta" : "Descanso";
            // The tone becomes a CSS modifier: Sent gives "call-send ok", Failed gives "call-send
            // bad", and Sending leaves plain "call-send ".
            var tone = Delivery.Status switch
            {
                CallDelivery.State.Sent => "ok",
                CallDelivery.State.Failed => "bad",
                _ => "",
            };
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "call-send " + tone);
            __builder.AddAttribute(2, "role", "status");
            switch (Delivery.Status)
            {
                case CallDelivery.State.Sending:
                    __builder.AddMarkupContent(3, "<p><span class=\"cd-spin\" aria-hidden=\"true\"></span> Enviando al celular del paciente…</p>");
                    break;
                case CallDelivery.State.Sent:
                    __builder.OpenElement(4, "p");
                    __builder.AddAttribute(5, "class", "call-send-big");
                    __builder.OpenComponent<Icon>(6);
                    __builder.AddComponentParameter(7, "Name", "check");
                    __builder.CloseComponent();
                    __builder.AddContent(8, " ");
                    __builder.AddContent(9, title);
                    // The participle agrees with the noun. A prescription reads «Receta enviada en
                    // …» and a rest note reads «Descanso enviado en …», followed by
                    // CallDelivery.Format(Delivery.Seconds).
                    __builder.AddContent(10, " enviad");
                    __builder.AddContent(11, Delivery.Prescription ? "a" : "o");
                    __builder.AddContent(12, " en ");
                    __builder.AddContent(13, CallDelivery.Format(Delivery.Seconds));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(14, "\n");
                    __builder.AddMarkupContent(15, "<p class=\"small muted\">Llegó completa al navegador del paciente (comprobado con su huella SHA-256), por la conexión cifrada de la videollamada.</p>");
                    break;
                case CallDelivery.State.Failed:
                    __builder.OpenElement(16, "p");
                    __builder.OpenComponent<Icon>(17);
                    __builder.AddComponentParameter(18, "Name", "alert");
                    __builder.CloseComponent();
                    __builder.AddContent(19, " ");
                    __builder.AddContent(20, Delivery.Error);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(21, "\n");
                    __builder.OpenElement(22, "div");
                    __builder.AddAttribute(23, "class", "row");
                    // Retry is offered only when the delivery allows another attempt and the call
                    // can still carry documents.
                    if (Delivery.CanRetry && Tele.CanSendDocuments)
                    {
                        __builder.OpenElement(24, "button");
                        __builder.AddAttribute(25, "type", "button");
                        __builder.AddAttribute(26, "class", "btn small primary");
                        __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
                        __builder.OpenComponent<Icon>(28);
                        __builder.AddComponentParameter(29, "Name", "share");
                        __builder.CloseComponent();
                        __builder.AddContent(30, " Reintentar por la videollamada");
                        __builder.CloseElement();
                    }
                    // Sharing needs a saved file, local signing and no appointment. When there is
                    // an appointment, the footnote points to «Enviar al paciente» instead. The
                    // pattern captures path, so the click handler keeps this render's value.
                    if (SavedPath is { } path && Host.CanSignLocally && !HasAppointment)
                    {
                        __builder.OpenElement(31, "button");
                        __builder.AddAttribute(32, "type", "button");
                        __builder.AddAttribute(33, "class", "btn small");
                        __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Share(path)));
                        __builder.OpenComponent<Icon>(35);
                        __builder.AddComponentParameter(36, "Name", "share");
                        __builder.CloseComponent();
                        __builder.AddContent(37, " Compartir PDF");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(38, "\n");
                    __builder.OpenElement(39, "p");
                    __builder.AddAttribute(40, "class", "small muted");
                    __builder.AddContent(41, HasAppointment
                        ? "También puede enviarlo con «Enviar al paciente» (WhatsApp o correo), abajo."
                        : "También puede compartir el PDF por WhatsApp o correo.");
                    __builder.CloseElement();
                    if (_say is not null)
                    {
                        __builder.OpenElement(42, "p");
                        __builder.AddAttribute(43, "class", "small muted");
                        __builder.AddContent(44, _say);
                        __builder.CloseElement();
                    }
                    break;
            }
            __builder.CloseElement();
        }
    }
}
