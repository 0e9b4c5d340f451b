/*
 * Renders the video-call dock as a Blazor component built by hand with RenderTreeBuilder, and also
 * acts as the call transport that forwards every media, chat and file action to a lazily imported
 * JavaScript module. The call state lives in the injected TelehealthCall service. The component
 * subscribes to that service's Changed and Activity events and to the clinic service and
 * navigation events, re-rendering through InvokeAsync(StateHasChanged) whenever they fire. The
 * module calls back into the [JSInvokable] methods through a DotNetObjectReference created
 * alongside the module, and those callbacks are marshalled onto the renderer before touching the
 * service. Local UI state (open panel, dialogs, messages, zoom) stays in fields and is reset when
 * the call starts or goes idle. Whether the dock draws as the large room or the corner companion
 * is recomputed from the current URI and the service's view override.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RaldaRix.Core.Agenda;
using RaldaRix.Core.Professions;
using RaldaRix.Core.Telehealth;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// <para>
/// La cápsula de la videollamada: el video del paciente y su propio video, los botones de cuidado
/// (avisar al paciente, compartir su pantalla, pedirle un archivo, solo audio) y el panel con lo que
/// se intercambia en la llamada: documentos firmados, archivos, chat y los apuntes de la consulta.
/// </para>
/// <para>
/// <strong>Dos formas, un solo estado.</strong> En la sala se pinta en grande; en el resto de la
/// aplicación, como cápsula en una esquina. El estado vive en el servicio <see cref="TelehealthCall"/>,
/// así la llamada sigue igual cuando se cambia de forma.
/// </para>
/// </summary>
public partial class CallDock : ComponentBase, ICallTransport, IAsyncDisposable
{
    /// <summary>
    /// The shared call state: phase, media flags, chat, files, consent and notes are all read from
    /// here on every render, and actions such as mic or hangup are delegated to it rather than to
    /// the transport methods below.
    /// </summary>
    [Inject] private TelehealthCall Call { get; set; } = default!;
    /// <summary>
    /// Only read for its Mismatch and LastError texts, shown when the call belongs to a clinic; its
    /// Changed event triggers the same Refresh as the call service.
    /// </summary>
    [Inject] private ClinicTeleconsult ClinicCalls { get; set; } = default!;
    [Inject] private TelehealthOptions Options { get; set; } = default!;
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    /// <summary>
    /// Supplies the platform name (Android disables screen sharing and non-PDF opening), the data
    /// directory used by OpenFile, and the local-signing and dev-preview flags checked by CanOpen.
    /// </summary>
    [Inject] private IPlatformHost Host { get; set; } = default!;
    /// <summary>
    /// Receives the prefilled patient when a prescription or sick leave is started outside a clinic
    /// encounter, just before navigating to the corresponding page.
    /// </summary>
    [Inject] private DraftStore Drafts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Pestañas del panel lateral de la sala.
    /// </summary>
    private enum Panel { Room, Chat, Files, Notes, Rx }
    /// <summary>
    /// Starts at Panel.Room, the enum's first value; CloseRail and the idle reset in Refresh return
    /// it there.
    /// </summary>
    private Panel _panel;

    /// <summary>
    /// Null until ModuleAsync first runs; OnAfterRenderAsync and Zoom do nothing while it is null,
    /// so no reattach or zoom happens before a transport call has loaded the module.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Created together with the module and passed to start and quota so the JavaScript side can
    /// call the [JSInvokable] methods; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<CallDock>? _self;
    /// <summary>
    /// Shrinks the stage video; toggled by the size button, and reset to false by StartAsync and
    /// whenever ApplyMode switches into room mode.
    /// </summary>
    private bool _small;
    /// <summary>
    /// Shows the end-of-call confirmation; the Terminar button only sets this, the hangup happens
    /// in End after the user picks an option.
    /// </summary>
    private bool _confirmEnd;
    /// <summary>
    /// Text of the file request, bound to the ask input and cleared after a successful request or a
    /// new call.
    /// </summary>
    private string _askNote = "";
    private string _chatText = "";
    /// <summary>
    /// Whether the side rail is open; the scrim, the rail-open CSS class and the pressed state of
    /// the chat and notes buttons all depend on it.
    /// </summary>
    private bool _railOpen;
    private bool _askOpen;
    /// <summary>
    /// True while RequestFileAsync is pending; it disables the ask input and button so the same
    /// request cannot be submitted twice.
    /// </summary>
    private bool _asking;
    /// <summary>
    /// Chooses the ok or warn style for _askMsg.
    /// </summary>
    private bool _askOk;
    /// <summary>
    /// These four messages are independent status lines for ask, chat, file opening and upload;
    /// each is shown only while non-null and all are cleared when a call starts.
    /// </summary>
    private string? _askMsg;
    private string? _chatMsg;
    private string? _fileMsg;
    private string? _uploadMsg;
    /// <summary>
    /// Name of the file being uploaded; non-null means an upload is in progress, which shows the
    /// spinner line and makes CanSendFiles false.
    /// </summary>
    private string? _uploadName;
    private bool _uploadOk;
    /// <summary>
    /// Request to focus the ask input after the next render; OnAfterRenderAsync consumes it because
    /// the input only becomes usable once the panel has been rendered open.
    /// </summary>
    private bool _focusAsk;
    private InputFile? _upload;
    private ElementReference _askInput;
    /// <summary>
    /// The image shown in the lightbox; RenderPreview draws nothing when it is null or has no
    /// bytes.
    /// </summary>
    private CallFile? _preview;

    /// <summary>
    /// Los documentos que se enviaron en esta llamada (sin sus bytes).
    /// </summary>
    private readonly List<CallFile> _documents = [];

    /// <summary>
    /// Las rutas por archivo recibido: primero se guarda en disco y después se abre.
    /// </summary>
    private readonly Dictionary<string, string> _savedPaths = [];

    /// <summary>
    /// Si la llamada se pinta como sala (en grande) o como cápsula.
    /// </summary>
    private bool _room;
    /// <summary>
    /// Set the first time the Rx panel is shown, so CallPrescribe is created lazily and stays
    /// mounted across panel switches until the call goes idle.
    /// </summary>
    private bool _rxOpened;
    /// <summary>
    /// Tells CallPrescribe whether to open on the sick-leave form instead of the prescription; set
    /// by Prescribe and SickLeave and updated back through LeaveChanged.
    /// </summary>
    private bool _rxLeave;
    /// <summary>
    /// Both start enabled and are overwritten from the current profession in OnInitialized and in
    /// every Refresh.
    /// </summary>
    private bool _canPrescribe = true;
    private bool _canLeave = true;

    /// <summary>
    /// Zoom del video del paciente (100 a 400 por ciento), tal como lo informa el módulo JS.
    /// </summary>
    private int _zoomPct = 100;

    /// <summary>
    /// Si el video está en pantalla completa.
    /// </summary>
    private bool _full;

    /// <summary>
    /// Si hay dónde poner pantalla completa. Lo confirma el módulo JS; mientras, el botón se muestra.
    /// </summary>
    private bool _canFull = true;

    /// <summary>
    /// Builds the whole dock: the aside with stage, header, toolbar, optional scrim and rail,
    /// followed by the preview and end-confirmation modals as siblings of the aside. Sequence
    /// numbers are fixed per source position so Blazor can diff renders; helper methods consume
    /// several consecutive numbers, which is why callers skip values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // An ended call keeps the dock visible (see the hidden attribute) so the final state and
        // the close button remain on screen until Call.Clear is used.
        bool ended = Call.Phase == CallPhase.Ended;

        b.OpenElement(0, "aside");
        // Example: a room view with the rail open during screen sharing yields "call-dock room
        // rail-open sharing " — empty slots leave extra spaces, which CSS class matching ignores.
        b.AddAttribute(1, "class",
            $"call-dock {(_room ? "room" : "companion")} {(_small ? "small" : "")} {(_railOpen ? "rail-open" : "")} {(Call.ScreenSharing ? "sharing" : "")} {(ended ? "ended" : "")}");
        b.AddAttribute(2, "aria-label", "Videollamada");
        // Hidden only when there is no active call and the last one did not end, that is, before
        // any call or after the ended call was cleared.
        b.AddAttribute(3, "hidden", !Call.IsActive && !ended);
        // A single keydown handler on the aside handles Escape for every layer inside the dock;
        // see OnKey for the order.
        b.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        RenderStage(b);
        b.AddMarkupContent(82, "\n");
        RenderHead(b);
        b.AddMarkupContent(152, "\n");
        RenderTools(b);

        // The scrim sits behind the open rail and closes it on click; it is marked aria-hidden
        // because it is only a click target.
        if (_railOpen)
        {
            b.OpenElement(313, "div");
            b.AddAttribute(314, "class", "cd-scrim");
            AddClick(b, 315, CloseRail);
            b.AddAttribute(316, "aria-hidden", "true");
            b.CloseElement();
        }

        RenderRail(b);
        b.CloseElement();

        // Rendered outside the aside, so these modals are not inside the element that the hidden
        // attribute or the layout classes affect.
        RenderPreview(b);
        RenderConfirmEnd(b);
    }

    private void RenderStage(RenderTreeBuilder b)
    {
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "cd-stage");
        // The ids tele-remote and tele-local are passed to the module in StartAsync as
        // RemoteVideoId and LocalVideoId; renaming them here requires changing those values too.
        b.AddMarkupContent(7, "<video id=\"tele-remote\" class=\"cd-remote\" autoplay playsinline></video>");

        // The overlay note covers the remote video whenever there is nothing to watch: no remote
        // track yet, not connected, the patient in audio only, or the call ended. Its text comes
        // from NoteText.
        if (!Call.HasRemoteVideo || !Call.Connected || Call.PeerAudioOnly || Call.Phase == CallPhase.Ended)
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "cd-note");
            // AddIcon uses this number and the next one, so the following content starts at 12.
            AddIcon(b, 10, Call.Phase == CallPhase.Waiting ? "clock" : "video");
            b.AddContent(12, " ");
            b.OpenElement(13, "span");
            b.AddContent(14, NoteText);
            b.CloseElement();
            b.CloseElement();
        }

        // The local preview is muted so the doctor does not hear their own microphone.
        b.AddMarkupContent(15, "<video id=\"tele-local\" class=\"cd-local\" autoplay playsinline muted></video>");

        // The quality badge appears only once the service has a measurement; its CSS class is "q-"
        // plus the level, for example "q-poor".
        if (Call.Quality is { } quality)
        {
            b.OpenElement(16, "span");
            // The level string is used verbatim in the class name, so the stylesheet must define a
            // rule for each level the service can report.
            b.AddAttribute(17, "class", "cd-quality q-" + quality.Level);
            b.AddAttribute(18, "title", QualityTitle(quality));
            b.AddMarkupContent(19, "<i></i><i></i><i></i> ");
            b.AddContent(20, quality.Label);
            b.CloseElement();
        }

        // The stage timer is only drawn in room mode and only after InCallSinceUtc is set, which
        // per the room panel text happens when the patient accepts the consent.
        if (_room && Call.InCallSinceUtc.HasValue)
        {
            b.OpenComponent<CallTimer>(21);
            b.AddComponentParameter(22, "Since", Call.InCallSinceUtc);
            b.AddComponentParameter(23, "EndsAt", Call.CallEndsAt);
            b.AddComponentParameter(24, "Class", "cd-timer-stage");
            b.CloseComponent();
        }

        if (_room && Call.Phase == CallPhase.InCall)
        {
            b.OpenElement(25, "span");
            b.AddAttribute(26, "class", "cd-who");
            // Falls back from the consented name to the appointment name to a generic label, so
            // the label is never empty.
            b.AddContent(27, Call.PatientName ?? Call.AppointmentPatient ?? "Paciente");
            // The document suffix needs PatientDocument; if Consent is null the type part becomes
            // empty and only the number follows the separator.
            b.AddContent(28, Call.PatientDocument is { } document ? " · " + Call.Consent?.DocumentType + " " + document : "");
            b.CloseElement();
        }

        if (Call.ScreenSharing)
        {
            b.OpenElement(29, "span");
            b.AddAttribute(30, "class", "cd-sharing");
            AddIcon(b, 31, "screen-share");
            b.AddMarkupContent(33, " Está compartiendo su pantalla");
            b.CloseElement();
        }

        // Zoom controls are only offered during an active call and not while the video is shrunk.
        if (Call.Phase == CallPhase.InCall && !_small)
        {
            b.OpenElement(34, "div");
            b.AddAttribute(35, "class", "cd-zoom");
            b.AddAttribute(36, "role", "group");
            b.AddAttribute(37, "aria-label", "Acercar o alejar la imagen del paciente");

            b.OpenElement(38, "button");
            b.AddAttribute(39, "type", "button");
            b.AddAttribute(40, "class", "cd-zbtn");
            b.AddAttribute(41, "title", "Alejar la imagen");
            b.AddAttribute(42, "aria-label", "Alejar la imagen");
            // The zoom-out and reset buttons are disabled at 100 percent and zoom-in at 400,
            // matching the range OnStageView clamps to.
            b.AddAttribute(43, "disabled", _zoomPct <= 100);
            AddClick(b, 44, () => Zoom(-1));
            AddIcon(b, 45, "zoom-out");
            b.CloseElement();
            b.AddMarkupContent(47, "\n");

            b.OpenElement(48, "button");
            b.AddAttribute(49, "type", "button");
            b.AddAttribute(50, "class", "cd-zbtn cd-zval");
            b.AddAttribute(51, "title", "Volver a la imagen completa (también con doble clic)");
            // Zoom(0) asks the module to return to the full image; the label shows the last
            // percentage reported back.
            b.AddAttribute(52, "disabled", _zoomPct <= 100);
            AddClick(b, 53, () => Zoom(0));
            b.AddContent(54, _zoomPct);
            b.AddContent(55, " %");
            b.CloseElement();
            b.AddMarkupContent(56, "\n");

            b.OpenElement(57, "button");
            b.AddAttribute(58, "type", "button");
            b.AddAttribute(59, "class", "cd-zbtn");
            b.AddAttribute(60, "title", "Acercar la imagen (también con la rueda del mouse)");
            b.AddAttribute(61, "aria-label", "Acercar la imagen");
            // At 400 percent the zoom-in button is disabled, so Zoom(1) is not sent past the upper
            // bound from here.
            b.AddAttribute(62, "disabled", _zoomPct >= 400);
            AddClick(b, 63, () => Zoom(1));
            AddIcon(b, 64, "zoom-in");
            b.CloseElement();

            // _canFull starts true and is only lowered by OnStageView, so the button shows until
            // the module reports that fullscreen is unavailable.
            if (_canFull)
            {
                b.OpenElement(66, "button");
                b.AddAttribute(67, "type", "button");
                b.AddAttribute(68, "class", "cd-zbtn");
                b.AddAttribute(69, "title", _full ? "Salir de pantalla completa (Esc)" : "Pantalla completa");
                b.AddAttribute(70, "aria-label", _full ? "Salir de pantalla completa" : "Pantalla completa");
                // This button has no .NET click handler; it only carries the data-cd-full marker,
                // and its icon and labels follow _full, which changes only through OnStageView.
                b.AddAttribute(71, "data-cd-full", true);
                AddIcon(b, 72, _full ? "minimize" : "maximize");
                b.CloseElement();
            }

            b.CloseElement();
        }

        // The size toggle is drawn in every phase, including waiting and ended.
        b.OpenElement(74, "button");
        b.AddAttribute(75, "type", "button");
        b.AddAttribute(76, "class", "cd-size");
        b.AddAttribute(77, "title", _small ? "Agrandar video" : "Achicar video");
        b.AddAttribute(78, "aria-label", _small ? "Agrandar video" : "Achicar video");
        // Only flips the field; ApplyMode clears it again when switching into room mode.
        AddClick(b, 79, () => { _small = !_small; });
        AddIcon(b, 80, _small ? "monitor" : "chevron");
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderHead(RenderTreeBuilder b)
    {
        // The header shows status, intake, patient identity, the consent host element and any
        // error lines, in that order.
        b.OpenElement(83, "div");
        b.AddAttribute(84, "class", "cd-head");

        b.OpenElement(85, "p");
        b.AddAttribute(86, "class", "cd-status");
        b.AddAttribute(87, "role", "status");
        b.OpenElement(88, "span");
        // The dot is lit only when the call is in progress and the connection is up; in any other
        // combination the class is just "cd-dot ".
        b.AddAttribute(89, "class", "cd-dot " + (Call.Phase == CallPhase.InCall && Call.Connected ? "on" : ""));
        b.CloseElement();
        b.AddContent(90, " ");
        b.AddContent(91, Call.StatusLine);
        b.CloseElement();

        // The intake line appears if the patient gave a reason, attached files before joining, or
        // both.
        if (Call.PatientReason is not null || Call.IntakeFiles > 0)
        {
            b.OpenElement(92, "p");
            b.AddAttribute(93, "class", "cd-patient cd-intake");
            AddIcon(b, 94, "info");
            b.AddMarkupContent(96, "\n");
            b.OpenElement(97, "span");
            if (Call.PatientReason is { } reason)
            {
                b.OpenElement(98, "span");
                b.AddMarkupContent(99, "<b>Motivo:</b> ");
                b.AddContent(100, reason);
                b.CloseElement();
            }

            if (Call.IntakeFiles > 0)
            {
                b.OpenElement(101, "button");
                b.AddAttribute(102, "type", "button");
                b.AddAttribute(103, "class", "btn small");
                AddClick(b, 104, () => Show(Panel.Files));
                AddIcon(b, 105, "paperclip");
                b.AddContent(107, " ");
                // Example: IntakeFiles 1 gives the singular text; 3 gives "Ver los 3 archivos que
                // adjuntó".
                b.AddContent(108, Call.IntakeFiles == 1 ? "Ver el archivo que adjuntó" : $"Ver los {Call.IntakeFiles} archivos que adjuntó");
                b.CloseElement();
            }

            b.CloseElement();
            b.CloseElement();
        }

        // With consent received and a name, identity comes from the consent; otherwise, while not
        // ended, the appointment or clinic-history name is shown.
        if (Call.ConsentReceived && Call.PatientName is { } patientName)
        {
            b.OpenElement(109, "p");
            b.AddAttribute(110, "class", "cd-patient");
            AddIcon(b, 111, "check");
            b.AddContent(113, " ");
            b.OpenElement(114, "span");
            b.OpenElement(115, "b");
            b.AddContent(116, patientName);
            b.CloseElement();
            b.AddMarkupContent(117, " · ");
            b.AddContent(118, Call.Consent?.DocumentType);
            b.AddContent(119, " ");
            b.AddContent(120, Call.PatientDocument);
            b.AddMarkupContent(121, " · consentimiento recibido");
            b.CloseElement();
            b.CloseElement();
        }
        else if (!Call.ConsentReceived && Call.AppointmentPatient is { } appointmentPatient && Call.Phase != CallPhase.Ended)
        {
            b.OpenElement(122, "p");
            b.AddAttribute(123, "class", "cd-patient");
            // Without a clinic the patient came from the agenda, so the calendar icon and "Cita
            // de" are used; with a clinic it is the clinical history.
            AddIcon(b, 124, Call.Clinic is null ? "calendar" : "user");
            b.AddContent(126, " ");
            b.OpenElement(127, "span");
            b.AddContent(128, Call.Clinic is null ? "Cita de" : "Historia de");
            b.AddContent(129, " ");
            b.OpenElement(130, "b");
            b.AddContent(131, appointmentPatient);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Host element whose id is passed to the module as ConsentHostId in StartAsync; the web
        // consent UI is placed there by the script.
        b.AddMarkupContent(132, "<div id=\"tele-consent-host\" class=\"cd-consent-web\"></div>");

        // Clinic messages are only relevant when the call belongs to a clinic; the mismatch is an
        // alert, the last error a plain note.
        if (Call.Clinic is not null && ClinicCalls.Mismatch is { } mismatch)
        {
            b.OpenElement(133, "p");
            b.AddAttribute(134, "class", "cd-error small");
            b.AddAttribute(135, "role", "alert");
            AddIcon(b, 136, "alert");
            b.AddContent(138, " ");
            b.AddContent(139, mismatch);
            b.CloseElement();
        }

        if (Call.Clinic is not null && ClinicCalls.LastError is { } clinicError)
        {
            b.OpenElement(140, "p");
            b.AddAttribute(141, "class", "cd-error small");
            AddIcon(b, 142, "info");
            b.AddContent(144, " ");
            b.AddContent(145, clinicError);
            b.CloseElement();
        }

        // The call's error line is suppressed in the Failed phase, where the status line already
        // reports the failure.
        if (Call.Error is { } error && Call.Phase != CallPhase.Failed)
        {
            b.OpenElement(146, "p");
            b.AddAttribute(147, "class", "cd-error small");
            AddIcon(b, 148, "info");
            b.AddContent(150, " ");
            b.AddContent(151, error);
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderTools(RenderTreeBuilder b)
    {
        // The toolbar has two shapes: the full set of controls while the call is not ended, and
        // only the room link and close button once it has ended.
        b.OpenElement(153, "div");
        b.AddAttribute(154, "class", "cd-tools");
        b.AddAttribute(155, "role", "toolbar");
        b.AddAttribute(156, "aria-label", "Herramientas de la videollamada");

        // Every button here delegates to the call service or to local UI state; none calls the
        // module directly.
        if (Call.Phase != CallPhase.Ended)
        {
            b.OpenElement(157, "button");
            b.AddAttribute(158, "type", "button");
            b.AddAttribute(159, "class", "cd-btn basic " + (Call.MicOn ? "" : "off"));
            b.AddAttribute(160, "aria-pressed", Call.MicOn ? "true" : "false");
            b.AddAttribute(161, "title", Call.MicOn ? "Silenciar el micrófono" : "Activar el micrófono");
            AddClick(b, 162, () => Call.ToggleMicAsync());
            AddIcon(b, 163, "mic");
            b.OpenElement(165, "span");
            b.AddContent(166, Call.MicOn ? "Micrófono" : "Silenciado");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(167, "\n");

            b.OpenElement(168, "button");
            b.AddAttribute(169, "type", "button");
            b.AddAttribute(170, "class", "cd-btn basic " + (Call.CamOn ? "" : "off"));
            b.AddAttribute(171, "aria-pressed", Call.CamOn ? "true" : "false");
            b.AddAttribute(172, "title", Call.CamOn ? "Apagar la cámara" : "Encender la cámara");
            // The camera cannot be toggled while audio-only is on.
            b.AddAttribute(173, "disabled", Call.AudioOnly);
            AddClick(b, 174, () => Call.ToggleCamAsync());
            AddIcon(b, 175, "camera");
            b.OpenElement(177, "span");
            b.AddContent(178, Call.CamOn ? "Cámara" : "Sin cámara");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(179, "\n");

            b.OpenElement(180, "button");
            b.AddAttribute(181, "type", "button");
            b.AddAttribute(182, "class", "cd-btn basic " + (Call.AudioOnly ? "on" : ""));
            b.AddAttribute(183, "aria-pressed", Call.AudioOnly ? "true" : "false");
            b.AddAttribute(184, "title", "Solo audio (ahorra datos)");
            AddClick(b, 185, () => Call.SetAudioOnlyAsync(!Call.AudioOnly));
            AddIcon(b, 186, "headphones");
            b.AddMarkupContent(188, "<span>Solo audio</span>");
            b.CloseElement();

            // CanShareScreen is false on Android, so the button is not rendered there at all
            // rather than being disabled.
            if (CanShareScreen)
            {
                b.OpenElement(189, "button");
                b.AddAttribute(190, "type", "button");
                b.AddAttribute(191, "class", "cd-btn room-only " + (Call.ScreenSharing ? "on" : ""));
                b.AddAttribute(192, "aria-pressed", Call.ScreenSharing ? "true" : "false");
                b.AddAttribute(193, "title", Call.ScreenSharing ? "Dejar de compartir la pantalla" : "Compartir su pantalla con el paciente");
                // Screen sharing, file requests, uploads and chat all need the data channel, so
                // they stay disabled until ChannelOpen is true.
                b.AddAttribute(194, "disabled", !Call.ChannelOpen);
                AddClick(b, 195, () => Call.ToggleScreenShareAsync());
                AddIcon(b, 196, "screen-share");
                b.OpenElement(198, "span");
                b.AddContent(199, Call.ScreenSharing ? "Compartiendo" : "Compartir pantalla");
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(200, "button");
            b.AddAttribute(201, "type", "button");
            b.AddAttribute(202, "class", "cd-btn room-only " + (_askOpen ? "on" : ""));
            b.AddAttribute(203, "title", "Pedirle al paciente una foto o un archivo");
            b.AddAttribute(204, "disabled", !Call.ChannelOpen);
            AddClick(b, 205, OpenAsk);
            AddIcon(b, 206, "paperclip");
            b.AddMarkupContent(208, "<span>Pedir archivo</span>");
            b.CloseElement();
            b.AddMarkupContent(209, "\n");

            // A label wraps the hidden InputFile so clicking the label opens the file picker; when
            // uploading is not allowed, the label only gets a disabled class and the input itself
            // is disabled.
            b.OpenElement(210, "label");
            b.AddAttribute(211, "class", "cd-btn room-only " + (!CanSendFiles ? "disabled" : ""));
            b.AddAttribute(212, "title", "Subir una foto o un PDF de este equipo (hasta 10 MB)");
            b.AddAttribute(213, "role", "button");
            b.AddAttribute(214, "tabindex", "0");
            b.AddAttribute(215, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnUploadKey));
            AddIcon(b, 216, "upload");
            b.AddMarkupContent(218, "<span>Subir archivo</span>\n");
            // Accepts images and PDFs; size and type are checked again by CallRoomUi.FileProblem
            // in OnUpload because the accept list is only a picker hint.
            b.OpenComponent<InputFile>(219);
            b.AddComponentParameter(220, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnUpload));
            b.AddComponentParameter(221, "accept", "image/*,application/pdf,.pdf");
            b.AddComponentParameter(222, "style", "display:none");
            b.AddComponentParameter(223, "disabled", !CanSendFiles);
            b.AddComponentReferenceCapture(224, value => _upload = (InputFile)value);
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(225, "\n");

            // The chat button counts as pressed only when the rail is open on the chat panel;
            // Toggle closes the rail if it is pressed again.
            bool chatOn = _panel == Panel.Chat && _railOpen;
            b.OpenElement(226, "button");
            b.AddAttribute(227, "type", "button");
            b.AddAttribute(228, "class", "cd-btn room-only " + (chatOn ? "on" : ""));
            b.AddAttribute(229, "aria-pressed", chatOn ? "true" : "false");
            b.AddAttribute(230, "title", "Chat con el paciente");
            AddClick(b, 231, () => Toggle(Panel.Chat));
            AddIcon(b, 232, "chat");
            b.AddMarkupContent(234, "<span>Chat</span>");
            // AddUnreadBadge uses four sequence numbers (235–238), so the next markup starts at
            // 239.
            AddUnreadBadge(b, 235);
            b.CloseElement();
            b.AddMarkupContent(239, "\n");

            bool notesOn = _panel == Panel.Notes && _railOpen;
            b.OpenElement(240, "button");
            b.AddAttribute(241, "type", "button");
            b.AddAttribute(242, "class", "cd-btn room-only " + (notesOn ? "on" : ""));
            b.AddAttribute(243, "aria-pressed", notesOn ? "true" : "false");
            b.AddAttribute(244, "title", "Apuntes de esta consulta");
            AddClick(b, 245, () => Toggle(Panel.Notes));
            AddIcon(b, 246, "notes");
            b.AddMarkupContent(248, "<span>Apuntes</span>");
            b.CloseElement();

            // Prescription and sick-leave buttons exist only while in call; the profession flags
            // disable them and switch their tooltip.
            if (Call.Phase == CallPhase.InCall)
            {
                b.OpenElement(249, "button");
                b.AddAttribute(250, "type", "button");
                b.AddAttribute(251, "class", "cd-btn rx");
                b.AddAttribute(252, "disabled", !_canPrescribe);
                b.AddAttribute(253, "title", _canPrescribe ? "Abrir la receta con el paciente ya escrito" : "Su profesión no emite recetas");
                AddClick(b, 254, Prescribe);
                AddIcon(b, 255, "rx");
                b.AddMarkupContent(257, "<span>Recetar</span>");
                b.CloseElement();
                b.AddMarkupContent(258, "\n");

                b.OpenElement(259, "button");
                b.AddAttribute(260, "type", "button");
                b.AddAttribute(261, "class", "cd-btn leave");
                b.AddAttribute(262, "disabled", !_canLeave);
                b.AddAttribute(263, "title", _canLeave ? "Abrir el descanso médico" : "Su profesión no emite descansos");
                AddClick(b, 264, SickLeave);
                AddIcon(b, 265, "bed");
                b.AddMarkupContent(267, "<span>Descanso</span>");
                b.CloseElement();
            }

            // The room link and the view toggle both switch to the large video; the link navigates
            // to the room page while ToggleView only sets the service's view override.
            b.OpenElement(268, "a");
            b.AddAttribute(269, "class", "cd-btn companion-only link");
            b.AddAttribute(270, "href", RoomHref);
            b.AddAttribute(271, "title", "Volver a la sala (video grande, chat y archivos)");
            AddIcon(b, 272, "video");
            b.AddMarkupContent(274, "<span>Sala</span>");
            AddUnreadBadge(b, 275);
            b.CloseElement();
            b.AddMarkupContent(279, "\n");

            b.OpenElement(280, "button");
            b.AddAttribute(281, "type", "button");
            b.AddAttribute(282, "class", "cd-btn view");
            b.AddAttribute(283, "title", _room ? "Achicar el video a un costado para escribir (la llamada sigue)" : "Poner el video en grande (la llamada sigue)");
            AddClick(b, 284, ToggleView);
            AddIcon(b, 285, _room ? "sliders" : "monitor");
            b.OpenElement(287, "span");
            b.AddContent(288, _room ? "Video al costado" : "Video grande");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(289, "\n");

            b.OpenElement(290, "button");
            b.AddAttribute(291, "type", "button");
            b.AddAttribute(292, "class", "cd-btn end");
            b.AddAttribute(293, "title", "Terminar la teleconsulta");
            // Ending always goes through the confirmation modal first.
            AddClick(b, 294, () => { _confirmEnd = true; });
            AddIcon(b, 295, "x");
            b.AddMarkupContent(297, "<span>Terminar</span>");
            b.CloseElement();
        }
        else
        {
            // After the call ends only the link to the room and a close button remain; closing
            // calls Call.Clear, after which the dock becomes hidden.
            b.OpenElement(298, "a");
            b.AddAttribute(299, "class", "cd-btn companion-only link");
            b.AddAttribute(300, "href", RoomHref);
            b.AddAttribute(301, "title", "Ir a la sala");
            AddIcon(b, 302, "video");
            b.AddMarkupContent(304, "<span>Sala</span>");
            b.CloseElement();
            b.AddMarkupContent(305, "\n");

            b.OpenElement(306, "button");
            b.AddAttribute(307, "type", "button");
            b.AddAttribute(308, "class", "cd-btn basic close");
            AddClick(b, 309, Call.Clear);
            AddIcon(b, 310, "x");
            b.AddMarkupContent(312, "<span>Cerrar</span>");
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderRail(RenderTreeBuilder b)
    {
        // The rail holds the tab strip, a close button and every panel; hidden panels are still
        // rendered and only toggled with the hidden attribute (see OpenPanel).
        b.OpenElement(317, "div");
        b.AddAttribute(318, "class", "cd-rail");
        b.AddAttribute(319, "role", "region");
        b.AddAttribute(320, "aria-label", "Panel de la sala");
        b.AddMarkupContent(321, "<span class=\"cd-grab\" aria-hidden=\"true\"></span>\n");

        b.OpenElement(322, "div");
        b.AddAttribute(323, "class", "cd-rail-top");
        b.OpenElement(324, "div");
        b.AddAttribute(325, "class", "cd-tabs");
        b.AddAttribute(326, "role", "tablist");
        b.AddAttribute(327, "aria-label", "Secciones de la sala");

        // OpenTab leaves the button open so the caller can add a badge or count before closing it.
        OpenTab(b, 328, Panel.Room, "room", "info", " Sala");
        b.CloseElement();
        b.AddMarkupContent(339, "\n");

        OpenTab(b, 340, Panel.Chat, "chat", "chat", " Chat ");
        // The unread count shows as a badge inside the chat tab itself.
        if (Call.UnreadChat > 0)
        {
            b.OpenElement(351, "span");
            b.AddAttribute(352, "class", "cd-badge");
            b.AddContent(353, Call.UnreadChat);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(354, "\n");

        OpenTab(b, 355, Panel.Files, "files", "paperclip", " Archivos ");
        // FileCount includes both sent documents and call files, so the tab counts everything
        // listed in the files panel.
        if (FileCount > 0)
        {
            b.OpenElement(366, "span");
            b.AddAttribute(367, "class", "cd-count");
            b.AddContent(368, FileCount);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(369, "\n");

        OpenTab(b, 370, Panel.Notes, "notes", "notes", " Apuntes");
        b.CloseElement();

        // The prescription tab exists only for clinic calls with an encounter id; the matching
        // panel is guarded the same way.
        if (Call.ClinicEncounterId is not null)
        {
            OpenTab(b, 381, Panel.Rx, "rx", "rx", " Recetar");
            b.CloseElement();
        }

        b.CloseElement();
        b.AddMarkupContent(392, "\n");

        b.OpenElement(393, "button");
        b.AddAttribute(394, "type", "button");
        b.AddAttribute(395, "class", "btn ghost cd-rail-x");
        b.AddAttribute(396, "title", "Cerrar");
        b.AddAttribute(397, "aria-label", "Cerrar el panel");
        AddClick(b, 398, CloseRail);
        AddIcon(b, 399, "x");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(401, "\n");

        RenderRoomPanel(b);
        b.AddMarkupContent(515, "\n");
        RenderChatPanel(b);
        b.AddMarkupContent(564, "\n");
        RenderFilesPanel(b);

        // The Rx section is rendered only with an encounter id, and its content only after
        // _rxOpened, so the prescription component is not created until the doctor asks for it.
        if (Call.ClinicEncounterId is { } encounterId)
        {
            OpenPanel(b, 674, Panel.Rx, "rx", "cd-rx");
            if (_rxOpened)
            {
                b.OpenComponent<CallPrescribe>(680);
                b.AddComponentParameter(681, "EncounterId", encounterId);
                b.AddComponentParameter(682, "Leave", _rxLeave);
                // Writes back the mode chosen inside CallPrescribe so a re-render does not push
                // the old value into it.
                b.AddComponentParameter(683, "LeaveChanged", EventCallback.Factory.Create<bool>(this, value => _rxLeave = value));
                b.CloseComponent();
            }
            b.CloseElement();
        }

        // The notes panel is always present; the textarea shows Call.Notes and each keystroke goes
        // through OnNotes.
        OpenPanel(b, 684, Panel.Notes, "notes", "cd-notes");
        b.AddMarkupContent(690, "<label class=\"field\" for=\"cd-notes-text\">Apuntes de esta consulta</label>\n");
        b.OpenElement(691, "textarea");
        b.AddAttribute(692, "id", "cd-notes-text");
        b.AddAttribute(693, "value", Call.Notes);
        b.AddAttribute(694, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnNotes));
        // The maxlength attribute limits typing in the browser; OnNotes cuts the value again
        // before storing it.
        b.AddAttribute(695, "maxlength", TelehealthCall.MaxNotesChars);
        b.AddAttribute(696, "placeholder", "Motivo de consulta, hallazgos, plan… Se guardan solos mientras escribe.");
        b.AddAttribute(697, "aria-describedby", "cd-notes-count");
        b.CloseElement();
        b.AddMarkupContent(698, "\n");
        b.OpenElement(699, "p");
        b.AddAttribute(700, "id", "cd-notes-count");
        b.AddAttribute(701, "class", "small muted cd-notes-foot");
        b.OpenElement(702, "span");
        // The counter reflects the stored length, which after OnNotes never exceeds
        // TelehealthCall.MaxNotesChars.
        b.AddContent(703, CallRoomUi.NotesCounter(Call.Notes.Length));
        b.CloseElement();
        b.AddContent(704, " ");
        b.AddMarkupContent(705, "<span>Quedan en el registro de la consulta, solo en este equipo.</span>");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderRoomPanel(RenderTreeBuilder b)
    {
        // The room panel holds consent, time, connection, the event log and the room link card.
        OpenPanel(b, 402, Panel.Room, "room", "cd-info");

        b.OpenElement(408, "div");
        b.AddAttribute(409, "class", "cd-block");
        b.OpenElement(410, "h4");
        AddIcon(b, 411, "user");
        b.AddContent(413, " Paciente y consentimiento");
        b.CloseElement();

        // Four consent states are distinguished: received with evidence available here, received
        // but kept in the browser, declined, and still pending.
        if (Call.ConsentReceived && Call.Consent is { } consent)
        {
            b.OpenElement(414, "p");
            b.OpenElement(415, "b");
            b.AddContent(416, consent.PatientName);
            b.CloseElement();
            b.AddMarkupContent(417, " · ");
            b.AddContent(418, consent.DocumentType);
            b.AddContent(419, " ");
            b.AddContent(420, consent.DocumentNumber);
            b.CloseElement();
            b.AddMarkupContent(421, "\n");

            b.OpenElement(422, "p");
            b.AddAttribute(423, "class", "small");
            b.AddMarkupContent(424, "Aceptó las casillas ");
            // Boxes lists the numbers of the accepted checkboxes, for example "1 2 4".
            b.AddContent(425, Boxes(consent));
            b.AddContent(426, " a las ");
            // Shown as HH:mm in the agenda's offset rather than the machine's local time.
            b.AddContent(427, consent.ReceivedAtUtc.ToOffset(AgendaTime.PeruOffset).ToString("HH:mm"));
            b.AddContent(428, ".");
            b.CloseElement();
            b.AddMarkupContent(429, "\n");

            b.OpenElement(430, "p");
            b.AddAttribute(431, "class", "small muted");
            b.AddMarkupContent(432, "Texto versión ");
            b.AddContent(433, consent.TextVersion);
            b.AddMarkupContent(434, " · huella ");
            // Only the first 12 characters of the SHA-256 text are displayed as a short
            // fingerprint.
            b.AddContent(435, consent.TextSha256[..12]);
            b.AddContent(436, ". ");
            // The storage note depends on context: clinic calls keep the proof in the patient
            // history, others on this device and, with an appointment, also in it.
            b.AddContent(437, Call.Clinic is not null
                ? "La constancia se guarda en la historia del paciente."
                : "Guardado solo en este equipo" + (Call.AppointmentId is not null ? " y en la cita." : "."));
            b.CloseElement();
        }
        else if (Call.ConsentReceived)
        {
            // Consent was received but the evidence object is absent, which is the browser-only
            // case, so no name or document can be shown.
            b.AddMarkupContent(438, "<p class=\"small muted\">Consentimiento recibido. Por privacidad, en la web la constancia se queda en este navegador (arriba, «Descargar constancia»); .NET no recibe el nombre ni el documento.</p>");
        }
        else if (Call.PatientDeclined)
        {
            // A declined consent replaces the waiting text with a warning.
            b.AddMarkupContent(439, "<p class=\"cd-warn\">El paciente no aceptó. Sin su consentimiento escrito no se puede hacer la teleconsulta (NTS 235). Puede ofrecerle una cita presencial.</p>");
        }
        else
        {
            // While waiting, the expected patient from the agenda or clinic history is named if
            // known.
            if (Call.AppointmentPatient is { } appointmentPatient)
            {
                b.OpenElement(440, "p");
                b.OpenElement(441, "b");
                b.AddContent(442, appointmentPatient);
                b.CloseElement();
                b.AddContent(443, " ");
                b.OpenElement(444, "span");
                b.AddAttribute(445, "class", "small muted");
                b.AddContent(446, Call.Clinic is null ? "· de la agenda" : "· de la historia clínica");
                b.CloseElement();
                b.CloseElement();
            }

            b.AddMarkupContent(447, "<p class=\"small muted\">Cuando el paciente abra el enlace, leerá el consentimiento (teleconsulta y uso de sus datos), marcará las casillas y escribirá su nombre y su documento. Recién entonces empieza la imagen.</p>");
        }

        b.CloseElement();
        b.AddMarkupContent(448, "\n");

        b.OpenElement(449, "div");
        b.AddAttribute(450, "class", "cd-block");
        b.OpenElement(451, "h4");
        AddIcon(b, 452, "timer");
        b.AddContent(454, " Tiempo");
        b.CloseElement();
        // The timer component is used only once InCallSinceUtc has a value; before that a text
        // explains when counting starts.
        if (Call.InCallSinceUtc.HasValue)
        {
            b.OpenComponent<CallTimer>(455);
            b.AddComponentParameter(456, "Since", Call.InCallSinceUtc);
            b.AddComponentParameter(457, "EndsAt", Call.CallEndsAt);
            b.AddComponentParameter(458, "Class", "big");
            b.CloseComponent();
            b.AddMarkupContent(459, "\n");
            b.OpenElement(460, "p");
            b.AddAttribute(461, "class", "small muted");
            // EndsAtText returns null when the plan sets no limit, which selects the second
            // sentence.
            b.AddContent(462, CallRoomUi.EndsAtText(Call.CallEndsAt) is { } endsAt
                ? "Su plan permite la llamada " + endsAt + "."
                : "Su plan no limita la duración de esta llamada.");
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(463, "<p class=\"small muted\">El tiempo empieza a contar cuando el paciente acepta el consentimiento.</p>");
        }
        b.CloseElement();
        b.AddMarkupContent(464, "\n");

        b.OpenElement(465, "div");
        b.AddAttribute(466, "class", "cd-block");
        b.OpenElement(467, "h4");
        AddIcon(b, 468, "signal");
        b.AddMarkupContent(470, " Conexión");
        b.CloseElement();
        // With a measurement the level, label and detailed QualityTitle are shown; without one the
        // text depends on the phase and RelayText describes the fallback server.
        if (Call.Quality is { } quality)
        {
            b.OpenElement(471, "p");
            b.OpenElement(472, "span");
            b.AddAttribute(473, "class", "cd-qdot q-" + quality.Level);
            b.CloseElement();
            b.AddContent(474, " ");
            b.OpenElement(475, "b");
            b.AddContent(476, quality.Label);
            b.CloseElement();
            b.AddContent(477, " ");
            b.OpenElement(478, "span");
            b.AddAttribute(479, "class", "small muted");
            b.AddMarkupContent(480, "· ");
            b.AddContent(481, QualityTitle(quality));
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(482, "p");
            b.AddAttribute(483, "class", "small muted");
            b.AddContent(484, Call.Phase == CallPhase.InCall ? "Midiendo la conexión…" : "Se mide cuando empiece la llamada.");
            b.AddContent(485, " ");
            b.AddContent(486, RelayText);
            b.CloseElement();
        }
        b.CloseElement();

        // The weak-signal hint only appears for a poor measurement during the call and when
        // audio-only is not already on.
        if (Call.Quality is { Level: "poor" } && !Call.AudioOnly && Call.Phase == CallPhase.InCall)
        {
            b.OpenElement(487, "p");
            b.AddAttribute(488, "class", "cd-warn small cd-weak");
            AddIcon(b, 489, "signal");
            b.AddMarkupContent(491, " La señal está débil. Si la imagen se corta, use «Solo audio»: la voz necesita mucho menos conexión.");
            b.CloseElement();
        }

        if (Call.Events.Count > 0)
        {
            b.OpenElement(492, "details");
            b.AddAttribute(493, "class", "cd-block cd-log");
            b.OpenElement(494, "summary");
            AddIcon(b, 495, "clock");
            b.AddMarkupContent(497, " Bitácora de la llamada ");
            b.OpenElement(498, "span");
            b.AddAttribute(499, "class", "cd-count");
            b.AddContent(500, Call.Events.Count);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(501, "\n");
            b.OpenElement(502, "ul");
            // Iterating from the last index lists the newest events first, while the count in the
            // summary still covers all entries.
            for (int i = Call.Events.Count - 1; i >= 0; i--)
            {
                CallEvent entry = Call.Events[i];
                b.OpenElement(503, "li");
                b.OpenElement(504, "time");
                b.AddAttribute(505, "datetime", entry.AtUtc.ToString("o"));
                b.AddContent(506, entry.AtUtc.ToOffset(AgendaTime.PeruOffset).ToString("HH:mm:ss"));
                b.CloseElement();
                b.AddContent(507, " ");
                b.AddContent(508, entry.Text);
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(509, "\n");
            b.OpenElement(510, "p");
            b.AddAttribute(511, "class", "small muted");
            b.AddContent(512, Call.Clinic is not null
                ? "Al terminar queda en la nota de la teleconsulta, en la historia del paciente."
                : "Entradas, salidas y fallas de señal de esta llamada.");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenComponent<RoomLinkCard>(513);
        b.AddComponentParameter(514, "Class", "compact");
        b.CloseComponent();

        b.CloseElement();
    }

    private void RenderChatPanel(RenderTreeBuilder b)
    {
        OpenPanel(b, 516, Panel.Chat, "chat", "cd-chat");

        // aria-live polite lets screen readers announce new messages without interrupting.
        b.OpenElement(522, "div");
        b.AddAttribute(523, "class", "cd-chat-list");
        b.AddAttribute(524, "aria-live", "polite");
        b.AddAttribute(525, "aria-label", "Mensajes");
        // The empty hint depends on whether the channel is open.
        if (Call.Chat.Count == 0)
        {
            b.OpenElement(526, "p");
            b.AddAttribute(527, "class", "small muted cd-chat-empty");
            b.AddContent(528, Call.ChannelOpen
                ? "Escriba un mensaje corto al paciente: lo verá en su celular."
                : "El chat se activa cuando el paciente entra a la sala.");
            b.CloseElement();
        }

        // Messages are listed newest first, like the event log.
        for (int i = Call.Chat.Count - 1; i >= 0; i--)
        {
            ChatMessage message = Call.Chat[i];
            b.OpenElement(529, "div");
            b.AddAttribute(530, "class", "cd-msg " + (message.FromPatient ? "theirs" : "mine"));
            b.OpenElement(531, "span");
            b.AddContent(532, message.Text);
            b.CloseElement();
            b.AddMarkupContent(533, "\n");
            b.OpenElement(534, "time");
            b.AddAttribute(535, "datetime", message.AtUtc.ToString("o"));
            b.AddContent(536, message.AtUtc.ToOffset(AgendaTime.PeruOffset).ToString("HH:mm"));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(537, "\n");

        b.OpenElement(538, "form");
        b.AddAttribute(539, "class", "cd-chat-form");
        b.AddAttribute(540, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendChat));
        // preventDefault stops the browser from submitting the form and reloading; SendChat runs
        // in its place.
        b.AddEventPreventDefaultAttribute(541, "onsubmit", true);
        b.OpenElement(542, "input");
        b.AddAttribute(543, "type", "text");
        b.AddAttribute(544, "value", _chatText);
        // The field value is kept in _chatText on every input so the send button's disabled state
        // can follow it.
        b.AddAttribute(545, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _chatText = e.Value?.ToString() ?? ""));
        b.AddAttribute(546, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnChatKey));
        b.AddAttribute(547, "maxlength", 2000);
        b.AddAttribute(548, "placeholder", "Escriba al paciente…");
        b.AddAttribute(549, "aria-label", "Mensaje para el paciente");
        b.AddAttribute(550, "disabled", !Call.ChannelOpen);
        b.AddAttribute(551, "autocomplete", "off");
        b.CloseElement();
        b.AddMarkupContent(552, "\n");
        b.OpenElement(553, "button");
        b.AddAttribute(554, "type", "submit");
        b.AddAttribute(555, "class", "btn primary");
        // Whitespace-only text counts as empty, matching the Trim check in SendChat.
        b.AddAttribute(556, "disabled", !Call.ChannelOpen || _chatText.Trim().Length == 0);
        b.AddAttribute(557, "title", "Enviar (Enter)");
        AddIcon(b, 558, "send");
        b.AddMarkupContent(560, "<span class=\"cd-send-text\">Enviar</span>");
        b.CloseElement();
        b.CloseElement();

        if (_chatMsg is not null)
        {
            b.OpenElement(561, "p");
            b.AddAttribute(562, "class", "small cd-warn");
            b.AddContent(563, _chatMsg);
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderFilesPanel(RenderTreeBuilder b)
    {
        OpenPanel(b, 565, Panel.Files, "files", "cd-files");

        // The ask form is always rendered; the open class set by OpenAsk reveals it.
        b.OpenElement(571, "form");
        b.AddAttribute(572, "class", "cd-ask " + (_askOpen ? "open" : ""));
        b.AddAttribute(573, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AskFile));
        b.AddEventPreventDefaultAttribute(574, "onsubmit", true);
        b.AddMarkupContent(575, "<label class=\"field\" for=\"cd-ask-note\">Pedir al paciente una foto o un archivo</label>\n");
        b.OpenElement(576, "div");
        b.AddAttribute(577, "class", "cd-ask-row");
        b.OpenElement(578, "input");
        b.AddAttribute(579, "id", "cd-ask-note");
        b.AddAttribute(580, "type", "text");
        b.AddAttribute(581, "value", _askNote);
        b.AddAttribute(582, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _askNote = e.Value?.ToString() ?? ""));
        b.AddAttribute(583, "maxlength", "200");
        b.AddAttribute(584, "placeholder", "Ej.: la foto del análisis de sangre");
        // Input and button are locked while the request is pending and while there is no channel.
        b.AddAttribute(585, "disabled", !Call.ChannelOpen || _asking);
        b.AddAttribute(586, "autocomplete", "off");
        // The captured reference is what OnAfterRenderAsync focuses after OpenAsk.
        b.AddElementReferenceCapture(587, element => _askInput = element);
        b.CloseElement();
        b.AddMarkupContent(588, "\n");
        b.OpenElement(589, "button");
        b.AddAttribute(590, "type", "submit");
        b.AddAttribute(591, "class", "btn");
        b.AddAttribute(592, "disabled", !Call.ChannelOpen || _asking);
        AddIcon(b, 593, "paperclip");
        b.AddContent(595, " Pedir");
        b.CloseElement();
        b.CloseElement();

        // Status priority: the result of the last request, then the no-channel note, then the
        // general hint.
        if (_askMsg is not null)
        {
            b.OpenElement(596, "p");
            b.AddAttribute(597, "class", "small " + (_askOk ? "cd-ok" : "cd-warn"));
            b.AddAttribute(598, "role", "status");
            b.AddContent(599, _askMsg);
            b.CloseElement();
        }
        else if (!Call.ChannelOpen)
        {
            b.AddMarkupContent(600, "<p class=\"small muted\">Disponible cuando el paciente esté en la sala.</p>");
        }
        else
        {
            b.AddMarkupContent(601, "<p class=\"small muted\">En su celular aparecerá «Enviar foto o archivo» con su nota.</p>");
        }
        b.CloseElement();

        // The in-progress line takes precedence over the last upload result.
        if (_uploadName is { } uploading)
        {
            b.OpenElement(602, "p");
            b.AddAttribute(603, "class", "cd-upload");
            b.AddAttribute(604, "role", "status");
            b.AddMarkupContent(605, "<span class=\"cd-spin\" aria-hidden=\"true\"></span> Enviando ");
            b.AddContent(606, uploading);
            b.AddMarkupContent(607, "…");
            b.CloseElement();
        }
        else if (_uploadMsg is not null)
        {
            b.OpenElement(608, "p");
            b.AddAttribute(609, "class", "small " + (_uploadOk ? "cd-ok" : "cd-warn") + " cd-upload");
            b.AddAttribute(610, "role", "status");
            AddIcon(b, 611, _uploadOk ? "check" : "alert");
            b.AddContent(613, " ");
            b.AddContent(614, _uploadMsg);
            b.CloseElement();
        }

        // The explanatory text appears only while both lists are empty.
        if (FileCount == 0)
        {
            b.AddMarkupContent(615, "<p class=\"small muted\">Aquí aparecen los documentos que envíe (receta, descanso), los archivos que suba y lo que mande el paciente (por ejemplo, la foto de un análisis). Todo viaja cifrado entre los dos equipos; nada pasa por el servidor de RaldaRix.</p>");
        }

        b.OpenElement(616, "ul");
        b.AddAttribute(617, "class", "cd-file-list");
        // Sent documents come first; OnActivity stored them without bytes, so they have no view or
        // open buttons.
        foreach (CallFile doc in _documents)
        {
            b.OpenElement(618, "li");
            b.AddAttribute(619, "class", "cd-file");
            b.OpenElement(620, "span");
            b.AddAttribute(621, "class", "cd-file-ico pdf");
            AddIcon(b, 622, "file");
            b.CloseElement();
            b.AddMarkupContent(624, "\n");
            b.OpenElement(625, "span");
            b.AddAttribute(626, "class", "cd-file-text");
            b.OpenElement(627, "b");
            b.AddContent(628, doc.Name);
            b.CloseElement();
            b.OpenElement(629, "small");
            b.AddContent(630, doc.Note);
            b.AddMarkupContent(631, " · ");
            b.AddContent(632, CallRoomUi.FileLine(doc));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Call files may come from either side; files from the patient get the theirs class.
        foreach (CallFile file in Call.Files)
        {
            b.OpenElement(633, "li");
            b.AddAttribute(634, "class", "cd-file " + (file.FromPatient ? "theirs" : ""));
            b.OpenElement(635, "span");
            b.AddAttribute(636, "class", "cd-file-ico " + (file.IsImage ? "img" : "pdf"));
            AddIcon(b, 637, CallRoomUi.FileIcon(file.Mime, file.Name));
            b.CloseElement();
            b.AddMarkupContent(639, "\n");
            b.OpenElement(640, "span");
            b.AddAttribute(641, "class", "cd-file-text");
            b.OpenElement(642, "b");
            b.AddContent(643, file.Name);
            b.CloseElement();
            b.AddMarkupContent(644, "\n");
            b.OpenElement(645, "small");
            b.AddContent(646, CallRoomUi.FileLine(file));
            b.AddContent(647, file.Note is { } note ? " · «" + note + "»" : "");
            b.CloseElement();
            if (file.InBrowser)
            {
                b.OpenElement(648, "small");
                b.AddAttribute(649, "class", "cd-ok");
                AddIcon(b, 650, "lock");
                b.AddContent(652, " Guardado en este navegador");
                b.CloseElement();
            }
            b.CloseElement();

            // Files without bytes show no action buttons; OnFileReceived passes null bytes when
            // the module sent none.
            if (file.Bytes is not null)
            {
                b.OpenElement(653, "span");
                b.AddAttribute(654, "class", "cd-file-btns");
                // Inline viewing is limited to images up to MaxInlineImageBytes, because
                // RenderPreview embeds the whole file as a base64 data URI.
                if (file.IsImage && file.Size <= CallRoomUi.MaxInlineImageBytes)
                {
                    b.OpenElement(655, "button");
                    b.AddAttribute(656, "type", "button");
                    b.AddAttribute(657, "class", "btn small");
                    AddClick(b, 658, () => { _preview = file; });
                    AddIcon(b, 659, "image");
                    b.AddContent(661, " Ver");
                    b.CloseElement();
                }

                // The open button follows CanOpen, which also rules out non-PDF files on Android.
                if (CanOpen(file))
                {
                    b.OpenElement(662, "button");
                    b.AddAttribute(663, "type", "button");
                    b.AddAttribute(664, "class", "btn small");
                    AddClick(b, 665, () => OpenFile(file));
                    AddIcon(b, 666, "external");
                    b.AddContent(668, " Abrir");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        if (_fileMsg is not null)
        {
            b.OpenElement(669, "p");
            b.AddAttribute(670, "class", "small cd-warn");
            b.AddAttribute(671, "role", "status");
            b.AddContent(672, _fileMsg);
            b.CloseElement();
        }

        // Host element for the browser-side file area, filled by the script rather than by this
        // component.
        b.AddMarkupContent(673, "<div id=\"tele-files-web\" class=\"cd-files-web\"></div>");
        b.CloseElement();
    }

    private void RenderPreview(RenderTreeBuilder b)
    {
        // The pattern requires both a preview and its bytes; a file without bytes draws no
        // lightbox.
        if (_preview is not { Bytes: { } bytes } preview)
        {
            return;
        }

        b.OpenElement(706, "div");
        b.AddAttribute(707, "class", "modal-backdrop fade-in");
        // Clicking the backdrop closes the lightbox.
        AddClick(b, 708, () => { _preview = null; });
        b.OpenElement(709, "div");
        b.AddAttribute(710, "class", "modal-card cd-lightbox");
        // Stopping propagation on the card keeps clicks inside it from reaching the backdrop's
        // close handler.
        b.AddEventStopPropagationAttribute(711, "onclick", true);
        b.AddAttribute(712, "role", "dialog");
        b.AddAttribute(713, "aria-modal", "true");
        b.AddAttribute(714, "aria-label", preview.Name);
        b.OpenElement(715, "img");
        // Example: a PNG becomes "data:image/png;base64,…" with the full content inline, hence the
        // size limit checked before offering Ver.
        b.AddAttribute(716, "src", "data:" + preview.Mime + ";base64," + Convert.ToBase64String(bytes));
        b.AddAttribute(717, "alt", preview.Name);
        b.CloseElement();
        b.AddMarkupContent(718, "\n");
        b.OpenElement(719, "div");
        b.AddAttribute(720, "class", "row cd-lightbox-foot");
        b.OpenElement(721, "span");
        b.AddAttribute(722, "class", "small muted");
        b.AddContent(723, preview.Name);
        b.AddMarkupContent(724, " · ");
        b.AddContent(725, CallRoomUi.FileLine(preview));
        b.CloseElement();
        b.AddMarkupContent(726, "\n<span class=\"spacer\"></span>");
        if (CanOpen(preview))
        {
            b.OpenElement(727, "button");
            b.AddAttribute(728, "type", "button");
            b.AddAttribute(729, "class", "btn small");
            AddClick(b, 730, () => OpenFile(preview));
            AddIcon(b, 731, "external");
            b.AddContent(733, " Abrir");
            b.CloseElement();
        }
        b.OpenElement(734, "button");
        b.AddAttribute(735, "type", "button");
        b.AddAttribute(736, "class", "btn small");
        AddClick(b, 737, () => { _preview = null; });
        b.AddContent(738, "Cerrar");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderConfirmEnd(RenderTreeBuilder b)
    {
        // The confirmation only exists while _confirmEnd is set; Escape and the backdrop clear it.
        if (!_confirmEnd)
        {
            return;
        }

        b.OpenElement(739, "div");
        b.AddAttribute(740, "class", "modal-backdrop fade-in");
        // Backdrop click and "Seguir en la llamada" both just dismiss the dialog without touching
        // the call.
        AddClick(b, 741, () => { _confirmEnd = false; });
        b.OpenElement(742, "div");
        b.AddAttribute(743, "class", "modal-card wz-slide");
        b.AddEventStopPropagationAttribute(744, "onclick", true);
        b.AddAttribute(745, "role", "dialog");
        b.AddAttribute(746, "aria-modal", "true");
        b.AddAttribute(747, "aria-label", "Terminar la teleconsulta");
        b.AddMarkupContent(748, "<h2>¿Terminar la teleconsulta?</h2>\n");
        b.AddMarkupContent(749, "<p class=\"muted\">El enlace del paciente dejará de funcionar. Si solo quiere salir un momento, use «Salir sin cerrar la sala»: el paciente podrá esperarle.</p>\n");
        b.OpenElement(750, "div");
        b.AddAttribute(751, "class", "row");
        b.AddAttribute(752, "style", "justify-content:flex-end;margin-top:14px;flex-wrap:wrap");
        b.OpenElement(753, "button");
        b.AddAttribute(754, "class", "btn ghost");
        AddClick(b, 755, () => { _confirmEnd = false; });
        b.AddContent(756, "Seguir en la llamada");
        b.CloseElement();
        b.AddMarkupContent(757, "\n");
        b.OpenElement(758, "button");
        b.AddAttribute(759, "class", "btn");
        // Hangs up without closing the room, so the patient's link keeps working.
        AddClick(b, 760, () => End(false));
        b.AddContent(761, "Salir sin cerrar la sala");
        b.CloseElement();
        b.AddMarkupContent(762, "\n");
        b.OpenElement(763, "button");
        b.AddAttribute(764, "class", "btn danger");
        // Hangs up and closes the room.
        AddClick(b, 765, () => End(true));
        AddIcon(b, 766, "x");
        b.AddContent(768, " Terminar y cerrar la sala");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Takes two sequence numbers, seq for the component and seq + 1 for its Name parameter, which
    /// is why callers leave a gap after each icon.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.CloseComponent();
    }

    /// <summary>
    /// Both overloads bind the handler through EventCallback with this component as receiver, so
    /// Blazor re-renders after the handler finishes; the Task overload waits for async handlers
    /// first.
    /// </summary>
    private void AddClick(RenderTreeBuilder b, int seq, Action action) =>
        b.AddAttribute(seq, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));

    private void AddClick(RenderTreeBuilder b, int seq, Func<Task> action) =>
        b.AddAttribute(seq, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));

    /// <summary>
    /// Renders nothing when there are no unread messages, otherwise uses seq through seq + 3.
    /// </summary>
    private void AddUnreadBadge(RenderTreeBuilder b, int seq)
    {
        if (Call.UnreadChat <= 0)
        {
            return;
        }

        b.OpenElement(seq, "span");
        b.AddAttribute(seq + 1, "class", "cd-badge");
        b.AddAttribute(seq + 2, "aria-label", Call.UnreadChat + " mensajes sin leer");
        b.AddContent(seq + 3, Call.UnreadChat);
        b.CloseElement();
    }

    /// <summary>Abre el botón de una pestaña; quien llama lo cierra.</summary>
    private void OpenTab(RenderTreeBuilder b, int seq, Panel panel, string key, string icon, string label)
    {
        // Uses seq through seq + 10 (the icon takes seq + 8 and seq + 9); the tab id and
        // aria-controls pair with the ids set by OpenPanel for the same key.
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "type", "button");
        b.AddAttribute(seq + 2, "role", "tab");
        b.AddAttribute(seq + 3, "id", "cd-tab-" + key);
        b.AddAttribute(seq + 4, "class", "cd-tab " + (_panel == panel ? "on" : ""));
        b.AddAttribute(seq + 5, "aria-selected", _panel == panel ? "true" : "false");
        b.AddAttribute(seq + 6, "aria-controls", "cd-panel-" + key);
        AddClick(b, seq + 7, () => Show(panel));
        AddIcon(b, seq + 8, icon);
        b.AddContent(seq + 10, label);
    }

    /// <summary>Abre la sección de una pestaña; quien llama la cierra.</summary>
    private void OpenPanel(RenderTreeBuilder b, int seq, Panel panel, string key, string cssClass)
    {
        // The section stays in the render tree when not selected and is only hidden, so panel
        // content such as CallPrescribe keeps its state when switching tabs.
        b.OpenElement(seq, "section");
        b.AddAttribute(seq + 1, "id", "cd-panel-" + key);
        b.AddAttribute(seq + 2, "class", "cd-panel " + cssClass);
        b.AddAttribute(seq + 3, "role", "tabpanel");
        b.AddAttribute(seq + 4, "aria-labelledby", "cd-tab-" + key);
        b.AddAttribute(seq + 5, "hidden", _panel != panel);
    }

    /// <summary>
    /// Runs once per component instance: settles a stale call, registers as transport, wires the
    /// events, computes the initial mode and reads the profession.
    /// </summary>
    protected override void OnInitialized()
    {
        // Si la sesión se recargó con una llamada a medias, el proceso que la tenía murió igual.
        if (Call.IsActive)
        {
            Call.MarkInterrupted();
        }

        // From here the service can reach this component through ICallTransport; DisposeAsync
        // calls Detach to undo it.
        Call.Attach(this);
        // Four subscriptions are made here; DisposeAsync removes all of them, one directly and
        // three through DisposeUi.
        Call.Changed += Refresh;
        Call.Activity += OnActivity;
        ClinicCalls.Changed += Refresh;
        Nav.LocationChanged += OnLocationChanged;
        // The initial mode comes from the current URI combined with any view override already
        // stored in the service.
        _room = CallRoomUi.IsRoom(Nav.Uri, Call.ViewOverride);

        // Receta y descanso dependen de lo que la profesión puede emitir.
        Profession profession = Profiles.Current.ProfessionInfo;
        // Refresh repeats these two reads, so a profile change is picked up on the next service
        // event.
        _canPrescribe = profession.CanPrescribe;
        _canLeave = profession.CanIssueSickLeave;
    }

    /// <summary>
    /// Tras cada render, si hay llamada, el módulo vuelve a enganchar los videos (<c>reattach</c>),
    /// porque Blazor puede haber renovado los elementos.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before awaiting so a render that happens during the focus call does
        // not focus again.
        if (_focusAsk)
        {
            _focusAsk = false;
            try
            {
                await _askInput.FocusAsync();
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { }
        }

        // Reattaches only when the module is loaded and a call is active; JavaScript failures and
        // a lost connection are ignored, since the next render retries.
        if (_module is not null && Call.IsActive)
        {
            try
            {
                await _module.InvokeVoidAsync("reattach");
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { }
        }
    }

    /// <summary>
    /// El módulo se carga la primera vez que se usa, no al abrir la página.
    /// </summary>
    private async Task<IJSObjectReference> ModuleAsync()
    {
        // The module is imported once and reused by every transport method.
        _module ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/RaldaRix.Shared/telesalud/host.js");
        // The object reference is created with the module so start and quota always have it to
        // pass along.
        _self ??= DotNetObjectReference.Create(this);
        return _module;
    }

    /// <summary>
    /// Chooses the overlay text by phase; in call it only appears when the patient is audio-only or
    /// the image has not arrived yet.
    /// </summary>
    private string NoteText => Call.Phase switch
    {
        CallPhase.Waiting => "Esperando al paciente",
        CallPhase.Connecting => "Conectando con el paciente…",
        CallPhase.Consent => "El paciente está leyendo el consentimiento. La imagen empieza cuando acepte.",
        CallPhase.InCall => Call.PeerAudioOnly ? "El paciente está en solo audio" : "Conectando la imagen…",
        CallPhase.Ended => "La videollamada terminó",
        _ => "Preparando…",
    };

    /// <summary>
    /// El detalle de la señal: demora, pérdida, si va por servidor de apoyo y si el video está reducido.
    /// </summary>
    private static string QualityTitle(CallQuality q) =>
        $"{(q.RttMs is { } rtt ? $"Demora {rtt} ms" : "Midiendo")}{(q.LossPct is { } loss ? $" · pérdida {loss:0.#} %" : "")}"
        + $" · {(q.Relay ? "por servidor de apoyo" : "conexión directa")}"
        + (q.Low ? " · video reducido para cuidar la conexión" : "");

    /// <summary>
    /// Qué servidor de apoyo hay si la conexión directa no funciona.
    /// </summary>
    private string RelayText => Call.Relay switch
    {
        "none" => "Sin servidor de apoyo: solo conexión directa.",
        "cloudflare" => "Servidor de apoyo disponible (Cloudflare) si la conexión directa no funciona.",
        _ => "Servidor de apoyo disponible (ESSALUDNET) si la conexión directa no funciona.",
    };

    /// <summary>
    /// Case-insensitive, so "android" or "ANDROID" also hides the screen-share button.
    /// </summary>
    private bool CanShareScreen => !Host.PlatformName.Equals("Android", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Se puede subir un archivo si hay llamada, el canal está abierto y no se está enviando otro.
    /// </summary>
    private bool CanSendFiles => Call.IsActive && Call.ChannelOpen && _uploadName is null;

    /// <summary>
    /// Sent documents plus call files, used by the tab count and the empty-state check.
    /// </summary>
    private int FileCount => _documents.Count + Call.Files.Count;

    /// <summary>Si hay de dónde sacar el archivo para abrirlo: los bytes, el equipo y, en Android, solo los PDF.</summary>
    private bool CanOpen(CallFile f) =>
        f.Bytes is not null
        && Host.CanSignLocally
        && !Host.IsDevPreview
        && (!Host.PlatformName.Equals("Android", StringComparison.OrdinalIgnoreCase)
            || f.Mime.Equals("application/pdf", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps the four consent flags to 1-based positions in a fixed order and drops the false ones;
    /// example: true, false, true, true gives "1 3 4", and all false gives an empty string.
    /// </summary>
    private static string Boxes(VideoConsentEvidence c) => string.Join(
        " ", new[] { c.Teleconsultation, c.PersonalData, c.Documents, c.Reminders }.Select((b, i) => b ? (i + 1).ToString() : null).OfType<string>());

    /// <summary>
    /// Attached to NavigationManager.LocationChanged and removed in DisposeUi.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Al cambiar de página se olvida la forma elegida a mano y se aplica la de la nueva página.
        Call.SetView(null);
        // Uses the new location from the event, after the override was cleared.
        ApplyMode(e.Location);
    }

    /// <summary>
    /// Recomputes room versus companion mode and changes state only when the mode actually flips,
    /// so repeated calls from Refresh leave manual choices like _small alone.
    /// </summary>
    private void ApplyMode(string uri)
    {
        bool room = CallRoomUi.IsRoom(uri, Call.ViewOverride);
        // No change means nothing to reset and no extra render.
        if (room == _room)
        {
            return;
        }

        // Entering the room only restores the video size; leaving it closes the rail, the ask form
        // and the preview, which belong to the room layout.
        _room = room;
        if (room)
        {
            // En la sala el video vuelve a su tamaño.
            _small = false;
        }
        else
        {
            _railOpen = false;
            _askOpen = false;
            _preview = null;
        }

        // Requests a render through the dispatcher, since this can run from navigation or service
        // events.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Cambia entre video en grande y video al costado sin colgar.
    /// </summary>
    private void ToggleView() => Call.SetView(!_room);

    // ---------- la cápsula ----------

    [JSInvokable]
    public Task OnCallEvent(string type, string json) => InvokeAsync(() => Call.OnEvent(type, json));

    /// <summary>
    /// Called by the module with the raw consent form; when consent stays in the browser it answers
    /// with a refusal instead of passing the data to the service.
    /// </summary>
    [JSInvokable]
    public async Task<ConsentVerdict> OnConsentAccept(string raw)
    {
        if (Call.KeepConsentInBrowser)
        {
            // El consentimiento se queda en el navegador: aquí no se recibe.
            return new ConsentVerdict(false, "no disponible");
        }

        // The verdict is assigned inside the dispatcher lambda and read after the await; the
        // initial error value is what gets returned if the lambda does not replace it.
        var verdict = new ConsentVerdict(false, "error");
        await InvokeAsync(() => { verdict = Call.OnConsentAccept(raw); });
        return verdict;
    }

    /// <summary>
    /// Bound to the textarea's input event and stores the value straight into the service's notes.
    /// </summary>
    private void OnNotes(ChangeEventArgs e)
    {
        // Se acota antes de guardarlo.
        string notes = e.Value?.ToString() ?? "";
        // Example: a paste longer than MaxNotesChars is cut to its first MaxNotesChars characters
        // before being stored.
        Call.Notes = notes.Length > TelehealthCall.MaxNotesChars ? notes[..TelehealthCall.MaxNotesChars] : notes;
    }

    /// <summary>
    /// Guarda el archivo recibido en <c>telesalud/archivos-recibidos/</c> (una vez por archivo) y lo abre
    /// con el programa del equipo.
    /// </summary>
    private async Task OpenFile(CallFile f)
    {
        // Sent documents have no bytes and are never saved or opened here.
        if (f.Bytes is null)
        {
            return;
        }

        _fileMsg = null;

        try
        {
            // The path is cached per file id, so opening the same file again reuses the written
            // file without rewriting it.
            if (!_savedPaths.TryGetValue(f.Id, out string? path))
            {
                // One folder per room under the data directory; a call without a room id uses the
                // folder "sala", and the name passes through SafeFileName first.
                string folder = Path.Combine(Host.DataDirectory, "telesalud", "archivos-recibidos", TelehealthCall.SafeFileName(Call.RoomId ?? "sala"));
                Directory.CreateDirectory(folder);
                // Prefixing the id keeps two files with the same name from overwriting each other.
                path = Path.Combine(folder, TelehealthCall.SafeFileName(f.Id + "-" + f.Name));
                await File.WriteAllBytesAsync(path, f.Bytes);
                _savedPaths[f.Id] = path;
            }

            // The platform host opens the file with the device's associated program.
            await Host.OpenFileAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // IO, permission, host and process-start errors become a message in the files panel
            // instead of propagating.
            _fileMsg = "No se pudo abrir el archivo en este equipo.";
        }
    }

    /// <summary>
    /// Handles the InputFile change: it validates, reads the file into memory, sends it through the
    /// service and reports the result in the files panel.
    /// </summary>
    private async Task OnUpload(InputFileChangeEventArgs e)
    {
        IBrowserFile file = e.File;
        _uploadMsg = null;
        // The files panel is opened first so the user sees the validation or upload status.
        Show(Panel.Files);

        // A non-null problem stops the upload before anything is read.
        string? problem = CallRoomUi.FileProblem(file.Size, file.Name, file.ContentType);
        if (problem is not null)
        {
            _uploadOk = false;
            _uploadMsg = problem;
            return;
        }

        // Setting the name shows the spinner and blocks further uploads through CanSendFiles until
        // the finally block clears it.
        _uploadName = file.Name;
        try
        {
            using var buffer = new MemoryStream();
            // The read limit is MaxFileBytes, so a stream larger than that fails and ends in the
            // catch below.
            await using (Stream stream = file.OpenReadStream(TelehealthCall.MaxFileBytes))
            {
                await stream.CopyToAsync(buffer);
            }

            // The null note argument means the upload carries no note.
            SendResult result = await Call.SendFileAsync(buffer.ToArray(), file.Name, file.ContentType, null);
            _uploadOk = result.Ok;
            // Example: Ms 2600 gives 2.6 seconds, rounded to 3 for CallDelivery.Format;
            // Math.Round's default banker's rounding turns 2500 into 2. Without Ms, only the
            // arrival text is shown.
            _uploadMsg = result.Ok
                ? TelehealthCall.SafeFileName(file.Name) + " llegó al celular del paciente"
                  + (result.Ms is { } ms ? " en " + CallDelivery.Format((int)Math.Round(ms / 1000d)) : "") + "."
                : CallRoomUi.SendError(result.Error);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JSException or JSDisconnectedException or TaskCanceledException)
        {
            _uploadOk = false;
            _uploadMsg = "No se pudo leer el archivo.";
        }
        finally
        {
            // Cleared in every outcome so the upload button becomes usable again.
            _uploadName = null;
        }
    }

    /// <summary>
    /// Reacts to service activity: a new call resets the per-call UI, and a sent document is added
    /// to the list.
    /// </summary>
    private void OnActivity(CallActivity a)
    {
        switch (a.Kind)
        {
            // A new call clears documents, saved paths, the preview, every status message and both
            // text inputs so nothing carries over from the previous patient.
            case "started":
                _documents.Clear(); _savedPaths.Clear();
                _preview = null; _uploadMsg = _askMsg = _chatMsg = _fileMsg = null;
                _chatText = _askNote = "";
                break;
            // The with expression stores a copy whose Bytes is null, so only the metadata of the
            // sent PDF is kept in the list.
            case "document-sent" when a.File is { } doc:
                _documents.Add(doc with { Bytes = null });
                break;
        }

        // Every activity kind, including ones not handled above, triggers a render.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Points to the clinic room or the standalone room depending on whether the call belongs to a
    /// clinic.
    /// </summary>
    private string RoomHref => CallRoomUi.RoomHref(Call.Clinic is not null);

    /// <summary>
    /// Three routes: a clinic encounter in room mode opens the inline Rx tab, a clinic encounter
    /// elsewhere navigates to the encounter page, and otherwise a draft prescription is prefilled
    /// and the prescription page opens.
    /// </summary>
    private void Prescribe()
    {
        if (Call.ClinicEncounterId is not null && _room)
        {
            // La receta se abre en la pestaña de abajo, sin salir de la sala.
            _rxLeave = false;
            Show(Panel.Rx);
            return;
        }

        // Outside room mode the encounter page is opened with the prescription selected.
        if (Call.ClinicEncounterId is { } encounterId)
        {
            Nav.NavigateTo(CallRoomUi.ClinicEncounterHref(encounterId, prescription: true));
            return;
        }

        // El paciente va ya escrito en la receta: el médico no retipea nada.
        Drafts.StartPrescriptionInCall(
            Call.PatientName ?? (Call.KeepConsentInBrowser ? null : Call.AppointmentPatient),
            Call.PatientDocument, Call.AppointmentId);
        Nav.NavigateTo("receta");
    }

    /// <summary>
    /// Follows the same three routes as Prescribe, but selects the sick-leave form or page.
    /// </summary>
    private void SickLeave()
    {
        if (Call.ClinicEncounterId is not null && _room)
        {
            _rxLeave = true;
            Show(Panel.Rx);
            return;
        }

        if (Call.ClinicEncounterId is { } encounterId)
        {
            Nav.NavigateTo(CallRoomUi.ClinicEncounterHref(encounterId, prescription: false));
            return;
        }

        // The patient data is prefilled exactly as in Prescribe.
        Drafts.StartSickLeaveInCall(
            Call.PatientName ?? (Call.KeepConsentInBrowser ? null : Call.AppointmentPatient),
            Call.PatientDocument, Call.AppointmentId);
        Nav.NavigateTo("descanso");
    }

    /// <summary>
    /// Closes the confirmation, hangs up and, for a clinic call seen in room mode, returns to the
    /// clinic page.
    /// </summary>
    private async Task End(bool closeRoom)
    {
        _confirmEnd = false;
        // Decided before awaiting the hangup so the choice reflects the mode and clinic at the
        // moment of the click.
        bool toClinic = _room && Call.Clinic is not null;
        await Call.HangupAsync(closeRoom);
        if (toClinic)
        {
            Nav.NavigateTo("clinica");
        }
    }

    /// <summary>
    /// Handler for both the call service and the clinic service Changed events: it re-reads the
    /// profession, resets on idle, recomputes the mode, marks chat as read when visible and
    /// re-renders.
    /// </summary>
    private void Refresh()
    {
        Profession profession = Profiles.Current.ProfessionInfo;
        _canPrescribe = profession.CanPrescribe;
        _canLeave = profession.CanIssueSickLeave;

        // Once the call is idle, per-call lists, the preview, the rail, the ask form and the
        // lazily created prescription panel are discarded.
        if (Call.Phase == CallPhase.Idle)
        {
            _documents.Clear();
            _savedPaths.Clear();
            _preview = null;
            _railOpen = false;
            _askOpen = false;
            _rxOpened = false;
            // The Rx panel only exists with an encounter, so an idle dock falls back to the room
            // panel.
            if (_panel == Panel.Rx)
            {
                _panel = Panel.Room;
            }
        }

        // Recomputed on each change because the service's view override may have changed, for
        // example after ToggleView.
        ApplyMode(Nav.Uri);

        if (_room && _railOpen && _panel == Panel.Chat)
        {
            // Mirando el chat en la sala grande, lo que llega no se cuenta como pendiente.
            Call.MarkChatRead();
        }

        // Marshalled through InvokeAsync because the event may not be raised on the renderer's
        // dispatcher.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Un paso de zoom en el módulo JS (-1 aleja, 0 vuelve a la imagen completa, 1 acerca); el
    /// porcentaje que devuelve queda en el panel. Sin módulo no hace nada.
    /// </summary>
    private async Task Zoom(int dir)
    {
        if (_module is null)
        {
            return;
        }

        try
        {
            // The module's answer replaces the displayed percentage; interop failures leave the
            // previous value.
            _zoomPct = await _module.InvokeAsync<int>("zoomStep", dir);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { }
    }

    // ---------- el video vivo ----------

    /// <summary>
    /// El JS informa aquí el zoom y la pantalla completa tal como quedaron, para que el panel y el
    /// botón muestren el estado real.
    /// </summary>
    [JSInvokable]
    public Task OnStageView(int zoomPct, bool full, bool canFull) => InvokeAsync(() =>
    {
        // Example: a reported 450 is shown as 400 and 50 as 100, keeping the value in the range
        // the zoom buttons assume.
        _zoomPct = Math.Clamp(zoomPct, 100, 400);
        _full = full;
        _canFull = canFull;
        StateHasChanged();
    });

    /// <summary>
    /// Removes three of the four subscriptions made in OnInitialized; DisposeAsync removes
    /// Call.Changed on its own.
    /// </summary>
    private void DisposeUi()
    {
        Call.Activity -= OnActivity;
        ClinicCalls.Changed -= Refresh;
        Nav.LocationChanged -= OnLocationChanged;
    }

    /// <summary>
    /// Used by the toolbar buttons: pressing the button of the panel already open closes the rail,
    /// anything else opens that panel.
    /// </summary>
    private void Toggle(Panel p)
    {
        // Mismo botón: el panel se cierra y el video recupera el ancho.
        if (_panel == p && _railOpen)
        {
            CloseRail();
            return;
        }

        Show(p);
    }

    /// <summary>
    /// Selects a panel and opens the rail; every route into a panel goes through here, so the side
    /// effects below apply to tabs, buttons and uploads alike.
    /// </summary>
    private void Show(Panel p)
    {
        _panel = p;
        _railOpen = true;
        // Once set, this stays true until the idle reset, which keeps the prescription component
        // mounted.
        if (p == Panel.Rx)
        {
            _rxOpened = true;
        }

        if (p == Panel.Chat)
        {
            // Al abrir el chat, los mensajes quedan leídos.
            Call.MarkChatRead();
        }

        // The ask form belongs to the files panel, so switching elsewhere closes it.
        if (p != Panel.Files)
        {
            _askOpen = false;
        }
    }

    /// <summary>
    /// Closing also resets the selection to the room panel, so the next opening starts there unless
    /// a panel is chosen.
    /// </summary>
    private void CloseRail()
    {
        _railOpen = false;
        _askOpen = false;
        _panel = Panel.Room;
    }

    /// <summary>
    /// Opens the files panel with the request form visible, clears the previous result and asks
    /// OnAfterRenderAsync to focus the input.
    /// </summary>
    private void OpenAsk()
    {
        Show(Panel.Files);
        _askOpen = true;
        _askMsg = null;
        _focusAsk = true;
    }

    /// <summary>
    /// Escape closes one layer per press, in this order: preview, end confirmation, ask form, then
    /// the rail; other keys are ignored.
    /// </summary>
    private Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key != "Escape")
        {
            return Task.CompletedTask;
        }

        // Only the first matching layer is closed, so a second Escape is needed to close the next
        // one.
        if (_preview is not null)
        {
            _preview = null;
        }
        else if (_confirmEnd)
        {
            _confirmEnd = false;
        }
        else if (_askOpen)
        {
            _askOpen = false;
        }
        else if (_railOpen)
        {
            CloseRail();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the file request with the current note and reports the result in the files panel.
    /// </summary>
    private async Task AskFile()
    {
        // _asking locks the form during the await.
        _asking = true; _askMsg = null;
        bool ok = await Call.RequestFileAsync(_askNote);
        _asking = false;
        _askOk = ok;
        // A failure is explained by whether the channel is still open: an open channel means the
        // send itself failed, a closed one means the patient left.
        _askMsg = ok
            ? "Listo: el paciente ve «Enviar foto o archivo» en su celular. Lo que mande aparecerá aquí."
            : Call.ChannelOpen
                ? "No se pudo enviar el pedido al paciente. Vuelva a intentarlo."
                : "El paciente no está conectado en este momento.";
        // Only a successful request closes the form and clears the note; on failure the text stays
        // for a retry.
        if (ok)
        {
            _askOpen = false;
            _askNote = "";
        }
    }

    /// <summary>
    /// Enter sends and Shift+Enter does not.
    /// </summary>
    private Task OnChatKey(KeyboardEventArgs e) => e.Key == "Enter" && !e.ShiftKey ? SendChat() : Task.CompletedTask;

    /// <summary>
    /// Sends the trimmed text and clears the input only on success; a failure leaves the text and
    /// shows a message.
    /// </summary>
    private async Task SendChat()
    {
        string text = _chatText.Trim();
        // Enter in the input can reach SendChat both through OnChatKey and through the form's
        // submit; the flag, set before the first await, makes a call that arrives while another is
        // pending return at once.
        if (text.Length == 0 || _sendingChat)
        {
            return;
        }

        // Setting the flag and clearing the old message happen before the await; the finally block
        // releases the flag even if the send throws.
        _sendingChat = true; _chatMsg = null;
        try
        {
            if (await Call.SendChatAsync(text))
            {
                _chatText = "";
            }
            else
            {
                _chatMsg = Call.ChannelOpen ? "No se pudo enviar el mensaje. Vuelva a intentarlo." : "El paciente no está conectado: el mensaje no se envió.";
            }
        }
        finally
        {
            _sendingChat = false;
        }
    }

    /// <summary>
    /// Guard for SendChat; only that method reads or writes it.
    /// </summary>
    private bool _sendingChat;

    // ICallTransport

    public async Task<StartResult> StartAsync(string roomId, string hostKey, string subject)
    {
        // The first transport call loads the module and the object reference that start passes to
        // the script.
        IJSObjectReference module = await ModuleAsync();
        // A new call starts with the full-size video, and the render request lets the dock show it
        // before the module starts.
        _small = false;
        StateHasChanged();
        // The element ids must match the video elements in RenderStage and the consent host in
        // RenderHead.
        return await module.InvokeAsync<StartResult>("start", _self, new
        {
            HubUrl = Options.HubUrl,
            RoomId = roomId,
            HostKey = hostKey,
            Subject = subject,
            KeepConsentInBrowser = Call.KeepConsentInBrowser,
            LocalVideoId = "tele-local",
            RemoteVideoId = "tele-remote",
            ConsentHostId = "tele-consent-host",
        });
    }

    /// <summary>
    /// Asks the module for the quota of the given subject; a reply that is not ok gives null.
    /// </summary>
    public async Task<CallQuota?> QuotaAsync(string subject)
    {
        JsonElementReply reply = await (await ModuleAsync()).InvokeAsync<JsonElementReply>(
            "quota", _self, new { HubUrl = Options.HubUrl, Subject = subject });
        // Quota may itself be null even in an ok reply, in which case null is returned as well.
        return reply.Ok ? reply.Quota : null;
    }

    public async Task SetConsentOfferAsync(ConsentOffer offer) =>
        await (await ModuleAsync()).InvokeVoidAsync("setConsentOffer", offer);

    /// <summary>
    /// These media toggles return the boolean the module reports and add no logic of their own.
    /// </summary>
    public async Task<bool> ToggleMicAsync() =>
        await (await ModuleAsync()).InvokeAsync<bool>("toggleMic");

    public async Task<bool> ToggleCamAsync() =>
        await (await ModuleAsync()).InvokeAsync<bool>("toggleCam");

    public async Task<bool> SetAudioOnlyAsync(bool on) =>
        await (await ModuleAsync()).InvokeAsync<bool>("setAudioOnly", on);

    public async Task RestartIceAsync() =>
        await (await ModuleAsync()).InvokeVoidAsync("restartIce");

    /// <summary>
    /// Documents and files get explicit interop timeouts of two and three minutes, longer than the
    /// default, because the send only completes after the whole payload is transferred.
    /// </summary>
    public async Task<SendResult> SendDocumentAsync(byte[] pdf, DocumentMeta meta) =>
        await (await ModuleAsync()).InvokeAsync<SendResult>("sendDocument", TimeSpan.FromMinutes(2), pdf, meta);

    public async Task<SendResult> SendFileAsync(byte[] bytes, FileMeta meta) =>
        await (await ModuleAsync()).InvokeAsync<SendResult>("sendFile", TimeSpan.FromMinutes(3), bytes, meta);

    public async Task<bool> RequestFileAsync(string note) =>
        await (await ModuleAsync()).InvokeAsync<bool>("requestFile", note);

    public async Task<bool> SendChatAsync(string text) =>
        await (await ModuleAsync()).InvokeAsync<bool>("sendChat", text);

    public async Task<bool> ToggleScreenShareAsync() =>
        await (await ModuleAsync()).InvokeAsync<bool>("toggleScreenShare");

    public async Task HangupAsync(bool closeRoom) =>
        await (await ModuleAsync()).InvokeVoidAsync("hangup", closeRoom);

    /// <summary>
    /// Incoming chat from the module is handed to the service on the dispatcher.
    /// </summary>
    [JSInvokable]
    public Task OnChatMessage(string text) => InvokeAsync(() => Call.OnChatReceived(text));

    /// <summary>
    /// The module sends file content as base64; a null or empty string is passed on as a file
    /// without bytes, which the files panel lists without action buttons.
    /// </summary>
    [JSInvokable]
    public Task OnFileReceived(FileMeta meta, string? base64)
    {
        byte[]? bytes = null;
        if (!string.IsNullOrEmpty(base64))
        {
            try
            {
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                // Content that is not valid base64 is dropped: the file is not passed to the
                // service at all.
                return Task.CompletedTask;
            }
        }

        // Decoding happens before the dispatcher call, so only the bytes and metadata are passed
        // into it.
        return InvokeAsync(() => Call.OnFileReceived(meta, bytes));
    }

    /// <summary>
    /// Removes the event handlers, detaches from the service, then disposes the module and the
    /// object reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        DisposeUi();
        Call.Changed -= Refresh;
        // Detaching happens before the module is disposed, so the service does not keep this
        // component as its transport while teardown is in progress.
        Call.Detach(this);
        // Disposing the module can fail when the connection is already gone or being torn down;
        // those errors are ignored so the remaining cleanup still runs.
        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (Exception ex) when (ex is JSDisconnectedException or TaskCanceledException or InvalidOperationException) { }
        }

        // Disposed last, after the module, so the script can no longer call back into this
        // instance.
        _self?.Dispose();
    }

    /// <summary>La respuesta del módulo a la consulta de cupo.</summary>
    public sealed record JsonElementReply(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("quota")] CallQuota? Quota);
}
