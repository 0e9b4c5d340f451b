/*
 * Shows a follow-up box under one agenda appointment: it offers to mark the appointment as
 * attended and, once a signed document path is known, offers to deliver that PDF to the patient.
 * Each render looks the appointment up again in the store, and the component re-renders whenever
 * the store raises Changed. It subscribes when initialized and unsubscribes on dispose. Status and
 * opt-in changes go through the messenger. Sharing and chat opening go through the platform host,
 * and their outcome is kept in one status line.
 */
using RaldaRix.Core.Agenda;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Offers to close out an appointment: mark it «Atendida», and once a document was generated, deliver
/// it to the patient (WhatsApp or chat). Shown under the attended appointment in the agenda.
/// </summary>
public class AppointmentFollowUp : ComponentBase, System.IDisposable
{
    /// <summary>
    /// Resolved through Store.Find on every render; if no appointment matches, the component
    /// renders nothing at all.
    /// </summary>
    [Parameter, EditorRequired] public string AppointmentId { get; set; } = "";
    /// <summary>
    /// Works only together with Signed: the delivery section appears when Signed is true and this
    /// path is non-null.
    /// </summary>
    [Parameter] public string? SavedPath { get; set; }
    [Parameter] public bool Signed { get; set; }
    /// <summary>
    /// Chooses the share title («Receta» or «Descanso médico») and is passed on to
    /// DocumentChatAsync.
    /// </summary>
    [Parameter] public bool Prescription { get; set; }

    /// <summary>
    /// Status text shown under the delivery buttons. Share and Chat clear it first, so a message
    /// from an earlier click never lingers next to a new outcome.
    /// </summary>
    string? _say;

    [Inject] IPlatformHost Host { get; set; } = null!;
    [Inject] AgendaMessenger Messenger { get; set; } = null!;
    [Inject] IAgendaStore Store { get; set; } = null!;

    /// <summary>
    /// Paired with the unsubscribe in Dispose; without it, store edits made elsewhere would not
    /// show until some other re-render.
    /// </summary>
    protected override void OnInitialized() => Store.Changed += Refresh;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var a = Store.Find(AppointmentId);
        if (a is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ag-follow");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "eyebrow");
        // AddIcon uses two sequence numbers (4 for the component and 5 for its parameter), which
        // is why the next content starts at 6.
        AddIcon(builder, 4, "calendar");
        builder.AddContent(6, " Cita de las ");
        builder.AddContent(7, a.Start.ToString("HH:mm"));
        builder.AddMarkupContent(8, " · ");
        builder.AddContent(9, a.PatientName);
        builder.CloseElement();

        if (a.Status != AppointmentStatus.Atendida)
        {
            builder.AddMarkupContent(10, "<p>¿Marcar la cita como atendida?</p>");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "row ag-follow-row");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "btn small primary");
            // The lambda captures the appointment instance found in this render, so the click
            // updates that object.
            builder.AddAttribute(16, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Messenger.SetStatus(a, AppointmentStatus.Atendida)));
            AddIcon(builder, 17, "check");
            builder.AddMarkupContent(19, " Sí, atendida");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "small ag-ok");
            AddIcon(builder, 22, "check");
            builder.AddContent(24, " Cita marcada como atendida.");
            builder.CloseElement();
        }

        // Copied into a local so the click lambdas keep the path that was rendered, even if the
        // parameter changes later.
        var path = SavedPath;
        if (Signed && path != null)
        {
            builder.AddMarkupContent(25, "<p class=\"ag-follow-q\">Enviar al paciente</p>");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "row ag-follow-row");

            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "btn small share");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Share(path)));
            AddIcon(builder, 32, "share");
            builder.AddContent(34, " Compartir PDF");
            builder.CloseElement();

            if (a.Phone != null)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "type", "button");
                builder.AddAttribute(37, "class", "btn small");
                // The chat button stays visible but disabled until the patient opted in to
                // documents; the checkbox rendered below is the way to enable it.
                builder.AddAttribute(38, "disabled", !a.DocumentsOptIn);
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chat(a, path)));
                AddIcon(builder, 40, "message");
                builder.AddContent(42, " Abrir chat de WhatsApp");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (a.Phone != null && !a.DocumentsOptIn)
            {
                builder.OpenElement(43, "label");
                builder.AddAttribute(44, "class", "check small ag-follow-optin");
                builder.OpenElement(45, "input");
                builder.AddAttribute(46, "type", "checkbox");
                // Passes null for the reminders argument and the checkbox state for documents. `is
                // true` turns any non-boolean or null value into false.
                builder.AddAttribute(47, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => Messenger.SetOptIns(a, null, e.Value is true)));
                builder.CloseElement();
                builder.AddContent(48, " ");
                builder.AddContent(49, "Aceptó recibir sus documentos (receta, descanso) por WhatsApp o correo");
                builder.CloseElement();
            }

            if (_say != null)
            {
                builder.OpenElement(50, "p");
                builder.AddAttribute(51, "class", "small muted");
                builder.AddContent(52, _say);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits an Icon component at `sequence` and its Name parameter at `sequence + 1`, so callers
    /// must leave the following number unused.
    /// </summary>
    static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Tries the host's share sheet first. If that returns false, it falls back to revealing the
    /// file in its folder when the platform can. Otherwise it only reports the failure.
    /// </summary>
    async Task Share(string path)
    {
        _say = null;
        if (await Host.ShareFileAsync(path, Prescription ? "Receta" : "Descanso médico")) return;
        if (Host.CanRevealFolder)
        {
            await Host.RevealAsync(path);
            _say = "Se abrió la carpeta con el PDF seleccionado: arrástrelo al chat o al correo del paciente.";
        }
        else _say = "No se pudo abrir la ventana para compartir.";
    }

    /// <summary>
    /// Opens the document chat through the messenger. When the chat opened, it also reveals the
    /// PDF's folder, or tells the user how to attach it by hand.
    /// </summary>
    async Task Chat(Appointment a, string path)
    {
        _say = null;
        var r = await Messenger.DocumentChatAsync(a, Prescription);
        // Any result other than Opened stops here. NoOptIn gets its own message, and every other
        // value is reported as WhatsApp being unavailable.
        if (r != OpenResult.Opened)
        {
            _say = r == OpenResult.NoOptIn ? "El paciente aún no aceptó recibir sus documentos por WhatsApp."
                                           : "No se pudo abrir WhatsApp en este equipo.";
            return;
        }
        // WhatsApp no admite adjuntos por enlace: dejamos el PDF listo en la carpeta para adjuntarlo.
        if (Host.CanRevealFolder)
        {
            await Host.RevealAsync(path);
            _say = "WhatsApp no puede adjuntar archivos desde un enlace: se abrió la carpeta con el PDF para que lo arrastre al chat.";
        }
        else _say = "En el chat, toque el clip 📎 y elija el PDF, o use «Compartir PDF».";
    }

    /// <summary>
    /// Store.Changed may be raised outside the renderer's dispatcher, so StateHasChanged is
    /// marshalled through InvokeAsync.
    /// </summary>
    void Refresh() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removes the handler added in OnInitialized so the store holds no reference to a disposed
    /// component.
    /// </summary>
    public void Dispose() => Store.Changed -= Refresh;
}
