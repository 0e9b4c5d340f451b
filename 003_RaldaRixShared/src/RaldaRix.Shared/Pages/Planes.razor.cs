/*
 * Code-behind for a Blazor page where the user picks a plan and a monthly or yearly period, sees
 * the payment notice, enters an activation code or forgets the stored one. OnInitialized
 * subscribes Refresh to the Changed events of the plan service and feature flags, and Dispose
 * removes both, so the two must stay paired. Opening links and copying text go through JS interop,
 * and the interop failures they catch are swallowed.
 */
using RaldaRix.Core.Admin;
using RaldaRix.Core.Billing;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Pages;

/// <summary>Pago de la mensualidad: es un pago a la cuenta de la empresa; lo hacen él o su banco, no la app.
/// Compartido por Windows y la nube.</summary>
public partial class Planes : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;
    [Inject] private PlanService Plans { get; set; } = default!;

    private string? _chosen;
    private bool _yearly;
    private string? _code;
    private LicenseCheck? _result;
    private string? _copied;
    private string? _holder;

    protected override void OnInitialized()
    {
        Plans.Changed += Refresh;
        Flags.Changed += Refresh;
        Plans.InitializeAsync();
        // Uses the establishment name, falling back to the doctor name when that is null, empty or
        // only spaces.
        _holder = string.IsNullOrWhiteSpace(Profiles.Current.EstablishmentName) ? Profiles.Current.DoctorName : Profiles.Current.EstablishmentName;
    }

    /// <summary>
    /// Null when the offer has no price for the selected period.
    /// </summary>
    private decimal? Amount(PlanOffer o) => _yearly ? o.PriceYear : o.PriceMonth;

    private string PayFrom => Plans.Config.Payment.HasWallet ? "su banco o billetera" : "su banco";

    /// <summary>
    /// Paid plans are offered only while the "telesalud" flag is Encendida or Beta.
    /// </summary>
    private bool PaidOpen => Flags.StateOf("telesalud") is FeatureState.Encendida or FeatureState.Beta;

    private string Notice(string planId) => Plans.PaymentNotice(planId, _yearly, _holder);

    private static string StoredProblem(LicenseCheck c) => c.Problem switch
    {
        LicenseProblem.Expired => $"Su plan venció el {c.License!.Until:dd/MM/yyyy}. Sigue con el plan Gratis; renueve cuando quiera.",
        LicenseProblem.Revoked => "Su código fue anulado. Escríbanos si cree que es un error.",
        _ => "El código guardado ya no sirve para este equipo. Sigue con el plan Gratis.",
    };

    /// <summary>Elige el plan a pagar: abajo aparecen los datos del pago.</summary>
    private void Choose(string planId)
    {
        _chosen = planId;
        // Clears the copy confirmation so it doesn't carry over to another plan.
        _copied = null;
    }

    private void Activate()
    {
        _result = Plans.Activate(_code!);
        // After a failed activation the code stays, so the user can correct it.
        if (_result.Ok) { _code = null; _chosen = null; }
    }

    private void Forget()
    {
        Plans.Forget();
        _result = null;
    }

    private async Task OpenWhatsApp(string link)
    {
        // Primero lo abre el sistema; si no puede, el navegador.
        if (await Host.OpenUriAsync(link)) return;
        // Fallback when the host can't open the link: a new tab with noopener.
        try { await JS.InvokeVoidAsync("open", link, "_blank", "noopener"); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { }
    }

    private async Task Copy(string text)
    {
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", text); _copied = "Copiado."; }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException) { _copied = null; }
    }

    /// <summary>
    /// InvokeAsync lets these events fire outside the renderer's context.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Plans.Changed -= Refresh;
        Flags.Changed -= Refresh;
    }
}
