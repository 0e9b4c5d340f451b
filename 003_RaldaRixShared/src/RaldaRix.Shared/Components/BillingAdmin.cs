/*
 * Renders an administration panel for billing settings and license codes, built by hand in a
 * render tree. It has four parts: where customers pay, the plans with their prices and a
 * first-purchase discount, a form that issues an activation code, and the list of codes already
 * issued. Editable values live in page-local drafts; Load copies PlanService's config into them,
 * and Draft copies them back into a new config when Save runs. Reload runs at start and on
 * «Actualizar»: it refreshes the config, fills the drafts, fetches the issued list and recomputes
 * the expiry date. Saving is allowed only while Plans.Fresh holds. Toggling a revocation changes
 * only the local set until the next Save.
 */
using System.Globalization;
using RaldaRix.Core.Admin;
using RaldaRix.Core.Billing;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Vendedora del agente (docs/15): todo lo que cobra y emite, en la web, sin
/// tocar archivos. Guarda los datos de pago y la configuración de la pantalla
/// Planes (docs/12) y emite el código que el cliente escribe en su PC.
///
/// Si el servidor no confirma lo guardado, la página muestra el aviso con
/// «Actualizar» y los datos anteriores; «Guardar» queda apagado hasta confirmar,
/// porque los datos que el cliente ve los tiene el servidor.
/// </summary>
public class BillingAdmin : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled in by the component framework before OnInitializedAsync runs, so the null-forgiving
    /// defaults are never read.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Read only at render time to decide whether to show the notice that paid plans cannot yet be
    /// bought.
    /// </summary>
    [Inject] private FeatureFlags Flags { get; set; } = null!;
    /// <summary>
    /// Shared source of the saved config and the issued list; its Changed event triggers repaints
    /// through Refresh.
    /// </summary>
    [Inject] private PlanService Plans { get; set; } = null!;

    // Borrador de lo que cobra. Es un estado aparte de Plans.Config a
    // propósito: si no, cada «onchange» cambiaría lo guardado y Guardar se
    // quedaría sin saber qué es nuevo.
    private PayDraft _pay = new();
    /// <summary>
    /// One mutable string per payment field, bound directly to the inputs; Load replaces the whole
    /// instance rather than editing it.
    /// </summary>
    private sealed class PayDraft
    {
        public string? Holder, Ruc, Bank, Account, Cci, WalletPhone, WalletName, WhatsApp, PayLink, Note;
    }
    /// <summary>
    /// Editable copy of one plan's offer. Features holds the feature list as a single
    /// newline-separated text for the textarea; Draft splits it back into a list.
    /// </summary>
    private sealed class OfferDraft
    {
        public bool Visible;
        public decimal? PriceMonth, PriceYear;
        public string? Note;
        public string? Features;
    }
    /// <summary>
    /// Has one draft for every plan, including "gratis", so indexing by any plan id always
    /// succeeds; the price list and Draft skip "gratis".
    /// </summary>
    private readonly Dictionary<string, OfferDraft> _offers = BillingPlans.All.ToDictionary(p => p.Id, _ => new OfferDraft());
    /// <summary>
    /// _saved and _error belong to the save section; at most one is set after a Save, because both
    /// are cleared before the call.
    /// </summary>
    private string? _saved, _error;
    /// <summary>
    /// Error text shown above the issue button; it is separate from _error so a failed issue does
    /// not hide the result of a save.
    /// </summary>
    private string? _issueError;
    /// <summary>
    /// Case-insensitive set of revoked license references, seeded from the config by Load and
    /// changed only by ToggleRevoked until saved.
    /// </summary>
    private HashSet<string> _revoked = new(StringComparer.OrdinalIgnoreCase);

    // Emisión.
    private string _plan = "profesional";
    /// <summary>
    /// Month count for the new code; the select only offers 1, 3, 6 and 12.
    /// </summary>
    private int _months = 1;
    private string? _holder, _devices, _paymentNote;
    /// <summary>
    /// Initial guess only; Recalculate overwrites it once the first Reload finishes, and again
    /// whenever months, devices or revocations change.
    /// </summary>
    private DateTime _until = DateTime.Today.AddMonths(1);
    /// <summary>
    /// Percent discounts for a first purchase; 0 turns the matching discount off.
    /// </summary>
    private int _promoMonth, _promoYear;
    private DateTime? _promoUntil;
    /// <summary>
    /// Latest expiry among active, non-revoked codes for the typed devices, or null when none
    /// exists; the new period starts from it.
    /// </summary>
    private DateOnly? _extends;
    /// <summary>
    /// _loading starts true so the first render shows «Cargando…» and suppresses the stale-data
    /// warning until Reload has run once.
    /// </summary>
    private bool _busy, _copied, _loading = true;
    private IssuedLicense? _issued;
    private IssuedList? _list;

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff can match elements between renders; helpers
    /// use regions and number their own content from 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "card sa-panel ba");
        b.AddAttribute(2, "aria-label", "Planes y cobros");
        b.OpenElement(3, "h2");
        AddIcon(b, 4, "lock");
        b.AddContent(5, " Planes y cobros");
        b.CloseElement();
        b.AddMarkupContent(6, "<p class=\"small muted\">Lo que escriba aquí es lo que el cliente ve en la pantalla Planes. Un precio vacío se muestra como «Consúltenos». La pantalla Planes está en «Herramientas» (arriba puede dejarla en Solo yo, Beta o Publicada).</p>");

        // The warning appears only after loading ends and the service reports its config as not
        // fresh, which is also when Save is disabled.
        if (!Plans.Fresh && !_loading)
        {
            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "alert warn");
            AddIcon(b, 9, "alert");
            b.AddContent(10, " ");
            b.OpenElement(11, "div");
            b.AddContent(12, "No se pudo leer lo que el servidor tiene guardado, así que el botón Guardar está apagado para no pisar nada. ");
            b.OpenElement(13, "button");
            b.AddAttribute(14, "type", "button");
            b.AddAttribute(15, "class", "btn small");
            // «Actualizar» reruns Reload and is disabled while any operation is busy, so a second
            // refresh cannot overlap the first.
            b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            b.AddAttribute(17, "disabled", _busy);
            AddIcon(b, 18, "replay");
            b.AddContent(19, " Actualizar");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Shown unless the telesalud feature is on or in beta; any other state means customers
        // cannot buy a plan yet.
        if (Flags.StateOf("telesalud") is not (FeatureState.Encendida or FeatureState.Beta))
            Alert(b, 20, "note", "info", "Hoy un plan de pago solo cambia los límites de Telesalud, y Telesalud no está publicada. Mientras siga así, los clientes verán los planes con «Disponible pronto» y no podrán pagar.");

        // 1 · Datos de pago.
        b.AddMarkupContent(21, "<h3 class=\"sa-group\">1 · Dónde le pagan (cuenta de la empresa)</h3>");
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "grid grid-2 cols-1-mobile ba-form");
        TextField(b, 24, "Titular, como lo muestra el banco", "80", _pay.Holder, v => _pay.Holder = v, placeholder: "EMPRESA EJEMPLO S.A.C.");
        TextField(b, 25, "RUC", "11", _pay.Ruc, v => _pay.Ruc = v, numeric: true);
        TextField(b, 26, "Banco", "40", _pay.Bank, v => _pay.Bank = v, placeholder: "Interbank");
        TextField(b, 27, "N.º de cuenta", "40", _pay.Account, v => _pay.Account = v);
        TextField(b, 28, "CCI (para otros bancos)", "40", _pay.Cci, v => _pay.Cci = v);
        TextField(b, 29, "Celular de la empresa que recibe Plin o Yape", "15", _pay.WalletPhone, v => _pay.WalletPhone = v, numeric: true);
        TextField(b, 30, "¿Qué acepta ese celular?", "30", _pay.WalletName, v => _pay.WalletName = v, placeholder: "Plin o Yape");
        TextField(b, 31, "WhatsApp donde avisan el pago (con 51)", "15", _pay.WhatsApp, v => _pay.WhatsApp = v, placeholder: "51900000000", numeric: true);
        TextField(b, 32, "Enlace de pago con tarjeta (opcional, https)", "300", _pay.PayLink, v => _pay.PayLink = v);
        TextField(b, 33, "Nota para el cliente (opcional)", "200", _pay.Note, v => _pay.Note = v, placeholder: "Emitimos boleta o factura electrónica.");
        b.CloseElement();

        // 2 · Planes y precios.
        b.AddMarkupContent(34, "<h3 class=\"sa-group\">2 · Planes y precios (soles)</h3>");
        b.OpenElement(35, "ul");
        b.AddAttribute(36, "class", "sa-list");
        // The same filter drives the issue form's plan select, so the free plan is never priced or
        // issued.
        foreach (var plan in BillingPlans.All.Where(p => p.Id != "gratis"))
        {
            // Each row writes into its own OfferDraft, captured by the lambdas below, so edits in
            // one row never touch another.
            var d = _offers[plan.Id];
            b.OpenElement(37, "li");
            b.AddAttribute(38, "class", "sa-row ba-plan");
            b.OpenElement(39, "div");
            b.AddAttribute(40, "class", "sa-text");
            b.OpenElement(41, "b");
            b.AddContent(42, plan.Name);
            b.CloseElement();
            b.OpenElement(43, "label");
            b.AddAttribute(44, "class", "check");
            b.OpenElement(45, "input");
            b.AddAttribute(46, "type", "checkbox");
            // Checkbox two-way binding: the checked attribute carries the value and
            // SetUpdatesAttributeName tells the renderer which attribute the onchange binder
            // updates.
            b.AddAttribute(47, "checked", BindConverter.FormatValue(d.Visible));
            b.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => d.Visible = v, d.Visible));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddContent(49, " Mostrar a los clientes");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "ba-prices");
            // An empty month price binds to null, which the customer screen shows as
            // «Consúltenos»; the step of 0.10 lets cents be typed.
            PriceField(b, 52, "Al mes", "0.10", "Consúltenos", d.PriceMonth, v => d.PriceMonth = v);
            PriceField(b, 53, "Al año", "1", "—", d.PriceYear, v => d.PriceYear = v);
            TextField(b, 54, "Línea bajo el precio", "140", d.Note, v => d.Note = v, placeholder: "Precio de fundador", css: "field ba-wide");
            b.OpenElement(55, "label");
            b.AddAttribute(56, "class", "field ba-wide");
            b.AddMarkupContent(57, "<span>Qué incluye (una línea por punto; vacío = texto de fábrica)</span>");
            b.OpenElement(58, "textarea");
            b.AddAttribute(59, "rows", "3");
            // Placeholder lists the built-in features, so an empty textarea shows the text
            // customers will see by default.
            b.AddAttribute(60, "placeholder", string.Join("\n", plan.Features));
            b.AddAttribute(61, "value", BindConverter.FormatValue(d.Features));
            b.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => d.Features = v, d.Features));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // Descuento por primera compra.
        b.AddMarkupContent(63, "<h3 class=\"sa-group\">Descuento por primera compra</h3>");
        b.AddMarkupContent(64, "<p class=\"small muted\">Lo ve quien nunca activó un plan en ese equipo: el precio normal tachado y el precio con descuento. Con 0 se apaga. Una PC reinstalada parece nueva, así que antes de emitir un código con descuento revise abajo, en «Códigos emitidos», que esa persona no haya comprado antes.</p>");
        b.OpenElement(65, "div");
        b.AddAttribute(66, "class", "grid grid-2 cols-1-mobile ba-form");
        PercentField(b, 67, "% de descuento en el primer mes", _promoMonth, v => _promoMonth = v);
        PercentField(b, 68, "% de descuento en el primer año (plan anual)", _promoYear, v => _promoYear = v);
        b.OpenElement(69, "label");
        b.AddAttribute(70, "class", "field");
        b.AddMarkupContent(71, "<span>Vale hasta (vacío = hasta que usted lo apague)</span>");
        b.OpenElement(72, "input");
        b.AddAttribute(73, "type", "date");
        // Invariant culture with yyyy-MM-dd matches the value format that date inputs use,
        // whatever the server culture is.
        b.AddAttribute(74, "value", BindConverter.FormatValue(_promoUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? v) => _promoUntil = v, _promoUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        // Only a hint: a discount without an end date is still saved and stays active until its
        // percents are set back to 0.
        if ((_promoMonth > 0 || _promoYear > 0) && _promoUntil is null)
        {
            b.OpenElement(76, "p");
            b.AddAttribute(77, "class", "small muted");
            AddIcon(b, 78, "info");
            b.AddMarkupContent(79, " Sin fecha de fin, el aviso no dice hasta cuándo vale la promoción. Conviene ponerle una fecha.");
            b.CloseElement();
        }

        b.OpenElement(80, "div");
        b.AddAttribute(81, "class", "sa-save");
        // Set only by a successful Save; ToggleRevoked clears it so the message never claims an
        // unsaved revocation is stored.
        if (_saved != null)
        {
            b.OpenElement(82, "p");
            b.AddAttribute(83, "class", "small");
            b.AddAttribute(84, "role", "status");
            AddIcon(b, 85, "check");
            b.AddContent(86, " ");
            b.AddContent(87, _saved);
            b.CloseElement();
        }
        if (_error != null)
        {
            b.OpenElement(88, "p");
            b.AddAttribute(89, "class", "ag-warn small");
            b.AddAttribute(90, "role", "alert");
            b.AddContent(91, _error);
            b.CloseElement();
        }
        b.OpenElement(92, "button");
        b.AddAttribute(93, "type", "button");
        b.AddAttribute(94, "class", "btn primary");
        // Save stays disabled while busy and while the service says its copy may be stale, so
        // stale drafts cannot overwrite newer server data.
        b.AddAttribute(95, "disabled", _busy || !Plans.Fresh);
        b.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        AddIcon(b, 97, "check");
        b.AddContent(98, " ");
        b.AddContent(99, _busy ? "Guardando…" : "Guardar planes y datos de pago");
        b.CloseElement();
        b.CloseElement();

        // 3 · Emisión.
        b.AddMarkupContent(100, "<h3 class=\"sa-group\">3 · Emitir un código de activación</h3>");
        // A list with a null public key means the server has no license key yet; a key missing
        // from the app's embedded keys means codes would not validate.
        if (_list is { ServerPublicKey: null })
            Alert(b, 101, "note", "info", "El servidor todavía no tiene la clave de licencias. Se crea una sola vez con <code>alravik licencia-clave</code> (docs/15).");
        else if (_list?.ServerPublicKey is { } serverKey && !LicenseCodes.EmbeddedPublicKeys.Contains(serverKey))
            Alert(b, 102, "warn", "alert", "La clave del servidor no es una de las que esta versión de la app acepta: los códigos que emita no se activarán en ella. Hay que publicar la versión que lleva la clave nueva.");
        b.AddMarkupContent(103, "<p class=\"small muted\">Primero confirme el abono en la app de su banco. El código solo sirve en el equipo cuyo código escriba.</p>");

        b.OpenElement(104, "div");
        b.AddAttribute(105, "class", "grid grid-2 cols-1-mobile ba-form");
        b.OpenElement(106, "label");
        b.AddAttribute(107, "class", "field");
        b.AddMarkupContent(108, "<span>Plan</span>");
        b.OpenElement(109, "select");
        b.AddAttribute(110, "value", BindConverter.FormatValue(_plan));
        // The null-forgiving assignment relies on the select always posting one of the option ids
        // rendered below.
        b.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _plan = v!, _plan));
        b.SetUpdatesAttributeName("value");
        foreach (var option in BillingPlans.All.Where(p => p.Id != "gratis"))
        {
            b.OpenElement(112, "option");
            b.AddAttribute(113, "value", option.Id);
            b.AddContent(114, option.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(115, "label");
        b.AddAttribute(116, "class", "field");
        b.AddMarkupContent(117, "<span>Duración</span>");
        b.OpenElement(118, "select");
        b.AddAttribute(119, "value", BindConverter.FormatValue(_months));
        // Changing the duration recalculates the expiry at once, discarding any date typed by
        // hand.
        b.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => { _months = v; Recalculate(); }, _months));
        b.SetUpdatesAttributeName("value");
        b.AddMarkupContent(121, "<option value=\"1\">1 mes</option><option value=\"3\">3 meses</option><option value=\"6\">6 meses</option><option value=\"12\">1 año</option>");
        b.CloseElement();
        b.CloseElement();

        TextField(b, 122, "A nombre de", "80", _holder, v => _holder = v, placeholder: "Nombre o razón social del cliente");
        // Device codes drive Recalculate too, because the extension date depends on which devices
        // already hold a code.
        TextField(b, 123, "Código(s) del equipo del cliente", "700", _devices, v => { _devices = v; Recalculate(); }, placeholder: "DF-7KQ3-M9A2 (varios, separados por coma)");

        b.OpenElement(124, "label");
        b.AddAttribute(125, "class", "field");
        b.AddMarkupContent(126, "<span>Vence el (puede cambiarlo)</span>");
        b.OpenElement(127, "input");
        b.AddAttribute(128, "type", "date");
        b.AddAttribute(129, "value", BindConverter.FormatValue(_until, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Manual edits to the date stay only until the next Recalculate, which any change to
        // months, devices or revocations triggers.
        b.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime v) => _until = v, _until, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        // Tells the operator that the default date was counted from an existing expiry rather than
        // from today.
        if (_extends is { } extends)
        {
            b.OpenElement(131, "span");
            b.AddAttribute(132, "class", "small muted");
            b.AddContent(133, "Ese equipo ya tiene un plan hasta el ");
            b.AddContent(134, extends.ToString("dd/MM/yyyy"));
            b.AddContent(135, ": el tiempo nuevo se suma desde ahí.");
            b.CloseElement();
        }
        b.CloseElement();

        TextField(b, 136, "Pago, para su control (no va en el código)", "120", _paymentNote, v => _paymentNote = v, placeholder: "S/ 29.90 por Plin, 10/11", css: "field ba-wide");
        b.CloseElement();

        b.OpenElement(137, "div");
        b.AddAttribute(138, "class", "sa-save");
        if (_issueError != null)
        {
            b.OpenElement(139, "p");
            b.AddAttribute(140, "class", "ag-warn small");
            b.AddAttribute(141, "role", "alert");
            b.AddContent(142, _issueError);
            b.CloseElement();
        }
        b.OpenElement(143, "button");
        b.AddAttribute(144, "type", "button");
        b.AddAttribute(145, "class", "btn primary");
        // Disabled while busy; Issue also checks _busy because a click or Enter can fire before
        // the disabled state is repainted.
        b.AddAttribute(146, "disabled", _busy);
        b.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Issue));
        AddIcon(b, 148, "key");
        b.AddContent(149, " Emitir código hasta el ");
        b.AddContent(150, _until.ToString("dd/MM/yyyy"));
        b.CloseElement();
        b.CloseElement();

        // Shown only after a successful issue; it binds both the result and its license, so the
        // closures below capture this exact result.
        if (_issued is { License: { } issuedLicense } done)
        {
            b.OpenElement(151, "div");
            b.AddAttribute(152, "class", "alert ok ba-issued");
            AddIcon(b, 153, "check");
            b.OpenElement(154, "div");
            b.OpenElement(155, "b");
            b.AddContent(156, "Código ");
            b.AddContent(157, issuedLicense.Reference);
            b.AddContent(158, " para ");
            b.AddContent(159, issuedLicense.Holder);
            b.CloseElement();
            b.OpenElement(160, "textarea");
            b.AddAttribute(161, "rows", "3");
            b.AddAttribute(162, "readonly", true);
            b.AddAttribute(163, "class", "ba-code");
            b.AddContent(164, done.Code);
            b.CloseElement();
            b.OpenElement(165, "div");
            b.AddAttribute(166, "class", "row");
            b.OpenElement(167, "button");
            b.AddAttribute(168, "type", "button");
            b.AddAttribute(169, "class", "btn small");
            // Copies the full customer message built by ClientMessage, not only the code.
            b.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(ClientMessage(done))));
            AddIcon(b, 171, "copy");
            b.AddContent(172, " Copiar mensaje para el cliente");
            b.CloseElement();
            b.OpenElement(173, "button");
            b.AddAttribute(174, "type", "button");
            b.AddAttribute(175, "class", "btn small ghost");
            b.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(done.Code)));
            AddIcon(b, 177, "copy");
            b.AddContent(178, " Copiar solo el código");
            b.CloseElement();
            b.CloseElement();
            if (_copied)
                b.AddMarkupContent(179, "<span class=\"small\">Copiado. Péguelo en el WhatsApp del cliente.</span>");
            b.CloseElement();
            b.CloseElement();
        }

        // 4 · Códigos emitidos.
        b.AddMarkupContent(180, "<h3 class=\"sa-group\">4 · Códigos emitidos</h3>");
        // A null list means it is still loading or the last fetch failed; _loading tells which
        // message to show.
        if (_list is null)
        {
            b.OpenElement(181, "p");
            b.AddAttribute(182, "class", "small muted");
            b.AddContent(183, _loading ? "Cargando…" : "No se pudo leer la lista (revise su internet).");
            b.CloseElement();
        }
        else if (_list.Items.Count == 0)
        {
            b.AddMarkupContent(184, "<p class=\"small muted\">Todavía no emitió ningún código.</p>");
        }
        else
        {
            // The status badge uses the local calendar date; IsExpired decides what counts as
            // expired.
            var today = DateOnly.FromDateTime(DateTime.Now);
            b.OpenElement(185, "ul");
            b.AddAttribute(186, "class", "sa-list");
            foreach (var item in _list.Items)
            {
                var lic = item.License;
                // Uses the local revoked set, so a row shows «Anulado» as soon as it is toggled,
                // before any save.
                var revoked = _revoked.Contains(lic.Reference);
                var expired = lic.IsExpired(today);
                b.OpenElement(187, "li");
                b.AddAttribute(188, "class", "sa-row");
                b.OpenElement(189, "div");
                b.AddAttribute(190, "class", "sa-text");
                b.OpenElement(191, "b");
                b.AddContent(192, lic.Holder);
                b.AddContent(193, " · ");
                b.AddContent(194, BillingPlans.Find(lic.PlanId)?.Name ?? lic.PlanId);
                b.CloseElement();
                b.OpenElement(195, "span");
                b.AddAttribute(196, "class", "small muted");
                b.AddContent(197, lic.Reference);
                b.AddContent(198, " · emitido ");
                // IssuedAt is converted to local time before formatting, so the shown issue date
                // follows the server clock's time zone.
                b.AddContent(199, lic.IssuedAt.ToLocalTime().ToString("dd/MM/yyyy"));
                b.AddContent(200, " · vence ");
                b.AddContent(201, lic.Until.ToString("dd/MM/yyyy"));
                b.AddContent(202, " · ");
                b.AddContent(203, string.Join(", ", lic.Devices));
                b.CloseElement();
                if (item.PaymentNote != null)
                {
                    b.OpenElement(204, "span");
                    b.AddAttribute(205, "class", "small muted");
                    b.AddContent(206, item.PaymentNote);
                    b.CloseElement();
                }
                b.CloseElement();

                b.OpenElement(207, "div");
                b.AddAttribute(208, "class", "row");
                b.OpenElement(209, "span");
                // Revoked wins over expired: a revoked code that has also passed its date still
                // shows «Anulado».
                b.AddAttribute(210, "class", "badge " + (revoked ? "bad" : expired ? "warn" : "ok"));
                b.AddContent(211, revoked ? "Anulado" : expired ? "Vencido" : "Vigente");
                b.CloseElement();
                b.OpenElement(212, "button");
                b.AddAttribute(213, "type", "button");
                b.AddAttribute(214, "class", "btn small ghost");
                b.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(item.Code)));
                AddIcon(b, 216, "copy");
                b.AddContent(217, " Código");
                b.CloseElement();
                b.OpenElement(218, "button");
                b.AddAttribute(219, "type", "button");
                b.AddAttribute(220, "class", "btn small ghost");
                // Only flips local state; the note below the list reminds that the change is kept
                // by the save button.
                b.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleRevoked(lic.Reference)));
                b.AddContent(222, revoked ? "Rehabilitar" : "Anular");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(223, "<p class=\"small muted\">«Anular» se guarda con el botón «Guardar planes y datos de pago». La app del cliente lo aplica la próxima vez que tenga internet.</p>");
        }
        b.CloseElement();
    }

    /// <summary>
    /// Wraps the Icon component in a region so its inner sequence numbers start at 0 and cannot
    /// collide with the caller's.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Icon>(0);
        b.AddComponentParameter(1, "Name", name);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The text is added as raw markup, so callers can pass tags such as code; it is placed inside
    /// its own div within the alert.
    /// </summary>
    private static void Alert(RenderTreeBuilder b, int seq, string kind, string icon, string html)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "alert " + kind);
        AddIcon(b, 2, icon);
        b.AddContent(3, " ");
        b.AddMarkupContent(4, "<div>" + html + "</div>");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The set callback runs on change (blur or Enter), not on each keystroke; maxlength is a
    /// browser-side limit only.
    /// </summary>
    private void TextField(RenderTreeBuilder b, int seq, string label, string maxLength, string? value, Action<string?> set,
        string? placeholder = null, bool numeric = false, string css = "field")
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", css);
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "input");
        b.AddAttribute(5, "maxlength", maxLength);
        if (numeric) b.AddAttribute(6, "inputmode", "numeric");
        if (placeholder != null) b.AddAttribute(7, "placeholder", placeholder);
        b.AddAttribute(8, "value", BindConverter.FormatValue(value));
        b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Uses invariant culture both to format and to parse, so the decimal separator is always a
    /// dot; an empty box binds to null.
    /// </summary>
    private void PriceField(RenderTreeBuilder b, int seq, string label, string step, string placeholder, decimal? value, Action<decimal?> set)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "field");
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "number");
        b.AddAttribute(6, "min", "0");
        b.AddAttribute(7, "step", step);
        b.AddAttribute(8, "placeholder", placeholder);
        b.AddAttribute(9, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The 0 to 90 range comes only from the input attributes; this method does not clamp the bound
    /// value.
    /// </summary>
    private void PercentField(RenderTreeBuilder b, int seq, string label, int value, Action<int> set)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "field");
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "number");
        b.AddAttribute(6, "min", "0");
        b.AddAttribute(7, "max", "90");
        b.AddAttribute(8, "step", "1");
        b.AddAttribute(9, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        b.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribes before initializing so any change raised during InitializeAsync already
        // repaints the page; Dispose removes the handler.
        Plans.Changed += Refresh;
        await Plans.InitializeAsync();
        await Reload();
    }

    /// <summary>
    /// The order matters: config first so the drafts and revoked set are filled, then the issued
    /// list, then Recalculate, which needs both.
    /// </summary>
    private async Task Reload()
    {
        // Disables «Actualizar», Save and Issue while the fetches run.
        _busy = true;
        await Plans.RefreshAsync();
        Load(Plans.Config);
        // A null result leaves the list null, which shows the "could not read" message once
        // _loading is false.
        _list = await Plans.ListIssuedAsync();
        _loading = false;
        _busy = false;
        Recalculate();
    }

    /// <summary>
    /// Separates on commas, semicolons, newlines and spaces; entries are trimmed and empty ones
    /// dropped, so "A, B;;C" gives A, B and C.
    /// </summary>
    private static List<string> SplitDevices(string? typed) => (typed ?? "").Split([',', ';', '\n', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    // Si el cliente ya tiene un código vigente y no anulado para alguno de esos
    // equipos, el tiempo nuevo se suma desde su vencimiento: no paga dos veces.
    private void Recalculate()
    {
        // A code still counts as current on its last day, because the comparison below uses >=.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Codes that DeviceCode.Normalize rejects become null and are dropped; the rest are
        // compared in normalized form.
        var devices = SplitDevices(_devices).Select(DeviceCode.Normalize).Where(d => d != null).ToHashSet()!;
        // Max over an empty sequence of nullable dates gives null, as does a null list, so no
        // match means counting from today.
        _extends = _list?.Items.Select(i => i.License).Where(l => !_revoked.Contains(l.Reference) && l.Until >= today && l.Devices.Any(devices.Contains)).Select(l => (DateOnly?)l.Until).Max();
        // Example: with a current code ending 40 days from today and 3 months chosen, the new date
        // is that end plus 3 months; with no such code it is today plus 3 months.
        _until = (_extends ?? today).AddMonths(_months).ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Replaces every draft from the given config, overwriting unsaved edits; it runs after Reload
    /// and after a successful Save.
    /// </summary>
    private void Load(BillingConfig c)
    {
        var p = c.Payment;
        _pay = new()
        {
            Holder = p.Holder,
            Ruc = p.Ruc,
            Bank = p.Bank,
            Account = p.Account,
            Cci = p.Cci,
            WalletPhone = p.WalletPhone,
            WalletName = p.WalletName,
            WhatsApp = p.WhatsApp,
            PayLink = p.PayLink,
            Note = p.Note
        };
        // Fills every draft including "gratis"; OfferOf is expected to return an offer even for
        // ids the config does not list.
        foreach (var (id, draft) in _offers)
        {
            var o = c.OfferOf(id);
            draft.Visible = o.Visible;
            draft.PriceMonth = o.PriceMonth;
            draft.PriceYear = o.PriceYear;
            draft.Note = o.Note;
            // An empty or missing feature list becomes null, so the textarea stays empty and shows
            // the built-in list as placeholder.
            draft.Features = o.Features is { Count: > 0 } f ? string.Join("\n", f) : null;
        }
        // A new set is built rather than cleared, so revocations toggled before a reload are
        // dropped.
        _revoked = new HashSet<string>(c.Revoked, StringComparer.OrdinalIgnoreCase);
        // Without a saved promo the launch defaults are shown; Normalized is applied before the
        // values reach the fields.
        var promo = (c.Promo ?? FirstPurchasePromo.Launch).Normalized();
        _promoMonth = promo.MonthPercent;
        _promoYear = promo.YearPercent;
        _promoUntil = promo.Until?.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>Los datos de pago y de planes, como están ahora en la página.</summary>
    private BillingConfig Draft() => Plans.Config with
    {
        Payment = new PaymentData
        {
            Holder = _pay.Holder,
            Ruc = _pay.Ruc,
            Bank = _pay.Bank,
            Account = _pay.Account,
            Cci = _pay.Cci,
            WalletPhone = _pay.WalletPhone,
            WalletName = _pay.WalletName,
            WhatsApp = _pay.WhatsApp,
            PayLink = _pay.PayLink,
            Note = _pay.Note
        },
        // Gratis no tiene precio.
        Plans = _offers.Where(kv => kv.Key != "gratis").ToDictionary(kv => kv.Key, kv => Plans.Config.OfferOf(kv.Key) with
        {
            Visible = kv.Value.Visible,
            PriceMonth = kv.Value.PriceMonth,
            PriceYear = kv.Value.PriceYear,
            Note = kv.Value.Note,
            Features = kv.Value.Features?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
        }),
        Revoked = _revoked.ToList(),
        Promo = new FirstPurchasePromo
        {
            MonthPercent = _promoMonth,
            YearPercent = _promoYear,
            Until = _promoUntil is { } u ? DateOnly.FromDateTime(u) : null
        }
    };

    /// <summary>
    /// Draft starts from Plans.Config, so fields that this page does not edit keep their current
    /// values.
    /// </summary>
    private async Task Save()
    {
        _busy = true;
        // Clears both messages before the await so an earlier result is not shown next to the new
        // attempt.
        _error = _saved = null;
        // SaveConfigAsync returns null on success and an error text otherwise; on failure the
        // drafts keep what was typed.
        _error = await Plans.SaveConfigAsync(Draft());
        _busy = false;
        if (_error is null)
        {
            // El servidor manda el resultado: la página muestra lo que quedó
            // guardado, no lo que se escribió.
            Load(Plans.Config);
            // Set after Load so the success message matches the values reloaded from the service.
            _saved = "Guardado. Los clientes lo ven al abrir la pantalla Planes.";
        }
    }

    private async Task Issue()
    {
        // Two quick Enters can both arrive before the button repaints as disabled; this check
        // drops the second one.
        if (_busy) return; // Enter repetido antes de que el estado se vuelva a pintar
        _busy = true;
        _issueError = null;
        // Clears the previous result first, so a failed issue never leaves an older code on
        // screen.
        _issued = null;
        _copied = false;
        // Separates on commas, semicolons and newlines only, with trimmed and non-empty entries;
        // raw entries are sent and the server validates them.
        var devices = (_devices ?? "").Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var result = await Plans.IssueAsync(new IssueRequest
        {
            PlanId = _plan,
            Until = DateOnly.FromDateTime(_until),
            Holder = _holder ?? "",
            Devices = devices,
            PaymentNote = _paymentNote
        });
        _busy = false;
        if (result.Issued is null)
        {
            // Falls back to a generic message when the service reports no result and no error
            // text.
            _issueError = result.Error ?? "No se pudo emitir el código.";
            return;
        }
        _issued = result.Issued;
        // Clears devices and payment note so the same devices are not issued again by accident;
        // holder and plan stay filled.
        _devices = _paymentNote = null;
        // Si no se puede traer el listado, se queda el anterior.
        var list = await Plans.ListIssuedAsync();
        // On a failed fetch the old list stays, which may then lack the new code.
        _list = list ?? _list;
        // The new code now counts as current for its devices, so the default date for those
        // devices moves past its expiry.
        Recalculate();
    }

    // El texto para el cliente: el código va tras una línea en blanco para
    // tolerar que el chat lo parta.
    private static string ClientMessage(IssuedLicense i) =>
        $"¡Gracias por su pago! Su plan {BillingPlans.Find(i.License.PlanId)?.Name} de RaldaRix está listo hasta el {i.License.Until:dd/MM/yyyy}.\n" +
        $"En la app abra Planes, pegue este código en «¿Ya tiene su código de activación?» y pulse Activar:\n\n{i.Code}";

    private void ToggleRevoked(string reference)
    {
        // HashSet.Remove returns false when the reference is absent, so one call either removes it
        // or adds it.
        if (!_revoked.Remove(reference)) _revoked.Add(reference);
        // Recalculate skips revoked codes, so revoking one can move the extension date back.
        Recalculate();
        _saved = null; // lo que queda anulado se guarda con el botón de arriba
    }

    private async Task Copy(string text)
    {
        try
        {
            // Calls the browser clipboard API through JS interop; it can fail without permission
            // or when the circuit is gone.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _copied = true;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            // Every listed failure only hides the "Copiado" note; nothing is logged and the
            // operator can copy by hand from the textarea.
            _copied = false;
        }
    }

    // PlanService avisa cuando cambia algo; la página se vuelve a pintar.
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unhooks the handler so the service stops calling into a component that is gone.
    /// </summary>
    public void Dispose() => Plans.Changed -= Refresh;
}
