/*
 * Runs Doki, a question panel: it sends a clinician's question, optionally with the open
 * consultation's data, to ClinicalAssist and lists the results as turns. BuildRenderTree draws
 * either a floating button with a slide-in panel or an inline panel. It picks between a plan lock,
 * a status check, the AiSetup component and the chat from PlanService.DokiUnlocked and the
 * tri-state _ready. AskAsync, MicAsync and the turn buttons change shared fields (_busy,
 * _listening, _q, _turns) that the render reads, and DokiVoice reads answers aloud under keys with
 * this component's prefix. Voice and plan events, dictation partials and download progress
 * re-render through InvokeAsync, and DisposeAsync sets _disposed first so that late callbacks
 * leave the state alone.
 */
using System.Diagnostics;
using System.Globalization;
using RaldaRix.Core.Clinical;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Doki: robot de consulta clinica. Todo corre en esta computadora:
/// la IA local responde y el micrófono dicta la pregunta.
///
/// Doki es VIP (plan Profesional o superior). El candado lo calcula
/// PlanService.DokiUnlocked; bloqueado, el panel muestra su candado y,
/// fuera de la estación de la clínica, el enlace a los planes.
/// </summary>
public class ClinicDoki : ComponentBase, IAsyncDisposable
{
    /// <summary>Punto de partida opcional: consulta la historia abierta, para usar sus datos.</summary>
    [Parameter] public Func<ConsultContext>? GetContext { get; set; }
    /// <summary>Incrustar en la pagina (sin la burbuja) en vez de flotar.</summary>
    [Parameter] public bool Inline { get; set; }
    /// <summary>Especialista elegido desde fuera.</summary>
    [Parameter] public string? PersonaId { get; set; }
    /// <summary>
    /// Raised by OnPersona with the chosen persona id, so a parent can bind PersonaId two-way.
    /// </summary>
    [Parameter] public EventCallback<string> PersonaIdChanged { get; set; }
    /// <summary>Estado de Doki (escuchando / hablando), cada vez que cambia.</summary>
    [Parameter] public EventCallback<(bool listening, bool speaking)> OnMood { get; set; }
    /// <summary>
    /// Last (listening, speaking) pair sent through OnMood. It starts as (false, false), so nothing
    /// is sent until one of the two first becomes true.
    /// </summary>
    private (bool, bool) _mood;

    /// <summary>
    /// Runs after every render, when _listening and the voice state have settled, and reports the
    /// mood only when it differs from the last one sent. Example: dictation starts, the render
    /// holds (true, false) and the callback fires once; later renders with the same pair return
    /// early.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        (bool listening, bool speaking) now = (_listening, SpeakingHere);
        // With no delegate, _mood is not updated either, so the comparison only tracks values a
        // listener actually received.
        if (now == _mood || !OnMood.HasDelegate)
        {
            return;
        }
        _mood = now;
        await OnMood.InvokeAsync(now);
    }

    /// <summary>Profesión de la consulta: elige el especialista con el que se abre.</summary>
    [Parameter] public string? ProfessionId { get; set; }
    /// <summary>Hay una ficha donde agregar la respuesta a las indicaciones.</summary>
    [Parameter] public bool CanInsert { get; set; }
    /// <summary>Texto de la respuesta, para agregarlo a las indicaciones de la ficha.</summary>
    [Parameter] public EventCallback<string> OnInsertPlan { get; set; }

    /// <summary>Tope de preguntas en memoria: al pasarse se recorta lo más viejo.</summary>
    private const int MaxTurns = 8;

    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private PlanService Plans { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// DokiVoice reads answers aloud and IVoiceInput dictates questions; each exposes IsSupported,
    /// which hides its buttons when false.
    /// </summary>
    [Inject] private DokiVoice Voz { get; set; } = null!;
    [Inject] private IVoiceInput Voice { get; set; } = null!;
    /// <summary>
    /// ClinicalAssist answers both the status check in CheckAsync and the questions in AskAsync.
    /// </summary>
    [Inject] private ClinicalAssist Assist { get; set; } = null!;

    /// <summary>
    /// Placeholder until the first OnParametersSet replaces it with the profession's default
    /// persona.
    /// </summary>
    private AiPersona _persona = AiPersonas.All[0];
    /// <summary>
    /// Last PersonaId seen from the parent, or the id picked in the select; OnParametersSet
    /// compares against it to detect a new outside choice.
    /// </summary>
    private string? _givenPersona;
    /// <summary>
    /// Makes the profession-based default apply only once, so later parameter passes don't undo a
    /// user's pick.
    /// </summary>
    private bool _personaSet;
    private bool _open;
    private bool _busy;
    private bool _checking;
    private bool _disposed;
    /// <summary>
    /// Null means not checked yet or due for a recheck after an HTTP failure; false shows AiSetup;
    /// true shows the chat.
    /// </summary>
    private bool? _ready;
    private string? _problem;

    /// <summary>
    /// Whether the consultation's data goes with the question. It stays true while there is no
    /// data, so data filled in later is used by default.
    /// </summary>
    private bool _useCase = true;
    private string _q = "";
    /// <summary>
    /// Counter for turn ids. Clear does not reset it, so ids and voice keys stay unique for the
    /// life of the component.
    /// </summary>
    private int _nextTurn;
    /// <summary>
    /// Id of the last copied turn, for the Copiado label. Turn ids start at 1, so the initial 0
    /// matches no turn.
    /// </summary>
    private int _copied;
    /// <summary>
    /// Question shown as the user's bubble while the answer is pending, since _q is emptied when
    /// the question is sent.
    /// </summary>
    private string _pending = "";
    private readonly List<Turn> _turns = new();

    /// <summary>
    /// Cancellation for the question in flight. It is set only while AskAsync waits and is used by
    /// Cancel and DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _listening;
    /// <summary>
    /// True while the voice model is being prepared or a dictation session is starting; it disables
    /// the mic button.
    /// </summary>
    private bool _preparing;
    /// <summary>
    /// Set when the user taps the mic to end dictation, so the live notice switches to the wait
    /// message while the speech becomes text.
    /// </summary>
    private bool _stopping;
    private string? _micError;
    private string? _micStatus;
    /// <summary>El dictado en curso.</summary>
    private IVoiceSession? _session;

    /// <summary>
    /// Sequence numbers are fixed literals per call site, as Blazor's diffing expects; those inside
    /// loops repeat for each item. The floating button is drawn whenever the component is not
    /// Inline, and the panel only when it is open or inline.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Inline)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "dk-fab " + (_open ? "on" : ""));
            builder.AddAttribute(3, "style", "--role:" + _persona.Color);
            builder.AddAttribute(4, "aria-expanded", _open ? "true" : "false");
            builder.AddAttribute(5, "title", "Preguntar a Doki (IA de esta computadora)");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.OpenComponent<DokiRobot>(7);
            builder.AddComponentParameter(8, "Size", 40);
            // The robot on the button animates only while a question is running.
            builder.AddComponentParameter(9, "Still", !_busy);
            builder.AddComponentParameter(10, "Color", _persona.Color);
            builder.CloseComponent();
            builder.AddMarkupContent(12, "<span>Doki</span>");
            builder.CloseElement();
        }
        // Floating mode with the panel closed draws only the button.
        if (!_open && !Inline)
        {
            return;
        }

        builder.OpenElement(13, "aside");
        builder.AddAttribute(14, "class", "dk-panel " + (Inline ? "inline" : "slide-in"));
        builder.AddAttribute(15, "style", "--role:" + _persona.Color);
        builder.AddAttribute(16, "role", "complementary");
        builder.AddAttribute(17, "aria-label", "Preguntar a Doki");

        builder.OpenElement(18, "header");
        builder.AddAttribute(19, "class", "dk-head");
        if (!Inline)
        {
            builder.OpenComponent<DokiRobot>(20);
            builder.AddComponentParameter(21, "Size", 58);
            builder.AddComponentParameter(22, "Talking", SpeakingHere);
            builder.AddComponentParameter(23, "Listening", _listening);
            builder.AddComponentParameter(24, "Color", _persona.Color);
            builder.CloseComponent();
        }
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "dk-title");
        builder.OpenElement(27, "b");
        builder.AddContent(28, Inline ? "Especialidad" : "Doki en la atención");
        builder.AddContent(29, " ");
        builder.AddMarkupContent(30, "<span class=\"dk-vip\" title=\"Función de los planes de pago\">VIP</span>");
        builder.CloseElement();
        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "class", "dk-role");
        builder.AddAttribute(34, "aria-label", "Especialista");
        builder.AddAttribute(35, "value", _persona.Id);
        // The specialist is locked while a question runs or dictation is on.
        builder.AddAttribute(36, "disabled", _busy || _listening);
        builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPersona));
        foreach (AiPersona option in AiPersonas.All)
        {
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", option.Id);
            builder.AddContent(40, option.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        if (!Inline)
        {
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "cz-icon-btn");
            builder.AddAttribute(44, "aria-label", "Cerrar");
            builder.AddAttribute(45, "title", "Cerrar");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.OpenComponent<Icon>(47);
            builder.AddComponentParameter(48, "Name", "x");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The panel body is chosen in order. The plan lock comes first, so a locked plan never
        // shows the check or the chat. Then _ready null shows the checking note, false shows setup
        // and true shows the chat.
        if (!Plans.DokiUnlocked)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "dk-off dk-lock");
            builder.OpenElement(51, "b");
            builder.OpenComponent<Icon>(52);
            builder.AddComponentParameter(53, "Name", "lock");
            builder.CloseComponent();
            builder.AddMarkupContent(54, " Doki es una función VIP");
            builder.CloseElement();
            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "class", "small");
            builder.AddContent(58, "Los agentes de IA vienen con el plan ");
            // Shows the configured name of the "profesional" plan next to the user's current plan
            // name.
            builder.AddContent(59, Plans.Config.InfoOf("profesional").Name);
            builder.AddContent(60, " o uno superior. Su plan actual es ");
            builder.AddContent(61, Plans.Plan.Name);
            builder.AddContent(62, ".");
            builder.CloseElement();
            // The link to the plans page is left out on the clinic station.
            if (!Host.IsClinicStation)
            {
                builder.AddMarkupContent(63, "<a class=\"btn primary small\" href=\"planes\">Ver planes</a>");
            }
            builder.CloseElement();
        }
        else if (_ready is null)
        {
            builder.AddMarkupContent(64, "<p class=\"muted small dk-note\">Revisando a Doki…</p>");
        }
        else if (_ready == false)
        {
            builder.OpenComponent<AiSetup>(65);
            // When setup reports ready, the status is rechecked with refresh so that _ready can
            // become true.
            builder.AddComponentParameter(66, "OnReady", EventCallback.Factory.Create(this, () => CheckAsync(refresh: true)));
            builder.CloseComponent();
        }
        else
        {
            // The context is read again on every render, so the checkbox and the preview follow
            // what is typed in the open record.
            ConsultContext? ctx = GetContext?.Invoke();
            bool hasData = DokiConsult.HasData(ctx);
            if (GetContext is not null)
            {
                builder.OpenElement(67, "label");
                builder.AddAttribute(68, "class", "check dk-case");
                builder.OpenElement(69, "input");
                builder.AddAttribute(70, "type", "checkbox");
                // With no data the box shows unchecked and disabled, but _useCase keeps its value.
                builder.AddAttribute(71, "checked", _useCase && hasData);
                builder.AddAttribute(72, "disabled", !hasData || _busy);
                builder.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    // A checkbox's ChangeEventArgs carries a boolean, so the pattern reads the
                    // checked state.
                    _useCase = e.Value is true;
                }));
                builder.CloseElement();
                builder.AddMarkupContent(75, "<span>Usar los datos de esta atención <span class=\"muted\">(sin nombre ni documento)</span></span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(76, "p");
                builder.AddAttribute(77, "class", "muted small dk-note");
                builder.AddContent(78, _persona.Tagline);
                builder.AddContent(79, " Pregunte sin nombres ni DNI del paciente: solo edad, peso y datos clave.");
                builder.CloseElement();
            }
            // The preview shows the same DokiConsult.ContextText that will be sent, and only when
            // data will actually be used.
            if (hasData && _useCase)
            {
                builder.OpenElement(80, "details");
                builder.AddAttribute(81, "class", "dk-see");
                builder.AddMarkupContent(82, "<summary>Ver lo que leerá Doki</summary>");
                builder.OpenElement(83, "pre");
                builder.AddContent(84, DokiConsult.ContextText(ctx));
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!hasData && GetContext is not null)
            {
                builder.AddMarkupContent(85, "<p class=\"muted small dk-note\">Cuando llene el motivo, el examen o el diagnóstico, Doki podrá tenerlos en cuenta.</p>");
            }

            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "dk-chat");
            builder.AddAttribute(88, "aria-live", "polite");
            // Starter suggestions appear only in an empty, idle chat.
            if (_turns.Count == 0 && !_busy)
            {
                IReadOnlyList<DokiSuggestion> suggestions;
                if (GetContext is not null)
                {
                    // With a record, suggestions come from its data, or from null when the user
                    // turned the data off. Without a record, each persona example serves as both
                    // label and question.
                    suggestions = DokiConsult.Suggestions(_useCase ? ctx : null);
                }
                else
                {
                    suggestions = _persona.Examples.Select(x => new DokiSuggestion(x, x)).ToList();
                }
                if (suggestions.Count > 0)
                {
                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class", "dk-chips");
                    foreach (DokiSuggestion s in suggestions)
                    {
                        builder.OpenElement(91, "button");
                        builder.AddAttribute(92, "type", "button");
                        builder.AddAttribute(93, "class", "cz-chip");
                        builder.AddAttribute(94, "disabled", _listening);
                        // Each chip goes through AskAsync, which applies the same guards as the
                        // send button.
                        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskAsync(s.Question)));
                        builder.AddContent(96, s.Label);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(97, "p");
                    builder.AddAttribute(98, "class", "muted small dk-note");
                    builder.AddContent(99, "Escriba su pregunta");
                    builder.AddContent(100, Voice.IsSupported ? " o use el micrófono" : "");
                    builder.AddMarkupContent(101, ". Por ejemplo: «anemia: tipos, causas y qué órganos afecta».");
                    builder.CloseElement();
                }
            }
            foreach (Turn t in _turns)
            {
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "dk-msg me");
                builder.AddContent(104, t.Question);
                builder.CloseElement();
                // A failed turn shows only the question and the error, with no action buttons.
                if (t.Error is not null)
                {
                    builder.OpenElement(105, "div");
                    builder.AddAttribute(106, "class", "dk-msg bot err");
                    builder.OpenComponent<Icon>(107);
                    builder.AddComponentParameter(108, "Name", "alert");
                    builder.CloseComponent();
                    builder.AddContent(109, " ");
                    builder.AddContent(110, t.Error);
                    builder.CloseElement();
                    continue;
                }

                // Voice key for this turn; turn 3 gives hce-doki-3. The read button shows Detener
                // while DokiVoice is playing this key.
                string key = KeyOf(t.Id);
                bool playing = Voz.CurrentKey == key;
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "dk-msg bot");
                // Each turn keeps the color and name of the persona that answered it, even after
                // the specialist changes.
                builder.AddAttribute(113, "style", "--role:" + t.Color);
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "dk-who");
                builder.OpenComponent<DokiRobot>(116);
                builder.AddComponentParameter(117, "Size", 20);
                builder.AddComponentParameter(118, "Still", true);
                builder.AddComponentParameter(119, "Color", t.Color);
                builder.CloseComponent();
                builder.AddMarkupContent(120, " Doki · ");
                builder.AddContent(121, t.Persona);
                builder.CloseElement();
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "dk-text");
                builder.AddContent(125, t.Answer);
                builder.CloseElement();
                builder.OpenComponent<DokiSources>(127);
                builder.AddComponentParameter(128, "Sources", t.Sources);
                builder.CloseComponent();
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "dk-acts");
                // The insert button appears only when the host has a record, and it stays disabled
                // once the turn has been added.
                if (CanInsert)
                {
                    builder.OpenElement(132, "button");
                    builder.AddAttribute(133, "type", "button");
                    builder.AddAttribute(134, "class", "dk-act strong");
                    builder.AddAttribute(135, "disabled", t.Added);
                    builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertAsync(t)));
                    builder.OpenComponent<Icon>(137);
                    builder.AddComponentParameter(138, "Name", t.Added ? "check" : "plus");
                    builder.CloseComponent();
                    builder.AddContent(139, " ");
                    builder.AddContent(140, t.Added ? "Agregado a indicaciones" : "Agregar a indicaciones");
                    builder.CloseElement();
                }
                builder.OpenElement(141, "button");
                builder.AddAttribute(142, "type", "button");
                builder.AddAttribute(143, "class", "dk-act");
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(t)));
                builder.OpenComponent<Icon>(145);
                builder.AddComponentParameter(146, "Name", "copy");
                builder.CloseComponent();
                builder.AddContent(147, " ");
                builder.AddContent(148, _copied == t.Id ? "Copiado" : "Copiar");
                builder.CloseElement();
                if (Voz.IsSupported)
                {
                    builder.OpenElement(149, "button");
                    builder.AddAttribute(150, "type", "button");
                    builder.AddAttribute(151, "class", "dk-act");
                    builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ListenAsync(key, t.Answer)));
                    builder.OpenComponent<Icon>(153);
                    builder.AddComponentParameter(154, "Name", playing ? "stop" : "volume");
                    builder.CloseComponent();
                    builder.AddContent(155, " ");
                    builder.AddContent(156, playing ? "Detener" : "Escuchar");
                    builder.CloseElement();
                }
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "muted");
                // Elapsed time with at most one decimal: 23.47 shows as 23.5 s and 12.0 as 12 s.
                builder.AddContent(159, t.Seconds.ToString("0.#"));
                builder.AddContent(160, " s");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // While busy, the pending question and a thinking bubble with the current persona are
            // drawn after the finished turns.
            if (_busy)
            {
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "dk-msg me");
                builder.AddContent(163, _pending);
                builder.CloseElement();
                builder.OpenElement(165, "div");
                builder.AddAttribute(166, "class", "dk-msg bot thinking");
                builder.OpenElement(167, "span");
                builder.AddAttribute(168, "class", "dk-who");
                builder.OpenComponent<DokiRobot>(169);
                builder.AddComponentParameter(170, "Size", 20);
                builder.AddComponentParameter(171, "Still", true);
                builder.AddComponentParameter(172, "Color", _persona.Color);
                builder.CloseComponent();
                builder.AddMarkupContent(173, " Doki · ");
                builder.AddContent(174, _persona.Name);
                builder.CloseElement();
                builder.AddMarkupContent(176, "<div class=\"dk-dots\"><i></i><i></i><i></i></div>");
                builder.AddMarkupContent(177, "<span class=\"muted small\">Consultando la biblioteca y pensando en esta computadora… puede tardar de 20 a 60 s.</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            // _micError also carries the copy failure message from CopyAsync.
            if (_micError is not null)
            {
                builder.OpenElement(178, "p");
                builder.AddAttribute(179, "class", "dk-err small");
                builder.OpenComponent<Icon>(180);
                builder.AddComponentParameter(181, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(182, " ");
                builder.AddContent(183, _micError);
                builder.CloseElement();
            }
            if (_micStatus is not null)
            {
                builder.OpenElement(184, "p");
                builder.AddAttribute(185, "class", "muted small dk-note");
                builder.AddContent(186, _micStatus);
                builder.CloseElement();
            }
            if (_listening)
            {
                builder.OpenElement(187, "p");
                builder.AddAttribute(188, "class", "dk-live " + (_stopping ? "wait" : ""));
                builder.AddAttribute(189, "role", "status");
                builder.AddAttribute(190, "aria-live", "polite");
                builder.AddMarkupContent(191, "<span class=\"dk-live-dot\" aria-hidden=\"true\"></span>");
                if (_stopping)
                {
                    builder.AddMarkupContent(192, "<span><b>Espere…</b> Doki está pasando su voz a texto.</span>");
                }
                else
                {
                    builder.AddMarkupContent(193, "<span><b>Hable ahora: Doki le escucha.</b> Cuando termine, toque otra vez el micrófono.</span>");
                }
                builder.CloseElement();
            }

            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "dk-ask");
            builder.OpenElement(196, "textarea");
            builder.AddAttribute(197, "rows", "2");
            builder.AddAttribute(198, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            // Disabled while listening because the dictation writes its partial text into _q.
            builder.AddAttribute(199, "disabled", _busy || _listening);
            builder.AddAttribute(200, "placeholder", _listening ? "Escuchando…" : "Pregunte a Doki (Ctrl + Enter para enviar)");
            builder.AddAttribute(201, "aria-label", "Pregunta para Doki");
            // Manual two-way binding of _q. SetUpdatesAttributeName tells the renderer that the
            // element updates its own value on input.
            builder.AddAttribute(202, "value", BindConverter.FormatValue(_q, (CultureInfo?)null));
            builder.AddAttribute(203, "oninput", EventCallback.Factory.CreateBinder(this, value => _q = value, _q, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "dk-ask-row");
            if (Voice.IsSupported)
            {
                builder.OpenElement(207, "button");
                builder.AddAttribute(208, "type", "button");
                builder.AddAttribute(209, "class", "dk-mic " + (_listening ? "rec" : ""));
                // Left enabled while listening, so the same button ends the dictation.
                builder.AddAttribute(210, "disabled", _busy || _preparing);
                builder.AddAttribute(211, "aria-pressed", _listening ? "true" : "false");
                builder.AddAttribute(212, "title", _listening ? "Terminar de hablar" : "Hablar");
                builder.AddAttribute(213, "aria-label", _listening ? "Terminar de hablar" : "Hablar con Doki");
                builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MicAsync));
                builder.OpenComponent<Icon>(215);
                builder.AddComponentParameter(216, "Name", _listening ? "stop" : "mic");
                builder.CloseComponent();
                builder.CloseElement();
            }
            // Clearing is offered only when there are turns and no question is running.
            if (_turns.Count > 0 && !_busy)
            {
                builder.OpenElement(217, "button");
                builder.AddAttribute(218, "type", "button");
                builder.AddAttribute(219, "class", "link-btn small");
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
                builder.AddMarkupContent(221, "Borrar la conversación");
                builder.CloseElement();
            }
            builder.AddMarkupContent(222, "<span class=\"spacer\"></span>");
            // While busy, the send button becomes Detener, which cancels the question through
            // _cts.
            if (_busy)
            {
                builder.OpenElement(223, "button");
                builder.AddAttribute(224, "type", "button");
                builder.AddAttribute(225, "class", "btn small");
                builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                builder.OpenComponent<Icon>(227);
                builder.AddComponentParameter(228, "Name", "stop");
                builder.CloseComponent();
                builder.AddContent(229, " Detener");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(230, "button");
                builder.AddAttribute(231, "type", "button");
                builder.AddAttribute(232, "class", "btn primary small");
                // Disabled for blank text or during dictation; AskAsync checks these conditions
                // again, along with others.
                builder.AddAttribute(233, "disabled", string.IsNullOrWhiteSpace(_q) || _listening);
                builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskAsync(_q)));
                builder.OpenComponent<Icon>(235);
                builder.AddComponentParameter(236, "Name", "send");
                builder.CloseComponent();
                builder.AddContent(237, " Preguntar");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(239, "<p class=\"dk-foot\">Doki explica enfermedades; no receta ni da dosis. Es un asistente: no reemplaza su criterio y nada se guarda en la historia si usted no lo agrega.</p>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Both events call OnVoiceChanged, so voice and plan changes re-render; DisposeAsync removes
    /// both handlers. Inline panels check the AI right away, since no Toggle opens them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Voz.Changed += OnVoiceChanged;
        Plans.Changed += OnVoiceChanged;
        Plans.InitializeAsync();
        if (Inline)
        {
            await CheckAsync(refresh: false);
        }
    }

    /// <summary>
    /// Applies the profession's default persona once, then follows outside PersonaId changes. A
    /// changed PersonaId is recorded even when it can't be applied (busy, listening or an id Find
    /// doesn't resolve), so that value is not retried on later passes.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!_personaSet)
        {
            _persona = DokiConsult.DefaultPersona(ProfessionId);
            _personaSet = true;
        }
        if (PersonaId != _givenPersona)
        {
            _givenPersona = PersonaId;
            if (!_busy && !_listening
                && AiPersonas.Find(PersonaId) is { } chosen)
            {
                _persona = chosen;
            }
        }
    }

    /// <summary>
    /// Re-renders through InvokeAsync on the component's dispatcher and is skipped once the
    /// component is disposed.
    /// </summary>
    private void OnVoiceChanged()
    {
        // El sintetizador arranca y termina fuera del flujo del componente:
        // sin esto el botón de leer no alternaba.
        _ = InvokeAsync(() =>
        {
            if (!_disposed)
            {
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Speaking counts only when the current key has this component's prefix, so speech under other
    /// keys in DokiVoice doesn't animate this robot.
    /// </summary>
    private bool SpeakingHere => Voz.Speaking
        && (Voz.CurrentKey?.StartsWith(KeyPrefix, StringComparison.Ordinal) ?? false);
    private const string KeyPrefix = "hce-doki-";
    private static string KeyOf(int id) => $"{KeyPrefix}{id}";

    /// <summary>
    /// Opens or closes the floating panel. The first open runs the AI status check, and closing
    /// stops any answer this component is reading.
    /// </summary>
    private async Task Toggle()
    {
        _open = !_open;
        if (_open && _ready is null)
        {
            await CheckAsync(refresh: false);
        }
        if (!_open)
        {
            StopVoice();
        }
    }

    /// <summary>
    /// Asks ClinicalAssist whether the local AI is usable, passing refresh through. Any exception
    /// counts as not ready, and its message is kept in _problem.
    /// </summary>
    private async Task CheckAsync(bool refresh)
    {
        _checking = true;
        try
        {
            (bool ok, string problem) = await Assist.AiStatusAsync(refresh);
            _ready = ok;
            _problem = problem;
        }
        catch (Exception ex)
        {
            _ready = false;
            _problem = ex.Message;
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// Applies the select's choice and records it as _givenPersona, so a parent echoing the id back
    /// through PersonaId is not seen as a new outside choice. If the parent doesn't store it, the
    /// next parameter pass sees the parent's old PersonaId as changed and can switch back to it.
    /// </summary>
    private async Task OnPersona(ChangeEventArgs e)
    {
        // Ids that AiPersonas.Find doesn't resolve are ignored.
        if (AiPersonas.Find(e.Value as string) is not { } chosen)
        {
            return;
        }
        _persona = chosen;
        _givenPersona = chosen.Id;
        await PersonaIdChanged.InvokeAsync(chosen.Id);
    }

    /// <summary>
    /// Ctrl+Enter or Cmd+Enter sends the question; plain Enter keeps its newline.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && (e.CtrlKey || e.MetaKey))
        {
            await AskAsync(_q);
        }
    }

    /// <summary>
    /// Sends one question and appends one turn, whether it succeeds or fails. It returns quietly
    /// when Doki is locked, not ready, already busy, dictating, or the question is blank; for
    /// example, " anemia " is trimmed and sent as "anemia".
    /// </summary>
    private async Task AskAsync(string? text)
    {
        string question = (text ?? "").Trim();
        if (!Plans.DokiUnlocked || _ready != true || _busy || _listening || question.Length == 0)
        {
            return;
        }

        // Stops the reading of an earlier answer before the new question starts.
        StopVoice();
        // Persona and context are captured now, so the turn is labelled with this persona whatever
        // changes while the answer is awaited.
        AiPersona persona = _persona;
        ConsultContext? ctx = _useCase ? GetContext?.Invoke() : null;
        IReadOnlyList<RaldaRix.Core.Knowledge.Passage> sources = Array.Empty<RaldaRix.Core.Knowledge.Passage>();
        _busy = true;
        _pending = question;
        _q = "";
        _micError = null;
        // The local copy keeps the cancellation check and Dispose on this source after _cts is
        // cleared.
        CancellationTokenSource cts = _cts = new CancellationTokenSource();
        Stopwatch sw = Stopwatch.StartNew();
        string? answer = null;
        string? error = null;
        try
        {
            DokiAnswer asked = await Assist.AskDokiAsync(question, persona, ctx, cts.Token);
            answer = asked.Text;
            sources = asked.Sources;
            // An empty answer becomes an error turn instead of an empty bubble.
            if (answer.Length == 0)
            {
                error = "La IA no devolvió respuesta. Intente de nuevo con más detalle.";
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Reached only when this component's own token was cancelled, by Detener or by
            // DisposeAsync.
            error = "Consulta detenida.";
        }
        catch (TaskCanceledException)
        {
            // A TaskCanceledException that the filter above let through did not come from this
            // token, so it is reported as a timeout.
            error = "La IA tardó demasiado. Intente de nuevo; la primera consulta tarda más porque carga el modelo.";
        }
        catch (HttpRequestException)
        {
            error = "La IA de esta computadora no respondió. Revise que esté encendida y vuelva a preguntar.";
            // Marks the status for recheck; the refresh at the end may switch the panel to
            // AiSetup.
            _ready = null;
        }
        catch (Exception ex)
        {
            error = "La IA local no respondió: " + ex.Message;
        }
        finally
        {
            // Reset before the _disposed check, so the state is consistent either way.
            _busy = false;
            _cts = null;
            cts.Dispose();
        }

        // A disposed component records no turn.
        if (_disposed)
        {
            return;
        }
        // The pre-increment gives ids starting at 1. Failed turns keep no answer and no sources.
        _turns.Add(new Turn(++_nextTurn, persona.Name, persona.Color, question, error is null ? answer : null, error,
            sw.Elapsed.TotalSeconds)
        {
            Sources = error is null ? sources : Array.Empty<RaldaRix.Core.Knowledge.Passage>()
        });
        // Keeps the newest MaxTurns; with 9 turns, RemoveRange(0, 1) drops the oldest.
        if (_turns.Count > MaxTurns)
        {
            _turns.RemoveRange(0, _turns.Count - MaxTurns);
        }
        // After a failure the question goes back into the box, unless the user has already typed
        // something new.
        if (error is not null && _q.Length == 0)
        {
            _q = question;
        }
        // Only the HTTP failure above sets this to null; rechecking now decides between chat and
        // setup.
        if (_ready is null)
        {
            await CheckAsync(refresh: true);
        }
    }

    /// <summary>
    /// Does nothing when no question is in flight.
    /// </summary>
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Leaves _nextTurn as it is, so new turns never reuse an old id or voice key.
    /// </summary>
    private void Clear()
    {
        StopVoice();
        _turns.Clear();
    }

    /// <summary>Agrega la respuesta a las indicaciones de la ficha. Solo desde la
    /// vista completa, donde hay una ficha que llenar.</summary>
    private async Task InsertAsync(Turn turn)
    {
        // Skips repeated inserts and turns that have no answer.
        if (!CanInsert || turn.Added || turn.Answer is not { Length: > 0 })
        {
            return;
        }
        await OnInsertPlan.InvokeAsync(turn.Answer);
        // Marked only after the callback completes; if the callback throws, the turn can still be
        // inserted.
        turn.Added = true;
    }

    private async Task CopyAsync(Turn turn)
    {
        try
        {
            // Uses the browser clipboard API through JS interop; a null answer copies an empty
            // string.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", turn.Answer ?? "");
            _copied = turn.Id;
        }
        catch
        {
            // Any failure is shown in the message line above the input.
            _micError = "No se pudo copiar. Seleccione el texto y cópielo a mano.";
        }
    }

    /// <summary>
    /// Toggles reading: if this key is already playing it stops, otherwise the text is spoken under
    /// this key.
    /// </summary>
    private async Task ListenAsync(string key, string? text)
    {
        if (Voz.CurrentKey == key)
        {
            Voz.Stop();
            return;
        }
        if (text is not null)
        {
            await Voz.SpeakAsync(text, key);
        }
    }

    /// <summary>
    /// Stops only speech this component started, recognised by the key prefix.
    /// </summary>
    private void StopVoice()
    {
        if (Voz.CurrentKey?.StartsWith(KeyPrefix, StringComparison.Ordinal) ?? false)
        {
            Voz.Stop();
        }
    }

    /// <summary>Micrófono. El dictado es una sesión: el texto aparece mientras se
    /// habla. Si la voz aún no está lista, el primer toque la prepara. Al terminar,
    /// mientras se pasa la voz a texto, aparece «Espere…».</summary>
    private async Task MicAsync()
    {
        // A second tap while dictating only asks the session to stop; the first call, still
        // awaiting Completion below, finishes the work.
        if (_listening)
        {
            _stopping = true;
            _session?.Stop();
            return;
        }
        if (_busy || _preparing)
        {
            return;
        }
        _micError = _micStatus = null;
        StopVoice();

        // A reported problem means the voice input needs preparing. This tap only prepares, and
        // the user taps again to dictate.
        if (Voice.Problem is not null)
        {
            _preparing = true;
            _micStatus = "Preparando el micrófono…";
            Progress<double> progress = new(v =>
            {
                // P0 shows the fraction as a whole percent; 0.42 becomes 42 percent, formatted by
                // the current culture.
                _micStatus = $"Descargando el modelo de voz (una sola vez)… {v:P0}";
                // Progress reports can arrive outside the render flow, so the re-render goes
                // through InvokeAsync.
                _ = InvokeAsync(StateHasChanged);
            });
            bool prepared;
            try
            {
                prepared = await Voice.PrepareAsync(progress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _micError = ex.Message;
                prepared = false;
            }
            _preparing = false;
            _micStatus = null;
            if (!prepared)
            {
                // Keeps the exception message if there was one; otherwise it falls back to
                // Voice.Problem or a generic message.
                _micError ??= Voice.Problem ?? "No se pudo preparar el micrófono.";
                return;
            }
            _micStatus = "Listo: toque el micrófono y hable.";
            return;
        }

        _preparing = true;
        _micStatus = "Encendiendo el micrófono… espere un momento, todavía no hable.";
        // Renders the wait notice before the await, so the user doesn't start speaking too early.
        StateHasChanged();
        IVoiceSession session;
        try
        {
            // Partial text comes in through the callback, marshalled with InvokeAsync. It is
            // ignored once listening ends or the component is disposed.
            session = await Voice.StartAsync(partial => _ = InvokeAsync(() =>
            {
                // El texto crece mientras se habla en el cuadro de pregunta.
                if (_listening && !_disposed)
                {
                    _q = partial;
                    StateHasChanged();
                }
            }), CancellationToken.None);
        }
        catch (Exception ex)
        {
            _micError = ex.Message;
            return;
        }
        finally
        {
            _preparing = false;
            _micStatus = null;
        }

        // _listening becomes true only after the session has started, so a failed start leaves the
        // mic idle.
        _session = session;
        _listening = true;
        _stopping = false;
        _q = "";
        StateHasChanged();
        string text = "";
        try
        {
            // Awaiting here keeps this call open for the whole dictation; the stop tap re-enters
            // MicAsync and only signals the session.
            text = (await session.Completion).Trim();
        }
        catch (OperationCanceledException)
        {
            // Dictado cancelado.
        }
        catch (Exception ex)
        {
            _micError = ex.Message;
        }
        finally
        {
            _listening = false;
            // DisposeAsync may already have taken and disposed the session, so only the call that
            // still owns it clears and disposes it.
            if (ReferenceEquals(_session, session))
            {
                _session = null;
                await session.DisposeAsync();
            }
        }
        if (_disposed)
        {
            return;
        }
        // An empty result leaves the last partial text in the box.
        if (text.Length > 0)
        {
            _q = text;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Sets _disposed first so callbacks arriving later skip their work. It then unsubscribes,
    /// cancels any question in flight, stops this component's speech and ends the dictation.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        Voz.Changed -= OnVoiceChanged;
        Plans.Changed -= OnVoiceChanged;
        _cts?.Cancel();
        StopVoice();
        IVoiceSession? session = _session;
        if (session is not null)
        {
            _session = null;
            try
            {
                // Errors while stopping are swallowed, since the page may already be gone.
                session.Stop();
                await session.DisposeAsync();
            }
            catch
            {
                // La pestaña se cerró sola.
            }
        }
    }

    /// <summary>
    /// One question and its outcome. AskAsync sets either Answer or Error, never both; Added is the
    /// only mutable flag and is set by InsertAsync.
    /// </summary>
    private sealed class Turn
    {
        public Turn(int id, string persona, string color, string question, string? answer, string? error, double seconds)
        {
            Id = id;
            Persona = persona;
            Color = color;
            Question = question;
            Answer = answer;
            Error = error;
            Seconds = seconds;
        }

        public int Id { get; }
        public string Persona { get; }
        public string Color { get; }
        public string Question { get; }
        public string? Answer { get; }
        public string? Error { get; }
        public double Seconds { get; }
        public IReadOnlyList<RaldaRix.Core.Knowledge.Passage> Sources { get; init; } = Array.Empty<RaldaRix.Core.Knowledge.Passage>();
        public bool Added { get; set; }
    }
}
