/*
 * Renders a sign-in screen that lists the clinic's active users as buttons and, for a user with a
 * PIN, adds a password box and an enter button. OnInitializedAsync loads the users from
 * Clinic.Store. Clicking a person goes through Pick, which signs in at once when the user has no
 * PIN, or else sets _focus so that the next OnAfterRenderAsync focuses the PIN box. Enter can be
 * reached from the button, the Enter key or Pick. It calls Clinic.SignInAsync with the picked id
 * and the current PIN, and shows an error when the result is null or a ClinicException is thrown.
 */
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Ingreso a la clínica: una tarjeta por persona y PIN.
/// </summary>
public class ClinicSignIn : ComponentBase
{
    /// <summary>
    /// Injected session that supplies the clinic settings, the IsStation flag, the user store and
    /// the sign-in call.
    /// </summary>
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    /// <summary>
    /// Starts empty, so the first render shows the loading text until OnInitializedAsync fills the
    /// list.
    /// </summary>
    private List<ClinicUser> _users = new();
    private ClinicUser? _pick;
    private string? _pin, _error;
    private bool _busy;
    private ElementReference _pinBox;
    /// <summary>
    /// Set when the PIN box should get focus. It is read and cleared in OnAfterRenderAsync because
    /// the element reference only exists once the box has been rendered.
    /// </summary>
    private bool _focus;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cz-signin fade-in");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "eyebrow");
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", "lock");
        builder.CloseComponent();
        builder.AddContent(6, " Ingresar");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");
        builder.AddMarkupContent(8, "<h1>¿Quién atiende?</h1>");
        // The intro line is left out when the clinic name is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(Clinic.Settings.Name))
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "muted");
            builder.AddAttribute(11, "style", "margin:-12px 0 18px");
            builder.AddMarkupContent(12, "Historia clínica de ");
            builder.OpenElement(13, "b");
            builder.AddContent(14, Clinic.Settings.Name);
            builder.CloseElement();
            builder.AddContent(15, ", guardada en ");
            builder.AddContent(16, Clinic.IsStation ? "la computadora principal de la clínica" : "esta computadora");
            builder.AddContent(17, ".");
            builder.CloseElement();
        }
        // The loading text also stays when loading finished with no active users, because both
        // cases leave the list empty.
        if (_users.Count == 0)
        {
            builder.AddMarkupContent(18, "<div class=\"empty\">Cargando…</div>");
        }
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "cz-people");
        foreach (var u in _users)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            // Marks the picked user by matching Id, not by object reference.
            builder.AddAttribute(23, "class", "cz-person " + (_pick?.Id == u.Id ? "on" : ""));
            // The lambda captures the loop's u for each iteration, so each button picks the user
            // it was rendered for.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(u)));
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "cz-avatar big");
            builder.AddContent(27, Initials(u.DisplayName));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n                ");
            builder.OpenElement(29, "b");
            builder.AddContent(30, u.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n                ");
            builder.OpenElement(32, "small");
            builder.AddContent(33, ClinicPermissions.RoleLabel(u.Roles));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // The PIN form appears only for a picked user with HasPin, because Pick signs in users
        // without a PIN directly.
        if (_pick is { HasPin: true })
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "cz-pin");
            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "field");
            builder.AddContent(38, "PIN de ");
            builder.AddContent(39, _pick.DisplayName);
            builder.AddMarkupContent(40, "\r\n                ");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "password");
            builder.AddAttribute(43, "inputmode", "numeric");
            builder.AddAttribute(44, "autocomplete", "off");
            builder.AddAttribute(45, "maxlength", "12");
            builder.AddAttribute(46, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.AddAttribute(47, "value", BindConverter.FormatValue(_pin));
            // Two-way binding: oninput writes the typed text into _pin, and
            // SetUpdatesAttributeName tells the renderer that this handler updates the value
            // attribute.
            builder.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _pin = value, _pin));
            builder.SetUpdatesAttributeName("value");
            // Captures the input element after render so OnAfterRenderAsync can focus it.
            builder.AddElementReferenceCapture(49, r => _pinBox = r);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n            ");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn primary");
            // Keeps the button disabled while a sign-in call is in progress.
            builder.AddAttribute(53, "disabled", _busy);
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enter));
            builder.OpenComponent<Icon>(55);
            builder.AddComponentParameter(56, "Name", "arrow");
            builder.CloseComponent();
            builder.AddContent(57, " Entrar");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_error != null)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "alert bad");
            builder.AddAttribute(60, "style", "max-width:520px;margin:12px auto 0");
            builder.OpenComponent<Icon>(61);
            builder.AddComponentParameter(62, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(63, " ");
            builder.OpenElement(64, "div");
            builder.AddContent(65, _error);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // ListUsersAsync is not assumed to be filtered, so inactive users are removed before they
        // reach the list.
        var all = await Clinic.Store.ListUsersAsync();
        _users = all.Where(u => u.Active).ToList();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focus)
        {
            _focus = false;
            // Any focus failure is swallowed so that it cannot break the after-render step.
            try { await _pinBox.FocusAsync(); } catch { }
        }
    }

    private async Task Pick(ClinicUser u)
    {
        _pick = u; _pin = null; _error = null;
        // A user without a PIN is signed in immediately, with _pin just reset to null.
        if (!u.HasPin) { await Enter(); return; }   // sin PIN solo nombre: un toque y ya está
        _focus = true;
    }

    private async Task OnKey(KeyboardEventArgs e) { if (e.Key == "Enter") await Enter(); }

    /// <summary>
    /// Returns early when nothing is picked. A null result from SignInAsync is treated as a wrong
    /// PIN: the PIN is cleared and focus is requested again. A ClinicException shows its own
    /// message instead. _busy is reset in finally, so the button is enabled again after every
    /// outcome.
    /// </summary>
    private async Task Enter()
    {
        if (_pick is null) return;
        _busy = true; _error = null;
        try
        {
            if (await Clinic.SignInAsync(_pick.Id, _pin) is null)
            {
                _error = "PIN incorrecto."; _pin = null; _focus = true;
            }
        }
        catch (ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Strips "Dr." and "Dra." and then joins the upper-cased first letters of at most two words.
    /// For example, "Dra. ana lopez ruiz" becomes " ana lopez ruiz" and gives "AL". A name with no
    /// words left gives an empty string.
    /// </summary>
    private static string Initials(string name)
        => string.Concat(name.Replace("Dr.", "").Replace("Dra.", "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
}
