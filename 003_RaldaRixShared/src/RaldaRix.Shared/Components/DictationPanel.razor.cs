/*
 * A Blazor panel that lets the user fill a prescription's medications by voice, by photo or by
 * typing, then parses that text into an RxDraft and shows what was understood. Until a mode is
 * chosen it draws a chooser; after that it draws an editor whose textarea text, `_text`, is the
 * only input to parsing. Typing is debounced, voice partials rewrite the tail of the text, and
 * photo or AI results replace or extend it. Each of these paths ends in ParseNow, which stores the
 * draft and raises OnParsed. Voice and photo are gated by the dictation feature and by device
 * support, while typing has no gate.
 */
using System.Linq;
using RaldaRix.Core.Clinical;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Render tree sequence numbers are fixed per call site, and each helper below consumes a block of
/// numbers after the `seq` it receives, so callers leave gaps between blocks. Changing a helper's
/// element count means renumbering every caller.
/// </summary>
public class DictationPanel : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Public so other code can reuse it; inside this component it only appears as the text-mode
    /// placeholder, after "Ej.: ".
    /// </summary>
    public const string Example = "Amoxicilina 500 mg, 1 cápsula cada 8 horas por 7 días. Paracetamol gotas, 15 gotas cada 6 horas si hay fiebre. Bloqueador solar FPS 50, aplicar cada 3 horas.";

    /// <summary>Atributo de los estilos aislados del componente.</summary>
    private const string Scope = "b-7v7errkpny";

    /// <summary>
    /// Only read through CanSignLocally in PhotoDesktopOnly.
    /// </summary>
    [Inject] private IPlatformHost Host { get; set; } = default!;

    /// <summary>
    /// Pro vencido: voz y fotos no se ofrecen. Escribir la receta siempre
    /// funciona.
    /// </summary>
    [Inject] private RenewalService Renewal { get; set; } = default!;

    /// <summary>
    /// Supplies IsSupported and Problem for rendering, PrepareAsync to fetch the model, and
    /// StartAsync to open a dictation session.
    /// </summary>
    [Inject] private IVoiceInput Voice { get; set; } = default!;

    /// <summary>
    /// Provides the text parser, the AI status check and the local AI calls for images and tidying.
    /// </summary>
    [Inject] private ClinicalAssist Assist { get; set; } = default!;

    /// <summary>
    /// Raised by ParseNow with every new draft, including drafts parsed from partial voice results.
    /// </summary>
    [Parameter] public EventCallback<RxDraft> OnParsed { get; set; }

    /// <summary>
    /// The "o llenar paso a paso" link is only rendered when the parent binds this callback.
    /// </summary>
    [Parameter] public EventCallback OnSkip { get; set; }

    /// <summary>
    /// Raised from OnAfterRenderAsync, only when `_started` differs from the last value reported.
    /// </summary>
    [Parameter] public EventCallback<bool> OnStartedChanged { get; set; }

    /// <summary>
    /// Chooses the view: false renders the chooser, true renders the editor.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Last `_started` value sent to the parent, so each switch is reported once.
    /// </summary>
    private bool _reportedStarted;
    /// <summary>
    /// Captured from the textarea on each editor render; it only points to a live element after a
    /// render.
    /// </summary>
    private ElementReference _box;
    /// <summary>
    /// Set when entering text mode so the next OnAfterRenderAsync focuses the textarea, which does
    /// not exist until that render.
    /// </summary>
    private bool _focusBox;
    /// <summary>
    /// Null until the first parse; Clear resets it, which hides the understood block.
    /// </summary>
    private RxDraft? _draft;
    /// <summary>
    /// True between StartAsync returning and the session finishing; a second mic press then stops
    /// instead of starting.
    /// </summary>
    private bool _listening;
    /// <summary>
    /// True while a photo read or AI tidy is running; it disables the photo input, the mic button
    /// and the tidy button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Whether the local AI is available, set at initialization and refreshed on each photo; it
    /// gates the photo route and the tidy button.
    /// </summary>
    private bool _aiOk;
    private string? _status;
    private string? _error;
    /// <summary>
    /// The current voice session, kept so BackToChooser, ToggleMic and DisposeAsync can stop it;
    /// ToggleMic's finally disposes it and clears it.
    /// </summary>
    private IVoiceSession? _session;
    /// <summary>
    /// Source for the current typing debounce; each keystroke cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// One of "texto", "voz" or "foto"; any other value renders as text mode in the editor
    /// switches.
    /// </summary>
    private string _mode = "texto";
    /// <summary>
    /// The textarea content and the only input to the parser; it is kept across BackToChooser and
    /// emptied only by Clear.
    /// </summary>
    private string _text = "";

    /// <summary>
    /// No hay dictado compatible en ESTE equipo: la voz se marca como de la
    /// app de escritorio.
    /// </summary>
    private bool VoiceDesktopOnly => !Voice.IsSupported;
    /// <summary>
    /// Fotos: exigen la IA local. Sin ella y sin firma local en este equipo,
    /// el botón indica que hace falta la app de escritorio.
    /// </summary>
    private bool PhotoDesktopOnly => !Host.CanSignLocally && !_aiOk;

    /// <summary>Algo que solo en Windows funciona (voz, foto con IA): nombra qué se intentó.</summary>
    [Parameter] public EventCallback<string> OnDesktopOnly { get; set; }
    /// <summary>
    /// Lets the parent decide what to show when a feature needs the desktop app; the argument names
    /// the feature, "voz" or "foto".
    /// </summary>
    private Task DesktopOnly(string feature) => OnDesktopOnly.InvokeAsync(feature);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The wrapper is always rendered, so messages and the understood block appear under both
        // the chooser and the editor.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card dictation");
        builder.AddAttribute(2, Scope);
        if (!_started)
            RenderChooser(builder);
        else
            RenderEditor(builder);
        RenderMessages(builder);
        RenderUnderstood(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses two sequence numbers: seq for the component and seq+1 for its Name.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq+4 (the span, two attributes, then the icon at seq+3 and seq+4); for
    /// example, the mic at 17 ends at 21, so the next block starts at 22.
    /// </summary>
    private static void AddInputIcon(RenderTreeBuilder builder, int seq, string name)
    {
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "input-ico");
        builder.AddAttribute(seq + 2, Scope);
        AddIcon(builder, seq + 3, name);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seq through seq+5 (the icon takes seq+3 and seq+4, the text seq+5); the voice tag at 23
    /// ends at 28, and the photo button starts at 29.
    /// </summary>
    private static void AddDeskTag(RenderTreeBuilder builder, int seq)
    {
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "desk-tag");
        builder.AddAttribute(seq + 2, Scope);
        AddIcon(builder, seq + 3, "monitor");
        builder.AddContent(seq + 5, " App de escritorio");
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seq through seq+7; item warnings at 259 end at 266 and draft warnings start at 267, so
    /// the two blocks never overlap even though each is emitted in a loop.
    /// </summary>
    private static void AddWarning(RenderTreeBuilder builder, int seq, string text)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "small");
        builder.AddAttribute(seq + 2, "style", "color:var(--text-2)");
        builder.AddAttribute(seq + 3, Scope);
        AddIcon(builder, seq + 4, "alert");
        builder.AddContent(seq + 6, " ");
        builder.AddContent(seq + 7, text);
        builder.CloseElement();
    }

    /// <summary>
    /// A hidden InputFile placed inside a label, so clicking the label opens the picker; "capture"
    /// asks phones for the rear camera. The file is handled by OnPhoto.
    /// </summary>
    private void AddPhotoInput(RenderTreeBuilder builder, int seq)
    {
        builder.OpenComponent<InputFile>(seq);
        builder.AddComponentParameter(seq + 1, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnPhoto));
        builder.AddComponentParameter(seq + 2, "accept", "image/*");
        builder.AddComponentParameter(seq + 3, "capture", "environment");
        builder.AddComponentParameter(seq + 4, "style", "display:none");
        builder.AddComponentParameter(seq + 5, "disabled", _busy || !DictOk);
        builder.CloseComponent();
    }

    /// <summary>Las tres formas de llenar la receta: voz, foto o texto.</summary>
    private void RenderChooser(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "input-chooser");
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, $"<p class=\"input-q\" {Scope}>¿Cómo prefiere llenarla?</p>\r\n            ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "input-row");
        builder.AddAttribute(9, Scope);

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        // When dictation is off the button is both styled and actually disabled, so StartVoice's
        // own DictOk check only matters for calls from other paths.
        builder.AddAttribute(12, "class", "input-btn voice " + (DictOk ? "" : "disabled"));
        builder.AddAttribute(13, "disabled", !DictOk);
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartVoice));
        builder.AddAttribute(15, "title", "Dictar por voz");
        builder.AddAttribute(16, Scope);
        AddInputIcon(builder, 17, "mic");
        builder.AddMarkupContent(22, $"<b {Scope}>Voz</b>");
        // The tag only marks the button; a click still goes to StartVoice, which sends "voz" to
        // OnDesktopOnly instead of recording.
        if (VoiceDesktopOnly)
            AddDeskTag(builder, 23);
        builder.CloseElement();

        // When the local AI is unavailable and this device cannot sign locally, the photo button
        // only reports "foto" as desktop-only and no file input is rendered.
        if (PhotoDesktopOnly)
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "input-btn " + (DictOk ? "" : "disabled"));
            builder.AddAttribute(32, "disabled", !DictOk);
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DesktopOnly("foto")));
            builder.AddAttribute(34, "title", "Leer una receta con la cámara o una imagen");
            builder.AddAttribute(35, Scope);
            AddInputIcon(builder, 36, "camera");
            builder.AddMarkupContent(41, $"<b {Scope}>Foto</b>\r\n                        ");
            AddDeskTag(builder, 42);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(48, "label");
            // A label cannot be disabled itself, so only the class changes here; the nested
            // InputFile gets the real disabled state.
            builder.AddAttribute(49, "class", "input-btn " + (_busy || !DictOk ? "disabled" : ""));
            builder.AddAttribute(50, "title", "Leer una receta con la cámara o una imagen");
            builder.AddAttribute(51, Scope);
            AddInputIcon(builder, 52, "camera");
            builder.AddMarkupContent(57, $"<b {Scope}>Foto</b>\r\n                        ");
            AddPhotoInput(builder, 58);
            builder.CloseElement();
        }

        builder.OpenElement(64, "button");
        builder.AddAttribute(65, "type", "button");
        builder.AddAttribute(66, "class", "input-btn");
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartText));
        builder.AddAttribute(68, "title", "Escribir");
        builder.AddAttribute(69, Scope);
        AddInputIcon(builder, 70, "keyboard");
        builder.AddMarkupContent(75, $"<b {Scope}>Texto</b>");
        builder.CloseElement();

        builder.CloseElement();

        // Typing stays available without the dictation feature; this note only explains why voice
        // and photo are paused.
        if (!DictOk)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, Scope);
            builder.OpenComponent<PausedNote>(78);
            builder.AddComponentParameter(79, "Text", "Voz y foto en pausa · pulse Continuar");
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (OnSkip.HasDelegate)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "class", "link-btn small");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSkip));
            builder.AddAttribute(84, Scope);
            builder.AddMarkupContent(85, "o llenar paso a paso →");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>El cuadro de texto con el encabezado y la acción del modo elegido.</summary>
    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "dp-head");
        builder.AddAttribute(88, Scope);

        builder.OpenElement(89, "button");
        builder.AddAttribute(90, "type", "button");
        builder.AddAttribute(91, "class", "dp-back");
        builder.AddAttribute(92, "title", "Volver");
        builder.AddAttribute(93, "aria-label", "Volver a elegir");
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToChooser));
        builder.AddAttribute(95, Scope);
        builder.OpenComponent<Icon>(96);
        builder.AddComponentParameter(97, "Name", "arrow");
        builder.AddComponentParameter(98, "Class", "flip");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\r\n            ");

        builder.OpenElement(100, "span");
        builder.AddAttribute(101, "class", "dp-ico");
        builder.AddAttribute(102, Scope);
        // Icon, title and hint all switch on `_mode` with the same three cases, so a new mode must
        // be added to all three.
        AddIcon(builder, 103, _mode switch
        {
            "voz" => "mic",
            "foto" => "camera",
            _ => "keyboard",
        });
        builder.CloseElement();
        builder.AddMarkupContent(105, "\r\n            ");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "dp-title");
        builder.AddAttribute(108, Scope);
        builder.OpenElement(109, "h2");
        builder.AddAttribute(110, Scope);
        builder.AddContent(111, _mode switch
        {
            "voz" => "Dicte la receta",
            "foto" => "Foto de la receta",
            _ => "Escriba la receta",
        });
        builder.CloseElement();
        builder.AddMarkupContent(112, "\r\n                ");
        builder.OpenElement(113, "p");
        builder.AddAttribute(114, "class", "muted small");
        builder.AddAttribute(115, Scope);
        builder.AddContent(116, _mode switch
        {
            "voz" => "Diga los medicamentos de corrido; el texto aparece abajo y se llena solo.",
            "foto" => "La IA lee la foto y llena el texto de abajo.",
            _ => "Escriba los medicamentos de corrido: se ordenan solos mientras escribe.",
        });
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Text mode renders no action row; photo mode's label reuses AddPhotoInput, so the user
        // can take another picture without going back.
        if (_mode == "voz")
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "dp-action");
            builder.AddAttribute(119, Scope);
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "type", "button");
            builder.AddAttribute(122, "class", "dp-mic " + (_listening ? "rec" : ""));
            builder.AddAttribute(123, "disabled", _busy || !DictOk);
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMic));
            builder.AddAttribute(125, "title", _listening ? "Detener" : "Hablar");
            builder.AddAttribute(126, Scope);
            AddIcon(builder, 127, _listening ? "stop" : "mic");
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n                ");
            builder.OpenElement(130, "b");
            builder.AddAttribute(131, Scope);
            builder.AddContent(132, _listening ? "Escuchando… toque para terminar" : "Toque para hablar");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_mode == "foto")
        {
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "dp-action");
            builder.AddAttribute(135, Scope);
            builder.OpenElement(136, "label");
            builder.AddAttribute(137, "class", "btn " + (_busy || !DictOk ? "disabled" : ""));
            builder.AddAttribute(138, "title", "Tomar o elegir otra foto");
            builder.AddAttribute(139, Scope);
            AddIcon(builder, 140, "camera");
            builder.AddContent(142, " ");
            // After a first read, `_text` is not empty and the label offers another photo, whose
            // result OnPhoto appends to the text.
            builder.AddContent(143, _text.Length > 0 ? "Otra foto" : "Tomar o elegir foto");
            builder.AddMarkupContent(144, "\r\n                    ");
            AddPhotoInput(builder, 145);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_mode != "texto" && !DictOk)
        {
            builder.OpenComponent<PausedNote>(151);
            builder.AddComponentParameter(152, "Text", "Voz y foto en pausa · el texto sigue funcionando");
            builder.CloseComponent();
        }

        builder.OpenElement(153, "textarea");
        builder.AddAttribute(154, "class", "dictation-text");
        builder.AddAttribute(155, "rows", _mode == "texto" ? 4 : 3);
        builder.AddAttribute(156, "placeholder", _mode == "texto" ? "Ej.: " + Example : "Aquí aparece el texto; puede corregirlo.");
        builder.AddAttribute(157, "value", BindConverter.FormatValue(_text));
        // Fires on every keystroke, not on blur, so the draft follows typing through the debounce
        // in OnTextChanged.
        builder.AddAttribute(158, "oninput", EventCallback.Factory.CreateBinder(this, async (string? value) =>
        {
            _text = value ?? "";
            await OnTextChanged();
        }, _text));
        // Marks "value" as updated by the element, so re-rendering with the bound `_text` does not
        // fight the user's typing.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(159, Scope);
        // Refreshes `_box` on every render of the editor; OnAfterRenderAsync focuses it.
        builder.AddElementReferenceCapture(160, reference => _box = reference);
        builder.CloseElement();

        if (_mode == "texto" && _text.Length == 0)
            builder.AddMarkupContent(161, $"<p class=\"small muted dp-note\" {Scope}>Solo los medicamentos: los datos del paciente se piden después.</p>");
    }

    /// <summary>Estado, aviso del dictado por voz y error.</summary>
    private void RenderMessages(RenderTreeBuilder builder)
    {
        if (_status is not null)
        {
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "small muted");
            builder.AddAttribute(164, "style", "margin-top:6px");
            builder.AddAttribute(165, Scope);
            builder.AddContent(166, _status);
            builder.CloseElement();
        }

        // The voice problem note is only shown in voice mode when the device supports voice, the
        // mic is idle and no status message is competing for the same space.
        if (_mode == "voz" && Voice.IsSupported && Voice.Problem is { } problem && !_listening && _status is null)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "small muted dp-voice-note");
            builder.AddAttribute(169, "style", "margin-top:6px");
            builder.AddAttribute(170, Scope);
            AddIcon(builder, 171, "info");
            builder.AddContent(173, " ");
            builder.AddContent(174, problem);
            // The download button appears only when the problem text mentions the voice model,
            // matched case-insensitively against this fixed phrase.
            if (problem.Contains("modelo de voz", StringComparison.OrdinalIgnoreCase))
            {
                builder.OpenElement(175, "button");
                builder.AddAttribute(176, "type", "button");
                builder.AddAttribute(177, "class", "link-btn");
                builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadModel));
                builder.AddAttribute(179, Scope);
                builder.AddContent(180, "Descargar ahora");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "alert bad");
            builder.AddAttribute(183, "style", "margin-top:10px");
            builder.AddAttribute(184, Scope);
            AddIcon(builder, 185, "alert");
            builder.AddContent(187, " ");
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, Scope);
            builder.AddContent(190, _error);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>Lo que el parser entendió: paciente, diagnóstico y cada medicamento.</summary>
    private void RenderUnderstood(RenderTreeBuilder builder)
    {
        var draft = _draft;
        if (draft is null)
            return;
        // A draft with no items, patient name or diagnosis renders nothing, so empty or
        // unparseable text leaves no empty card behind.
        if (draft.Items.Count == 0 && draft.PatientName.Length == 0 && draft.DiagnosisText.Length == 0)
            return;

        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "understood fade-in");
        builder.AddAttribute(193, Scope);

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "row small");
        builder.AddAttribute(196, "style", "gap:6px;flex-wrap:wrap");
        builder.AddAttribute(197, Scope);

        builder.OpenElement(198, "span");
        builder.AddAttribute(199, "class", "badge ok");
        builder.AddAttribute(200, Scope);
        AddIcon(builder, 201, "zap");
        builder.AddContent(203, " Entendido en ");
        // Microseconds are shown as milliseconds with at most one decimal in the current culture:
        // 1234 µs becomes "1.2", and 800 µs becomes "0.8".
        builder.AddContent(204, (draft.ElapsedMicroseconds / 1000d).ToString("0.#"));
        builder.AddContent(205, " ms");
        builder.CloseElement();

        if (draft.PatientName.Length > 0)
        {
            builder.OpenElement(206, "span");
            builder.AddAttribute(207, "class", "badge brand");
            builder.AddAttribute(208, Scope);
            AddIcon(builder, 209, "user");
            builder.AddContent(211, " ");
            builder.AddContent(212, draft.PatientName);
            builder.AddContent(213, draft.Age is int age ? $", {age} años" : "");
            builder.CloseElement();
        }

        if (draft.DiagnosisText.Length > 0)
        {
            builder.OpenElement(214, "span");
            builder.AddAttribute(215, "class", "badge");
            builder.AddAttribute(216, Scope);
            builder.AddContent(217, draft.Cie10.Length > 0 ? draft.Cie10 + " · " : "");
            builder.AddContent(218, draft.DiagnosisText);
            builder.CloseElement();
        }

        builder.CloseElement();

        foreach (var item in draft.Items)
        {
            // Computed once for the warning badges; the tidy-button check below recomputes it per
            // item.
            var missing = Missing(item).ToList();
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "understood-item");
            builder.AddAttribute(221, Scope);

            builder.OpenElement(222, "b");
            builder.AddAttribute(223, Scope);
            builder.AddContent(224, item.Dci);
            builder.CloseElement();

            if (item.Brand.Length > 0)
            {
                builder.OpenElement(225, "span");
                builder.AddAttribute(226, Scope);
                builder.AddContent(227, " (");
                builder.AddContent(228, item.Brand);
                builder.AddContent(229, ")");
                builder.CloseElement();
            }

            builder.OpenElement(230, "span");
            builder.AddAttribute(231, "class", "muted");
            builder.AddAttribute(232, Scope);
            builder.AddContent(233, item.Concentration);
            builder.AddContent(234, " ");
            builder.AddContent(235, item.Form);
            builder.CloseElement();

            // The dose line only appears when at least one of dose, frequency or duration has
            // text; duration gets its own separator only when it is present.
            if (item.Dose.Length + item.Frequency.Length + item.Duration.Length > 0)
            {
                builder.OpenElement(236, "span");
                builder.AddAttribute(237, Scope);
                builder.AddMarkupContent(238, "· ");
                builder.AddContent(239, item.Dose);
                builder.AddContent(240, " ");
                builder.AddContent(241, item.Frequency.ToLowerInvariant());
                builder.AddContent(242, " ");
                builder.AddContent(243, item.Duration.Length > 0 ? "· " + item.Duration : "");
                builder.CloseElement();
            }

            if (item.Quantity.Length > 0)
            {
                // Computed takes priority over suggested: an item flagged as both is labelled as
                // computed, and only an item with neither flag counts as dictated.
                var basis = item.QuantityComputed
                    ? "Total calculado: dosis × tomas al día × días"
                    : item.QuantitySuggested
                        ? "Sugerida: el envase usual; cámbiela si hace falta"
                        : "Dictada";
                var hint = QuantityText.Hint(item.Quantity);
                builder.OpenElement(244, "span");
                // Computed and suggested totals get the brand style, so numbers the user did not
                // state stand out from dictated ones.
                builder.AddAttribute(245, "class", "badge " + (item.QuantityComputed || item.QuantitySuggested ? "brand" : ""));
                builder.AddAttribute(246, "title", basis + (hint != null ? ". " + hint : ""));
                builder.AddAttribute(247, Scope);
                builder.AddContent(248, "Total: ");
                builder.AddContent(249, QuantityText.ForScreen(item.Quantity));
                builder.CloseElement();
            }

            var category = DrugCategory.Label(item.Category);
            if (!string.IsNullOrEmpty(category))
            {
                builder.OpenElement(250, "span");
                builder.AddAttribute(251, "class", "badge");
                builder.AddAttribute(252, Scope);
                builder.AddContent(253, category);
                builder.CloseElement();
            }

            foreach (var field in missing)
            {
                builder.OpenElement(254, "span");
                builder.AddAttribute(255, "class", "badge warn");
                builder.AddAttribute(256, Scope);
                builder.AddContent(257, "falta ");
                builder.AddContent(258, field);
                builder.CloseElement();
            }

            foreach (var warning in item.Warnings)
                AddWarning(builder, 259, warning);

            builder.CloseElement();
        }

        foreach (var warning in draft.Warnings)
            AddWarning(builder, 267, warning);

        // Offers AI tidying only if the AI is up, the AI feature is enabled and parsing clearly
        // struggled: there are no items, or some item is missing more than two fields. For
        // example, an item missing dose, frequency and duration (3) shows the button, while one
        // missing only dose and duration (2) does not.
        if (_aiOk && Renewal.IsEnabled(Feature.Ai)
            && (draft.Items.Count == 0 || draft.Items.Any(i => Missing(i).Count > 2)))
        {
            builder.OpenElement(275, "button");
            builder.AddAttribute(276, "class", "btn ghost small");
            builder.AddAttribute(277, "style", "margin-top:8px");
            builder.AddAttribute(278, "disabled", _busy);
            builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TidyWithAi));
            builder.AddAttribute(280, Scope);
            AddIcon(builder, 281, "brain");
            builder.AddContent(283, " Ordenar con IA local");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs after every render: first it reports any change of `_started` to the parent, then it
    /// performs the focus request left by StartText.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Updating `_reportedStarted` before the await means a render during the callback does not
        // report the same value twice.
        if (_reportedStarted != _started)
        {
            _reportedStarted = _started;
            await OnStartedChanged.InvokeAsync(_started);
        }

        if (!_focusBox)
            return;
        _focusBox = false;
        // Focusing can fail if the textarea was removed or JS interop is not available yet; either
        // failure is ignored, since focus is only a convenience.
        try { await _box.FocusAsync(); }
        catch (InvalidOperationException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Stopping the session lets ToggleMic's pending await on Completion finish, and that call then
    /// writes the final text and disposes the session. Text and draft are kept, so the user can
    /// return to the editor.
    /// </summary>
    private void BackToChooser()
    {
        if (_listening)
            _session?.Stop();
        _started = false;
        _status = null;
        _error = null;
    }

    /// <summary>
    /// Entra directo al cuadro de texto. Con <paramref name="voiceTip"/>
    /// deja el aviso de que Win+H o el micrófono del teclado del celular
    /// también dictan dentro del cuadro.
    /// </summary>
    public async Task WriteInsteadAsync(bool voiceTip)
    {
        // The tip goes into `_status`, which RenderMessages shows under the editor until another
        // action replaces or clears it.
        if (voiceTip)
            _status = "Tip: Win + H (Windows) o el micrófono de su teclado (celular) también dictan dentro del cuadro.";
        await StartText();
    }

    /// <summary>
    /// Voz y foto dependen de la suscripción; escribir no.
    /// </summary>
    private bool DictOk => Renewal.IsEnabled(Feature.Dictation);

    /// <summary>
    /// Teclear no necesita suscripción: escriba libre y el mismo parser entiende.
    /// </summary>
    private Task StartText()
    {
        _started = true;
        _mode = "texto";
        _focusBox = true; StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dictar la receta en vez de llenar los campos.
    /// </summary>
    private async Task StartVoice()
    {
        if (!DictOk) { Renewal.RequestOpen(); return; }
        if (VoiceDesktopOnly) { await DesktopOnly("voz"); return; }
        _started = true;
        _mode = "voz";
        await ToggleMic();
    }

    /// <summary>
    /// The subscription is removed in DisposeAsync; only the availability flag of the AI status
    /// tuple is kept.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Renewal.Changed += RenewalChanged;
        (_aiOk, _) = await Assist.AiStatusAsync(force: false);
    }

    /// <summary>
    /// Renewal changes can come from outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void RenewalChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Debounces typing by 180 ms: each keystroke cancels the previous delay, so only the last one
    /// parses. With keys at 0, 100 and 250 ms, the first two delays are cancelled and one parse
    /// runs at about 430 ms.
    /// </summary>
    private async Task OnTextChanged()
    {
        _debounce?.Cancel();
        _debounce = new CancellationTokenSource();
        var ct = _debounce.Token;
        try { await Task.Delay(180, ct); }
        catch (TaskCanceledException) { return; }
        await ParseNow();
    }

    /// <summary>
    /// Pasa el texto por el parser y entrega el resultado a la página.
    /// </summary>
    private async Task ParseNow()
    {
        // Parsing runs synchronously on the whole text every time, so the draft always reflects
        // the full current text rather than a delta.
        _draft = Assist.Parser.Parse(_text);
        await OnParsed.InvokeAsync(_draft);
    }

    /// <summary>
    /// Descarga el modelo de voz desde el aviso que explica por qué falta.
    /// </summary>
    private async Task DownloadModel()
    {
        // Shares its prepare-and-report steps with ToggleMic but does not start recording; on
        // success the status stays until another action clears it.
        _error = null;
        try
        {
            _status = "Descargando el modelo de voz…";
            StateHasChanged();
            // P0 formats the fraction as a whole percentage, so 0.42 is shown as 42 %. The
            // callback may run off the render cycle, so it re-renders through InvokeAsync.
            var progress = new Progress<double>(p => { _status = $"Descargando el modelo de voz… {p:P0}"; InvokeAsync(StateHasChanged); });
            if (!await Voice.PrepareAsync(progress))
            {
                _error = Voice.Problem ?? "No se pudo preparar el dictado.";
                _status = null;
                return;
            }
            _status = "Listo: el dictado por voz ya funciona, también sin internet.";
        }
        catch (Exception ex) { _error = ex.Message; _status = null; }
    }

    /// <summary>
    /// Works as a toggle. When idle, it prepares the model if needed, starts a session and awaits
    /// its Completion inside this same call. A second press only calls Stop, and that makes the
    /// first call's await continue with the final text.
    /// </summary>
    private async Task ToggleMic()
    {
        _error = null;
        if (_listening) { _session?.Stop(); _status = "Transcribiendo…"; return; }

        try
        {
            // La primera vez baja el modelo.
            if (Voice.Problem is not null)
            {
                _status = "Preparando el dictado…";
                StateHasChanged();
                var progress = new Progress<double>(p => { _status = $"Descargando modelo de voz… {p:P0}"; InvokeAsync(StateHasChanged); });
                if (!await Voice.PrepareAsync(progress))
                {
                    _error = Voice.Problem ?? "No se pudo preparar el dictado.";
                    _status = null;
                    return;
                }
            }

            // Dictation extends the existing text instead of replacing it, with a separating
            // space: "Paracetamol" becomes "Paracetamol " and the spoken words follow it.
            var prefix = _text.Length > 0 && !_text.EndsWith(' ') ? _text + " " : _text;
            _session = await Voice.StartAsync(partial =>
            {
                InvokeAsync(async () =>
                {
                    // Each partial replaces everything after the prefix, not after the previous
                    // partial, so the text shows the session's latest transcript.
                    _text = prefix + partial;
                    await ParseNow();
                    StateHasChanged();
                });
            }, CancellationToken.None);

            _listening = true;
            _status = "Escuchando… hable con normalidad. Pulse Detener al terminar.";
            StateHasChanged();

            var final = await _session.Completion;
            // Trimming removes the trailing space left by the prefix when the final transcript is
            // empty.
            _text = (prefix + final).Trim();
            _status = null;
            await ParseNow();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _status = null;
        }
        finally
        {
            // Runs on success, on failure and after Stop, so the mic button always returns to idle
            // and no session stays open.
            _listening = false;
            if (_session is not null) { await _session.DisposeAsync(); _session = null; }
        }
    }

    private async Task OnPhoto(InputFileChangeEventArgs e)
    {
        // Without the feature it opens the renewal flow, even though the input is also rendered
        // disabled in that state.
        if (!DictOk) { Renewal.RequestOpen(); return; }
        // La foto se lee antes de cambiar la vista: al redibujarse, el InputFile de la elección ya no está.
        using var ms = new MemoryStream();
        try
        {
            // Files over 15 MiB (15,728,640 bytes) fail while being read and end in the error
            // branch below; on that path the view stays unchanged.
            await using var stream = e.File.OpenReadStream(maxAllowedSize: 15 * 1024 * 1024);
            await stream.CopyToAsync(ms);
        }
        catch (Exception ex)
        {
            _error = "No se pudo leer la imagen: " + ex.Message;
            return;
        }
        // The switch to photo mode happens before the AI check, so when the AI is unavailable the
        // user already sees the photo editor along with the error.
        _started = true;
        _mode = "foto";
        _error = null;
        // El modelo pudo descargarse mientras la app estaba abierta: el estado
        // real, no el de hace media hora.
        var (aiOk, aiInfo) = await Assist.AiStatusAsync(force: true);
        _aiOk = aiOk;
        if (!aiOk)
        {
            _error = aiInfo + " Para leer fotos se usa la IA médica local de su PC.";
            return;
        }

        // Busy disables the photo input and tidy button while the read runs, which stops a second
        // request from starting.
        _busy = true;
        _status = "La IA está leyendo la receta… (10–40 s la primera vez)";
        StateHasChanged();
        try
        {
            var read = await Assist.Ai.ReadImageAsync(ms.ToArray());
            // A new read is appended on its own line, so several photos build up one prescription
            // text.
            _text = (_text.Length > 0 ? _text + "\n" : "") + read;
            await ParseNow();
            _status = "Leído por la IA. Revise cada dato: la letra a mano puede leerse mal.";
        }
        catch (Exception ex)
        {
            _error = "No se pudo leer la imagen: " + ex.Message;
            _status = null;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Pide a la IA local que pase a un formato ordenado lo que ya está en
    /// el cuadro.
    /// </summary>
    private async Task TidyWithAi()
    {
        _busy = true;
        _error = null;
        _status = "La IA local está ordenando el texto…";
        StateHasChanged();
        try
        {
            _text = await Assist.Ai.NormalizeDictationAsync(_text);
            await ParseNow();
            _status = "Ordenado por la IA. Revise que no haya cambiado ningún dato.";
        }
        catch (Exception ex) { _error = ex.Message; _status = null; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Limpia el cuadro y vuelve a la elección.
    /// </summary>
    public void Clear()
    {
        // Unlike BackToChooser, this empties the text and draft too, so the understood block
        // disappears; the parent is told about `_started` after the next render.
        _started = false;
        _text = "";
        _draft = null;
        _status = null;
        _error = null;
        StateHasChanged();
    }

    /// <summary>
    /// Unsubscribes first so no renewal event re-renders a disposed component, then cancels any
    /// pending parse and stops and disposes an open voice session.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Renewal.Changed -= RenewalChanged;
        _debounce?.Cancel();
        if (_session is not null)
        {
            _session.Stop();
            await _session.DisposeAsync();
        }
    }

    /// <summary>Lo que le falta a un renglón dictado, con la regla de <see cref="DrugCategory.Missing"/>.</summary>
    private static IReadOnlyList<string> Missing(RxDraftItem i) =>
        DrugCategory.Missing(i.Category, i.Dci, i.Concentration, i.Form, i.Dose, i.Frequency, i.Duration, i.Route, i.Quantity);
}
