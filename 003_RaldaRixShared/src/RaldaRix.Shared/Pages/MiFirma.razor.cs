/*
 * Page at /mi-firma that lets a professional open one signing session and then sign several
 * documents while it lasts. The session can come from a Windows certificate store entry, a
 * .p12/.pfx file, or a PKCS#11 token. OnInitializedAsync reads the return page and demo flag from
 * the query, then loads the store. Each chooser card opens one of three sheets, and each sheet's
 * open action goes through Run, which opens the SigningSession on a worker thread, closes the
 * sheet and navigates back. The render tree is built by hand, and a lower drawer sets the session
 * length and signs in to the verification registry.
 */
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// Implements IDisposable so the Session and Registry handlers attached in OnInitializedAsync can
/// be detached.
/// </summary>
[Route("/mi-firma")]
public class MiFirma : ComponentBase, IDisposable
{
    /// <summary>
    /// Trust.List feeds the ProviderDirectory that LoadStore and LoadPkcs11 build once and then
    /// share.
    /// </summary>
    [Inject] private TrustService Trust { get; set; } = default!;
    /// <summary>
    /// Verification registry: its sign-in state, pending upload count and Changed event are all
    /// read while rendering the lower drawer.
    /// </summary>
    [Inject] private VerificationRegistry Registry { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Host.CanSignLocally decides whether the page offers signing at all; IsDevPreview gates the
    /// demo certificates.
    /// </summary>
    [Inject] private IPlatformHost Host { get; set; } = default!;
    /// <summary>
    /// Profiles.Current holds the persisted choices read and written here: session minutes, last
    /// thumbprint and PKCS#11 library path. Each change is stored with Profiles.Save.
    /// </summary>
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    /// <summary>
    /// The signing session this page opens and closes; its IsOpen flag switches the main view
    /// between the chooser and the open-session card.
    /// </summary>
    [Inject] private SigningSession Session { get; set; } = default!;

    // ---------------------------------------------------------------------
    // «Mi firma»: abrir el certificado del profesional UNA vez para firmar
    // varias recetas.
    // ---------------------------------------------------------------------

    private const string FileCard = "archivo";

    /// <summary>Atributo de los estilos aislados de esta página.</summary>
    private const string Scope = "b-abytxluzlo";

    /// <summary>
    /// Which sheet is open. BuildRenderTree emits all three sheets on every render and passes Open
    /// only to the matching one, so at most one shows.
    /// </summary>
    private Sheet _sheet;
    /// <summary>
    /// True while Run executes an open or a token listing. It disables buttons and makes CloseSheet
    /// refuse to close.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while LoadStore scans. It also guards against re-entry, so a second rescan click during
    /// a scan is ignored.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Whether the provider sheet also lists its unusable certificates; OpenCard resets it each
    /// time a card opens.
    /// </summary>
    private bool _showUnusable;
    /// <summary>
    /// Message of the last failure. The sheets show it inside themselves; the chooser shows it only
    /// when no sheet is open.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Base-relative page to return to after a successful open, taken from the volver query value
    /// through LocalReturn. Null means stay on this page; an empty string means the app root.
    /// </summary>
    private string? _back;

    // archivo
    private string? _p12Name;
    /// <summary>
    /// Shared secret: the .p12 password or the PKCS#11 PIN, whichever sheet is in use. It is
    /// cleared on opening a card, on closing a sheet and after a successful Run, but kept after a
    /// failure so the user can retry.
    /// </summary>
    private string? _secret;
    /// <summary>
    /// PKCS#11 library path, seeded from the profile in OnInitializedAsync and saved back once a
    /// listing succeeds.
    /// </summary>
    private string _lib = "";
    /// <summary>
    /// Raw .p12 bytes, held only in memory. It stays null until a file is chosen, and the password
    /// field appears only once it is set.
    /// </summary>
    private byte[]? _p12;

    // almacén de Windows
    private IReadOnlyList<ProviderGroup> _groups = [];
    /// <summary>
    /// Id of the card whose provider sheet is open, matched against group provider Ids. The values
    /// "reniec" and "otro" also select special texts and extra sections.
    /// </summary>
    private string? _providerId;
    /// <summary>
    /// Card name kept so the sheet title survives a rescan that no longer returns this provider's
    /// group.
    /// </summary>
    private string? _providerName;
    /// <summary>
    /// Store certificate marked in the provider sheet. Its Id is passed to OpenWindowsStore and
    /// saved as LastWindowsThumbprint.
    /// </summary>
    private CertificateInfo? _pick;
    /// <summary>
    /// Built lazily from Trust.List by whichever of LoadStore or LoadPkcs11 runs first, then reused
    /// by both.
    /// </summary>
    private ProviderDirectory? _directory;

    // PKCS#11
    private IReadOnlyList<(CertificateInfo Cert, Pkcs11CertificateInfo Raw)> _p11 = [];
    /// <summary>
    /// Token entry chosen in the PKCS#11 drawer; its SlotId and KeyId are what OpenPkcs11 passes
    /// on.
    /// </summary>
    private Pkcs11CertificateInfo? _p11Pick;

    // Vista previa (solo compilación de desarrollo): certificados de mentira.
    private bool _demo;
    /// <summary>
    /// Demo certificate Ids start with this prefix, which is how OpenPicked recognises and refuses
    /// them.
    /// </summary>
    private const string DemoPrefix = "demo-";

    /// <summary>
    /// Registry sign-in form values, updated on every keystroke.
    /// </summary>
    private string? _regEmail;
    private string? _regPassword;
    /// <summary>
    /// Result text of the last registry action. While it is set, the registry drawer renders open
    /// so the message stays visible, and _regOk chooses the ok or bad style.
    /// </summary>
    private string? _regMessage;
    /// <summary>
    /// Disables the registry buttons while an action is awaited.
    /// </summary>
    private bool _regBusy;
    private bool _regOk;
    /// <summary>
    /// Copy of Registry.PendingCount, refreshed on Registry.Changed and after a retry; rendering
    /// reads this copy.
    /// </summary>
    private int _regPending;

    /// <summary>
    /// Registry.Changed may fire outside the renderer's synchronization context, so the count
    /// update and the re-render are marshalled through InvokeAsync.
    /// </summary>
    private void RegistryChanged() => InvokeAsync(() => { _regPending = Registry.PendingCount; StateHasChanged(); });

    /// <summary>
    /// One chooser tile. A non-null Icon wins over Initials in RenderChooser, and Id is what
    /// OpenCard dispatches on.
    /// </summary>
    private sealed record Card(string Id, string Name, string Hint, string? Icon, string? Initials);

    /// <summary>
    /// None means only the chooser is showing; the other values name the provider, file and chip
    /// sheets.
    /// </summary>
    private enum Sheet
    {
        None,
        Provider,
        File,
        Dnie,
    }

    /// <summary>Solo en Windows y donde la firma se hace en el propio equipo.</summary>
    private bool StoreAvailable => OperatingSystem.IsWindows() && Host.CanSignLocally;

    /// <summary>
    /// En vez de un listado plano de certificados: los PROVEEDORES
    /// (RENIEC, llama.pe, Firmaperú, el token…) y, dentro de cada uno, sus
    /// certificados.
    /// </summary>
    private IEnumerable<Card> Cards
    {
        // The order is fixed: the "reniec" card first, then one card per loaded group except the
        // reniec and other groups, then the file card, then "otro" only where the store is
        // available. Off Windows, LoadStore returns before filling _groups, so only the reniec and
        // file cards appear.
        get
        {
            yield return new("reniec", "RENIEC", "DNIe", "idcard", "R");
            // Los demás, agrupados por emisor. RENIEC y «Otro» tienen su propia tarjeta.
            foreach (var g in _groups.Where(g => !g.Provider.IsReniec && !g.Provider.IsOther))
                yield return new(g.Provider.Id, g.Provider.Name, CountLabel(g), null, g.Provider.Initials);
            // El camino que no pasa por el Almacén de Windows.
            yield return new(FileCard, "Archivo .p12", "o .pfx", "file", "");
            // The "otro" card leads to a provider sheet plus the PKCS#11 drawer, so it is offered
            // only where the store can be read.
            if (StoreAvailable) yield return new("otro", "Otro", "Token u otro proveedor", "key", "");
        }
    }

    /// <summary>
    /// Builds the hint under a provider card from how many certificates are usable now. For
    /// example, 3 usable gives "3 certificados". With 0 usable, the text is "Vencido" when every
    /// certificate is expired and "No sirve para firmar" otherwise. A group with no certificates
    /// also reads "Vencido", because All returns true on an empty list.
    /// </summary>
    private static string CountLabel(ProviderGroup g)
    {
        var now = DateTime.Now;
        var usable = g.Usable(now).Count;
        return usable switch
        {
            0 when g.Certificates.All(c => c.IsExpired(now)) => "Vencido",
            0 => "No sirve para firmar",
            1 => "1 certificado",
            _ => $"{usable} certificados",
        };
    }

    /// <summary>
    /// Looked up by Id on every access, so it follows _groups after a rescan; null when the open
    /// provider has no group.
    /// </summary>
    private ProviderGroup? Group => _groups.FirstOrDefault(g => g.Provider.Id == _providerId);

    /// <summary>Nombre del proveedor abierto; resiste a que su lista llegue después.</summary>
    private string ProviderName => Group?.Provider.Name ?? _providerName ?? "";

    /// <summary>
    /// Both lists are recomputed against the current time on each read, so a certificate that
    /// expires while the sheet is open moves to the unusable list on the next render.
    /// </summary>
    private IReadOnlyList<CertificateInfo> SheetUsable => Group?.Usable(DateTime.Now) ?? [];
    private IReadOnlyList<CertificateInfo> SheetNotUsable => Group?.NotUsable(DateTime.Now) ?? [];

    /// <summary>
    /// A group with certificates, none usable, gets the generic message. With no group, or an empty
    /// one, the text depends on whether the sheet is for "reniec", "otro" or another provider.
    /// </summary>
    private string EmptyText
        => Group is { Certificates.Count: > 0 }
            ? $"Ningún certificado de {ProviderName} sirve para firmar ahora."
            : _providerId == "reniec"
                ? "No vemos su DNIe. Póngalo en el lector y toque «Volver a buscar»."
                : _providerId == "otro"
                    ? "No hay otros certificados en este equipo."
                    : $"No vemos certificados de {ProviderName}. Conecte su token y toque «Volver a buscar».";

    // ----------------------------- pantalla -----------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants per call site, which the renderer's diff relies on.
        // Each helper opens a region so its own numbering can restart at 0 without clashing. Every
        // element gets the Scope attribute because isolated styles only match elements that carry
        // it.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Mi firma · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "stage");
        builder.AddAttribute(4, Scope);
        // There are three exclusive main views: a notice when the host cannot sign locally, the
        // open-session card when Session.IsOpen is true, and the provider chooser otherwise.
        if (!Host.CanSignLocally)
            AddStageHead(builder, 5, "Se firma en la app", "En la app de Windows. Su clave nunca sube a internet.");
        else if (Session.IsOpen)
            builder.AddContent(6, (RenderFragment)RenderOpenSession);
        else
            builder.AddContent(7, (RenderFragment)RenderChooser);
        if (Host.CanSignLocally)
            builder.AddContent(8, (RenderFragment)RenderMore);
        builder.CloseElement();

        // The provider sheet's title becomes singular when exactly one certificate is usable.
        AddSheet(builder, 9, _sheet == Sheet.Provider, ProviderName,
            SheetUsable.Count == 1 ? "Su certificado" : "Elija su certificado", RenderProviderSheet);
        AddSheet(builder, 10, _sheet == Sheet.File, "Archivo .p12 / .pfx", "Abra su certificado", RenderFileSheet);
        AddSheet(builder, 11, _sheet == Sheet.Dnie, "RENIEC", "Su DNIe", RenderDnieSheet);
    }

    /// <summary>
    /// Shows the open session: signer, expiry time, source and certificate details. A null
    /// ExpiresAt or CertificateExpires renders as empty text. "Ir a firmar" links to _back, and
    /// "Cerrar firma" calls Session.Close, after which the click re-renders and IsOpen picks the
    /// view.
    /// </summary>
    private void RenderOpenSession(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "mf-open glass strong slide-in");
        b.AddAttribute(2, Scope);

        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "result-ico");
        b.AddAttribute(5, Scope);
        AddIcon(b, 6, "check");
        b.CloseElement();

        AddText(b, 7, "h1", "Firma abierta");
        AddText(b, 8, "p", Session.SignerName, "mf-name");

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "mf-facts");
        b.AddAttribute(11, Scope);
        b.OpenElement(12, "span");
        b.AddAttribute(13, "class", "badge brand");
        b.AddAttribute(14, Scope);
        AddIcon(b, 15, "clock");
        b.AddContent(16, " Hasta las ");
        b.AddContent(17, Session.ExpiresAt?.ToString("HH:mm"));
        b.CloseElement();
        AddText(b, 18, "span", Session.Source, "badge");
        b.CloseElement();

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "stage-actions");
        b.AddAttribute(21, Scope);
        b.OpenElement(22, "a");
        b.AddAttribute(23, "class", "btn primary big glow pulse");
        b.AddAttribute(24, "href", _back ?? "");
        b.AddAttribute(25, Scope);
        AddIcon(b, 26, "pen");
        b.AddContent(27, " Ir a firmar");
        b.CloseElement();
        b.OpenElement(28, "button");
        b.AddAttribute(29, "class", "btn ghost danger");
        b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Close()));
        b.AddAttribute(31, Scope);
        AddIcon(b, 32, "lock");
        b.AddContent(33, " Cerrar firma");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(34, "details");
        b.AddAttribute(35, "class", "drawer mf-details");
        b.AddAttribute(36, Scope);
        b.OpenElement(37, "summary");
        b.AddAttribute(38, Scope);
        AddIcon(b, 39, "shield");
        b.AddContent(40, " Detalles del certificado");
        b.CloseElement();
        b.OpenElement(41, "div");
        b.AddAttribute(42, "class", "drawer-body small");
        b.AddAttribute(43, Scope);
        b.OpenElement(44, "p");
        b.AddAttribute(45, Scope);
        b.AddContent(46, "Emisor: ");
        b.AddContent(47, Session.IssuerName);
        b.CloseElement();
        b.OpenElement(48, "p");
        b.AddAttribute(49, Scope);
        b.AddContent(50, "Vigente hasta ");
        b.AddContent(51, Session.CertificateExpires?.ToString("dd/MM/yyyy"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderChooser(RenderTreeBuilder b)
    {
        AddStageHead(b, 0, "Elija su proveedor", $"Abra su firma una vez y firme {SessionLabel}.");

        if (_error is not null && _sheet == Sheet.None)
            AddAlert(b, 1, "alert bad", "alert", _error, "margin-bottom:14px");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "choice-grid mf-grid");
        b.AddAttribute(4, Scope);
        // Each click closure captures its own loop variable, so OpenCard receives the tile that
        // was clicked. All tiles share the same sequence numbers across iterations.
        foreach (var card in Cards)
        {
            b.OpenElement(5, "button");
            b.AddAttribute(6, "class", "choice");
            b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCard(card)));
            b.AddAttribute(8, Scope);

            b.OpenElement(9, "span");
            b.AddAttribute(10, "class", "choice-ico");
            b.AddAttribute(11, Scope);
            if (card.Icon is { } icon)
                AddIcon(b, 12, icon);
            else
                AddText(b, 13, "span", card.Initials, "mf-initials");
            b.CloseElement();

            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", "choice-text");
            b.AddAttribute(16, Scope);
            AddText(b, 17, "b", card.Name);
            AddText(b, 18, "small", card.Hint);
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();

        // The rescan link is rendered only where LoadStore can actually scan.
        if (!StoreAvailable) return;

        b.OpenElement(19, "p");
        b.AddAttribute(20, "class", "mf-rescan");
        b.AddAttribute(21, Scope);
        // While a scan runs, status text replaces the link, so it cannot be clicked again
        // mid-scan.
        if (_loading)
        {
            AddText(b, 22, "span", "Buscando certificados…", "small muted");
        }
        else
        {
            b.OpenElement(23, "button");
            b.AddAttribute(24, "type", "button");
            b.AddAttribute(25, "class", "link-btn small");
            b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadStore));
            b.AddAttribute(27, Scope);
            b.AddContent(28, "¿No ve a su proveedor? Conecte su token y toque aquí");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Lower drawers: session duration pills, verification registry sign-in, and a link to the PDF
    /// design page. BuildRenderTree adds them only when the host can sign locally.
    /// </summary>
    private void RenderMore(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mf-more");
        b.AddAttribute(2, Scope);

        // Duración de la sesión
        b.OpenElement(3, "details");
        b.AddAttribute(4, "class", "drawer");
        b.AddAttribute(5, Scope);
        b.OpenElement(6, "summary");
        b.AddAttribute(7, Scope);
        AddChipIcon(b, 8, "clock");
        b.AddContent(9, " Duración de la sesión ");
        AddText(b, 10, "span", ShortSession, "muted small");
        b.CloseElement();
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "drawer-body");
        b.AddAttribute(13, Scope);
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "pills small");
        b.AddAttribute(16, "role", "radiogroup");
        b.AddAttribute(17, "aria-label", "Duración de la sesión");
        b.AddAttribute(18, Scope);
        // One radio-style pill per Durations entry; the pill equal to the profile's SessionMinutes
        // is marked on. A value not in the list, such as 45, marks none.
        foreach (var (minutes, label) in Durations)
        {
            var on = Profiles.Current.SessionMinutes == minutes;
            b.OpenElement(19, "button");
            b.AddAttribute(20, "class", "pill " + (on ? "on" : ""));
            b.AddAttribute(21, "role", "radio");
            b.AddAttribute(22, "aria-checked", on ? "true" : "false");
            // SetDuration only saves the profile. Duration is read again at the next open.
            b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDuration(minutes)));
            b.AddAttribute(24, Scope);
            b.AddContent(25, label);
            b.CloseElement();
        }
        b.CloseElement();
        AddText(b, 26, "p", "Al vencer, la firma se cierra sola.", "small muted mf-hint");
        b.CloseElement();
        b.CloseElement();

        // Registro de verificación
        b.OpenElement(27, "details");
        b.AddAttribute(28, "class", "drawer");
        // The drawer is forced open while _regMessage is set, so a registry result stays visible
        // after the re-render.
        b.AddAttribute(29, "open", _regMessage is not null);
        b.AddAttribute(30, Scope);
        b.OpenElement(31, "summary");
        b.AddAttribute(32, Scope);
        AddChipIcon(b, 33, "shield");
        b.AddContent(34, " Registro de verificación ");
        if (Registry.IsSignedIn)
            AddText(b, 35, "span", "Conectado", "badge ok");
        else
            AddText(b, 36, "span", "Gratis", "muted small");
        b.CloseElement();

        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "drawer-body");
        b.AddAttribute(39, Scope);
        b.OpenElement(40, "p");
        b.AddAttribute(41, "class", "small muted");
        b.AddAttribute(42, "style", "margin-bottom:12px");
        b.AddAttribute(43, Scope);
        b.AddContent(44, "Para que farmacias y empleadores comprueben por QR. Solo sube el código, la huella del PDF y su nombre/CMP; nunca datos del paciente.");
        b.CloseElement();

        if (Registry.IsSignedIn)
        {
            b.OpenElement(45, "div");
            b.AddAttribute(46, "class", "row");
            b.AddAttribute(47, Scope);
            b.OpenElement(48, "span");
            b.AddAttribute(49, "class", "badge ok");
            b.AddAttribute(50, Scope);
            AddIcon(b, 51, "check");
            b.AddContent(52, " Conectado");
            b.AddContent(53, Registry.Email is { } email ? " · " + email : "");
            b.CloseElement();
            // The pending badge and the retry button both appear only when queued uploads exist.
            if (_regPending > 0)
            {
                b.OpenElement(54, "span");
                b.AddAttribute(55, "class", "badge");
                b.AddAttribute(56, Scope);
                b.AddContent(57, _regPending);
                b.AddContent(58, " pendiente(s) por subir");
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(59, "div");
            b.AddAttribute(60, "class", "row");
            b.AddAttribute(61, "style", "margin-top:12px");
            b.AddAttribute(62, Scope);
            if (_regPending > 0)
            {
                b.OpenElement(63, "button");
                b.AddAttribute(64, "class", "btn");
                b.AddAttribute(65, "disabled", _regBusy);
                b.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryRegistry));
                b.AddAttribute(67, Scope);
                AddIcon(b, 68, "clock");
                b.AddContent(69, " Reintentar ahora");
                b.CloseElement();
            }
            b.OpenElement(70, "button");
            b.AddAttribute(71, "class", "btn ghost");
            b.AddAttribute(72, "disabled", _regBusy);
            b.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutRegistry));
            b.AddAttribute(74, Scope);
            AddIcon(b, 75, "lock");
            b.AddContent(76, " Cerrar sesión del registro");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "grid grid-2 cols-1-mobile");
            b.AddAttribute(79, Scope);

            b.OpenElement(80, "label");
            b.AddAttribute(81, "class", "field");
            b.AddAttribute(82, Scope);
            b.AddContent(83, "Correo");
            b.OpenElement(84, "input");
            b.AddAttribute(85, "type", "email");
            b.AddAttribute(86, "autocomplete", "username");
            b.AddAttribute(87, "value", BindConverter.FormatValue(_regEmail));
            // Bound on input rather than change, so the values are current even if a button is
            // clicked straight from the field.
            b.AddAttribute(88, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _regEmail = value, _regEmail));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(89, Scope);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(90, "label");
            b.AddAttribute(91, "class", "field");
            b.AddAttribute(92, Scope);
            b.AddContent(93, "Contraseña");
            b.OpenElement(94, "input");
            b.AddAttribute(95, "type", "password");
            b.AddAttribute(96, "autocomplete", "current-password");
            b.AddAttribute(97, "value", BindConverter.FormatValue(_regPassword));
            b.AddAttribute(98, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _regPassword = value, _regPassword));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(99, Scope);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();

            b.OpenElement(100, "div");
            b.AddAttribute(101, "class", "row");
            b.AddAttribute(102, "style", "margin-top:12px");
            b.AddAttribute(103, Scope);
            b.OpenElement(104, "button");
            b.AddAttribute(105, "class", "btn primary");
            b.AddAttribute(106, "disabled", _regBusy);
            b.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RegistryAuth(false)));
            b.AddAttribute(108, Scope);
            AddIcon(b, 109, "key");
            b.AddContent(110, " Ingresar");
            b.CloseElement();
            b.OpenElement(111, "button");
            b.AddAttribute(112, "class", "btn");
            b.AddAttribute(113, "disabled", _regBusy);
            b.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RegistryAuth(true)));
            b.AddAttribute(115, Scope);
            AddIcon(b, 116, "user");
            b.AddContent(117, " Crear cuenta");
            b.CloseElement();
            b.CloseElement();
        }

        // One result alert serves sign-in, sign-up, retry and sign-out; _regOk chooses its style
        // and icon.
        if (_regMessage is not null)
            AddAlert(b, 118, "alert " + (_regOk ? "ok" : "bad"), _regOk ? "check" : "alert", _regMessage, "margin-top:12px");

        b.CloseElement();
        b.CloseElement();

        // Diseño
        b.OpenElement(119, "a");
        b.AddAttribute(120, "class", "drawer mf-link");
        b.AddAttribute(121, "href", "diseno");
        b.AddAttribute(122, Scope);
        AddChipIcon(b, 123, "palette");
        b.AddContent(124, " Diseño de sus PDF ");
        AddIcon(b, 125, "arrow", "mf-go");
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Usable certificates are selectable rows keyed by Id, so rows keep their identity across
    /// rescans. Unusable ones sit behind a toggle and get no OnPick, so they cannot be marked. The
    /// open button appears only once _pick is set.
    /// </summary>
    private void RenderProviderSheet(RenderTreeBuilder b)
    {
        if (_error is not null)
            AddAlert(b, 0, "alert bad", "alert", _error);

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "stack");
        b.AddAttribute(3, Scope);

        var usable = SheetUsable;
        if (usable.Count > 0)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "stack mf-certs");
            b.AddAttribute(6, "role", "radiogroup");
            b.AddAttribute(7, "aria-label", "Certificados de " + ProviderName);
            b.AddAttribute(8, Scope);
            foreach (var cert in usable)
            {
                b.OpenComponent<CertificateRow>(9);
                b.AddComponentParameter(10, "Cert", cert);
                b.AddComponentParameter(11, "Selected", _pick?.Id == cert.Id);
                b.AddComponentParameter(12, "Disabled", _busy);
                b.AddComponentParameter(13, "OnPick", EventCallback.Factory.Create<CertificateInfo>(this, Pick));
                b.SetKey(cert.Id);
                b.CloseComponent();
            }
            b.CloseElement();
        }
        else if (!_loading)
        {
            // During a scan the empty text is withheld, and the progress bar below shows instead.
            AddText(b, 14, "div", EmptyText, "empty");
        }

        var notUsable = SheetNotUsable;
        if (notUsable.Count > 0)
        {
            b.OpenElement(15, "button");
            b.AddAttribute(16, "type", "button");
            b.AddAttribute(17, "class", "link-btn small mf-unusable");
            b.AddAttribute(18, "aria-expanded", _showUnusable ? "true" : "false");
            b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showUnusable = !_showUnusable));
            b.AddAttribute(20, Scope);
            b.AddContent(21, _showUnusable ? "Ocultar" : "Ver");
            b.AddContent(22, " ");
            b.AddContent(23, notUsable.Count == 1 ? "1 que no sirve" : $"{notUsable.Count} que no sirven");
            b.AddContent(24, " para firmar");
            b.CloseElement();

            if (_showUnusable)
            {
                b.OpenElement(25, "div");
                b.AddAttribute(26, "class", "stack mf-certs");
                b.AddAttribute(27, Scope);
                foreach (var cert in notUsable)
                {
                    b.OpenComponent<CertificateRow>(28);
                    b.AddComponentParameter(29, "Cert", cert);
                    b.SetKey(cert.Id);
                    b.CloseComponent();
                }
                b.CloseElement();
            }
        }

        if (_pick is not null)
        {
            b.OpenElement(30, "button");
            b.AddAttribute(31, "class", "btn primary big glow pulse");
            b.AddAttribute(32, "disabled", _busy);
            b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPicked));
            b.AddAttribute(34, Scope);
            AddIcon(b, 35, "lock");
            b.AddContent(36, " ");
            b.AddContent(37, _busy ? "Abriendo…" : "Abrir firma");
            b.CloseElement();
        }

        // For "reniec", the sheet also links to the direct chip page.
        if (_providerId == "reniec")
            AddChipLink(b, 38, "Directo al chip", "Sin el programa de RENIEC");

        b.OpenElement(39, "button");
        b.AddAttribute(40, "class", "btn ghost");
        b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadStore));
        // Rescan is disabled both while opening and while scanning; LoadStore's own _loading check
        // covers other callers.
        b.AddAttribute(42, "disabled", _busy || _loading);
        b.AddAttribute(43, Scope);
        AddIcon(b, 44, "clock");
        b.AddContent(45, " ");
        b.AddContent(46, _loading ? "Buscando…" : "Volver a buscar");
        b.CloseElement();

        if (_busy || _loading)
        {
            b.OpenElement(47, "div");
            b.AddAttribute(48, "class", "progress");
            b.AddAttribute(49, Scope);
            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "indeterminate");
            b.AddAttribute(52, Scope);
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();

        // The "otro" sheet adds the PKCS#11 drawer after the stack, inside its own region.
        if (_providerId == "otro")
            RenderPkcs11(b, 53);
    }

    /// <summary>
    /// Token drawer: a library path field, a search button that calls LoadPkcs11, and the token's
    /// certificates. Once an entry is picked, it adds a PIN field and an open button that stays
    /// disabled until a PIN is typed. The drawer opens by itself whenever a listing has entries.
    /// </summary>
    private void RenderPkcs11(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);

        b.OpenElement(0, "details");
        b.AddAttribute(1, "class", "drawer");
        b.AddAttribute(2, "open", _p11.Count > 0);
        b.AddAttribute(3, Scope);
        b.OpenElement(4, "summary");
        b.AddAttribute(5, Scope);
        AddChipIcon(b, 6, "key");
        b.AddContent(7, " Token avanzado (PKCS#11)");
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "drawer-body stack");
        b.AddAttribute(10, Scope);

        b.OpenElement(11, "label");
        b.AddAttribute(12, "class", "field");
        b.AddAttribute(13, Scope);
        b.AddContent(14, "Biblioteca del fabricante");
        b.OpenElement(15, "input");
        b.AddAttribute(16, "placeholder", "C:\\Windows\\System32\\eTPKCS11.dll");
        b.AddAttribute(17, "value", BindConverter.FormatValue(_lib));
        // Bound on change, so _lib updates when the field loses focus or Enter is pressed, not on
        // each keystroke.
        b.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _lib = value!, _lib));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(19, Scope);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "row");
        b.AddAttribute(22, Scope);
        b.OpenElement(23, "button");
        b.AddAttribute(24, "class", "btn");
        b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadPkcs11));
        b.AddAttribute(26, "disabled", _busy);
        b.AddAttribute(27, Scope);
        b.AddContent(28, "Buscar certificados");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "stack");
        b.AddAttribute(31, "role", "radiogroup");
        b.AddAttribute(32, "aria-label", "Certificados del token");
        b.AddAttribute(33, Scope);
        // Every token certificate is pickable here, usable or not. The click ignores the
        // CertificateInfo and stores the raw entry, whose SlotId and KeyId OpenPkcs11 needs.
        foreach (var (cert, raw) in _p11)
        {
            b.OpenComponent<CertificateRow>(34);
            b.AddComponentParameter(35, "Cert", cert);
            b.AddComponentParameter(36, "Selected", _p11Pick == raw);
            b.AddComponentParameter(37, "Disabled", _busy);
            b.AddComponentParameter(38, "ShowProvider", true);
            b.AddComponentParameter(39, "OnPick", EventCallback.Factory.Create<CertificateInfo>(this, (CertificateInfo _) => _p11Pick = raw));
            // Ids have the form p11-slot-index, so two certificates in the same slot still get
            // distinct keys.
            b.SetKey(cert.Id);
            b.CloseComponent();
        }
        b.CloseElement();

        if (_p11Pick is not null)
        {
            b.OpenElement(40, "label");
            b.AddAttribute(41, "class", "field");
            b.AddAttribute(42, Scope);
            b.AddContent(43, "PIN");
            b.OpenElement(44, "input");
            b.AddAttribute(45, "type", "password");
            b.AddAttribute(46, "inputmode", "numeric");
            b.AddAttribute(47, "class", "big-field");
            b.AddAttribute(48, "autocomplete", "off");
            b.AddAttribute(49, "value", BindConverter.FormatValue(_secret));
            b.AddAttribute(50, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _secret = value, _secret));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(51, Scope);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(52, "p");
            b.AddAttribute(53, "class", "muted small");
            b.AddAttribute(54, Scope);
            AddIcon(b, 55, "lock");
            b.AddContent(56, " Varios PIN incorrectos bloquean la tarjeta.");
            b.CloseElement();

            b.OpenElement(57, "button");
            b.AddAttribute(58, "class", "btn primary big glow");
            b.AddAttribute(59, "disabled", string.IsNullOrEmpty(_secret) || _busy);
            b.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPkcs11));
            b.AddAttribute(61, Scope);
            AddIcon(b, 62, "lock");
            b.AddContent(63, " Abrir firma");
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();

        b.CloseRegion();
    }

    /// <summary>
    /// The drop area with InputFile always shows. The password field and open button appear only
    /// after OnP12 has stored the bytes. The button pulses once a password is typed, and it is
    /// disabled while the password is empty or an open is running.
    /// </summary>
    private void RenderFileSheet(RenderTreeBuilder b)
    {
        if (_error is not null)
            AddAlert(b, 0, "alert bad", "alert", _error);

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "drop mf-drop " + (_p12 is null ? "" : "picked"));
        b.AddAttribute(3, Scope);
        b.OpenComponent<InputFile>(4);
        b.AddComponentParameter(5, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnP12));
        b.AddComponentParameter(6, "accept", ".p12,.pfx");
        b.AddComponentParameter(7, "aria-label", "Elegir certificado");
        b.CloseComponent();
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "drop-ico");
        b.AddAttribute(10, Scope);
        AddIcon(b, 11, _p12 is null ? "upload" : "check", "icon");
        b.CloseElement();
        AddText(b, 12, "strong", _p12Name ?? "Elija su archivo");
        AddText(b, 13, "span", "Se lee en memoria, no se copia", "muted small");
        b.CloseElement();

        if (_p12 is null) return;

        b.OpenElement(14, "label");
        b.AddAttribute(15, "class", "field reveal");
        b.AddAttribute(16, Scope);
        b.AddContent(17, "Clave del archivo");
        b.OpenElement(18, "input");
        b.AddAttribute(19, "type", "password");
        b.AddAttribute(20, "class", "big-field");
        b.AddAttribute(21, "autocomplete", "off");
        // Enter in the password field opens the file under the same file and non-empty password
        // conditions as the button.
        b.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, EnterOpensP12));
        b.AddAttribute(23, "value", BindConverter.FormatValue(_secret));
        b.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _secret = value, _secret));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(25, Scope);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(26, "button");
        b.AddAttribute(27, "class", "btn primary big glow " + (string.IsNullOrEmpty(_secret) ? "" : "pulse"));
        b.AddAttribute(28, "disabled", string.IsNullOrEmpty(_secret) || _busy);
        b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenP12));
        b.AddAttribute(30, Scope);
        AddIcon(b, 31, "lock");
        b.AddContent(32, " ");
        b.AddContent(33, _busy ? "Abriendo…" : "Abrir firma");
        b.CloseElement();
    }

    /// <summary>
    /// Shown when the reniec card is chosen where no store is available. It only offers the direct
    /// chip page, labelled for NFC on Android.
    /// </summary>
    private void RenderDnieSheet(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "stack");
        b.AddAttribute(2, Scope);
        AddChipLink(b, 3, OperatingSystem.IsAndroid() ? "Acercar al celular (NFC)" : "Directo al chip", "Sin instalar nada");
        b.CloseElement();
    }

    // ----------------------------- piezas -----------------------------

    private void AddSheet(RenderTreeBuilder b, int seq, bool open, string kicker, string title, RenderFragment content)
    {
        // Each sheet lives in its own region at seq, so all three calls can reuse sequence numbers
        // 0–5 inside. Closing from the sheet goes through CloseSheet, which ignores the request
        // while busy.
        b.OpenRegion(seq);
        b.OpenComponent<ImmersiveSheet>(0);
        b.AddComponentParameter(1, "Open", open);
        b.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, CloseSheet));
        b.AddComponentParameter(3, "Kicker", kicker);
        b.AddComponentParameter(4, "Title", title);
        b.AddComponentParameter(5, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    private static void AddStageHead(RenderTreeBuilder b, int seq, string title, string subtitle)
    {
        // Header with the fixed eyebrow plus the given title and subtitle. The method is static
        // because it reads only the Scope constant.
        b.OpenRegion(seq);
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "stage-head");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "eyebrow");
        b.AddAttribute(5, Scope);
        AddIcon(b, 6, "key");
        b.AddContent(7, " Mi firma");
        b.CloseElement();
        AddText(b, 8, "h1", title);
        AddText(b, 9, "p", subtitle, "stage-sub");
        b.CloseElement();
        b.CloseRegion();
    }

    private static void AddAlert(RenderTreeBuilder b, int seq, string css, string icon, string? text, string? style = null)
    {
        // Renders an icon followed by the text. Style is emitted only when given, and null text
        // renders as nothing.
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", css);
        if (style is not null) b.AddAttribute(2, "style", style);
        b.AddAttribute(3, Scope);
        AddIcon(b, 4, icon);
        b.AddContent(5, " ");
        b.OpenElement(6, "div");
        b.AddAttribute(7, Scope);
        b.AddContent(8, text);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void AddChipLink(RenderTreeBuilder b, int seq, string title, string hint)
    {
        // Links to the dnie page. When there is a return page, "/" is put back in front of _back
        // before escaping, mirroring the slash that OnInitializedAsync trimmed. For example, _back
        // "recetas" gives "dnie?volver=%2Frecetas".
        b.OpenRegion(seq);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", "key-option");
        b.AddAttribute(2, "href", _back is null ? "dnie" : "dnie?volver=" + Uri.EscapeDataString("/" + _back));
        b.AddAttribute(3, "style", "text-decoration:none");
        b.AddAttribute(4, Scope);
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "chip-ico grad");
        b.AddAttribute(7, Scope);
        AddIcon(b, 8, "nfc");
        b.CloseElement();
        b.OpenElement(9, "span");
        b.AddAttribute(10, "class", "grow");
        b.AddAttribute(11, Scope);
        AddText(b, 12, "b", title);
        b.OpenElement(13, "br");
        b.AddAttribute(14, Scope);
        b.CloseElement();
        AddText(b, 15, "span", hint, "muted small");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private static void AddChipIcon(RenderTreeBuilder b, int seq, string icon)
    {
        // Icon wrapped in the chip-ico span used by the drawer summaries.
        b.OpenRegion(seq);
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "chip-ico");
        b.AddAttribute(2, Scope);
        AddIcon(b, 3, icon);
        b.CloseElement();
        b.CloseRegion();
    }

    private static void AddText(RenderTreeBuilder b, int seq, string element, string? text, string? css = null)
    {
        // Any element with text, an optional class and the Scope attribute; null text renders
        // empty.
        b.OpenRegion(seq);
        b.OpenElement(0, element);
        if (css is not null) b.AddAttribute(1, "class", css);
        b.AddAttribute(2, Scope);
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseRegion();
    }

    private static void AddIcon(RenderTreeBuilder b, int seq, string name, string? css = null)
    {
        // The Class parameter is passed to Icon only when css is given.
        b.OpenRegion(seq);
        b.OpenComponent<Icon>(0);
        b.AddComponentParameter(1, "Name", name);
        if (css is not null) b.AddComponentParameter(2, "Class", css);
        b.CloseComponent();
        b.CloseRegion();
    }

    // ----------------------------- arranque -----------------------------

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached first so that changes during the initial load still re-render;
        // Dispose removes them.
        Session.Changed += Refresh;
        Registry.Changed += RegistryChanged;
        _regPending = Registry.PendingCount;
        // Takes the text after the first "volver=" up to the next "&", unescapes it and trims
        // leading slashes. For example, "?volver=%2Frecetas&x=1" yields "recetas", which
        // LocalReturn then checks.
        var query = new Uri(Nav.Uri).Query;
        _back = query.Contains("volver=")
            ? LocalReturn(Uri.UnescapeDataString(query.Split("volver=")[1].Split('&')[0]).TrimStart('/'))
            : null;
        // Solo en la compilación de desarrollo; en una compilación normal esto es false.
        _demo = Host.IsDevPreview && query.Contains("certificados=demo", StringComparison.OrdinalIgnoreCase);
        // Seeds the library path field from the profile before the drawer is first rendered.
        _lib = Profiles.Current.Pkcs11Library;
        // Lists the store straight away; on a host without a store, LoadStore returns immediately.
        await LoadStore();
    }

    /// <summary>La página de vuelta, siempre dentro de la propia app; si no, ninguna.</summary>
    private string? LocalReturn(string value)
    {
        // Resolves value against the app base. A relative value stays under the base, while an
        // absolute URI elsewhere fails the StartsWith check and gives null. With base B, "recetas"
        // resolves to B plus "recetas" and returns "recetas".
        if (!Uri.TryCreate(new Uri(Nav.BaseUri), value, out var target)
            || !target.AbsoluteUri.StartsWith(Nav.BaseUri, StringComparison.OrdinalIgnoreCase))
            return null;
        return Nav.ToBaseRelativePath(target.AbsoluteUri);
    }

    // ----------------------------- tarjetas -----------------------------

    private static readonly (int Minutes, string Label)[] Durations =
    [
        (5, "5 min"),
        (15, "15 min"),
        (30, "30 min"),
        (60, "1 hora"),
        (60 * 4, "4 horas"),
    ];

    /// <summary>Cuánto dura la sesión de firma, en minutos exactos.</summary>
    private TimeSpan Duration => TimeSpan.FromMinutes(Profiles.Current.SessionMinutes);

    /// <summary>
    /// FirstOrDefault on the tuple array yields (0, null) when nothing matches, so a null Label
    /// falls back to "{minutes} min". For example, 60 gives "1 hora" and 45 gives "45 min".
    /// </summary>
    private string ShortSession => Durations.FirstOrDefault(d => d.Minutes == Profiles.Current.SessionMinutes).Label
                                   ?? $"{Profiles.Current.SessionMinutes} min";

    /// <summary>
    /// Only 60 and 240 have special wording; any other value, for example 30, gives "durante 30
    /// minutos".
    /// </summary>
    private string SessionLabel => Profiles.Current.SessionMinutes switch
    {
        60 => "durante 1 hora",
        240 => "todo su turno (4 horas)",
        var m => $"durante {m} minutos",
    };

    /// <summary>
    /// Clears the error, secret and unusable toggle, then picks the sheet. The file card opens the
    /// file sheet, "reniec" with no store opens the chip sheet, and any other card opens the
    /// provider sheet for its Id.
    /// </summary>
    private void OpenCard(Card card)
    {
        _error = null;
        _secret = null;
        _showUnusable = false;

        if (card.Id == FileCard)
        {
            _sheet = Sheet.File;
            return;
        }

        if (card.Id == "reniec" && !StoreAvailable)
        {
            _sheet = Sheet.Dnie;
            return;
        }

        // Both Id and name are remembered, so the sheet can title itself even when no group
        // matches.
        _providerId = card.Id;
        _providerName = card.Name;
        // Sin uno marcado, la hoja abre con el que se usó la vez pasada.
        _pick = CertificateProviders.Preselect(Group?.Certificates ?? [], DateTime.Now,
            Profiles.Current.LastWindowsThumbprint);
        _sheet = Sheet.Provider;
    }

    /// <summary>Queda marcado; las acciones viven en la hoja, no en cada fila.</summary>
    private void Pick(CertificateInfo c) => _pick = c;

    /// <summary>
    /// Ignored while _busy, so the sheet cannot close during a running open. It clears the secret,
    /// file bytes and pick. _error is kept, so a failure from a sheet still shows on the chooser
    /// afterwards, and the token listing and its pick are also kept.
    /// </summary>
    private void CloseSheet()
    {
        if (_busy) return;
        _sheet = Sheet.None;
        _secret = null;
        _p12 = null;
        _p12Name = null;
        _pick = null;
    }

    // ----------------------------- almacén -----------------------------

    private async Task LoadStore()
    {
        // Returns at once off Windows or while a scan is running. After grouping, on the provider
        // sheet, the pick is chosen again when nothing is marked or when the marked certificate is
        // no longer usable, passing the profile's last thumbprint. By operator precedence the
        // first && pair forms one alternative.
        if (!StoreAvailable || _loading) return;
        _loading = true;
        _error = null;
        try
        {
            // The time and demo flag are captured before Task.Run, so listing and grouping on the
            // worker use fixed values.
            var now = DateTime.Now;
            var demo = _demo;
            _groups = await Task.Run(() =>
            {
                // Shared with LoadPkcs11 and built only once per page.
                _directory ??= new ProviderDirectory(Trust.List);
                var certs = demo ? DemoCertificates(now) : SigningSession.ListWindowsStore(_directory);
                return CertificateProviders.Group(certs, now);
            });

            // Si el marcado ya no está entre los que sirven, se vuelve a elegir.
            if (_sheet == Sheet.Provider && _pick is null || (_sheet == Sheet.Provider &&
                                                              !SheetUsable.Any(c => c.Id == _pick!.Id)))
                _pick = CertificateProviders.Preselect(Group?.Certificates ?? [], now,
                    Profiles.Current.LastWindowsThumbprint);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                    or IOException or InvalidOperationException)
        {
            // Only cryptographic, I/O and invalid-operation failures become this message; other
            // exceptions propagate. Either way, _loading is reset in finally.
            _error = "No se pudieron leer los certificados de Windows. Toque «Volver a buscar».";
        }
        finally { _loading = false; }
    }

    private async Task OpenPicked()
    {
        // Demo certificates are refused before Run. Otherwise the session opens from the store by
        // Id, and the Id is saved as LastWindowsThumbprint only after that open returns, since a
        // throw skips the save.
        if (_pick is not { } c) return;
        if (c.Id.StartsWith(DemoPrefix, StringComparison.Ordinal))
        {
            _error = "Es un certificado de demostración: no se puede abrir.";
            return;
        }
        await Run(() =>
        {
            Session.OpenWindowsStore(c.Id, Duration);
            var p = Profiles.Current;
            p.LastWindowsThumbprint = c.Id;
            Profiles.Save(p);
        });
    }

    /// <summary>
    /// Certificados de MENTIRA, solo para los pantallazos (... ?certificados=demo).
    ///
    /// Su «huella» empieza por <c>demo-</c>: no se abren.
    /// </summary>
    private static IReadOnlyList<CertificateInfo> DemoCertificates(DateTime now)
    {
        // Local factory that prefixes Ids with DemoPrefix and forces CertUse.Other when canSign is
        // false. Each certificate is valid from a year ago until months from now, so a negative
        // months value such as -2 is already expired.
        CertificateInfo Cert(string id, string holder, CertUse use, string? issuerAddress,
            string? tsl, int months, bool canSign = true) =>
            new(DemoPrefix + id, holder, canSign ? use : CertUse.Other, canSign,
                now.AddYears(-1), now.AddMonths(months),
                CertificateProviders.Identify(issuerAddress, tsl), tsl, issuerAddress,
                $"CN={holder}, C=PE", $"0D3E0{id.ToUpperInvariant()}",
                $"DEMO{id.ToUpperInvariant().PadLeft(36, '0')}");

        // Eight entries across several issuers, mixing usable, not-for-signing and expired cases
        // plus one with a null tsl, so the card labels and sheet states can all be seen.
        return
        [
            // RENIEC
            Cert("1", "Lucía Andrea Paredes Soto", CertUse.Signature,
                "CN=ECEP-RENIEC CA Class 1, O=Registro Nacional de Identificación y Estado Civil, C=PE",
                "REGISTRO NACIONAL DE IDENTIFICACION Y ESTADO CIVIL", 30),
            Cert("2", "Lucía Andrea Paredes Soto", CertUse.Signature,
                "CN=ECEP-RENIEC CA Class 1, O=Registro Nacional de Identificación y Estado Civil, C=PE",
                "REGISTRO NACIONAL DE IDENTIFICACION Y ESTADO CIVIL", 30, canSign: false),
            // FirmaPerú — dos RUC
            Cert("3", "Lucía Andrea Paredes Soto", CertUse.Signature,
                "CN=FirmEasy SubCA, OU=RUC-20605042512, O=GIRASOL PE SOCIEDAD COMERCIAL DE RESPONSABILIDAD LIMITADA, C=PE",
                "GIRASOL PE S.C.R.L", 11),
            Cert("4", "Lucía Andrea Paredes Soto", CertUse.Signature,
                "CN=FirmEasy SubCA, OU=RUC-20605042512, O=GIRASOL PE SOCIEDAD COMERCIAL DE RESPONSABILIDAD LIMITADA, C=PE",
                "GIRASOL PE S.C.R.L", -2),
            // llama.pe
            Cert("5", "Jorge Vargas Peña", CertUse.Professional,
                "CN=Llama.pe SHA256 Standard CA, O=LLAMA.PE, C=PE", "LLAMA.PE S.A.", 8),
            Cert("6", "Clínica Ficticia S.A.C.", CertUse.Organization,
                "CN=Llama.pe SHA256 Standard CA, O=LLAMA.PE, C=PE", "LLAMA.PE S.A.", 20),
            // Cámara
            Cert("7", "Inés Castillo Mora", CertUse.Signature,
                "CN=AC CAMERFIRMA PERÚ CERTIFICADOS - 2016, O=CAMERFIRMA PERÚ S.A.C., C=PE",
                "CAMERFIRMA PERU S.A.C.", 5),
            // Sin identificar
            Cert("8", "localhost", CertUse.Signature, "CN=localhost", null, 10, canSign: false),
        ];
    }

    // ----------------------------- abrir -----------------------------

    private async Task OnP12(InputFileChangeEventArgs e)
    {
        // Reads the chosen file into memory with a cap of 1024 * 1024 bytes; reading past that
        // throws. _p12 is set only after the copy completes, and that is what reveals the password
        // field.
        _error = null;
        using var ms = new MemoryStream();
        await e.File.OpenReadStream(1024 * 1024).CopyToAsync(ms);
        _p12 = ms.ToArray();
        _p12Name = e.File.Name;
    }

    /// <summary>Enter abre la firma, como el «Siguiente» de un instalador.</summary>
    private async Task EnterOpensP12(KeyboardEventArgs e)
    {
        // Any key other than Enter is ignored.
        if (e.Key == "Enter" && _p12 is not null && !string.IsNullOrEmpty(_secret))
            await OpenP12();
    }

    private async Task OpenP12()
    {
        // _p12 is non-null here because the button and the Enter handler exist only after a file
        // is loaded. The file name is passed along with the bytes and password.
        await Run(() =>
        {
            Session.OpenPkcs12(_p12!, _secret, _p12Name, Duration);
        });
    }

    // ----------------------------- PKCS#11 -----------------------------

    /// <summary>Lista los certificados del token; si solo uno sirve, queda marcado.</summary>
    private async Task LoadPkcs11()
    {
        // Runs through Run with keepPage, so on success the sheet stays open for the PIN and no
        // navigation happens. A blank or missing path throws SigningException, whose message Run
        // shows as it is.
        await Run(() =>
        {
            if (string.IsNullOrWhiteSpace(_lib) || !File.Exists(_lib))
                throw new SigningException("No se encontró esa biblioteca. Revise la ruta que indica el manual de su token.");
            _directory ??= new ProviderDirectory(Trust.List);
            // Each raw entry is paired with a description whose Id is p11-slot-index; for example,
            // the third certificate in slot 0 gets "p11-0-2".
            _p11 = Pkcs11SigningKey.ListCertificates(_lib)
                .Select((c, i) => (CertificateProviders.Describe(c.Certificate, _directory, $"p11-{c.SlotId}-{i}"), c))
                .ToList();
            // Exactly one usable certificate is marked automatically; with zero or several, the
            // user chooses.
            var usable = _p11.Where(x => x.Item1.IsUsable(DateTime.Now)).ToList();
            _p11Pick = usable.Count == 1 ? usable[0].Raw : null;
            // The path is saved before the empty check, so a library that loads but finds no
            // certificates is still remembered.
            var p = Profiles.Current;
            p.Pkcs11Library = _lib;
            Profiles.Save(p);
            // Thrown after _p11 has been set to the empty list, so the drawer shows no rows along
            // with this message.
            if (_p11.Count == 0)
                throw new SigningException("El token no tiene certificados o no está conectado.");
        }, keepPage: true);
    }

    private async Task OpenPkcs11()
    {
        await Run(() =>
        {
            // _p11Pick is non-null because the PIN field and button render only after a token
            // entry is picked.
            Session.OpenPkcs11(_lib, _p11Pick!.SlotId, _p11Pick.KeyId, _secret, Duration);
        });
    }

    // ----------------------------- comunes -----------------------------

    private async Task Run(Action action, bool keepPage = false)
    {
        // Shared executor for every open and for the token listing. StateHasChanged before the
        // await shows the busy state while the action runs on the thread pool. On success the
        // secret is cleared and, unless keepPage is set, the sheet closes and the app navigates to
        // _back if there is one.
        _busy = true;
        _error = null;
        StateHasChanged();
        try
        {
            await Task.Run(action);
            // Cleared only on success; after a failure the secret stays in the field for another
            // try.
            _secret = null;
            if (keepPage)
                return;
            // _busy must be false before CloseSheet, which does nothing while busy.
            _busy = false;
            CloseSheet();
            if (_back is not null) Nav.NavigateTo(_back == "" ? "" : _back);
        }
        catch (SigningException ex) { _error = ex.Message; }
        catch (Exception ex) { _error = "No se pudo abrir la firma: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// El registro de verificación, desde la misma pantalla donde se firma.
    /// Conectar es OPCIONAL: lo pendiente se reintenta aparte.
    /// </summary>
    private async Task RegistryAuth(bool signUp)
    {
        // Sends the typed credentials, with null turned into empty strings, to sign up or sign in;
        // the result's Ok and Message drive the alert. The password is cleared only on success.
        // Exceptions are not caught here; finally only resets _regBusy.
        _regBusy = true;
        _regMessage = null;
        try
        {
            var result = signUp
                ? await Registry.SignUpAsync(_regEmail ?? "", _regPassword ?? "")
                : await Registry.SignInAsync(_regEmail ?? "", _regPassword ?? "");
            _regOk = result.Ok;
            _regMessage = result.Message;
            if (result.Ok)
            {
                _regPassword = null;
            }
        }
        finally { _regBusy = false; }
    }

    /// <summary>
    /// Flushes the upload queue; an empty remainder means everything was registered. An IOException
    /// from the local queue gets its own message, and the pending count is refreshed in finally
    /// whatever the outcome.
    /// </summary>
    private async Task RetryRegistry()
    {
        _regBusy = true;
        _regMessage = null;
        try
        {
            var left = await Registry.FlushOutboxAsync();
            _regOk = left.Count == 0;
            _regMessage = _regOk
                ? "Todo registrado."
                : "Aún sin conexión con el registro. Se reintentará luego.";
        }
        catch (IOException)
        {
            _regOk = false;
            _regMessage = "No se pudo leer la cola local. Intente de nuevo.";
        }
        finally
        {
            _regBusy = false;
            _regPending = Registry.PendingCount;
        }
    }

    /// <summary>
    /// _regMessage is not cleared first, so the previous message stays until the sign-out
    /// completes.
    /// </summary>
    private async Task SignOutRegistry()
    {
        _regBusy = true;
        try
        {
            await Registry.SignOutAsync();
            _regOk = true;
            _regMessage = "Sesión del registro cerrada.";
        }
        finally { _regBusy = false; }
    }

    private void SetDuration(int minutes)
    {
        // Duration, ShortSession and SessionLabel all read the profile, so the new value shows on
        // the next render and applies at the next open.
        var p = Profiles.Current;
        p.SessionMinutes = minutes;
        Profiles.Save(p);
    }

    /// <summary>
    /// Session.Changed handler, marshalled through InvokeAsync in the same way as RegistryChanged.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose()
    {
        // Detaches both handlers attached in OnInitializedAsync so the services stop calling into
        // this page.
        Session.Changed -= Refresh;
        Registry.Changed -= RegistryChanged;
    }
}
