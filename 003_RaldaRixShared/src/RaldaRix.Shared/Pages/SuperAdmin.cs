/*
 * Renders the page at /superadmin in one of two forms, chosen by Flags.IsSuperAdmin. One is a
 * sign-in form. The other is a panel with a sign-out button, a state selector for each feature in
 * FeatureCatalog.All, and the billing, clients and directory admin components. SignIn and SetState
 * call FeatureFlags and put any failure into _error, which both forms display. The page follows
 * Flags.Changed from OnInitialized until Dispose and re-renders on each change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Admin;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// La cuenta de superadministrador: su ingreso (<see cref="FeatureFlags.SignInAsync"/>) y,
/// ya dentro, cómo se publica cada función, los cobros, los clientes y el directorio público.
/// </summary>
[Route("/superadmin")]
public sealed class SuperAdmin : ComponentBase, IDisposable
{
    [Inject] private FeatureFlags Flags { get; set; } = default!;

    private string _user = "", _password = "";
    private string? _error;
    /// <summary>
    /// True while SignIn awaits; it disables the button so a second click cannot start another
    /// request, and the finally block clears it even when the call throws.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Paired with the removal in Dispose; without that removal the handler would stay attached to
    /// Flags after the page is gone.
    /// </summary>
    protected override void OnInitialized() => Flags.Changed += Refresh;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's context, which matters when Changed is
    /// raised from another thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>Los nombres con que se muestran las funciones y sus estados.</summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["telesalud"] = "Telesalud", ["agenda"] = "Agenda", ["hce-clinica"] = "Historia clínica",
        ["planes"] = "Planes", ["directorio"] = "Directorio de profesionales",
    };
    /// <summary>
    /// The array order is the option order in every select; the enum name is the option value that
    /// SetState parses back, and the text is only shown.
    /// </summary>
    private static readonly (FeatureState State, string Name)[] States =
        [(FeatureState.Apagada, "Apagada"), (FeatureState.Prueba, "Solo yo"), (FeatureState.Beta, "Beta"), (FeatureState.Encendida, "Publicada")];

    private async Task SetState(string id, string? value)
    {
        // A null or unparsable value leaves everything as it was.
        if (!Enum.TryParse<FeatureState>(value, out var state)) return;
        // Saves the whole configuration, not one entry: every catalog feature keeps its current
        // state and only id is replaced, so setting agenda to Beta sends all features with just
        // agenda changed.
        var states = FeatureCatalog.All.ToDictionary(f => f.Id, f => Flags.StateOf(f.Id));
        states[id] = state;
        _error = null;
        try
        {
            // False means the server refused the change; HttpRequestException means no connection;
            // other exceptions are not caught here.
            if (!await Flags.SaveAsync(new FeatureConfig(states)))
                _error = "El servidor no guardó el cambio.";
        }
        catch (HttpRequestException) { _error = "No hay conexión con el servidor."; }
    }

    private async Task SignIn()
    {
        _busy = true;
        _error = null;
        try
        {
            if (!await Flags.SignInAsync(new AdminLogin(_user.Trim(), _password)))
                _error = "Usuario o contraseña incorrectos.";
            // Cleared after any completed attempt, successful or not; when the request throws, the
            // field keeps what was typed.
            _password = "";
        }
        catch (HttpRequestException) { _error = "No hay conexión con el servidor."; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Superadministrador · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stage sa");
        builder.AddMarkupContent(5, "<header class=\"stage-head\"><span class=\"eyebrow\">Solo para el equipo de RaldaRix</span><h1>Superadministrador</h1></header>");

        // SignIn and SignOut run through EventCallbacks, so the page re-renders after them and
        // this check switches the form.
        if (!Flags.IsSuperAdmin)
        {
            builder.OpenElement(6, "section");
            builder.AddAttribute(7, "class", "card sa-login");
            Field(builder, 8, "Usuario", "text", _user, v => _user = v);
            Field(builder, 18, "Contraseña", "password", _password, v => _password = v);
            FormParts.Error(builder, 28, _error);
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "btn primary");
            builder.AddAttribute(35, "disabled", _busy);
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignIn));
            builder.OpenComponent<Icon>(37);
            builder.AddComponentParameter(38, "Name", "lock");
            builder.CloseComponent();
            builder.AddContent(39, " Ingresar");
            builder.CloseElement();
            builder.CloseElement();
            // These close the button, the section and the outer div; the early return keeps the
            // signed-in markup out.
            builder.CloseElement();
            return;
        }

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "btn ghost");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Flags.SignOut));
        builder.AddContent(44, "Salir");
        builder.CloseElement();
        builder.OpenElement(48, "section");
        builder.AddAttribute(49, "class", "card sa-features");
        builder.AddMarkupContent(50, "<h2>Funciones</h2>");
        FormParts.Error(builder, 51, _error);
        foreach (var feature in FeatureCatalog.All)
        {
            builder.OpenElement(55, "label");
            builder.AddAttribute(56, "class", "field");
            // Keying by feature id lets the diff match each label and select to its feature if the
            // catalog's order changes.
            builder.SetKey(feature.Id);
            builder.OpenElement(57, "span");
            builder.AddContent(58, Names.GetValueOrDefault(feature.Id, feature.Id));
            builder.CloseElement();
            builder.OpenElement(59, "select");
            // Each iteration captures its own feature, so each select saves only its row; a
            // non-string value becomes null and SetState ignores it.
            builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetState(feature.Id, e.Value as string)));
            foreach (var (state, name) in States)
            {
                builder.OpenElement(61, "option");
                builder.AddAttribute(62, "value", state.ToString());
                builder.AddAttribute(63, "selected", Flags.StateOf(feature.Id) == state);
                builder.AddContent(64, name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenComponent<BillingAdmin>(45);
        builder.CloseComponent();
        builder.OpenComponent<ClientsAdmin>(46);
        builder.CloseComponent();
        builder.OpenComponent<DirectoryAdmin>(47);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void Field(RenderTreeBuilder b, int seq, string label, string type, string value, Action<string> set) =>
        FormParts.Field(b, seq, this, label, value, set, type);

    public void Dispose() => Flags.Changed -= Refresh;
}
