/*
 * Lets the doctor reword each message kind except the consent request, holding unsaved drafts in
 * memory until Save. Typed text goes into a per-kind draft map, and on every render the textarea,
 * the unknown-placeholder warning, the sensitive-word warning and the preview are rebuilt from
 * that draft, or from the stored template when there is none. The teleconsult price is read from
 * the store once at start and edited alongside the texts. Save writes only the drafts that differ
 * from the store, plus the price if it changed, then drops all drafts so the text shown comes from
 * the store again.
 */
using RaldaRix.Core.Agenda;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Escribir los recordatorios como habla el doctor. Cada mensaje se edita con una
/// vista previa de ejemplo, con avisos de datos no reconocidos y de palabras que
/// un recordatorio no debe llevar. El pedido de consentimiento de las
/// teleconsultas no se edita; aquí solo se fija el precio que menciona.
/// </summary>
public class MessageTemplatesEditor : ComponentBase
{
    /// <summary>
    /// Tabs follow the enum's declaration order; consent is left out because its text is fixed and
    /// only shown in the read-only block further down.
    /// </summary>
    private static readonly MessageKind[] Editable =
        Enum.GetValues<MessageKind>().Where(k => k is not MessageKind.Consentimiento).ToArray();

    [Inject] private AgendaMessenger Messenger { get; set; } = null!;
    [Inject] private IAgendaStore Store { get; set; } = null!;

    private MessageKind _kind = MessageKind.Recordatorio;
    /// <summary>
    /// A kind with no entry here shows its stored template, so switching tabs keeps every draft
    /// until Save or until the component goes away.
    /// </summary>
    private readonly Dictionary<MessageKind, string> _edits = new();
    private string _price = "";
    /// <summary>
    /// Drives the "saved" notice; typing, editing the price or Restore clears it so the notice
    /// never sits over unsaved changes.
    /// </summary>
    private bool _saved;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p class=\"small muted\">Escríbalos como usted habla con sus pacientes. Estas palabras se cambian solas:</p>\r\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "ag-chips");
        builder.AddAttribute(3, "aria-label", "Datos que se cambian solos");
        foreach (var field in MessageTemplates.Placeholders)
        {
            builder.OpenElement(4, "code");
            builder.AddAttribute(5, "class", "ag-chip");
            builder.AddContent(6, field);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n\r\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "pills small ag-pills");
        builder.AddAttribute(10, "role", "tablist");
        builder.AddAttribute(11, "aria-label", "Mensaje");
        foreach (var kind in Editable)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "pill " + (_kind == kind ? "on" : ""));
            builder.AddAttribute(15, "role", "tab");
            builder.AddAttribute(16, "aria-selected", _kind == kind ? "true" : "false");
            // Selecting a tab only changes which kind is shown; the previous kind's draft stays in
            // _edits.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _kind = kind));
            builder.AddContent(18, Appointment.KindLabel(kind));
            // The dot marks kinds whose draft differs from the store, so unsaved tabs stay visible
            // while another tab is open.
            builder.AddContent(19, Changed(kind) ? " •" : "");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n\r\n");

        builder.OpenElement(21, "textarea");
        builder.AddAttribute(22, "class", "ag-tpl");
        builder.AddAttribute(23, "rows", "7");
        builder.AddAttribute(24, "value", Text(_kind));
        builder.AddAttribute(25, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Every keystroke replaces the draft with the whole textarea value; a null value
            // becomes empty text rather than removing the draft.
            _edits[_kind] = e.Value?.ToString() ?? string.Empty;
            _saved = false;
        }));
        builder.AddAttribute(26, "aria-label", "Texto del mensaje");
        builder.CloseElement();

        // The placeholder check runs on the raw template text, before any example values are
        // filled in.
        var unknown = MessageTemplates.Unknown(Text(_kind));
        if (unknown is { Count: > 0 })
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "ag-err");
            builder.AddContent(29, "No se reconoce ");
            builder.AddContent(30, string.Join(", ", unknown));
            builder.AddMarkupContent(31, ": revise cómo está escrito.");
            builder.CloseElement();
        }

        var preview = MessageTemplates.Render(_kind, Text(_kind), Example);
        // Sensitive words are searched in the filled-in preview, not in the template, so words
        // that come from the example values are flagged too.
        var sensitive = MessageTemplates.SensitiveWords(preview);
        if (sensitive is { Count: > 0 })
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "alert note");
            builder.OpenComponent<Icon>(34);
            builder.AddComponentParameter(35, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(36, " ");
            builder.OpenElement(37, "div");
            builder.AddMarkupContent(38, "Revise «");
            builder.AddContent(39, string.Join("», «", sensitive));
            builder.AddMarkupContent(40, "»: un recordatorio no debe decir la especialidad, el motivo, el diagnóstico ni el DNI, ni traer publicidad.");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(41, "<span class=\"ag-sec-head small\">Así lo verá el paciente (ejemplo de cita presencial)</span>\r\n");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "ag-msg");
        builder.AddContent(44, preview);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n");

        builder.OpenElement(46, "p");
        builder.AddAttribute(47, "class", "small muted");
        builder.OpenComponent<Icon>(48);
        builder.AddComponentParameter(49, "Name", "lock");
        builder.CloseComponent();
        builder.AddMarkupContent(50, " Si falta un dato (por ejemplo, el enlace en una cita presencial), esa línea no se envía. Si quita la línea de «responda BAJA», RaldaRix la agrega al final: el paciente siempre debe saber cómo dejar de recibirlos.");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n\r\n");

        builder.OpenElement(52, "label");
        builder.AddAttribute(53, "class", "field ag-price");
        builder.AddMarkupContent(54, "\r\n    Precio y forma de pago de la teleconsulta\r\n    ");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "value", _price);
        builder.AddAttribute(57, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            _price = e.Value?.ToString() ?? string.Empty;
            _saved = false;
        }));
        builder.AddAttribute(58, "placeholder", "Ejemplo: S/ 50, por Yape o transferencia");
        builder.AddAttribute(59, "autocomplete", "off");
        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n    ");
        builder.AddMarkupContent(61, "<span class=\"ag-help\">Va en la confirmación y en el pedido de consentimiento de las teleconsultas. Déjelo vacío para no mencionarlo.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n\r\n");

        builder.OpenElement(63, "details");
        builder.AddAttribute(64, "class", "ag-notes");
        builder.OpenElement(65, "summary");
        builder.OpenComponent<Icon>(66);
        builder.AddComponentParameter(67, "Name", "file");
        builder.CloseComponent();
        builder.AddMarkupContent(68, " Texto del pedido de consentimiento (versión ");
        builder.AddContent(69, "1.0");
        builder.AddContent(70, ", no se edita)");
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n    ");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "ag-msg");
        // An empty template is passed because this text is not editable, and the live price input
        // is used, so the block changes as the doctor types a price, before saving.
        builder.AddContent(74, MessageTemplates.Render(MessageKind.Consentimiento, "",
            Example with { Teleconsult = true, Place = null, Price = PriceOrNull, Code = "123456" }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\r\n");

        builder.OpenElement(76, "p");
        builder.AddAttribute(77, "class", "small muted");
        builder.AddContent(78, "Le recomendamos usar WhatsApp Business (app gratuita) para escribir a sus pacientes.");
        builder.CloseElement();

        if (_saved)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "alert ok");
            builder.AddAttribute(81, "role", "status");
            builder.OpenComponent<Icon>(82);
            builder.AddComponentParameter(83, "Name", "check");
            builder.CloseComponent();
            builder.AddContent(84, " ");
            builder.AddMarkupContent(85, "<div>Mensajes guardados en este equipo.</div>");
            builder.CloseElement();
        }

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "ag-form-nav");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "button");
        builder.AddAttribute(90, "class", "btn primary glow");
        // Enabled only while Dirty holds: some draft differs from the store or the price changed.
        builder.AddAttribute(91, "disabled", !Dirty);
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(93);
        builder.AddComponentParameter(94, "Name", "check");
        builder.CloseComponent();
        builder.AddContent(95, " Guardar");
        builder.CloseElement();
        builder.AddMarkupContent(96, "\r\n    ");
        builder.OpenElement(97, "button");
        builder.AddAttribute(98, "type", "button");
        builder.AddAttribute(99, "class", "btn ghost");
        // Disabled once the current tab's text equals the default exactly, for example right after
        // Restore.
        builder.AddAttribute(100, "disabled", Text(_kind) == MessageTemplates.Default(_kind));
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restore));
        builder.AddContent(102, "Restaurar texto original");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once; a null stored price shows as an empty field.
    /// </summary>
    protected override void OnInitialized() => _price = Store.TeleconsultPrice ?? "";

    /// Blank or spaces-only leaves the store to fall back to the generic text.
    private string? PriceOrNull => string.IsNullOrWhiteSpace(_price) ? null : _price.Trim();

    /// <summary>
    /// The price side compares the trimmed value, so a stored "S/ 50" against a typed "S/ 50 "
    /// counts as unchanged.
    /// </summary>
    private bool Dirty => _edits.Keys.Any(Changed) || PriceOrNull != Store.TeleconsultPrice;
    private string Text(MessageKind k) => _edits.TryGetValue(k, out var t) ? t : Store.Template(k);
    /// <summary>
    /// Line endings and surrounding spaces in the draft are ignored: a draft "Hola\r\n" against a
    /// stored "Hola" is unchanged, so it gets no dot and is not saved.
    /// </summary>
    private bool Changed(MessageKind k) => _edits.TryGetValue(k, out var t)
        && t.Replace("\r\n", "\n").Trim() != Store.Template(k);

    /// <summary>
    /// Rebuilt on each use from Messenger.Now; if it is 18:40, the example appointment is 10:30 the
    /// next day. It is an in-person visit with no link or price, and it uses the doctor's default
    /// place when that is non-empty.
    /// </summary>
    private MessageValues Example => new(
        "Rosa",
        Messenger.Now.Date.AddDays(1).AddHours(10).AddMinutes(30),
        MessageTemplates.DoctorText(Messenger.DoctorName),
        Messenger.DefaultPlace() is { Length: > 0 } p ? p : "Consultorio, Jr. Ejemplo 123",
        Link: null,
        Teleconsult: false,
        Code: "000000",
        Price: null);

    private void Restore()
    {
        // Only the draft is reset; the store keeps the old text until Save, and the tab's dot
        // appears if the default differs from what is stored.
        _edits[_kind] = MessageTemplates.Default(_kind);
        _saved = false;
    }

    private void Save()
    {
        // Unchanged drafts are skipped here and then dropped by Clear; the text passed on is the
        // draft as typed.
        foreach (var k in _edits.Keys.Where(Changed).ToList()) Store.SaveTemplate(k, _edits[k]);
        if (PriceOrNull != Store.TeleconsultPrice) Store.SaveTeleconsultPrice(PriceOrNull);
        // With no drafts left, Text reads from the store again, which also makes Dirty false
        // unless the price still differs.
        _edits.Clear();
        _saved = true;
    }
}
