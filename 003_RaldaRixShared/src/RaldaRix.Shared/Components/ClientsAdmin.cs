/*
 * Lists the paying clients derived from the activation codes the user issued: four summary tiles,
 * a per-plan line and one row per client. On start it subscribes to PlanService.Changed,
 * initializes the service and loads. Each load fetches the issued list and builds a ClientOverview
 * for today's local date, or sets it to null when the fetch returns nothing. A null overview shows
 * «Cargando…» while loading, or an error with a retry button once loading is over. Changed events
 * and both buttons go through Reload, and Dispose removes the subscription.
 */
using RaldaRix.Core.Billing;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// «Mis clientes»: a quién le cobran y cuándo le vence, sacado de los códigos que emitió.
///
/// Solo cuenta a quien pagó: de quienes usan el plan gratuito no llegan datos.
/// </summary>
public class ClientsAdmin : ComponentBase, IDisposable
{
    [Inject] private PlanService Plans { get; set; } = null!;

    /// <summary>Los días que se muestran como margen de «por vencer».</summary>
    private const int SoonDays = 15;

    /// <summary>
    /// Null both before the first load finishes and after a failed fetch; _loading tells the two
    /// cases apart when rendering.
    /// </summary>
    private ClientOverview? _overview;
    /// <summary>
    /// Starts true because the first render happens while OnInitializedAsync is still awaiting.
    /// That render must show «Cargando…» and not the error text.
    /// </summary>
    private bool _loading = true;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first await, so a change raised during initialization or the first
        // load still triggers a reload.
        Plans.Changed += OnChanged;
        await Plans.InitializeAsync();
        await Reload();
    }

    private async Task Reload()
    {
        _loading = true;
        // A null list means the issued codes could not be read. The earlier overview is then
        // replaced by null, which swaps the whole panel for the error message.
        var list = await Plans.ListIssuedAsync();
        // Revocation is checked through Plans.Config.IsRevoked. The day counts are measured from
        // today's date on the local clock, not UTC.
        _overview = list is null
            ? null
            : ClientOverview.From(list.Items, Plans.Config.IsRevoked, DateOnly.FromDateTime(DateTime.Now));
        // When Reload runs from a button, Blazor re-renders both when the await yields and when it
        // completes. As a result «Actualizar» shows as disabled for the length of the fetch.
        _loading = false;
    }

    /// <summary>
    /// Changed can fire off the render thread, so the reload and re-render are dispatched through
    /// InvokeAsync. An explicit StateHasChanged is needed because this is not an event callback,
    /// which would trigger a render on its own.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () =>
    {
        await Reload();
        StateHasChanged();
    });

    /// <summary>
    /// Falls back to the raw plan id when BillingPlans has no plan with that id.
    /// </summary>
    private static string PlanName(string id) => BillingPlans.Find(id)?.Name ?? id;

    /// <summary>
    /// Lo que dice de cada uno: el plazo en palabras, con los días a la vista.
    /// </summary>
    public static string When(ClientRow c) => c.State switch
    {
        (ClientState.Active) => $"vence el {c.Until:dd/MM/yyyy} ({(c.DaysLeft == 1 ? "queda 1 día" : $"quedan {c.DaysLeft} días")})",
        (ClientState.ExpiresSoon) => $"vence el {c.Until:dd/MM/yyyy} ({(c.DaysLeft == 1 ? "queda 1 día" : $"quedan {c.DaysLeft} días")})",
        (ClientState.Expired) => $"venció el {c.Until:dd/MM/yyyy}",
        _ => "código anulado",
    };

    /// <summary>
    /// Badge text for a row. Any state other than the three named ones reads «Anulado».
    /// </summary>
    public static string Label(ClientState state) => state switch
    {
        (ClientState.Active) => "Vigente",
        (ClientState.ExpiresSoon) => "Por vencer",
        (ClientState.Expired) => "Vencido",
        _ => "Anulado",
    };

    /// <summary>
    /// CSS modifier paired with Label. Expired gets no modifier, and any unnamed state is styled
    /// "bad" like a revoked code.
    /// </summary>
    private static string Badge(ClientState state) => state switch
    {
        (ClientState.Active) => "ok",
        (ClientState.ExpiresSoon) => "warn",
        (ClientState.Expired) => "",
        _ => "bad",
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "card sa-panel ca");
        __builder.AddAttribute(2, "aria-label", "Mis clientes");
        __builder.OpenElement(3, "h2");
        __builder.OpenComponent<Icon>(4);
        __builder.AddComponentParameter(5, "Name", "user");
        __builder.CloseComponent();
        __builder.AddContent(6, " Mis clientes");
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n");
        __builder.AddMarkupContent(8, "<p class=\"small muted\">Quién tiene un plan de pago y cuándo le vence. Sale de los códigos de activación que usted emitió.</p>");
        if (_overview is null)
        {
            __builder.OpenElement(9, "p");
            __builder.AddAttribute(10, "class", "small muted");
            __builder.AddContent(11, _loading ? "Cargando…" : "No se pudo leer la lista (revise su internet).");
            __builder.CloseElement();
            // The retry button appears only after a failed load, never while a fetch is still
            // running.
            if (!_loading)
            {
                __builder.OpenElement(12, "button");
                __builder.AddAttribute(13, "type", "button");
                __builder.AddAttribute(14, "class", "btn small");
                __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
                __builder.AddContent(16, "Reintentar");
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "ca-tiles");

            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "ca-tile ok");
            __builder.OpenElement(21, "b");
            __builder.AddContent(22, _overview.Valid);
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "<span>con plan vigente</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n");

            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "ca-tile warn");
            __builder.OpenElement(27, "b");
            __builder.AddContent(28, _overview.ExpiringSoon);
            __builder.CloseElement();
            __builder.OpenElement(29, "span");
            __builder.AddContent(30, "vencen en ");
            // Only the tile's wording uses SoonDays. The number shown above it is
            // _overview.ExpiringSoon, as computed by ClientOverview.From.
            __builder.AddContent(31, SoonDays);
            __builder.AddMarkupContent(32, " días o menos");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\n");

            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "ca-tile");
            __builder.OpenElement(36, "b");
            __builder.AddContent(37, _overview.Expired);
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "<span>vencidos</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\n");

            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "ca-tile");
            __builder.OpenElement(42, "b");
            __builder.AddContent(43, _overview.Devices);
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "<span>equipos con plan</span>");
            __builder.CloseElement();

            __builder.CloseElement();

            // The per-plan line is skipped when ByPlan is empty. The revoked count is appended to
            // this line, so in that case revocations are not shown at all.
            if (_overview.ByPlan.Count > 0)
            {
                __builder.OpenElement(45, "p");
                __builder.AddAttribute(46, "class", "small muted");
                __builder.AddContent(47, "Vigentes por plan: ");
                // ByPlan items are (plan id, count) pairs. A plan with 3 valid clients renders as
                // its display name followed by 3, and the pairs are joined with « · ».
                __builder.AddContent(48, string.Join(" · ", _overview.ByPlan.Select(p => $"{PlanName(p.Item1)} {p.Item2}")));
                __builder.AddContent(49, _overview.Revoked > 0 ? $" · Anulados: {_overview.Revoked}" : "");
                __builder.CloseElement();
            }

            if (_overview.Clients.Count == 0)
            {
                __builder.AddMarkupContent(50, "<p class=\"small muted\">Todavía no tiene clientes con plan de pago. Aparecerán aquí cuando emita el primer código de activación.</p>");
            }
            else
            {
                __builder.OpenElement(51, "ul");
                __builder.AddAttribute(52, "class", "sa-list");
                foreach (var c in _overview.Clients)
                {
                    __builder.OpenElement(53, "li");
                    __builder.AddAttribute(54, "class", "sa-row");
                    // Rows are keyed by Holder so Blazor matches each holder's row across reloads.
                    // Keys must be unique within one list, so Holder has to be unique among
                    // Clients.
                    __builder.SetKey(c.Holder);
                    __builder.OpenElement(55, "div");
                    __builder.AddAttribute(56, "class", "sa-text");
                    __builder.OpenElement(57, "b");
                    __builder.AddContent(58, c.Holder);
                    __builder.AddMarkupContent(59, " · ");
                    __builder.AddContent(60, PlanName(c.PlanId));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(61, "\n");
                    __builder.OpenElement(62, "span");
                    __builder.AddAttribute(63, "class", "small muted");
                    // When uses the same wording for Active and ExpiresSoon, with a singular form
                    // for one day: DaysLeft 1 reads «queda 1 día» and DaysLeft 12 reads «quedan 12
                    // días». Expired rows show only the date, and any other state shows «código
                    // anulado».
                    __builder.AddContent(64, When(c));
                    __builder.AddMarkupContent(65, " · ");
                    __builder.AddContent(66, c.Devices);
                    __builder.AddContent(67, " equipo");
                    // Pluralized by count: 1 gives «1 equipo», while 0 and 2 give «0 equipos» and
                    // «2 equipos».
                    __builder.AddContent(68, c.Devices == 1 ? "" : "s");
                    __builder.AddMarkupContent(69, " · cliente desde ");
                    // Since is shifted to local time before it is formatted as day/month/year. The
                    // number of codes is appended only when a client has more than one.
                    __builder.AddContent(70, c.Since.ToLocalTime().ToString("dd/MM/yyyy"));
                    __builder.AddContent(71, c.Codes > 1 ? $" · {c.Codes} códigos" : "");
                    __builder.CloseElement();
                    if (c.LastPaymentNote is not null)
                    {
                        __builder.OpenElement(72, "span");
                        __builder.AddAttribute(73, "class", "small muted");
                        __builder.AddMarkupContent(74, "Último pago anotado: ");
                        __builder.AddContent(75, c.LastPaymentNote);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(76, "\n");
                    __builder.OpenElement(77, "span");
                    __builder.AddAttribute(78, "class", "badge " + Badge(c.State));
                    __builder.AddContent(79, Label(c.State));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.OpenElement(80, "p");
            __builder.AddAttribute(81, "class", "small muted ca-note");
            __builder.OpenComponent<Icon>(82);
            __builder.AddComponentParameter(83, "Name", "info");
            __builder.CloseComponent();
            __builder.AddMarkupContent(84, " Aquí solo aparecen quienes pagaron. RaldaRix no envía datos de quienes usan el plan gratuito, así que no se pueden contar:\n            es parte de la promesa de privacidad. Para renovar o anular un código use «Planes y cobros», más abajo.\n            ");
            __builder.OpenElement(85, "button");
            __builder.AddAttribute(86, "type", "button");
            __builder.AddAttribute(87, "class", "btn small ghost");
            // Bound to _loading, so the button stays disabled for the whole span of a Reload
            // fetch.
            __builder.AddAttribute(88, "disabled", _loading);
            __builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            __builder.AddContent(90, "Actualizar");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribing stops the service from calling OnChanged, and so from reloading, on a
    /// component that has been removed.
    /// </summary>
    public void Dispose() => Plans.Changed -= OnChanged;
}
