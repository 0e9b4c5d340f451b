/*
 * Renders, with a hand-written render tree, the panel that lets other devices on the local network
 * use the clinical record, and drives the injected IClinicLan service from it. Every render reads
 * Supported, Status, CurrentCode and Devices straight from the service, and OnInitialized
 * subscribes to its Changed event so that changes made on the service side redraw the panel.
 * Dispose removes that subscription. The four button handlers (start, stop, new code, unlink) pass
 * Clinic.Actor to the service and turn ClinicException into the _error alert. PlanService gates
 * starting and new codes behind the Pro plan, and QR images are cached per address.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>La HCE desde otros equipos de la red del local (plan Pro, Windows).</summary>
public class ClinicLanPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services are assigned by the framework before OnInitialized and the first render,
    /// so the null! initialisers are never observed by the component's code.
    /// </summary>
    [Inject] private PlanService Plans { get; set; } = null!;
    [Inject] private ClinicSession Clinic { get; set; } = null!;
    [Inject] private IClinicLan Lan { get; set; } = null!;

    /// <summary>
    /// Caches each address URL to its finished PNG data URI, so Lan.QrPng runs once per address for
    /// the component's lifetime instead of on every render. Entries are never removed, so an
    /// address that disappears from Status.Addresses keeps its cached image.
    /// </summary>
    private readonly Dictionary<string, string> _qr = new();
    /// <summary>
    /// Holds the message from the most recent handler failure or plan refusal, shown in the first
    /// red alert. Null hides the alert, and every handler except TurnOn's plan refusal clears it
    /// before calling the service.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True only while StartAsync or StopAsync is awaited. Blazor re-renders at a handler's first
    /// incomplete await, so this both disables the start and stop buttons and swaps the start label
    /// to "Encendiendo…" while the call runs.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Sequence numbers are literal constants tied to each source position, and Blazor's diff
    /// matches elements by them. New markup needs fresh unique literals, never computed or reused
    /// ones, or updates will be applied to the wrong nodes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card");
        // When the platform cannot serve the network, only the explanatory paragraph is rendered
        // and none of the controls below exist.
        if (!Lan.Supported)
        {
            builder.AddMarkupContent(2, "<p>Esta función existe en la app de <b>Windows</b>: la computadora de la clínica atiende a los celulares, tablets y otras computadoras de su misma red.</p>");
        }
        else
        {
            builder.OpenElement(3, "h2");
            builder.AddAttribute(4, "class", "cz-h2");
            builder.OpenComponent<Icon>(5);
            builder.AddComponentParameter(6, "Name", "monitor");
            builder.CloseComponent();
            builder.AddMarkupContent(7, " Usar la historia clínica desde celulares, tablets y otras computadoras");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n        ");
            builder.AddMarkupContent(9, "<p>Los equipos de <b>su misma red</b> (el Wi‑Fi o el cable del local) abren la HCE en su navegador. Las historias siguen guardadas <b>solo en esta computadora</b>: nada sale a internet.</p>\r\n        ");
            builder.AddMarkupContent(10, "<ul class=\"cz-lan-rules small muted\"><li>Esta computadora tiene que estar encendida y con RaldaRix abierto.</li>\r\n            <li>Cada equipo se vincula una sola vez con un código que aparece aquí.</li>\r\n            <li>Cada persona entra con su PIN, que debe tener <b>6 números o más</b> (sin PIN, o con uno más corto, no se entra desde otro equipo).</li>\r\n            <li>Un equipo sin uso se bloquea solo y pide el PIN otra vez.</li>\r\n            <li>Con certificado se firma solo en esta computadora. Administración, agenda y teleconsulta también se quedan aquí.</li></ul>");

            // This is the component's own error. The service's Status.Error follows separately, so
            // both alerts can appear at once.
            if (_error != null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "alert bad");
                builder.OpenComponent<Icon>(13);
                builder.AddComponentParameter(14, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(15, " ");
                builder.OpenElement(16, "div");
                builder.AddContent(17, _error);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (Lan.Status.Error is { } lanError)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "alert bad");
                builder.OpenComponent<Icon>(20);
                builder.AddComponentParameter(21, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(22, " ");
                builder.OpenElement(23, "div");
                builder.AddContent(24, lanError);
                builder.CloseElement();
                builder.CloseElement();
            }

            // While the server is stopped, only the start button and the firewall advice are
            // shown. Addresses, codes and devices appear only after Status.Running becomes true.
            if (!Lan.Status.Running)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "row");
                builder.AddAttribute(27, "style", "margin-top:12px");
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "class", "btn primary big");
                builder.AddAttribute(30, "disabled", _busy);
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TurnOn));
                builder.OpenComponent<Icon>(32);
                builder.AddComponentParameter(33, "Name", "zap");
                builder.CloseComponent();
                builder.AddContent(34, " ");
                builder.AddContent(35, _busy ? "Encendiendo…" : "Encender el acceso desde otros equipos");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(36, "\r\n            ");
                builder.AddMarkupContent(37, "<p class=\"small muted\" style=\"margin-top:10px\">La primera vez Windows puede preguntar si permite a RaldaRix comunicarse en la red: elija <b>Redes privadas</b> y «Permitir». Úselo solo en la red de su local, nunca en un Wi‑Fi público.</p>");
            }
            else
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "alert ok");
                builder.OpenComponent<Icon>(40);
                builder.AddComponentParameter(41, "Name", "check");
                builder.CloseComponent();
                builder.AddContent(42, " ");
                builder.AddMarkupContent(43, "<div>Encendido. Otros equipos de esta red ya pueden conectarse.</div>");
                builder.CloseElement();

                builder.AddMarkupContent(44, "<h3 class=\"cz-h3\">1. Abra esta dirección en el otro equipo</h3>\r\n            ");
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "cz-lan-urls");
                // Renders one box with a QR image and a URL per reported address. If Addresses is
                // empty, the container renders with nothing inside.
                foreach (var address in Lan.Status.Addresses)
                {
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "class", "cz-lan-url");
                    builder.OpenElement(49, "img");
                    builder.AddAttribute(50, "alt", "Código QR de la dirección");
                    builder.AddAttribute(51, "src", Qr(address));
                    builder.AddAttribute(52, "width", "132");
                    builder.AddAttribute(53, "height", "132");
                    builder.CloseElement();
                    builder.AddMarkupContent(54, "\r\n                        ");
                    builder.OpenElement(55, "div");
                    builder.OpenElement(56, "code");
                    builder.AddContent(57, address);
                    builder.CloseElement();
                    builder.AddMarkupContent(58, "\r\n                            ");
                    builder.AddMarkupContent(59, "<p class=\"small muted\">Apunte la cámara del celular al código, o escriba la dirección en el navegador.</p>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The fingerprint block appears only when the service reports one, so the
                // certificate warning text is tied to it.
                if (Lan.Status.CertificateFingerprint != null)
                {
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "alert note");
                    builder.AddAttribute(62, "style", "margin-top:10px");
                    builder.OpenComponent<Icon>(63);
                    builder.AddComponentParameter(64, "Name", "shield");
                    builder.CloseComponent();
                    builder.AddContent(65, " ");
                    builder.OpenElement(66, "div");
                    builder.AddMarkupContent(67, "\r\n                La ");
                    builder.AddMarkupContent(68, "<b>primera vez</b> en cada equipo el navegador avisará que no reconoce el certificado: es normal, porque la conexión la cifra esta misma computadora y no una empresa de internet. Elija «Avanzado» → «Continuar». Ese aviso debe salir ");
                    builder.AddMarkupContent(69, "<b>una sola vez por equipo</b>: si otro día vuelve a salir, no continúe y revise aquí.\r\n                ");
                    builder.OpenElement(70, "details");
                    builder.AddAttribute(71, "style", "margin-top:6px");
                    builder.AddMarkupContent(72, "<summary>Para comprobarlo la primera vez (opcional)</summary>\r\n                    En el aviso del navegador abra «ver certificado» y compare su huella SHA‑256 con esta:\r\n                    ");
                    builder.OpenElement(73, "b");
                    builder.AddAttribute(74, "class", "cz-lan-print");
                    builder.AddContent(75, Lan.Status.CertificateFingerprint);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(76, "details");
                builder.AddAttribute(77, "class", "cz-restore");
                builder.AddAttribute(78, "style", "margin-top:10px");
                builder.AddMarkupContent(79, "<summary>¿El otro equipo no abre la página?</summary>\r\n                ");
                builder.OpenElement(80, "ul");
                builder.AddAttribute(81, "class", "cz-lan-rules small muted");
                builder.AddMarkupContent(82, "<li>Los dos equipos deben estar en la <b>misma red</b> (el mismo Wi‑Fi o el mismo router), no en la red de invitados. El Wi‑Fi para pacientes debe ser otra red.</li>\r\n                    ");
                builder.OpenElement(83, "li");
                builder.AddMarkupContent(84, "Escriba la dirección completa, con ");
                builder.AddMarkupContent(85, "<b>https://</b> al inicio y ");
                builder.OpenElement(86, "b");
                builder.AddContent(87, ":");
                // Shows the port of the first address so the troubleshooting hint matches what the
                // server actually uses.
                builder.AddContent(88, PortOf());
                builder.CloseElement();
                builder.AddContent(89, " al final.");
                builder.CloseElement();
                builder.AddMarkupContent(90, "\r\n                    ");
                builder.AddMarkupContent(91, "<li>En esta computadora, Windows debe permitir a RaldaRix en el cortafuegos: Configuración → Privacidad y seguridad → Seguridad de Windows → Firewall → «Permitir una aplicación», y marque RaldaRix en <b>Privada</b>.</li>\r\n                    ");
                builder.AddMarkupContent(92, "<li>La red de esta computadora debe estar marcada como <b>Privada</b> (no «Pública») en la configuración de Wi‑Fi de Windows.</li>");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(93, "<h3 class=\"cz-h3\">2. Vincule el equipo</h3>");
                // CurrentCode is a tuple: Item1 is the code text and Item2 its expiry time. The
                // Substring calls split it after three characters, so "482913" displays as "482
                // 913". They require at least three characters, because a shorter code would throw
                // during rendering.
                if (Lan.CurrentCode is { } code)
                {
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "cz-lan-code");
                    builder.AddAttribute(96, "aria-live", "polite");
                    builder.OpenElement(97, "span");
                    builder.AddContent(98, code.Item1.Substring(0, 3));
                    builder.AddContent(99, " ");
                    builder.AddContent(100, code.Item1.Substring(3));
                    builder.CloseElement();
                    builder.AddMarkupContent(101, "\r\n                    ");
                    builder.OpenElement(102, "small");
                    builder.AddAttribute(103, "class", "muted");
                    builder.AddMarkupContent(104, "Escríbalo en el otro equipo. Sirve para un equipo y vence a las ");
                    // Formats the expiry as 24-hour hours and minutes only, for example 14:05. The
                    // date is not shown.
                    builder.AddContent(105, code.Item2.ToString("HH:mm"));
                    builder.AddContent(106, ".");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "row");
                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "class", "btn");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewCode));
                builder.OpenComponent<Icon>(112);
                builder.AddComponentParameter(113, "Name", "plus");
                builder.CloseComponent();
                builder.AddContent(114, " ");
                // The label depends on whether a code is already pending. Pressing the button
                // again calls NewCode, which asks the service for another code.
                builder.AddContent(115, Lan.CurrentCode is null ? "Vincular un equipo" : "Otro código");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(116, "h3");
                builder.AddAttribute(117, "class", "cz-h3");
                builder.AddContent(118, "Equipos vinculados (");
                builder.AddContent(119, Lan.Devices.Count);
                builder.AddContent(120, ")");
                builder.CloseElement();
                // The empty-list message is added before the list, but the ul itself is still
                // rendered with no items.
                if (Lan.Devices.Count == 0)
                    builder.AddMarkupContent(121, "<p class=\"muted small\">Todavía no hay equipos vinculados.</p>");

                builder.OpenElement(122, "ul");
                builder.AddAttribute(123, "class", "cz-docs");
                foreach (var device in Lan.Devices)
                {
                    builder.OpenElement(124, "li");
                    builder.OpenElement(125, "span");
                    builder.AddAttribute(126, "class", "chip-ico");
                    builder.OpenComponent<Icon>(127);
                    builder.AddComponentParameter(128, "Name", "monitor");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(129, "\r\n                        ");
                    builder.OpenElement(130, "span");
                    builder.AddAttribute(131, "class", "cz-grow-text");
                    builder.OpenElement(132, "b");
                    builder.AddContent(133, device.Name);
                    builder.CloseElement();
                    builder.OpenElement(134, "small");
                    builder.AddAttribute(135, "class", "muted");
                    builder.AddContent(136, "Vinculado el ");
                    builder.AddContent(137, device.LinkedAt.ToString("dd/MM/yyyy HH:mm"));
                    builder.AddMarkupContent(138, " · ");
                    // LastSeenAt is nullable. A device that was linked but has not connected yet
                    // shows "sin usar todavía" instead of a date.
                    builder.AddContent(139, device.LastSeenAt is { } seen
                        ? $"último uso {seen:dd/MM HH:mm}"
                        : "sin usar todavía");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(140, "\r\n                        ");
                    builder.OpenElement(141, "button");
                    builder.AddAttribute(142, "class", "btn small ghost");
                    builder.AddAttribute(143, "title", "Este equipo tendrá que vincularse otra vez");
                    // The lambda captures the foreach variable, and C# gives each iteration its
                    // own copy, so every "Quitar" button unlinks its own device.
                    builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Unlink(device)));
                    builder.OpenComponent<Icon>(145);
                    builder.AddComponentParameter(146, "Name", "trash");
                    builder.CloseComponent();
                    builder.AddContent(147, " Quitar");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "row");
                builder.AddAttribute(150, "style", "margin-top:16px");
                builder.OpenElement(151, "button");
                builder.AddAttribute(152, "class", "btn ghost");
                // Uses the same _busy flag as the start button, so stopping cannot be pressed
                // again while a stop is still awaited.
                builder.AddAttribute(153, "disabled", _busy);
                builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TurnOff));
                builder.OpenComponent<Icon>(155);
                builder.AddComponentParameter(156, "Name", "stop");
                builder.CloseComponent();
                builder.AddContent(157, " Apagar el acceso desde otros equipos");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(158, "\r\n            ");
                builder.AddMarkupContent(159, "<p class=\"small muted\">Si se pierde o roban un celular o una tablet, quítelo de esta lista y cambie el PIN de quienes lo usaban.</p>");
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribing here, not in the constructor, means the injected Lan is already set. The
    /// matching unsubscribe is in Dispose.
    /// </summary>
    protected override void OnInitialized() => Lan.Changed += Refresh;
    /// <summary>
    /// Changed may be raised off the renderer's thread, so StateHasChanged is marshalled through
    /// InvokeAsync. The returned task is not awaited, so the event raiser does not wait for the
    /// redraw.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private string PortOf() => Lan.Status.Addresses.Count > 0
        && Uri.TryCreate(Lan.Status.Addresses[0], UriKind.Absolute, out var u)
            ? u.Port.ToString()
            : "5443";

    /// <summary>
    /// On a cache miss, the assignment expression stores the new data URI in _qr and also returns
    /// it as the method's result. Later calls for the same URL hit TryGetValue.
    /// </summary>
    private string Qr(string url) => _qr.TryGetValue(url, out var uri)
        ? uri
        : _qr[url] = "data:image/png;base64," + Convert.ToBase64String(Lan.QrPng(url));

    /// <summary>
    /// The plan check returns before _busy is set and before the service is called, so a non-Pro
    /// user only sees the message. Only ClinicException and the three listed exception types become
    /// messages, with the latter prefixed "No se pudo encender: ". Any other exception propagates
    /// out of the handler. The finally block re-enables the buttons in every outcome.
    /// </summary>
    private async Task TurnOn()
    {
        if (!Plans.ProUnlocked)
        {
            _error = "Usar la historia en varios equipos es del plan Pro. Puede verlo en «Planes».";
            return;
        }
        _busy = true; _error = null;
        try { await Lan.StartAsync(Clinic.Actor); }
        catch (RaldaRix.Core.Hce.ClinicException ex) { _error = ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { _error = "No se pudo encender: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// There is no plan check here, so access can be switched off even when Pro is not unlocked.
    /// Only ClinicException is caught.
    /// </summary>
    private async Task TurnOff()
    {
        _busy = true; _error = null;
        try { await Lan.StopAsync(Clinic.Actor); }
        catch (RaldaRix.Core.Hce.ClinicException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// This handler is synchronous: the service is expected to set CurrentCode, which this panel
    /// reads on the re-render that follows the click. The plan refusal returns without clearing an
    /// earlier message first.
    /// </summary>
    private void NewCode()
    {
        if (!Plans.ProUnlocked) { _error = "Vincular otro equipo es del plan Pro. Puede verlo en «Planes»."; return; }
        _error = null;
        try { Lan.NewCode(Clinic.Actor); }
        catch (RaldaRix.Core.Hce.ClinicException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Identifies the device to the service by its Id, not by the object. A failure leaves the
    /// device listed and shows the ClinicException message.
    /// </summary>
    private void Unlink(LanDevice d)
    {
        _error = null;
        try { Lan.Unlink(Clinic.Actor, d.Id); }
        catch (RaldaRix.Core.Hce.ClinicException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Removing the handler stops the service from holding this component and from calling
    /// StateHasChanged on it after it has left the page.
    /// </summary>
    public void Dispose() => Lan.Changed -= Refresh;
}
