/*
 * A Blazor page that checks a signed PDF, reachable at /verificar or at /v/{Id} from a printed QR.
 * When the route carries a code, OnParametersSetAsync asks the VerificationRegistry about it once
 * per distinct code, and BuildRegistry shows the recorded status. Dropping or picking a PDF runs
 * OnFile, which reads up to 50 MB, compares the bytes with the registry record if one is loaded,
 * and runs PdfVerifier against the trust list; BuildReport then draws one card per signature. On
 * the bare route, a code field lets the user type a code, which ParseCode cleans before navigating
 * to its /v/ page. The markup is built by hand, and every element carries the Scope attribute so
 * the page's isolated styles apply.
 */
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Verification;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// La verificación. Las dos maneras de llegar (la web del servicio muestra el QR y
/// esta misma la revisa) y el resultado honesto.
/// </summary>
[Route("/verificar")]
[Route("/v/{Id}")]
public class Verificar : ComponentBase
{
    /// <summary>Atributo de los estilos aislados de la página.</summary>
    private const string Scope = "b-pf6s8ngihe";

    /// <summary><c>/v/{código}</c>: vienen escaneando el QR de una impresión.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>
    /// Nav is used only by GoCode to jump to the code's page, Registry only for the code lookup,
    /// and Trust supplies both the list given to PdfVerifier and the footer's count and staleness.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private VerificationRegistry Registry { get; set; } = default!;
    [Inject] private TrustService Trust { get; set; } = default!;

    /// <summary>
    /// The PDF verification result, set by OnFile and cleared when a new file arrives or the route
    /// code changes. _name is the file name shown while busy, and _error is a file-reading failure,
    /// kept separate from _codeError, which belongs to the code field.
    /// </summary>
    private VerificationReport? _report;
    private string? _name;
    private string? _error;
    private string? _codeError;
    /// <summary>
    /// Kept in step with the code input by the oninput binder in BuildCode; it is read by GoCode
    /// and by the button's disabled check.
    /// </summary>
    private string _code = "";
    /// <summary>
    /// _busy runs from file selection until both verification and the minimum animation are over;
    /// _over is true only while something is dragged over the drop zone and drives its highlight
    /// class.
    /// </summary>
    private bool _busy, _over;
    /// <summary>
    /// Result of the registry query for Id; _lookingUp is true while that query is awaited and
    /// makes BuildRegistry show only the loading line.
    /// </summary>
    private RegistryLookup? _lookup;
    private bool _lookingUp;
    /// <summary>Sobre /v/{id}: ¿el PDF subido es EL documento registrado? (null = no se ha subido aún).</summary>
    private bool? _hashMatch;

    /// <summary>Último código consultado, para no repetir la consulta al re-renderizar.</summary>
    private string? _lookedUpId;

    /// <summary>
    /// The checks run in order, so busy wins over an existing report, and a report wins over
    /// whether a route code exists.
    /// </summary>
    private string DropTitle =>
        _busy ? "Verificando…"
        : _report is not null ? "Verificar otro PDF"
        : Id is null ? "Suelte el PDF o escanee el QR"
        : "Suelte aquí el PDF que recibió";

    /// <summary>
    /// Sequence numbers here are fixed literals, and each sub-builder is wrapped in OpenRegion so
    /// that its own numbering can restart at 0 without colliding with these. The stage class
    /// becomes is-scanning while busy, has-result once a report exists, and is otherwise empty.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tab title is set through the PageTitle component, passing the text as its
        // ChildContent fragment.
        RenderFragment title = t => t.AddContent(0, "Verificar · RaldaRix");
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", title);
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vf-stage " + (_busy ? "is-scanning" : _report is not null ? "has-result" : ""));
        // A valueless attribute named after Scope, which is what the isolated styles match on;
        // every element below repeats it.
        builder.AddAttribute(4, Scope);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "vf-top");
        builder.AddAttribute(7, Scope);
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "eyebrow");
        builder.AddAttribute(10, Scope);
        AddIcon(builder, 11, "shield");
        builder.AddContent(12, " Verificar");
        builder.CloseElement();
        if (Id is not null)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "vf-id mono");
            builder.AddAttribute(15, Scope);
            builder.AddContent(16, "N.° ");
            builder.AddContent(17, Id.ToUpperInvariant());
            builder.CloseElement();
        }
        builder.CloseElement();

        // The registry verdict appears only on the /v/{Id} route, and above any PDF report.
        if (Id is not null)
        {
            builder.OpenRegion(18);
            BuildRegistry(builder);
            builder.CloseRegion();
        }

        // The report is hidden while a new file is being verified, so a stale result never sits
        // next to the scanning animation.
        if (_report is { } report && !_busy)
        {
            builder.OpenRegion(19);
            BuildReport(builder, report);
            builder.CloseRegion();
        }

        builder.OpenRegion(20);
        BuildDrop(builder);
        builder.CloseRegion();

        if (_error is not null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "alert bad fade-in");
            builder.AddAttribute(23, Scope);
            AddIcon(builder, 24, "alert");
            builder.AddContent(25, " ");
            AddText(builder, 26, "div", null, _error);
            builder.CloseElement();
        }

        // The manual code field is offered only on the bare route, and only while no result is
        // shown and nothing is being verified.
        if (Id is null && _report is null && !_busy)
        {
            builder.OpenRegion(27);
            BuildCode(builder);
            builder.CloseRegion();
        }

        builder.OpenRegion(28);
        BuildFoot(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>Lo que dice el registro del código de la dirección.</summary>
    private void BuildRegistry(RenderTreeBuilder builder)
    {
        // While the lookup is pending, only a loading line is drawn and the other branches are
        // skipped.
        if (_lookingUp)
        {
            builder.AddMarkupContent(0, $"<div class=\"vf-reg-loading fade-in\" {Scope}><span class=\"vf-dot\" {Scope}></span> Consultando el registro…</div>");
            return;
        }

        // Three outcomes are drawn: a found record, a not-found answer, or a lookup error. When
        // _lookup is null and no query is running, nothing is rendered.
        if (_lookup?.Record is { } record)
        {
            var (tone, icon, title) = StatusLook(record.Status);
            /// <summary>
            /// The CMP suffix is added only when that field has content; for example, a SignerCmp
            /// of 12345 gives "Name · CMP 12345", while a blank one gives just the name.
            /// </summary>
            var signer = record.SignerName + (string.IsNullOrWhiteSpace(record.SignerCmp) ? "" : " · CMP " + record.SignerCmp);

            builder.OpenElement(1, "section");
            builder.AddAttribute(2, "class", "vf-verdict vf-" + tone);
            builder.AddAttribute(3, Scope);
            /// <summary>
            /// Keying on the record id makes Blazor replace the section, rather than patch it, when
            /// a different record is shown.
            /// </summary>
            builder.SetKey(record.Id);
            AddBadge(builder, 4, icon);
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "vf-verdict-text");
            builder.AddAttribute(7, Scope);
            AddText(builder, 8, "span", "vf-kicker", record.KindLabel);
            AddText(builder, 9, "h2", null, title);
            AddText(builder, 10, "p", null, signer);
            /// <summary>
            /// The match badge appears only after a PDF was uploaded and compared; while _hashMatch
            /// is null the header shows no badge, and the detail row below asks for the file
            /// instead.
            /// </summary>
            if (_hashMatch == true)
                AddMatch(builder, 11, "ok", "check", " El archivo coincide");
            else if (_hashMatch == false)
                AddMatch(builder, 12, "bad", "x", " El archivo NO coincide");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "details");
            builder.AddAttribute(14, "class", "vf-details");
            builder.AddAttribute(15, Scope);
            builder.AddMarkupContent(16, $"<summary {Scope}>Ver detalles del registro</summary>");
            builder.OpenElement(17, "dl");
            builder.AddAttribute(18, "class", "kv");
            builder.AddAttribute(19, Scope);
            AddRow(builder, 20, "Emitido", Lima(record.IssuedAt));
            /// <summary>
            /// The status-change date appears only when a date exists and the status is something
            /// other than vigente.
            /// </summary>
            if (record.StatusAt is { } changed && record.Status != "vigente")
                AddRow(builder, 21, "Cambio de estado", Lima(changed));
            AddRow(builder, 22, "Firmante", signer);
            if (!string.IsNullOrWhiteSpace(record.Establishment))
                AddRow(builder, 23, "Establecimiento", record.Establishment);
            AddRow(builder, 24, "Archivo", _hashMatch switch
            {
                true => "Coincide con el registrado",
                false => "No coincide: fue modificado o es otro",
                null => "Suba el PDF para compararlo",
            });
            builder.CloseElement();
            builder.AddMarkupContent(25, $"<p class=\"muted small\" {Scope}>El registro guarda solo el código, la huella del PDF y los datos del firmante; nunca datos del paciente.</p>");
            builder.CloseElement();
        }
        else if (_lookup is { NotFound: true })
        {
            builder.OpenElement(26, "section");
            builder.AddAttribute(27, "class", "vf-verdict vf-neutral");
            builder.AddAttribute(28, Scope);
            AddBadge(builder, 29, "alert");
            builder.AddMarkupContent(30, $"<div class=\"vf-verdict-text\" {Scope}><span class=\"vf-kicker\" {Scope}>Registro</span><h2 {Scope}>No figura en el registro</h2><p {Scope}>Suba el PDF para revisar su firma.</p></div>");
            builder.CloseElement();
        }
        else if (_lookup?.Error is { } error)
        {
            builder.OpenElement(31, "section");
            builder.AddAttribute(32, "class", "vf-verdict vf-neutral");
            builder.AddAttribute(33, Scope);
            AddBadge(builder, 34, "alert");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "vf-verdict-text");
            builder.AddAttribute(37, Scope);
            builder.AddMarkupContent(38, $"<span class=\"vf-kicker\" {Scope}>Registro</span><h2 {Scope}>Registro no disponible</h2>");
            AddText(builder, 39, "p", null, error);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>Una tarjeta por firma encontrada en el PDF.</summary>
    private static void BuildReport(RenderTreeBuilder builder, VerificationReport report)
    {
        // A PDF without signatures gets a neutral card explaining that an image of a signature is
        // not a digital signature.
        if (!report.HasSignatures)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "vf-verdict vf-neutral big");
            builder.AddAttribute(2, Scope);
            AddBadge(builder, 3, "alert");
            builder.AddMarkupContent(4, $"<div class=\"vf-verdict-text\" {Scope}><h2 {Scope}>Sin firma digital</h2><p {Scope}>Una imagen de firma o un sello escaneado no es una firma digital.</p></div>");
            builder.CloseElement();
        }

        // Each card reuses the same sequence numbers on every pass, which Blazor accepts for loop
        // bodies. The animation delay staggers the cards: index 0 gets 0 ms, index 1 gets 120 ms,
        // index 2 gets 240 ms.
        for (var i = 0; i < report.Signatures.Count; i++)
        {
            var sig = report.Signatures[i];
            var (tone, icon, title) = TrustLook(sig.Trust);

            builder.OpenElement(10, "section");
            builder.AddAttribute(11, "class", "vf-verdict vf-" + tone + " big");
            builder.AddAttribute(12, "style", $"animation-delay:{i * 120}ms");
            builder.AddAttribute(13, Scope);
            AddBadge(builder, 14, icon);
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "vf-verdict-text");
            builder.AddAttribute(17, Scope);
            AddText(builder, 18, "h2", null, title);
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, Scope);
            AddText(builder, 21, "b", null, sig.SignerName);
            builder.CloseElement();
            AddText(builder, 22, "p", "vf-when", sig.SigningTime.ToString("dd/MM/yyyy HH:mm"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "details");
            builder.AddAttribute(24, "class", "vf-details");
            builder.AddAttribute(25, Scope);
            builder.AddMarkupContent(26, $"<summary {Scope}>Ver detalles técnicos</summary>");
            builder.OpenElement(27, "dl");
            builder.AddAttribute(28, "class", "kv");
            builder.AddAttribute(29, Scope);
            AddRow(builder, 30, "Fecha de firma", sig.SigningTime.ToString("dd/MM/yyyy HH:mm:ss"));
            // With a timestamp, its time is shown as coming from a third party; without one, the
            // row says the date is only what the signer declared.
            AddRow(builder, 31, "Sello de tiempo", sig.TimestampTime is { } stamped
                ? stamped.ToString("dd/MM/yyyy HH:mm:ss") + " (tercero de confianza)"
                : "No tiene (fecha declarada por el firmante)");
            // The accredited provider name is preferred, and the raw issuer subject is used only
            // when no provider is known.
            AddRow(builder, 32, "Entidad emisora", sig.TrustedProvider ?? sig.IssuerSubject);
            AddRow(builder, 33, "Integridad", sig.IntegrityOk ? "El contenido firmado no fue alterado" : "ALTERADO o dañado");
            AddRow(builder, 34, "Cobertura", sig.CoversWholeDocument ? "Cubre todo el documento" : "Hay agregados posteriores (otra firma o anotación)");
            if (!string.IsNullOrWhiteSpace(sig.Reason))
                AddRow(builder, 35, "Motivo", sig.Reason);
            // Shows SubFilter followed by "· Creator" when a creator is known; otherwise it is
            // SubFilter plus a trailing space.
            AddRow(builder, 36, "Formato", sig.SubFilter + " " + (sig.Creator is null ? "" : "· " + sig.Creator));
            builder.CloseElement();

            // The problem list is drawn only when the verifier reported at least one.
            if (sig.Problems.Count > 0)
            {
                builder.OpenElement(37, "ul");
                builder.AddAttribute(38, "class", "vf-problems small");
                builder.AddAttribute(39, Scope);
                foreach (var problem in sig.Problems)
                    AddText(builder, 40, "li", null, problem);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>La zona donde se suelta o se elige el PDF.</summary>
    private void BuildDrop(RenderTreeBuilder builder)
    {
        // The drag handlers only toggle the highlight; the file itself reaches OnFile through the
        // InputFile OnChange callback.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vf-drop " + (_over ? "over" : ""));
        builder.AddAttribute(2, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => _over = true));
        builder.AddAttribute(3, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => _over = false));
        builder.AddAttribute(4, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => _over = false));
        builder.AddAttribute(5, Scope);

        builder.OpenComponent<InputFile>(6);
        builder.AddComponentParameter(7, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFile));
        builder.AddComponentParameter(8, "accept", "application/pdf,.pdf");
        builder.AddComponentParameter(9, "aria-label", "Elegir PDF a verificar");
        // The picker is disabled while busy, so a second file cannot start during a running
        // verification.
        builder.AddComponentParameter(10, "disabled", _busy);
        builder.CloseComponent();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "vf-shield");
        builder.AddAttribute(13, "aria-hidden", "true");
        builder.AddAttribute(14, Scope);
        builder.AddMarkupContent(15, $"<span class=\"vf-ring\" {Scope}></span><span class=\"vf-ring r2\" {Scope}></span>");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "vf-core");
        builder.AddAttribute(18, Scope);
        AddIcon(builder, 19, "shield");
        builder.CloseElement();
        if (_busy)
            builder.AddMarkupContent(20, $"<span class=\"vf-scanline\" {Scope}></span>");
        builder.CloseElement();

        AddText(builder, 21, "h1", "vf-title", DropTitle);
        // While verifying, the file name is shown; when idle, the "not stored" hint appears only
        // before any report exists.
        if (_busy && _name is not null)
            AddText(builder, 22, "span", "vf-file mono", _name);
        else if (_report is null)
            builder.AddMarkupContent(23, $"<span class=\"vf-sub\" {Scope}>o tóquelo para elegir · no se guarda</span>");
        builder.CloseElement();
    }

    /// <summary>El campo para teclear o pegar el código.</summary>
    private void BuildCode(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vf-code");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "wz-input vf-code-input mono");
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCodeKey));
        builder.AddAttribute(6, "placeholder", "XXXXX-XXXXX");
        // The limit of 120 characters leaves room for a whole pasted address, which ParseCode
        // reduces to the code.
        builder.AddAttribute(7, "maxlength", "120");
        builder.AddAttribute(8, "autocomplete", "off");
        builder.AddAttribute(9, "autocapitalize", "characters");
        builder.AddAttribute(10, "spellcheck", "false");
        builder.AddAttribute(11, "aria-label", "Código del documento");
        // Hand-written two-way binding: value renders _code, the oninput binder writes it back
        // with null turned into an empty string, and SetUpdatesAttributeName tells the renderer
        // that the event updates value.
        builder.AddAttribute(12, "value", BindConverter.FormatValue(_code));
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, value => _code = value ?? "", _code));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(14, Scope);
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn primary glow vf-code-go");
        // The button stays disabled while the field holds only whitespace.
        builder.AddAttribute(17, "disabled", _code.Trim().Length == 0);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoCode));
        builder.AddAttribute(19, "title", "Buscar código");
        builder.AddAttribute(20, Scope);
        AddIcon(builder, 21, "arrow");
        builder.CloseElement();
        builder.CloseElement();

        if (_codeError is not null)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "wz-error vf-code-error");
            builder.AddAttribute(24, Scope);
            AddIcon(builder, 25, "alert");
            builder.AddContent(26, " ");
            builder.AddContent(27, _codeError);
            builder.CloseElement();
        }
    }

    /// <summary>El pie con el estado de la lista de confianza.</summary>
    private void BuildFoot(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "vf-foot small");
        builder.AddAttribute(2, Scope);
        // A staleness warning is put in front of the certificate count when Trust reports its list
        // as stale.
        if (Trust.IsStale)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "vf-stale");
            builder.AddAttribute(5, Scope);
            AddIcon(builder, 6, "alert");
            builder.AddContent(7, " Lista de confianza desactualizada · ");
            builder.CloseElement();
        }
        builder.AddContent(8, Trust.List.Count);
        builder.AddContent(9, " certificados acreditados por INDECOPI");
        // The list's issue date is appended only when the list has one.
        builder.AddContent(10, Trust.List.IssueDate is { } issued ? $" · lista del {issued:dd/MM/yyyy}" : "");
        builder.CloseElement();
    }

    /// <summary>
    /// Each helper opens a region at the caller's sequence number, so its inner numbers, starting
    /// at 0, stay independent of the caller's.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddBadge(RenderTreeBuilder builder, int sequence, string icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "vf-badge");
        builder.AddAttribute(2, Scope);
        AddIcon(builder, 3, icon);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddMatch(RenderTreeBuilder builder, int sequence, string tone, string icon, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "vf-match " + tone);
        builder.AddAttribute(2, Scope);
        AddIcon(builder, 3, icon);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddText(RenderTreeBuilder builder, int sequence, string tag, string? cssClass, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, tag);
        if (cssClass is not null)
            builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The label is written as raw markup inside dt, while the value goes through AddText and is
    /// added as text content of dd.
    /// </summary>
    private static void AddRow(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, $"<dt {Scope}>{label}</dt>");
        AddText(builder, 1, "dd", null, value);
        builder.CloseRegion();
    }

    /// <summary>Tono, icono y titular según el estado del registro.</summary>
    private static (string Tone, string Icon, string Title) StatusLook(string? status) => status switch
    {
        "vigente" => ("ok", "check", "Registrado y vigente"),
        "anulado" => ("bad", "x", "ANULADO por quien lo emitió"),
        "dispensado" => ("info", "alert", "Receta ya dispensada"),
        _ => ("info", "alert", "Estado: " + status),
    };

    /// <summary>Tono, icono y titular según la confianza en la firma.</summary>
    private static (string Tone, string Icon, string Title) TrustLook(TrustLevel trust) => trust switch
    {
        TrustLevel.Trusted => ("ok", "check", "Firma digital válida"),
        TrustLevel.Untrusted => ("info", "alert", "Firma íntegra · emisor no acreditado en el Perú"),
        _ => ("bad", "x", "Firma inválida"),
    };

    /// <summary>
    /// Pueden TECLEAR /v/x en la barra sin escanear nada, y la página se reaprovecha
    /// con el nuevo parámetro: solo se consulta cuando el código cambia.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Re-renders and repeated parameter sets with the same code return here without querying
        // again; the bare route never queries.
        if (Id is null || Id == _lookedUpId) return;

        // The code is recorded before the await, so a parameter set with the same code that
        // arrives during the query does not start a second one.
        _lookedUpId = Id;
        _lookup = null;
        _hashMatch = null;

        // Clears any earlier PDF result and errors, so a report from a previous code is never
        // shown beside the new record.
        _lookingUp = true;
        _report = null;
        _name = null;
        _error = null;
        _codeError = null;
        // The finally clears the loading flag even when VerifyAsync throws; the exception itself
        // is not caught here.
        try
        {
            _lookup = await Registry.VerifyAsync(Id);
        }
        finally
        {
            _lookingUp = false;
        }
    }

    /// <summary>Teclear o pegar el código y saltar a su página (la misma a la que apunta el QR).</summary>
    private void GoCode()
    {
        // A null from ParseCode means the input could not be made into a code, so an error shows
        // and no navigation happens.
        var id = ParseCode(_code);
        if (id is null) { _codeError = "El código tiene la forma XXXXX-XXXXX."; return; }
        _codeError = null;
        // The path is relative, so it resolves against the app's base address and reaches the same
        // /v/{Id} route that the QR points to.
        Nav.NavigateTo($"v/{id}");
    }

    /// <summary>
    /// Del a mano llega de todo: <c>XXXXX-XXXXX</c>, el mismo escrito y partido, el
    /// <c>XXXXX XXXXX</c> con espacio, o una dirección <c>…/v/XXXXX-XXXXX</c>.
    /// </summary>
    public static string? ParseCode(string? input)
    {
        var s = (input ?? "").Trim();
        var at = s.LastIndexOf("/v/", StringComparison.OrdinalIgnoreCase);
        // Adding 3 skips the length of "/v/" itself.
        if (at >= 0) s = s[(at + 3)..];              // nos han pegado la dirección
        // Spaces are removed after trimming, so "abcde 12345" becomes "abcde12345" before the
        // length check below.
        s = s.Split('?', '#')[0].Trim().TrimEnd('/').Replace(" ", "");

        // Quien lo escribe rara vez pone el guion. Las diez letras pegadas se
        // arreglan con un guion; lo que sea distinto pasa tal cual a NormalizeId.
        if (s.Length == 10 && s.All(char.IsLetterOrDigit))
            s = $"{s[..5]}-{s[5..]}";
        // The final format check is left to RegistryEntry.NormalizeId; GoCode treats a null result
        // as an invalid code.
        return RegistryEntry.NormalizeId(s);
    }

    private void OnCodeKey(KeyboardEventArgs e)
    {
        // Both the main and the numeric keypad Enter keys submit the code.
        if (e.Key is "Enter" or "NumpadEnter") GoCode();
    }

    /// <summary>
    /// Registry times are converted to Peru's offset before formatting, so they read the same
    /// whatever the offset stored in the value.
    /// </summary>
    private static string Lima(DateTimeOffset t) =>
        $"{t.ToOffset(Core.Agenda.AgendaTime.PeruOffset):dd/MM/yyyy HH:mm} (hora de Perú)";

    private async Task OnFile(InputFileChangeEventArgs e)
    {
        // Clears the previous result, error and hash comparison, and drops the drag highlight,
        // since a drop also ends up here.
        _report = null;
        _error = null;
        _name = e.File.Name;
        _busy = true;
        _hashMatch = null;
        _over = false;
        // Que la animación de «Verificando…» dure al menos un momento.
        var scan = Task.Delay(900);

        // The 900 ms delay started above runs alongside reading and verifying; awaiting it at the
        // end only holds back runs that finish faster.
        byte[] bytes;
        try
        {
            try
            {
                using var ms = new MemoryStream();
                // The stream is capped at 50 MB; going over that makes the read throw an
                // IOException, which is turned into the size message below.
                await e.File.OpenReadStream(50 * 1024 * 1024).CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            catch (IOException)
            {
                _error = "El archivo supera los 50 MB.";
                // The empty array only satisfies definite assignment; because _error is set, the
                // verification below is skipped.
                bytes = [];
            }

            if (_error is null)
            {
                // The hash comparison runs only when a registry record is loaded, so on the bare
                // route _hashMatch stays null.
                if (_lookup?.Record is { } record)
                    _hashMatch = record.Matches(bytes);

                // A new PdfVerifier is built with the current trust list for each file, and the
                // verification is run through Task.Run.
                _report = await Task.Run(() => new PdfVerifier(Trust.List).Verify(bytes));
            }
        }
        catch (Exception ex)
        {
            // Any other failure while reading or verifying shows its message as the PDF error, and
            // the report stays null.
            _error = $"No se pudo leer el PDF: {ex.Message}";
        }

        // _busy is cleared only after the minimum delay, which is also what ends the scanning
        // state in the render.
        await scan;
        _busy = false;
    }
}
