/*
 * Shows the administrator every directory profile and lets them verify, hide or remove one. Reload
 * fills _list from DirectoryService.ListAllAsync, and BuildRenderTree draws a state banner,
 * totals, an error line and one row per profile. Each row shows its buttons according to the
 * profile's state. A click goes through Do, which sends the action to ModerateAsync and then reads
 * the list again. _busy is shared by every button, so only one request runs at a time. Removal
 * needs two clicks, tracked by _confirmRemove.
 */
using RaldaRix.Core.Admin;
using RaldaRix.Core.Professions;
using RaldaRix.Core.PublicDirectory;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>El directorio de profesionales, del lado de quien lo administra: la lista de perfiles que los
/// profesionales publican desde la app, con su estado, los choques de colegiatura y la moderación
/// (verificar, ocultar, quitar). El público no ve un perfil hasta que se verifica.</summary>
public class DirectoryAdmin : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private FeatureFlags Flags { get; set; } = default!;
    [Inject] private DirectoryService Dir { get; set; } = default!;

    /// <summary>
    /// Null means the list has not arrived yet, or the last read failed; an empty list means nobody
    /// has published.
    /// </summary>
    private IReadOnlyList<DirectoryListing>? _list;
    /// <summary>
    /// Set while a request is running; it disables the buttons and makes Do return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only until the first Reload finishes; after that, a null list shows the load error
    /// instead of «Cargando…».
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the message from the last failed moderation and is cleared at the start of the next
    /// one.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Slug of the one row whose removal is waiting for «Sí, quitar»; a single field, so only one
    /// row can ask at a time.
    /// </summary>
    private string? _confirmRemove;

    protected override async Task OnInitializedAsync() => await Reload();

    private async Task Reload()
    {
        // Reload does not check _busy itself; the «Actualizar» button is disabled while _busy is
        // set, which keeps two reads from overlapping.
        _busy = true;
        // Unlike Do, a null result here replaces the current list, so the screen falls to the load
        // error text.
        _list = await Dir.ListAllAsync();
        _loading = false;
        _busy = false;
    }

    private async Task Do(DirectoryListing row, DirectoryAction action)
    {
        // Stops a second click from sending another action while the first one is still running.
        if (_busy) return;
        _busy = true;
        _error = null;
        // Any pending removal confirmation is dropped, whichever action was clicked.
        _confirmRemove = null;
        // Sends the UpdatedAt value that was read with the list, not a fresh one.
        var reply = await Dir.ModerateAsync(row.Slug, action, row.UpdatedAt);
        // A refusal only sets the message; the list is still read again below, so the rows match
        // the server next to the message.
        if (!reply.Ok) _error = reply.Message;
        // Se vuelve a pedir la lista; si no llega, queda la anterior.
        _list = await Dir.ListAllAsync() ?? _list;
        _busy = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "card sa-panel");
        __builder.AddAttribute(2, "aria-label", "Directorio de profesionales");
        __builder.OpenElement(3, "h2");
        __builder.OpenComponent<Icon>(4);
        __builder.AddComponentParameter(5, "Name", "users");
        __builder.CloseComponent();
        __builder.AddContent(6, " Directorio de profesionales");
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n    ");
        __builder.OpenElement(8, "p");
        __builder.AddAttribute(9, "class", "small muted");
        __builder.AddMarkupContent(10, "Perfiles que los profesionales publican desde la app (Telesalud › Mi perfil público). El público solo ve los que usted verifica, en ");
        __builder.OpenElement(11, "a");
        __builder.AddAttribute(12, "href", Site("/profesionales"));
        __builder.AddAttribute(13, "target", "_blank");
        __builder.AddAttribute(14, "rel", "noopener");
        __builder.AddContent(15, Site("/profesionales"));
        __builder.CloseElement();
        __builder.AddMarkupContent(16, ". Antes de «Verificar», revise la colegiatura en la consulta pública del colegio: la etiqueta «verificado por RaldaRix» lleva la fecha de ese día.");
        __builder.CloseElement();
        // Only the Prueba and Apagada states get a banner; any other state shows nothing here.
        var state = Flags.StateOf("directorio");
        switch (state)
        {
            case FeatureState.Prueba:
                __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "alert note");
        __builder.OpenComponent<Icon>(19);
        __builder.AddComponentParameter(20, "Name", "info");
        __builder.CloseComponent();
        __builder.AddContent(21, " ");
        __builder.AddMarkupContent(22, "<div>El directorio está en «Solo yo»: solo usted puede publicar un perfil (para probar) y las páginas públicas piden a los buscadores no listarlas. Ábralo arriba, en «Directorio de profesionales», cuando los términos estén revisados.</div>");
        __builder.CloseElement();
                break;
            case FeatureState.Apagada:
                __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "alert warn");
        __builder.OpenComponent<Icon>(25);
        __builder.AddComponentParameter(26, "Name", "alert");
        __builder.CloseComponent();
        __builder.AddContent(27, " ");
        __builder.AddMarkupContent(28, "<div>El directorio está apagado: las páginas públicas no existen y nadie puede publicar. Quien ya publicó todavía puede quitar su perfil.</div>");
        __builder.CloseElement();
                break;
        }
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "row");
        __builder.OpenElement(31, "button");
        __builder.AddAttribute(32, "type", "button");
        __builder.AddAttribute(33, "class", "btn small ghost");
        __builder.AddAttribute(34, "disabled", _busy);
        __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Reload));
        __builder.OpenComponent<Icon>(36);
        __builder.AddComponentParameter(37, "Name", "replay");
        __builder.CloseComponent();
        __builder.AddContent(38, " Actualizar");
        __builder.CloseElement();
        // Totals appear only when there is at least one profile.
        if (_list is { Count: > 0 })
        {
            __builder.OpenElement(39, "span");
        __builder.AddAttribute(40, "class", "small muted");
        __builder.AddContent(41, Totals(_list));
        __builder.CloseElement();
        }
        __builder.CloseElement();
        if (_error != null)
        {
            __builder.OpenElement(42, "p");
        __builder.AddAttribute(43, "class", "ag-warn small");
        __builder.AddAttribute(44, "role", "alert");
        __builder.AddContent(45, _error);
        __builder.CloseElement();
        }
        if (_list == null)
        {
            __builder.OpenElement(46, "p");
        __builder.AddAttribute(47, "class", "small muted");
        // While loading, «Cargando…» is shown; after that, the service's ListError is used if it
        // has one, otherwise a generic message.
        __builder.AddContent(48, _loading ? "Cargando…" : Dir.ListError ?? "No se pudo leer la lista (revise su internet o vuelva a entrar).");
        __builder.CloseElement();
        }
        else if (_list.Count == 0)
        {
            __builder.AddMarkupContent(49, "<p class=\"small muted\">Todavía nadie publicó un perfil.</p>");
        }
        else
        {
            __builder.OpenElement(50, "ul");
        __builder.AddAttribute(51, "class", "sa-list");
        // Rows are drawn in the order the service returned them.
        foreach (var row in _list)
            {
                // The button lambdas below capture item, so each click acts on its own row.
                var item = row;
                var p = row.Profile;
                // When the catalog has no entry for the profession, profession is null and the
                // texts below fall back to the raw id.
                var profession = ProfessionCatalog.Embedded.Find(p.ProfessionId);
                // Each row scans the whole list and skips its own slug. For example, if slugs a
                // and b share a registration, a lists "b" and b lists "a".
                var clash = _list.Where(o => o.Slug != row.Slug
                    && DirectoryRules.SameRegistration(o.Profile, p)).Select(o => o.Slug).ToList();
                // Example: Name "Medicina", no specialty, acronym "CM", Registration "123",
                // CollegeRegion "Lima" gives "Medicina · CM 123 · Lima". The specialty and region
                // parts are added only when not empty, and an unknown profession leaves the
                // acronym blank.
                var college = $"{profession?.Name ?? p.ProfessionId}{(string.IsNullOrEmpty(p.Specialty) ? "" : " · " + p.Specialty)} · {profession?.CollegeAcronym} {p.Registration}{(string.IsNullOrEmpty(p.CollegeRegion) ? "" : " · " + p.CollegeRegion)}";
                // The fee part is added only when Fee has a value.
                var practice = $"{p.City}, {p.Department} · {DirectoryTexts.Modalities(p)} · {p.Hours}{(p.Fee is { } fee ? " · " + DirectoryTexts.FeeLabel(fee) : "")} · WhatsApp {p.WhatsApp}";
                // The RENIPRESS code is marked as declared, since it comes from the profile. The
                // verification date appears only once VerifiedAt is set.
                var dates = (p.Renipress is { Length: > 0 } renipress ? "RENIPRESS " + renipress + " (declarado)" : "Sin código RENIPRESS")
                    + " · enviado el " + Day(row.UpdatedAt)
                    + (row.VerifiedAt is { } verified ? " · verificado el " + Day(verified) : "");
                __builder.OpenElement(52, "li");
        // Pending rows get the "changed" class so they stand out from the rest.
        __builder.AddAttribute(53, "class", "sa-row " + (row.State == ProfileState.Pending ? "changed" : ""));
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "sa-text");
        __builder.OpenElement(56, "b");
        __builder.AddContent(57, p.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\r\n                        ");
        __builder.OpenElement(59, "span");
        __builder.AddAttribute(60, "class", "small");
        __builder.AddContent(61, college);
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\r\n                        ");
        __builder.OpenElement(63, "span");
        __builder.AddAttribute(64, "class", "small muted");
        __builder.AddContent(65, practice);
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\r\n                        ");
        __builder.OpenElement(67, "span");
        __builder.AddAttribute(68, "class", "small muted");
        __builder.AddContent(69, dates);
        __builder.CloseElement();
        if (clash.Count > 0)
                {
                    __builder.OpenElement(70, "span");
        __builder.AddAttribute(71, "class", "small ag-warn");
        __builder.AddContent(72, "Hay otro perfil con la misma colegiatura: ");
        __builder.AddContent(73, string.Join(", ", clash));
        __builder.CloseElement();
                }
        __builder.OpenElement(74, "span");
        __builder.AddAttribute(75, "class", "small");
        var lookup = profession?.LookupUrl;
        // Colleges without a lookup URL get a note to ask for the certificate instead of a link.
        if (!string.IsNullOrEmpty(lookup))
        {
            __builder.OpenElement(76, "a");
            __builder.AddAttribute(77, "href", lookup);
            __builder.AddAttribute(78, "target", "_blank");
            __builder.AddAttribute(79, "rel", "noopener noreferrer");
            __builder.AddMarkupContent(80, "Consulta pública del colegio");
            __builder.CloseElement();
            __builder.AddMarkupContent(81, " · ");
        }
        else
        {
            __builder.AddMarkupContent(82, "Este colegio no tiene buscador público: pida la constancia de habilitación · ");
        }
        // Only a published profile has a public page to link to; other states show just the slug.
        if (row.State == ProfileState.Published)
        {
            __builder.OpenElement(83, "a");
            __builder.AddAttribute(84, "href", Site(DirectoryPages.ProfilePath(row.Slug)));
            __builder.AddAttribute(85, "target", "_blank");
            __builder.AddAttribute(86, "rel", "noopener");
            __builder.AddMarkupContent(87, "Ver el perfil público");
            __builder.CloseElement();
        }
        else
        {
            __builder.AddContent(88, row.Slug);
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n                    ");
        __builder.OpenElement(90, "div");
        __builder.AddAttribute(91, "class", "row");
        __builder.OpenElement(92, "span");
        // Pending maps to warn and Published to ok; Hidden and any other state map to bad.
        __builder.AddAttribute(93, "class", "badge " + (row.State switch { ProfileState.Pending => "warn", ProfileState.Published => "ok", _ => "bad" }));
        __builder.AddContent(94, DirectoryTexts.StateLabel(row.State));
        __builder.CloseElement();
        // Verify is offered for every state except Published, so a hidden profile can be published
        // again.
        if (row.State != ProfileState.Published)
                    {
                        __builder.OpenElement(95, "button");
            __builder.AddAttribute(96, "type", "button");
            __builder.AddAttribute(97, "class", "btn small primary");
            __builder.AddAttribute(98, "disabled", _busy);
            __builder.AddAttribute(99, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Do(item, DirectoryAction.Verify)));
            __builder.OpenComponent<Icon>(100);
            __builder.AddComponentParameter(101, "Name", "check");
            __builder.CloseComponent();
            __builder.AddContent(102, " Verificar");
            __builder.CloseElement();
        }
        // Hide is offered for pending and published profiles.
        if (row.State != ProfileState.Hidden)
                    {
                        __builder.OpenElement(103, "button");
            __builder.AddAttribute(104, "type", "button");
            __builder.AddAttribute(105, "class", "btn small ghost");
            __builder.AddAttribute(106, "disabled", _busy);
            __builder.AddAttribute(107, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Do(item, DirectoryAction.Hide)));
            __builder.AddContent(108, "Ocultar");
            __builder.CloseElement();
        }
        // The first «Quitar» click only records the slug; the actual removal happens on «Sí,
        // quitar», which goes through Do.
        if (_confirmRemove == row.Slug)
                    {
                        __builder.OpenElement(109, "button");
            __builder.AddAttribute(110, "type", "button");
            __builder.AddAttribute(111, "class", "btn small");
            __builder.AddAttribute(112, "disabled", _busy);
            __builder.AddAttribute(113, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Do(item, DirectoryAction.Remove)));
            __builder.OpenComponent<Icon>(114);
            __builder.AddComponentParameter(115, "Name", "trash");
            __builder.CloseComponent();
            __builder.AddMarkupContent(116, " Sí, quitar");
            __builder.CloseElement();
            __builder.AddMarkupContent(117, "\r\n                            ");
            __builder.OpenElement(118, "button");
            __builder.AddAttribute(119, "type", "button");
            __builder.AddAttribute(120, "class", "btn small ghost");
            // «No» is not disabled by _busy, because it only clears the confirmation and sends
            // nothing.
            __builder.AddAttribute(121, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _confirmRemove = null));
            __builder.AddContent(122, "No");
            __builder.CloseElement();
        }
        else
                    {
                        __builder.OpenElement(123, "button");
            __builder.AddAttribute(124, "type", "button");
            __builder.AddAttribute(125, "class", "btn small ghost");
            __builder.AddAttribute(126, "disabled", _busy);
            // Clicking «Quitar» on another row moves the confirmation to that row.
            __builder.AddAttribute(127, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _confirmRemove = item.Slug));
            __builder.OpenComponent<Icon>(128);
            __builder.AddComponentParameter(129, "Name", "trash");
            __builder.CloseComponent();
            __builder.AddContent(130, " Quitar");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
            }
        __builder.CloseElement();
        __builder.AddMarkupContent(131, "\r\n        ");
        __builder.AddMarkupContent(132, "<p class=\"small muted\">«Verificar» publica el perfil con la fecha de hoy. «Ocultar» lo saca de las páginas públicas sin borrarlo. «Quitar» lo borra del servidor. Si el profesional cambia su nombre, profesión, especialidad, colegiatura o código RENIPRESS, el perfil vuelve aquí como pendiente.</p>");
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Counts only the three named states; a profile in any other state appears in none of them.
    /// </summary>
    private static string Totals(IReadOnlyList<DirectoryListing> list) =>
        $"{list.Count(l => l.State == ProfileState.Pending)} por verificar · "
        + $"{list.Count(l => l.State == ProfileState.Published)} publicados · "
        + $"{list.Count(l => l.State == ProfileState.Hidden)} ocultos";

    /// <summary>
    /// Converts to the Peru offset before formatting, so the day shown is the calendar day there,
    /// not the day in the stored offset.
    /// </summary>
    private static string Day(DateTimeOffset at) => at.ToOffset(Core.Agenda.AgendaTime.PeruOffset).ToString("dd/MM/yyyy");

    /// <summary>
    /// Public links are built by the service from the app's base URI, for both the directory page
    /// and each profile page.
    /// </summary>
    private string Site(string path) => Dir.SiteLink(path, Nav.BaseUri);
}
