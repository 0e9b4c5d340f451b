/*
 * Renders a collapsible card, built directly with RenderTreeBuilder, where a professional
 * publishes, edits or removes a public directory profile. On init it subscribes to change events
 * on Dir and Flags, awaits Dir.InitializeAsync, then copies Dir.Draft() into the private Form that
 * the inputs bind to. Save turns the Form back into a PublicProfile with Typed() and sends it with
 * the consent flag. Save and Remove share the _busy flag and report results through _error or
 * _saved. Dispose must run to detach the two event handlers.
 */
using System.Globalization;
using RaldaRix.Core.Admin;
using RaldaRix.Core.Professions;
using RaldaRix.Core.PublicDirectory;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace RaldaRix.Shared.Components;

/// Tarjeta «Mi perfil público»: crear, editar y quitar el perfil del directorio público
/// del profesional, con todos los estados visibles y una sola acción primaria.
public class PublicProfileCard : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private FeatureFlags Flags { get; set; } = null!;
    /// <summary>
    /// Dir holds all profile state; the card only reads its flags and properties and calls its
    /// async methods.
    /// </summary>
    [Inject] private DirectoryService Dir { get; set; } = null!;

    /// <summary>
    /// Editable copy of the profile; Load replaces it wholesale after init, save, remove and
    /// reload, so unsaved edits are dropped at those points.
    /// </summary>
    private Form _f = new();
    /// <summary>
    /// Never loaded from Dir, so it starts false for each new component instance and is reset after
    /// a removal; the primary button stays disabled until it is ticked.
    /// </summary>
    private bool _consent;
    /// <summary>
    /// True only while a server call is in flight; it disables buttons and makes Save and Remove
    /// return early, which guards against double clicks.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Only Copy changes this, so once set the "Copiado." notice stays until a later copy fails or
    /// the component is recreated.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// Switches the remove button into a two-step "Sí, quitar / No" confirmation.
    /// </summary>
    private bool _confirmRemove;
    /// <summary>
    /// Save and Remove clear both messages before calling the server and set at most one of them
    /// afterwards.
    /// </summary>
    private string? _error;
    private string? _saved;

    /// <summary>
    /// Plain mutable fields so the binder lambdas can assign them directly; nullable optional
    /// values from the profile are held here as empty strings.
    /// </summary>
    private sealed class Form
    {
        public string Name = "";
        public string ProfessionId = "";
        public string Specialty = "";
        public string Registration = "";
        public string Region = "";
        public string Renipress = "";
        public string City = "";
        public string Department = "";
        public string Hours = "";
        public string WhatsApp = "";
        public bool Video = true;
        public bool Audio = true;
        /// <summary>
        /// Null means the fee input is empty; PublicProfile receives it unchanged.
        /// </summary>
        public decimal? Fee;
    }

    /// <summary>
    /// Sequence numbers are fixed literals and each helper runs inside its own region, so every
    /// helper can count from 0 without clashing with this method's numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // When the service says the card is hidden, nothing at all is rendered, not even the outer
        // element.
        if (!Dir.ShowCard) return;

        b.OpenElement(0, "details");
        b.AddAttribute(1, "class", "card tele-how dir-card");
        // A false bool attribute is left out of the HTML, so the card starts collapsed when there
        // is no profile and expanded when there is one.
        b.AddAttribute(2, "open", Dir.HasProfile);
        b.OpenRegion(3);
        BuildSummary(b);
        b.CloseRegion();
        Paragraph(b, 4, "small muted",
            "Aparezca en el directorio de RaldaRix para que un paciente nuevo le pida una cita. El paciente ve estos datos y un botón «Pedir cita por WhatsApp», que abre el WhatsApp de usted con este mensaje ya escrito: «Hola, quisiera una cita por teleconsulta. Vi su perfil en RaldaRix.». Usted conversa, coordina y cobra directamente. RaldaRix no recibe datos de sus pacientes.");

        // Until the directory state has loaded, only the explanation and a loading line show;
        // status, link, form and buttons wait.
        if (!Dir.Loaded)
        {
            Paragraph(b, 5, "small muted", "Consultando su perfil…");
        }
        else
        {
            b.OpenRegion(6);
            BuildStatus(b);
            b.CloseRegion();

            b.OpenRegion(7);
            BuildLink(b);
            b.CloseRegion();

            // Without edit rights an existing profile gets a read-only note, but BuildActions
            // still offers removal.
            if (Dir.CanEdit)
            {
                b.OpenRegion(8);
                BuildForm(b);
                b.CloseRegion();
            }
            else if (Dir.HasProfile)
            {
                Paragraph(b, 9, "small muted",
                    "Por ahora el directorio no recibe cambios. Su perfil sigue como está, y puede quitarlo cuando quiera.");
            }

            if (_error is not null)
            {
                b.OpenElement(10, "p");
                b.AddAttribute(11, "class", "ag-warn small");
                b.AddAttribute(12, "role", "alert");
                b.AddContent(13, _error);
                b.CloseElement();
            }

            if (_saved is not null)
            {
                b.OpenElement(14, "p");
                b.AddAttribute(15, "class", "small");
                b.AddAttribute(16, "role", "status");
                // AddIcon uses 17 and 18, so the text continues at 19.
                AddIcon(b, 17, "check");
                b.AddContent(19, " " + _saved);
                b.CloseElement();
            }

            b.OpenRegion(20);
            BuildActions(b);
            b.CloseRegion();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Shows a state badge only once a profile exists, plus a warning badge while the "directorio"
    /// feature is in its Prueba state.
    /// </summary>
    private void BuildSummary(RenderTreeBuilder b)
    {
        b.OpenElement(0, "summary");
        AddIcon(b, 1, "idcard");
        b.AddContent(3, " Mi perfil público ");
        if (Dir.Mine is { } mine)
        {
            b.OpenElement(4, "span");
            b.AddAttribute(5, "class", "badge " + BadgeOf(mine.State));
            b.AddContent(6, DirectoryTexts.StateLabel(mine.State));
            b.CloseElement();
        }
        if (Flags.StateOf("directorio") == FeatureState.Prueba)
        {
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "badge warn");
            b.AddContent(9, "Prueba (solo superadmin)");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The three blocks are independent, so the offline notice can appear together with the removed
    /// notice or the state panel.
    /// </summary>
    private void BuildStatus(RenderTreeBuilder b)
    {
        if (Dir.Offline)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "alert note");
            AddIcon(b, 2, "info");
            b.AddContent(4, " ");
            b.OpenElement(5, "div");
            b.AddContent(6, "No se pudo consultar el estado de su perfil (sin conexión con el servidor). ");
            b.OpenElement(7, "button");
            b.AddAttribute(8, "type", "button");
            b.AddAttribute(9, "class", "btn small");
            b.AddAttribute(10, "disabled", _busy);
            // The retry button is disabled while busy because Reload itself does not check _busy.
            b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            AddIcon(b, 12, "replay");
            b.AddContent(14, " Actualizar");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // The removed notice is suppressed once a profile exists again, for example after
        // republishing.
        if (Dir.RemovedElsewhere && !Dir.HasProfile)
        {
            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "alert note");
            AddIcon(b, 17, "info");
            b.AddContent(19, " ");
            b.OpenElement(20, "div");
            b.AddContent(21, "Su perfil ya no está en el directorio. Si lo desea, puede publicarlo de nuevo: volverá a quedar pendiente de verificación.");
            b.CloseElement();
            b.CloseElement();
        }

        if (Dir.Mine is { } mine)
        {
            var published = mine.State == ProfileState.Published;
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "alert " + (published ? "ok" : "info"));
            b.AddAttribute(24, "role", "status");
            AddIcon(b, 25, published ? "check" : "clock");
            b.AddContent(27, " ");
            b.OpenElement(28, "div");
            b.OpenElement(29, "b");
            b.AddContent(30, DirectoryTexts.StateLabel(mine.State) + ".");
            b.CloseElement();
            b.AddContent(31, " " + DirectoryTexts.StateHelp(mine.State));
            // The verification line needs both a VerifiedAt value and the Published state; a
            // pending profile with an old date shows none.
            if (mine.VerifiedAt is { } verified && published)
            {
                b.OpenElement(32, "span");
                b.AddAttribute(33, "class", "small");
                b.AddContent(34, DirectoryTexts.VerifiedLine(verified) + ".");
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
    }

    private void BuildLink(RenderTreeBuilder b)
    {
        // A null link means nothing from this method renders, including the "not yet published"
        // note below.
        var link = Dir.PublicLink(Nav.BaseUri);
        if (link is null) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row dir-link");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "small");
        b.AddContent(4, "Su enlace público: ");
        b.OpenElement(5, "a");
        b.AddAttribute(6, "href", link);
        b.AddAttribute(7, "target", "_blank");
        b.AddAttribute(8, "rel", "noopener");
        b.AddContent(9, link);
        b.CloseElement();
        b.CloseElement();
        b.AddContent(10, " ");
        b.OpenElement(11, "button");
        b.AddAttribute(12, "type", "button");
        b.AddAttribute(13, "class", "btn small");
        // The lambda captures this render's link, so the copied text matches what is displayed.
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(link)));
        AddIcon(b, 15, "copy");
        b.AddContent(17, " Copiar enlace");
        b.CloseElement();
        if (_copied)
        {
            b.OpenElement(18, "span");
            b.AddAttribute(19, "class", "small");
            b.AddAttribute(20, "role", "status");
            b.AddContent(21, "Copiado.");
            b.CloseElement();
        }
        b.CloseElement();

        if (Dir.Mine is { } mine && mine.State != ProfileState.Published)
        {
            Paragraph(b, 22, "small muted", "El enlace mostrará su perfil cuando esté publicado.");
        }
    }

    private void BuildForm(RenderTreeBuilder b)
    {
        // Looked up on every render from the current selection, so changing "Profesión" updates
        // the registration label and the regional field on the next render.
        var profession = ProfessionCatalog.Embedded.Find(_f.ProfessionId);

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "grid grid-2 cols-1-mobile ba-form");

        TextField(b, 2, "Nombre, como lo leerán los pacientes", 80, "Dra. Rosa Pérez Quispe",
            _f.Name, v => _f.Name = v);
        SelectField(b, 3, "Profesión", _f.ProfessionId, v => _f.ProfessionId = v,
            ProfessionCatalog.Embedded.All.Select(p => (p.Id, p.Name)));
        TextField(b, 4, "Especialidad (opcional)", 60, "Pediatría",
            _f.Specialty, v => _f.Specialty = v);
        TextField(b, 5, profession?.RegistrationLabel ?? "N.° de colegiatura", 10, null,
            _f.Registration, v => _f.Registration = v);
        // The regional field stays visible while it holds text, so switching to a profession
        // without a regional council does not hide a value that will still be sent; with such a
        // profession and an empty value the field is hidden and Typed sends "".
        if (profession?.RegionalCouncil == true || !string.IsNullOrWhiteSpace(_f.Region))
        {
            TextField(b, 6, "Consejo o colegio regional (opcional)", 60, null,
                _f.Region, v => _f.Region = v);
        }
        TextField(b, 7, "Código RENIPRESS de su establecimiento (opcional)", 10, null,
            _f.Renipress, v => _f.Renipress = v, inputMode: "numeric");
        TextField(b, 8, "Ciudad donde atiende", 60, "Huánuco",
            _f.City, v => _f.City = v);
        // Department names serve as both option value and visible text.
        SelectField(b, 9, "Departamento", _f.Department, v => _f.Department = v,
            PeruDepartments.All.Select(d => (d, d)));
        TextField(b, 10, "Días y horarios en que atiende, en general", 120, "Lunes a viernes, de 4 a 8 p. m.",
            _f.Hours, v => _f.Hours = v, css: "field ba-wide");
        TextField(b, 11, "WhatsApp de trabajo (celular de 9 dígitos)", 16, "987654321",
            _f.WhatsApp, v => _f.WhatsApp = v, inputMode: "numeric");

        b.OpenElement(12, "label");
        b.AddAttribute(13, "class", "field");
        b.OpenElement(14, "span");
        b.AddContent(15, "Honorario por consulta, en soles (opcional)");
        b.CloseElement();
        b.OpenElement(16, "input");
        b.AddAttribute(17, "type", "number");
        b.AddAttribute(18, "min", "0");
        b.AddAttribute(19, "step", "0.10");
        b.AddAttribute(20, "placeholder", "Si lo deja vacío, no se muestra");
        // Formatting and parsing both use the invariant culture so the decimal point is ".", as a
        // number input expects; clearing the box binds null.
        b.AddAttribute(21, "value", BindConverter.FormatValue(_f.Fee, CultureInfo.InvariantCulture));
        b.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(
            this, (decimal? v) => _f.Fee = v, _f.Fee, CultureInfo.InvariantCulture));
        // Tells the renderer the binder updates "value", so its diff stays in step with what the
        // browser already shows.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "field ba-wide");
        b.OpenElement(25, "span");
        b.AddContent(26, "Atiende por");
        b.CloseElement();
        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "row");
        // The two checkboxes are independent; nothing in this card requires at least one to be
        // ticked.
        CheckBox(b, 29, "check", " Video", _f.Video, v => _f.Video = v);
        b.AddContent(30, " ");
        CheckBox(b, 31, "check", " Solo audio", _f.Audio, v => _f.Audio = v);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        Paragraph(b, 32, "small muted",
            "No se publica su DNI ni su dirección. El honorario se muestra solo como dato, sin palabras de oferta, y el directorio nunca se ordena por precio. No hay reseñas ni calificaciones. Su establecimiento debe tener la telesalud registrada en RENIPRESS (SUSALUD).");
        // Consent is bound separately from the Form and is passed to SaveAsync next to the
        // profile.
        CheckBox(b, 33, "check dir-consent", " Autorizo publicar estos datos en el directorio de RaldaRix",
            _consent, v => _consent = v);
        Paragraph(b, 34, "small muted",
            "Sus datos se publican tal como los escribió, después de que una persona de RaldaRix revise su colegiatura. Puede cambiarlos o quitar su perfil cuando quiera. Si cambia su nombre, profesión, especialidad, colegiatura o código RENIPRESS, el perfil vuelve a revisarse.");
    }

    /// <summary>
    /// The primary button appears only with edit rights, and its label tracks _busy and whether a
    /// profile already exists.
    /// </summary>
    private void BuildActions(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "sa-save");

        if (Dir.CanEdit)
        {
            b.OpenElement(2, "button");
            b.AddAttribute(3, "type", "button");
            b.AddAttribute(4, "class", "btn primary");
            // Example: with consent ticked and no call running, _busy || !_consent is false and
            // the button is enabled; unticking consent disables it again.
            b.AddAttribute(5, "disabled", _busy || !_consent);
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            AddIcon(b, 7, "check");
            b.AddContent(9, " " + (_busy ? "Enviando…" : Dir.HasProfile ? "Guardar cambios" : "Publicar mi perfil"));
            b.CloseElement();
        }

        if (Dir.HasProfile)
        {
            // The "No" button is not disabled while busy, since it only clears the local flag.
            if (_confirmRemove)
            {
                b.OpenElement(10, "span");
                b.AddAttribute(11, "class", "small");
                b.AddContent(12, "¿Quitar su perfil del directorio? Se borra del servidor.");
                b.CloseElement();
                b.AddContent(13, " ");
                b.OpenElement(14, "button");
                b.AddAttribute(15, "type", "button");
                b.AddAttribute(16, "class", "btn small");
                b.AddAttribute(17, "disabled", _busy);
                b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
                AddIcon(b, 19, "trash");
                b.AddContent(21, " Sí, quitar");
                b.CloseElement();
                b.AddContent(22, " ");
                b.OpenElement(23, "button");
                b.AddAttribute(24, "type", "button");
                b.AddAttribute(25, "class", "btn small ghost");
                b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmRemove = false));
                b.AddContent(27, "No");
                b.CloseElement();
            }
            else
            {
                b.OpenElement(28, "button");
                b.AddAttribute(29, "type", "button");
                b.AddAttribute(30, "class", "btn ghost");
                b.AddAttribute(31, "disabled", _busy);
                // The first click only asks for confirmation; the server is contacted from the
                // "Sí, quitar" button.
                b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmRemove = true));
                AddIcon(b, 33, "trash");
                b.AddContent(35, " Quitar mi perfil");
                b.CloseElement();
            }
        }

        b.CloseElement();
    }

    /// <summary>
    /// Uses two sequence numbers, seq and seq + 1, so callers skip one number after each icon.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.CloseComponent();
    }

    /// <summary>
    /// The region lets the inner element use 0–2 regardless of the caller's seq.
    /// </summary>
    private static void Paragraph(RenderTreeBuilder b, int seq, string css, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", css);
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// maxlength limits typing only in the browser; the binder writes the string back on the change
    /// event, so the Form updates when the field loses focus rather than on every keystroke.
    /// </summary>
    private void TextField(RenderTreeBuilder b, int seq, string label, int maxLength, string? placeholder,
        string value, Action<string> set, string css = "field", string? inputMode = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", css);
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "input");
        b.AddAttribute(5, "maxlength", maxLength);
        if (inputMode is not null) b.AddAttribute(6, "inputmode", inputMode);
        if (placeholder is not null) b.AddAttribute(7, "placeholder", placeholder);
        b.AddAttribute(8, "autocomplete", "off");
        b.AddAttribute(9, "value", BindConverter.FormatValue(value));
        b.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The leading "Elija…" option has an empty value, so an empty Form value shows it selected;
    /// every loop option reuses sequences 11–13, as Blazor expects inside a loop.
    /// </summary>
    private void SelectField(RenderTreeBuilder b, int seq, string label, string value, Action<string> set,
        IEnumerable<(string Value, string Text)> options)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "field");
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.AddContent(4, " ");
        b.OpenElement(5, "select");
        b.AddAttribute(6, "value", BindConverter.FormatValue(value));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(8, "option");
        b.AddAttribute(9, "value", "");
        b.AddContent(10, "Elija…");
        b.CloseElement();
        foreach (var (optionValue, text) in options)
        {
            b.OpenElement(11, "option");
            b.AddAttribute(12, "value", optionValue);
            b.AddContent(13, text);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Binds to the "checked" attribute instead of "value", with the same change-event binder as
    /// the text fields.
    /// </summary>
    private void CheckBox(RenderTreeBuilder b, int seq, string css, string text, bool value, Action<bool> set)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", css);
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "checkbox");
        b.AddAttribute(4, "checked", BindConverter.FormatValue(value));
        b.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(6, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Handlers are attached before the await so changes raised during initialization still trigger
    /// a re-render; Load runs afterwards so the draft reflects the loaded state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Dir.Changed += Refresh;
        Flags.Changed += Refresh;
        await Dir.InitializeAsync();
        Load();
    }

    /// <summary>
    /// Null optional fields in the draft become empty strings so the inputs always have a value.
    /// </summary>
    private void Load()
    {
        var p = Dir.Draft();
        _f = new Form
        {
            Name = p.Name,
            ProfessionId = p.ProfessionId,
            Specialty = p.Specialty ?? "",
            Registration = p.Registration,
            Region = p.CollegeRegion ?? "",
            Renipress = p.Renipress ?? "",
            City = p.City,
            Department = p.Department,
            Hours = p.Hours,
            WhatsApp = p.WhatsApp,
            Video = p.Video,
            Audio = p.Audio,
            Fee = p.Fee,
        };
    }

    /// <summary>
    /// Empty strings from the Form are passed as they are, not turned back into null.
    /// </summary>
    private PublicProfile Typed() => new()
    {
        Name = _f.Name,
        ProfessionId = _f.ProfessionId,
        Specialty = _f.Specialty,
        Registration = _f.Registration,
        CollegeRegion = _f.Region,
        Renipress = _f.Renipress,
        City = _f.City,
        Department = _f.Department,
        Hours = _f.Hours,
        WhatsApp = _f.WhatsApp,
        Video = _f.Video,
        Audio = _f.Audio,
        Fee = _f.Fee,
    };

    /// <summary>
    /// Blazor renders when the handler first yields, so "Enviando…" and the disabled buttons appear
    /// while SaveAsync runs, and again when it completes.
    /// </summary>
    private async Task Save()
    {
        if (_busy) return;
        _busy = true;
        _error = null;
        _saved = null;
        _confirmRemove = false;
        // Profile and consent go together; a non-null return is the error text shown in the alert.
        _error = await Dir.SaveAsync(Typed(), _consent);
        _busy = false;
        if (_error is null)
        {
            // If Dir.Mine is null after a successful save, no confirmation message is shown and
            // the Form is not reloaded.
            var l = Dir.Mine;
            if (l is not null)
            {
                // El formulario refleja lo guardado por si el servidor normalizó algo.
                Load();
                // Example: a Published profile gets "Guardado…", while a Pending one gets
                // "Enviado. " followed by that state's help text.
                _saved = l.State == ProfileState.Published
                    ? "Guardado. Los cambios ya se ven en su perfil."
                    : "Enviado. " + DirectoryTexts.StateHelp(l.State);
            }
        }
    }

    /// <summary>
    /// Unlike Save it does not reset _confirmRemove until the call ends, so the confirmation row
    /// stays visible with its button disabled.
    /// </summary>
    private async Task Remove()
    {
        if (_busy) return;
        _busy = true;
        _error = null;
        _saved = null;
        _error = await Dir.RemoveAsync();
        _busy = false;
        _confirmRemove = false;
        if (_error is null)
        {
            // Consent is cleared so publishing again requires ticking the box anew.
            _consent = false;
            _saved = "Su perfil se quitó del directorio.";
            Load();
        }
    }

    /// <summary>
    /// Leaves _error and _saved untouched, and Load then discards any unsaved edits.
    /// </summary>
    private async Task Reload()
    {
        _busy = true;
        await Dir.RefreshAsync();
        _busy = false;
        Load();
    }

    /// <summary>
    /// Pending maps to "warn", Published to "ok", and every other state to "bad".
    /// </summary>
    private static string BadgeOf(ProfileState s) =>
        s == ProfileState.Pending ? "warn" : s == ProfileState.Published ? "ok" : "bad";

    /// <summary>
    /// Only the listed JS-interop and cancellation exceptions are caught and clear the flag; any
    /// other exception propagates.
    /// </summary>
    private async Task Copy(string text)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _copied = true;
        }
        catch (Exception ex) when (
            ex is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            _copied = false;
        }
    }

    /// <summary>
    /// Change events may be raised outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync; the returned task is discarded on purpose.
    /// </summary>
    private void Refresh() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Without removing both handlers, the services would keep this component alive and keep
    /// requesting renders after it is gone.
    /// </summary>
    public void Dispose()
    {
        Dir.Changed -= Refresh;
        Flags.Changed -= Refresh;
    }
}
