/*
 * Shows whether one appointment has proof of consent, and lets the user ask for it by WhatsApp or
 * email, copy the request text, register the patient's reply or a paper signature, reuse a consent
 * from an earlier appointment, or withdraw it. The component keeps the appointment parameter `A`
 * and a few private fields: whether the register form is open, a busy flag for the send buttons,
 * the pasted reply, the chosen method, and one status message. Every action sets that status
 * message, and the render shows it at the bottom. Actions go through `AgendaMessenger` and
 * `IAgendaStore`. The render uses `A.HasConsent` to choose between the proof view and the request
 * view. The request code comes from `A.Consent`, which `OnParametersSet` creates for teleconsults
 * before the first render.
 */
using System.Globalization;
using RaldaRix.Core.Agenda;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Pegado al detalle de una teleconsulta: dice en una línea si hay prueba
/// del consentimiento y deja pedirlo, registrarlo o retirarlo.
/// </summary>
public class ConsentPanel : ComponentBase
{
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] IAgendaStore Store { get; set; } = null!;
    [Inject] AgendaMessenger Messenger { get; set; } = null!;

    /// <summary>
    /// `OnParametersSet` can replace this value with the result of `EnsureConsent`, so the
    /// component may hold a different instance than the parent passed. The parent's value takes
    /// over again the next time parameters are set.
    /// </summary>
    [Parameter, EditorRequired] public Appointment A { get; set; } = null!;

    /// <summary>
    /// True while the register form is open. The "Registrar" button sets it, and both `Register`
    /// and the Cancel button clear it.
    /// </summary>
    bool _register;
    /// <summary>
    /// Disables both send buttons while `Request` awaits the messenger, so a second click cannot
    /// start another request at the same time.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Holds the textarea text and is updated on every keystroke. Each render parses it against
    /// `Code`, and `Register` passes it on only for the manual method.
    /// </summary>
    string _reply = "";
    /// <summary>
    /// Chooses the style and icon of the status message: "ok" with a check icon, otherwise "info".
    /// </summary>
    bool _sayOk;
    /// <summary>
    /// The register form starts on the manual reply option. Only this option sends `_reply` with
    /// the registration; paper sends null.
    /// </summary>
    ConsentMethod _method = ConsentMethod.Manual;
    /// <summary>
    /// Null hides the status message. Opening the register form sets it back to null.
    /// </summary>
    string? _say;

    /// <summary>
    /// Placeholder code shown when the appointment has no consent record, for example a
    /// non-teleconsult, for which `OnParametersSet` creates none.
    /// </summary>
    string Code => A.Consent?.Code ?? "······";

    /// <summary>
    /// Runs on every parameter set, so each new appointment instance from the parent gets its
    /// pending consent again. Non-teleconsults and appointments that already have a record are left
    /// as they are.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Asegurar el pendiente al entrar.
        if (A.IsTeleconsult && A.Consent == null) A = Messenger.EnsureConsent(A);
    }

    /// <summary>
    /// `ok` defaults to false, so every failure or neutral notice shows in the info style.
    /// </summary>
    void Say(string text, bool ok = false) { _say = text; _sayOk = ok; }

    // El pedido se arma bajo demanda (pincharlo genera el código); se copia
    // además al portapapeles por si el envío abre la app sin texto.
    async Task Request(MessageChannel channel)
    {
        // Set before the first await, so the buttons render disabled while the messenger call is
        // pending.
        _busy = true;
        try
        {
            // The text is copied before the app opens, and the copy result is not checked here.
            // The "paste text" and "failed" messages below still tell the user the text is already
            // copied.
            await TryCopy();
            // Any channel other than WhatsApp goes to email.
            var result = channel == MessageChannel.WhatsApp
                ? await Messenger.WhatsAppAsync(A, MessageKind.Consentimiento)
                : await Messenger.EmailAsync(A, MessageKind.Consentimiento);
            // The discard arm covers every other `OpenResult` and is worded as a missing phone or
            // email. Only `Opened` and `OpenedPasteText` count as success; `Failed`, for instance,
            // shows in the info style.
            Say(result switch
            {
                OpenResult.Opened => $"Se abrió {(channel == MessageChannel.WhatsApp ? "WhatsApp" : "su correo")} con el pedido. Pulse Enviar. Cuando el paciente responda «ACEPTO {Code}», regístrelo aquí.",
                OpenResult.OpenedPasteText => "El texto es largo: se abrió " + (channel == MessageChannel.WhatsApp ? "el chat" : "su correo") + " sin texto y el pedido ya está copiado. Péguelo (Ctrl+V o mantener pulsado → Pegar) y pulse Enviar.",
                OpenResult.Failed => "No se pudo abrir la app en este equipo. El texto ya está copiado: péguelo en el chat o el correo del paciente.",
                _ => "Falta el celular o el correo del paciente: agréguelo con «Editar»."
            }, ok: result is OpenResult.Opened or OpenResult.OpenedPasteText);
        }
        finally
        {
            // Reset in `finally` so the buttons come back even if the messenger throws. The
            // exception itself still propagates to the caller.
            _busy = false;
        }
    }

    // Copiar sin abrir nada.
    async Task CopyRequest()
    {
        // Copies only; nothing is opened. The message points the user to the text preview when the
        // clipboard is not available.
        if (await TryCopy())
            Say("Pedido de consentimiento copiado. Péguelo en el chat o el correo del paciente.", ok: true);
        else
            Say("No se pudo copiar en este equipo. Abra «Ver el texto» y cópielo desde allí.");
    }

    /// <summary>
    /// Calls `EnsureConsent` again, so the copied text always has a request behind it, but that
    /// result is not stored in `A`. It returns false only for the three caught exception types; any
    /// other exception propagates to the caller.
    /// </summary>
    async Task<bool> TryCopy()
    {
        try
        {
            // The browser Clipboard API returns a promise, and a rejection reaches .NET as a
            // `JSException`.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText",
                Messenger.Text(Messenger.EnsureConsent(A), MessageKind.Consentimiento));
            return true;
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            return false; // no hay clipboard (http, permiso o carrera de navegación): no es fatal
        }
    }

    void Register()
    {
        // The paper method passes null as the reply. The manual method passes `_reply` even when
        // it is empty, because a blank reply is allowed; only a non-blank reply that fails to
        // parse disables the Save button.
        Messenger.ConsentReceived(A, _method, _method == ConsentMethod.Manual ? _reply : null);
        // Closing the form and clearing the reply means the next registration starts empty. This
        // method does not reassign `A` itself.
        _register = false;
        _reply = "";
        Say("Consentimiento registrado en esta cita.", ok: true);
    }

    // Vale para todas las citas del mismo paciente con el mismo médico.
    void Reuse(Appointment from)
    {
        // Uses the stored copy of this appointment when the store has one, and falls back to the
        // parameter when `Find` returns null. The result of `ReuseConsent` is saved.
        Store.Save(AgendaLogic.ReuseConsent(Store.Find(A.Id) ?? A, from));
        Say("Se usó el consentimiento que el paciente ya había dado.", ok: true);
    }

    void Withdraw()
    {
        // The notice tells the user that a new request will carry a different code, which is why
        // old replies stop matching.
        Messenger.ConsentWithdrawn(A);
        Say("Consentimiento retirado. Si vuelve a pedirlo, el código será otro.");
    }

    /// <summary>
    /// The outer box is styled "ok" or "pending" from `A.HasConsent`. A header always shows a badge
    /// and the consent line computed from the messenger's current time. Below it comes either the
    /// proof view or the request view, and the status message is shown last.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ag-consent-box " + (A.HasConsent ? "ok" : "pending"));
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "ag-consent-head");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "badge " + (A.HasConsent ? "ok" : "bad"));
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Name", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(A.HasConsent ? "check" : "alert"));
        __builder.CloseComponent();
        __builder.AddContent(8, " ");
        __builder.AddContent(9, A.HasConsent ? "Consentimiento recibido" : "Falta consentimiento");
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n        ");
        __builder.OpenElement(11, "span");
        __builder.AddAttribute(12, "class", "small muted");
        __builder.AddContent(13, RaldaRix.Shared.Services.AgendaUi.ConsentLine(A, Messenger.Now));
        __builder.CloseElement();
        __builder.CloseElement();
        // A consent record can exist while still pending, so proof is taken only when `HasConsent`
        // is true.
        var proof = A.HasConsent ? A.Consent : null;
        if (proof != null)
        {
            __builder.OpenElement(14, "p");
            __builder.AddAttribute(15, "class", "small muted ag-proof");
            string proofText;
            // For methods other than paper, the proof shows the text version and the first eight
            // characters of the request hash. A null hash, or one shorter than eight characters,
            // leaves out the fingerprint part.
            if (proof.Method != ConsentMethod.Papel)
            {
                string? hash = proof.RequestSha256;
                proofText = "Pedido con el texto versión " + proof.TextVersion + (hash != null && hash.Length >= 8 ? " · huella " + hash.Substring(0, 8) : "") + ".";
            }
            else
            {
                proofText = "Guarde el papel firmado con la historia clínica.";
            }
            __builder.AddContent(16, proofText);
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n        ");
            __builder.OpenElement(18, "button");
            __builder.AddAttribute(19, "type", "button");
            __builder.AddAttribute(20, "class", "link-btn small");
            __builder.AddAttribute<MouseEventArgs>(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(Withdraw)));
            __builder.AddMarkupContent(22, "El paciente retiró su consentimiento");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(23, "p");
            __builder.AddAttribute(24, "class", "small");
            __builder.AddContent(25, "La norma de telesalud (NTS 235-MINSA/DIGTEL/2025) pide el consentimiento escrito del paciente, para la teleconsulta y para el uso de sus datos, antes de atenderlo. Solo una emergencia lo exceptúa.");
            __builder.CloseElement();
            // Searches every stored appointment for an earlier consent for this one. The reuse
            // offer appears only when both the appointment and its consent record are present.
            Appointment? from = AgendaLogic.PriorConsent(Store.All(), A);
            ConsentRecord? prior = from?.Consent;
            if (from != null && prior != null)
            {
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "alert info");
                __builder.OpenComponent<Icon>(28);
                __builder.AddComponentParameter(29, "Name", (object)"info");
                __builder.CloseComponent();
                __builder.AddMarkupContent(30, "\r\n                ");
                __builder.OpenElement(31, "div");
                __builder.AddMarkupContent(32, "\r\n                    Este paciente ya dio su consentimiento el ");
                // A prior consent with no received date shows an empty date instead of failing.
                __builder.AddContent(33, prior.ReceivedAt?.ToString("dd/MM/yyyy") ?? "");
                __builder.AddContent(34, " (cita del ");
                __builder.AddContent(35, from.Start.ToString("dd/MM"));
                __builder.AddMarkupContent(36, "). Vale para sus próximas teleconsultas con usted hasta que lo retire.\r\n                    ");
                __builder.OpenElement(37, "div");
                __builder.AddAttribute(38, "class", "row ag-confirm-row");
                __builder.OpenElement(39, "button");
                __builder.AddAttribute(40, "type", "button");
                __builder.AddAttribute(41, "class", "btn small primary");
                // The lambda captures the `from` found in this render, so the click reuses exactly
                // the appointment that the message names.
                __builder.AddAttribute<MouseEventArgs>(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(() => Reuse(from))));
                __builder.OpenComponent<Icon>(43);
                __builder.AddComponentParameter(44, "Name", (object)"check");
                __builder.CloseComponent();
                __builder.AddContent(45, " Usar ese consentimiento");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(46, "p");
            __builder.AddAttribute(47, "class", "small muted");
            __builder.AddMarkupContent(48, "Pídalo por mensaje: el paciente responde ");
            __builder.OpenElement(49, "b");
            __builder.AddAttribute(50, "class", "mono");
            __builder.AddContent(51, "ACEPTO ");
            __builder.AddContent(52, Code);
            __builder.CloseElement();
            __builder.AddMarkupContent(53, ". Si ya lo firmó en papel en una consulta presencial, regístrelo.");
            __builder.CloseElement();
            __builder.AddMarkupContent(54, "\r\n        ");
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "ag-btns");
            // The WhatsApp button appears only with a phone number, and the email button only with
            // an email. With neither, only register and copy are offered.
            if (A.Phone != null)
            {
                __builder.OpenElement(57, "button");
                __builder.AddAttribute(58, "type", "button");
                __builder.AddAttribute(59, "class", "btn primary glow");
                __builder.AddAttribute(60, "disabled", _busy);
                __builder.AddAttribute<MouseEventArgs>(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<Task>(() => {
                    return Request(MessageChannel.WhatsApp);
                })));
                __builder.OpenComponent<Icon>(62);
                __builder.AddComponentParameter(63, "Name", (object)"message");
                __builder.CloseComponent();
                __builder.AddContent(64, " Pedir por WhatsApp");
                __builder.CloseElement();
            }
            if (A.Email != null)
            {
                __builder.OpenElement(65, "button");
                __builder.AddAttribute(66, "type", "button");
                __builder.AddAttribute(67, "class", "btn");
                __builder.AddAttribute(68, "disabled", _busy);
                __builder.AddAttribute<MouseEventArgs>(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<Task>(() => {
                    return Request(MessageChannel.Email);
                })));
                __builder.OpenComponent<Icon>(70);
                __builder.AddComponentParameter(71, "Name", (object)"mail");
                __builder.CloseComponent();
                __builder.AddContent(72, " Pedir por correo");
                __builder.CloseElement();
            }
            __builder.OpenElement(73, "button");
            __builder.AddAttribute(74, "type", "button");
            __builder.AddAttribute(75, "class", "btn");
            __builder.AddAttribute<MouseEventArgs>(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(() =>
            {
                // Opening the form clears any earlier status message so that it does not sit next
                // to the form.
                _register = true;
                _say = null;
            })));
            __builder.OpenComponent<Icon>(77);
            __builder.AddComponentParameter(78, "Name", (object)"check");
            __builder.CloseComponent();
            __builder.AddContent(79, " Registrar el consentimiento");
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\r\n            ");
            __builder.OpenElement(81, "button");
            __builder.AddAttribute(82, "type", "button");
            __builder.AddAttribute(83, "class", "btn ghost");
            __builder.AddAttribute<MouseEventArgs>(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Func<Task>(CopyRequest)));
            __builder.OpenComponent<Icon>(85);
            __builder.AddComponentParameter(86, "Name", (object)"copy");
            __builder.CloseComponent();
            __builder.AddContent(87, " Copiar texto");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(88, "\r\n        ");
            __builder.OpenElement(89, "details");
            __builder.AddAttribute(90, "class", "ag-notes");
            __builder.OpenElement(91, "summary");
            __builder.OpenComponent<Icon>(92);
            __builder.AddComponentParameter(93, "Name", (object)"file");
            __builder.CloseComponent();
            __builder.AddMarkupContent(94, " Ver el texto que recibirá el paciente");
            __builder.CloseElement();
            __builder.AddMarkupContent(95, "\r\n            ");
            __builder.OpenElement(96, "div");
            __builder.AddAttribute(97, "class", "ag-msg");
            // The preview uses `A` as held now, so it shows the current request code.
            __builder.AddContent(98, Messenger.Text(A, MessageKind.Consentimiento));
            __builder.CloseElement();
            __builder.CloseElement();
            if (_register)
            {
                // Parsed on every render from the current reply and code. Null means the pasted
                // text does not match this request.
                ConsentReply? parsed = ConsentReply.Parse(_reply, Code);
                __builder.OpenElement(99, "div");
                __builder.AddAttribute(100, "class", "ag-register");
                __builder.OpenElement(101, "label");
                __builder.AddAttribute(102, "class", "check");
                __builder.OpenElement(103, "input");
                __builder.AddAttribute(104, "type", "radio");
                // Putting the appointment id in the group name keeps the radio buttons of two
                // panels on the same page from acting as one group.
                __builder.AddAttribute(105, "name", "consent-method-" + A.Id);
                __builder.AddAttribute(106, "checked", _method == ConsentMethod.Manual);
                __builder.AddAttribute<ChangeEventArgs>(107, "onchange", EventCallback.Factory.Create<ChangeEventArgs>((object)this, new Action(() =>
                {
                    _method = ConsentMethod.Manual;
                })));
                __builder.CloseElement();
                __builder.AddContent(108, " ");
                __builder.AddContent(109, "Respondió «ACEPTO {código}» por WhatsApp o correo".Replace("{código}", Code));
                __builder.CloseElement();
                __builder.AddMarkupContent(110, "\r\n                ");
                __builder.OpenElement(111, "label");
                __builder.AddAttribute(112, "class", "check");
                __builder.OpenElement(113, "input");
                __builder.AddAttribute(114, "type", "radio");
                __builder.AddAttribute(115, "name", "consent-method-" + A.Id);
                __builder.AddAttribute(116, "checked", _method == ConsentMethod.Papel);
                __builder.AddAttribute<ChangeEventArgs>(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>((object)this, new Action(() =>
                {
                    _method = ConsentMethod.Papel;
                })));
                __builder.CloseElement();
                __builder.AddContent(118, " ");
                __builder.AddContent(119, "Firmado en papel en una consulta presencial");
                __builder.CloseElement();
                if (_method == ConsentMethod.Manual)
                {
                    __builder.OpenElement(120, "textarea");
                    __builder.AddAttribute(121, "rows", "2");
                    __builder.AddAttribute(122, "placeholder", "Pegue aquí la respuesta del paciente (recomendado: queda como prueba)");
                    __builder.AddAttribute(123, "aria-label", "Respuesta del paciente");
                    // The value and `oninput` pair makes `_reply` change on each keystroke, which
                    // re-renders the match feedback below as the user types.
                    __builder.AddAttribute(124, "value", BindConverter.FormatValue(_reply, (CultureInfo?)null));
                    __builder.AddAttribute<ChangeEventArgs>(125, "oninput", EventCallback.Factory.CreateBinder<string>((object)this, (Action<string>)((__value) =>
                    {
                        _reply = __value;
                    }), _reply, (CultureInfo?)null));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    // Blank or whitespace-only replies show no feedback at all.
                    if (_reply.Trim().Length > 0)
                    {
                        if (parsed is not null)
                        {
                            __builder.OpenElement(126, "p");
                            __builder.AddAttribute(127, "class", "small ag-ok");
                            __builder.OpenComponent<Icon>(128);
                            __builder.AddComponentParameter(129, "Name", (object)"check");
                            __builder.CloseComponent();
                            __builder.AddContent(130, " Dice ACEPTO ");
                            __builder.AddContent(131, Code);
                            // Lists the extra permissions the reply accepted: both gives
                            // "documentos y recordatorios", one gives just that word, and `OfType`
                            // drops the null for the missing one.
                            __builder.AddContent(132, parsed.Documents || parsed.Reminders ? "; también aceptó " + string.Join(" y ", System.Linq.Enumerable.OfType<string>(new string?[] { parsed.Documents ? "documentos" : null, parsed.Reminders ? "recordatorios" : null })) + " por este medio" : "");
                            __builder.AddContent(133, ".");
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(134, "p");
                            __builder.AddAttribute(135, "class", "ag-err");
                            __builder.OpenComponent<Icon>(136);
                            __builder.AddComponentParameter(137, "Name", (object)"alert");
                            __builder.CloseComponent();
                            __builder.AddMarkupContent(138, " No dice «ACEPTO ");
                            __builder.AddContent(139, Code);
                            __builder.AddMarkupContent(140, "». Revise que sea la respuesta a este pedido (el código cambia si se retiró un consentimiento).");
                            __builder.CloseElement();
                        }
                    }
                }
                else
                {
                    __builder.AddMarkupContent(141, "<p class=\"small muted\">Guarde el papel firmado con la historia clínica del paciente.</p>");
                }
                __builder.OpenElement(142, "div");
                __builder.AddAttribute(143, "class", "row ag-confirm-row");
                __builder.OpenElement(144, "button");
                __builder.AddAttribute(145, "type", "button");
                __builder.AddAttribute(146, "class", "btn small primary");
                // Save is disabled only for a manual reply that is non-blank and does not parse. A
                // blank manual reply, or the paper method, can still be saved.
                __builder.AddAttribute(147, "disabled", _method == ConsentMethod.Manual && _reply.Trim().Length > 0 && parsed is null);
                __builder.AddAttribute<MouseEventArgs>(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(Register)));
                __builder.OpenComponent<Icon>(149);
                __builder.AddComponentParameter(150, "Name", (object)"check");
                __builder.CloseComponent();
                __builder.AddContent(151, " Guardar");
                __builder.CloseElement();
                __builder.AddMarkupContent(152, "\r\n                    ");
                __builder.OpenElement(153, "button");
                __builder.AddAttribute(154, "type", "button");
                __builder.AddAttribute(155, "class", "btn small ghost");
                __builder.AddAttribute<MouseEventArgs>(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(() =>
                {
                    // Cancel only closes the form. `_reply` and `_method` are kept, so reopening
                    // the form shows the earlier text and choice.
                    _register = false;
                })));
                __builder.AddContent(157, "Cancelar");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        // The status message is shown whichever branch rendered above it, and stays until another
        // action replaces it or the register form is opened.
        if (_say != null)
        {
            __builder.OpenElement(158, "div");
            __builder.AddAttribute(159, "class", "alert " + (_sayOk ? "ok" : "info"));
            __builder.AddAttribute(160, "role", "status");
            __builder.OpenComponent<Icon>(161);
            __builder.AddComponentParameter(162, "Name", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_sayOk ? "check" : "info"));
            __builder.CloseComponent();
            __builder.AddContent(163, " ");
            __builder.OpenElement(164, "div");
            __builder.AddContent(165, _say);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
