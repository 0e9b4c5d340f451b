using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// La cuenta de superadministrador: su ingreso (<see cref="FeatureFlags.SignInAsync"/>) y,
/// ya dentro, los cobros, los clientes y el directorio público.
/// </summary>
[Route("/superadmin")]
public sealed class SuperAdmin : ComponentBase, IDisposable
{
    [Inject] private FeatureFlags Flags { get; set; } = default!;

    private string _user = "", _password = "";
    private string? _error;
    private bool _busy;

    protected override void OnInitialized() => Flags.Changed += Refresh;

    private void Refresh() => InvokeAsync(StateHasChanged);

    private async Task SignIn()
    {
        _busy = true;
        _error = null;
        try
        {
            if (!await Flags.SignInAsync(new AdminLogin(_user.Trim(), _password)))
                _error = "Usuario o contraseña incorrectos.";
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
            builder.CloseElement();
            return;
        }

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "btn ghost");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Flags.SignOut));
        builder.AddContent(44, "Salir");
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
