/*
 * Lets the user type a topic, sends it to PubMed through PubMedSearch.SearchAsync and lists the
 * returned citations as links to PubMed. The text box writes _query on every keystroke. Enter or
 * the button runs Search, which sets _busy, awaits the search under a new CancellationTokenSource
 * and stores either _found or _error. BuildRenderTree then shows exactly one state from those
 * fields: busy, error, no result yet, nothing sent, or results. OnParametersSet pre-fills the box
 * from InitialQuery, and Dispose cancels a search that is still running.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Knowledge;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Búsqueda de estudios en PubMed para la Enciclopedia y para «Tengo los resultados del examen».
/// Es un <b>complemento</b>, no una respuesta médica: no mezcla una cita con una recomendación,
/// muestra de qué revista y de qué fecha es cada estudio, y abre la ficha original en PubMed.
/// </summary>
public class DokiStudiesCard : ComponentBase, IDisposable
{
    /// <summary>
    /// CSS isolation attribute, added without a value to each element built here. The static markup
    /// strings carry the same attribute, so the scoped styles match them too.
    /// </summary>
    private const string Scope = "b-k87sbjdovs";

    // El mismo tope que el del tablero de la enciclopedia.
    private const int MaxChars = 200;
    /// <summary>
    /// MaxChars above caps both the input's maxlength and OneLine's trimming of InitialQuery.
    /// MaxStudies is the count passed to SearchAsync for each search.
    /// </summary>
    private const int MaxStudies = 8;

    // Una sola instancia para toda la app Blazor Server.
    private static readonly HttpClient Http = PubMedSearch.CreateHttpClient();

    /// <summary>
    /// Current text of the box. It starts empty so that OnParametersSet can fill it from
    /// InitialQuery.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// True while a search is being awaited. It disables the button and the checkbox, and it makes
    /// Search return at once, so a second Enter or click during a search does nothing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Message for the alert box; null means there is no error to show.
    /// </summary>
    private string _error;
    /// <summary>
    /// Last search result. It is null before the first search, and also after a search that failed
    /// or was cancelled, because Search clears it before awaiting.
    /// </summary>
    private StudySearch _found;
    /// <summary>
    /// Token source of the latest search, kept so that Dispose can cancel it.
    /// </summary>
    private CancellationTokenSource _search;

    // El tema de la página: buscar solo. Si el usuario ya escribió algo, eso gana.
    private string _seed = "";

    /// <summary>
    /// Passed to SearchAsync as its reviews-first flag and bound to the checkbox.
    /// </summary>
    private bool _reviewsFirst = true;

    /// <summary>
    /// Topic handed in by the host page; OnParametersSet normalizes it with OneLine before using
    /// it.
    /// </summary>
    [Parameter] public string InitialQuery { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, one per source position, so that Blazor's diff can
        // match elements across renders. A new element needs its own unused number; it must not
        // reuse one of these.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card dst");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "class", "dst-title");
        builder.AddAttribute(5, Scope);
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Name", "search");
        builder.CloseComponent();
        builder.AddMarkupContent(8, " Estudios científicos");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n    ");
        builder.AddMarkupContent(10, "<p class=\"muted small\" b-k87sbjdovs>Busque revisiones, guías y estudios publicados. Aquí verá la cita de cada uno; el artículo se lee en PubMed.</p>\r\n\r\n    ");

        // Formulario de búsqueda
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "dst-form");
        builder.AddAttribute(13, "role", "search");
        builder.AddAttribute(14, Scope);
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "search");
        builder.AddAttribute(17, "value", _query);
        // Updates _query on input rather than on change, so the button's disabled state follows
        // the text as it is typed. A null value becomes empty.
        builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => { _query = e.Value?.ToString() ?? string.Empty; }));
        builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(20, "maxlength", MaxChars);
        builder.AddAttribute(21, "enterkeyhint", "search");
        builder.AddAttribute(22, "autocomplete", "off");
        builder.AddAttribute(23, "placeholder", "Ejemplo: anemia ferropénica tratamiento");
        builder.AddAttribute(24, "aria-label", "Tema que quiere buscar");
        builder.AddAttribute(25, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "btn primary");
        // A query made only of whitespace, such as "   ", keeps the button disabled, just as
        // Search's own guard would reject it.
        builder.AddAttribute(30, "disabled", _busy || string.IsNullOrWhiteSpace(_query));
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Search));
        builder.AddAttribute(32, Scope);
        builder.OpenComponent<Icon>(33);
        builder.AddComponentParameter(34, "Name", "search");
        builder.CloseComponent();
        builder.AddContent(35, " ");
        builder.AddContent(36, _busy ? "Buscando…" : "Buscar");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n    ");

        // Revisiones y guías primero
        builder.OpenElement(38, "label");
        builder.AddAttribute(39, "class", "dst-opt");
        builder.AddAttribute(40, Scope);
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "type", "checkbox");
        builder.AddAttribute(43, "disabled", _busy);
        // These lines do the same wiring that @bind generates. The formatted bool sets checked,
        // the binder parses the change event back into _reviewsFirst, and SetUpdatesAttributeName
        // tells the renderer that the browser changes checked by itself.
        builder.AddAttribute(44, "checked", BindConverter.FormatValue(_reviewsFirst));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this,
            (bool value) => { _reviewsFirst = value; }, _reviewsFirst));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(46, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(47, " Mostrar primero revisiones y guías");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n\r\n    ");

        builder.OpenElement(49, "p");
        builder.AddAttribute(50, "class", "muted small dst-note");
        builder.AddAttribute(51, Scope);
        builder.OpenComponent<Icon>(52);
        builder.AddComponentParameter(53, "Name", "info");
        builder.CloseComponent();
        builder.AddMarkupContent(54, "\r\n        ");
        builder.AddMarkupContent(55, "<span b-k87sbjdovs>Solo las palabras que usted busca van a PubMed, de la Biblioteca Nacional de Medicina de EE. UU. No escriba nombres ni datos de pacientes.</span>");
        builder.CloseElement();

        // The order of the branches matters: _busy wins over any _error, and _found is tested for
        // null before its fields are read.
        if (_busy)
        {
            builder.AddMarkupContent(56, "<p class=\"dst-state\" role=\"status\" b-k87sbjdovs>Buscando en PubMed…</p>");
        }
        else if (_error != null)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "alert bad dst-msg");
            builder.AddAttribute(59, "role", "alert");
            builder.AddAttribute(60, Scope);
            builder.OpenComponent<Icon>(61);
            builder.AddComponentParameter(62, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(63, " ");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, Scope);
            builder.AddContent(66, _error);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_found is null)
        {
            // Shown before the first search, and also after a cancelled one, since Search leaves
            // _found and _error both null in that case.
            builder.AddMarkupContent(67, "<p class=\"dst-state\" b-k87sbjdovs>Escriba una enfermedad o un tema y presione «Buscar». PubMed está casi todo en inglés: los términos más comunes se traducen solos.</p>");
        }
        else if (_found.Sent.Length == 0)
        {
            // The search came back, but Sent is empty, so no words went to PubMed.
            builder.AddMarkupContent(68, "<p class=\"dst-state\" role=\"status\" b-k87sbjdovs>Escriba el tema que quiere buscar, por ejemplo una enfermedad.</p>");
        }
        else
        {
            builder.OpenElement(69, "p");
            builder.AddAttribute(70, "class", "small dst-sent");
            builder.AddAttribute(71, "role", "status");
            builder.AddAttribute(72, Scope);
            builder.AddContent(73, "Palabras enviadas a PubMed: ");
            builder.OpenElement(74, "b");
            builder.AddAttribute(75, Scope);
            builder.AddContent(76, _found.Sent);
            builder.CloseElement();
            builder.CloseElement();

            // Each word PubMed did not recognize is wrapped in «» and joined with commas, for
            // example «palabra», «otra».
            if (_found.NotFound.Count > 0)
            {
                builder.OpenElement(77, "p");
                builder.AddAttribute(78, "class", "small dst-hint");
                builder.AddAttribute(79, Scope);
                builder.AddMarkupContent(80, "PubMed no reconoció: ");
                builder.AddContent(81, string.Join(", ", _found.NotFound.Select(w => "«" + w + "»")));
                builder.AddMarkupContent(82, ". Puede escribirlo en inglés.");
                builder.CloseElement();
            }

            if (_found.Studies.Count == 0)
            {
                builder.AddMarkupContent(83, "<div class=\"dst-empty\" b-k87sbjdovs><b b-k87sbjdovs>No se encontraron estudios con esas palabras.</b>\r\n                <span b-k87sbjdovs>Pruebe con menos palabras o escriba el tema en inglés.</span></div>");
            }
            else
            {
                // Widened is non-null when the list was topped up with studies on a broader term.
                // That term is named here.
                if (_found.Widened != null)
                {
                    builder.OpenElement(84, "p");
                    builder.AddAttribute(85, "class", "small dst-hint");
                    builder.AddAttribute(86, Scope);
                    builder.AddMarkupContent(87, "Con todas sus palabras hubo pocos estudios. La lista se completó con estudios sobre «");
                    builder.AddContent(88, _found.Widened);
                    builder.AddMarkupContent(89, "».");
                    builder.CloseElement();
                }

                builder.OpenElement(90, "ul");
                builder.AddAttribute(91, "class", "dst-list");
                builder.AddAttribute(92, Scope);
                foreach (var study in _found.Studies)
                {
                    builder.OpenElement(93, "li");
                    builder.AddAttribute(94, "class", "dst-item");
                    builder.AddAttribute(95, Scope);
                    // Keys each row by PMID so that the diff keeps rows tied to their study
                    // between searches. PMIDs must be unique within one result, because Blazor
                    // rejects duplicate keys among siblings.
                    builder.SetKey(study.Pmid);

                    builder.OpenElement(96, "a");
                    builder.AddAttribute(97, "class", "dst-link");
                    builder.AddAttribute(98, "href", study.Url);
                    builder.AddAttribute(99, "target", "_blank");
                    // noopener noreferrer keeps the new PubMed tab from reaching this page through
                    // window.opener, and no referrer is sent.
                    builder.AddAttribute(100, "rel", "noopener noreferrer");
                    builder.AddAttribute(101, "title", "Abrir en PubMed");
                    builder.AddAttribute(102, Scope);
                    builder.AddContent(103, study.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(104, "\r\n                        ");

                    builder.OpenElement(105, "span");
                    builder.AddAttribute(106, "class", "dst-meta");
                    builder.AddAttribute(107, Scope);
                    if (study.Kind != null)
                    {
                        builder.OpenElement(108, "span");
                        builder.AddAttribute(109, "class", "badge brand");
                        builder.AddAttribute(110, Scope);
                        builder.AddContent(111, study.Kind);
                        builder.CloseElement();
                    }
                    // A language badge appears only for a non-empty code other than "eng", so
                    // English studies get none.
                    if (study.Language.Length > 0 && study.Language != "eng")
                    {
                        builder.OpenElement(112, "span");
                        builder.AddAttribute(113, "class", "badge");
                        builder.AddAttribute(114, Scope);
                        builder.AddContent(115, "En ");
                        builder.AddContent(116, study.LanguageName);
                        builder.CloseElement();
                    }
                    builder.OpenElement(117, "span");
                    builder.AddAttribute(118, Scope);
                    builder.AddContent(119, Where(study));
                    builder.CloseElement();
                    builder.CloseElement();

                    // The authors line is left out entirely when the string is empty.
                    if (study.Authors.Length > 0)
                    {
                        builder.OpenElement(120, "span");
                        builder.AddAttribute(121, "class", "dst-authors");
                        builder.AddAttribute(122, Scope);
                        builder.AddContent(123, study.Authors);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(124, "\r\n            ");
                builder.AddMarkupContent(125, "<p class=\"muted small dst-hint\" b-k87sbjdovs>Toque un título para leerlo en PubMed. Un estudio no reemplaza su criterio profesional.</p>");
            }
        }

        // Crédito de la fuente
        builder.OpenElement(126, "p");
        builder.AddAttribute(127, "class", "muted small dst-credit");
        builder.AddAttribute(128, Scope);
        builder.AddContent(129, "Fuente: PubMed, Biblioteca Nacional de Medicina de EE. UU. (no implica que respalde este producto).");
        builder.AddMarkupContent(130, " Cada artículo pertenece a su revista y a sus autores.\r\n        ");
        builder.OpenElement(131, "a");
        builder.AddAttribute(132, "href", "https://www.ncbi.nlm.nih.gov/home/about/policies/");
        builder.AddAttribute(133, "target", "_blank");
        builder.AddAttribute(134, "rel", "noopener noreferrer");
        builder.AddAttribute(135, Scope);
        builder.AddContent(136, "Aviso legal y derechos de autor de NCBI");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update, but acts only when the normalized InitialQuery changes. It
    /// only pre-fills the box; the search still waits for Enter or the button.
    /// </summary>
    protected override void OnParametersSet()
    {
        var seed = OneLine(InitialQuery);
        if (seed == _seed) return;                       // el tema no cambió: el caso corriente
        // This overwrites the box only if the user left it empty or left it as the previous seed.
        // Example: the seed "anemia" fills the box, and the user edits it to "anemia grave". A new
        // seed "asma" then leaves the box alone, but it would replace an untouched "anemia".
        if (_query.Length == 0 || _query == _seed) _query = seed;
        _seed = seed;
    }

    // Se lo dan los datos del paciente: a lo más una línea corta, sin saltos ni colas de términos.
    private static string OneLine(string text)
    {
        // A null separator splits on any whitespace, and empty entries are dropped. So "
        // anemia\n\tgrave " becomes "anemia grave", and null becomes "".
        var line = string.Join(' ', (text ?? "").Split(
            (char[])null, StringSplitOptions.RemoveEmptyEntries));
        // Cuts the text to the first 200 characters, the same cap the input's maxlength applies to
        // typing.
        return line.Length > MaxChars ? line[..MaxChars] : line;
    }

    /// <summary>
    /// Joins the journal and the year with " · ", skipping any part that is missing. Journal "X"
    /// with year 2021 gives "X · 2021", a missing journal gives "2021", and both missing give "".
    /// </summary>
    private static string Where(Study s) => string.Join(" · ", new[] { s.Journal,
        s.Year is int year ? year.ToString() : null }.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>
    /// Only Enter triggers a search; Search's own guard handles the busy and empty cases.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e) { if (e.Key == "Enter") await Search(); }

    private async Task Search()
    {
        // The previous source can be disposed here because _busy is false, so its search has
        // already finished. Fields are cleared before the await so that the first render shows the
        // busy state.
        if (_busy || string.IsNullOrWhiteSpace(_query)) return;
        _search?.Dispose();                              // una búsqueda nueva reemplaza a la anterior
        var search = _search = new CancellationTokenSource();
        _busy = true; _error = null; _found = null;
        // A PubMedException shows its own message. A cancellation, from Dispose, shows nothing.
        // Any other failure, except OutOfMemoryException, gets a generic message. The finally
        // block re-enables the form in every case.
        try { _found = await PubMedSearch.SearchAsync(Http, _query, MaxStudies, _reviewsFirst, search.Token); }
        catch (PubMedException e) { _error = e.Message; }
        catch (OperationCanceledException) { /* el usuario salió o buscó otra cosa: no hay nada que decir */ }
        catch (Exception e) when (e is not OutOfMemoryException) { _error = "No se pudo completar la búsqueda. Intente otra vez."; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Cancels the token given to the running search, so the card stops waiting for a result it can
    /// no longer show.
    /// </summary>
    public void Dispose() { _search?.Cancel(); _search?.Dispose(); }
}
