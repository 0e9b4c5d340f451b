/*
 * Builds the public directory's HTML pages as strings: the list of professionals, one profile
 * page, and two fixed error pages. List and Profile each assemble a body in a StringBuilder and
 * pass it to Shell, which wraps it in the shared head, header and footer with the title,
 * description, canonical and Open Graph tags. Values from a profile or the catalog go through E
 * before they are written. Row is the exception: it takes HTML that its callers have already
 * escaped. On the list page, the filter option values equal the data attributes on each item, so
 * the two can be matched exactly on the client.
 */
using System.Text;
using RaldaRix.Core.Professions;

namespace RaldaRix.Core.PublicDirectory;

public static class DirectoryPages
{
    public const string ListPath = "/profesionales";
    /// <summary>
    /// Shell writes the stylesheet and script paths as literals, so changing these constants alone
    /// does not change the pages.
    /// </summary>
    public const string StylePath = "/directorio/directorio.css";
    public const string ScriptPath = "/directorio/directorio.js";
    public const string PreviewImagePath = "/telesalud/teleconsulta.png";

    /// <summary>
    /// The slug is appended unescaped. Callers pass the result through E before it goes into an
    /// href.
    /// </summary>
    public static string ProfilePath(string slug) => "/p/" + slug;

    /// <summary>
    /// Escapa el texto para pegarlo en la página o en un atributo. Sin esto, un
    /// nombre o una especialidad declarados por un profesional podrían insertar
    /// marcado o script en la página del directorio.
    /// </summary>
    public static string E(string? value)
    {
        // Null and empty both yield an empty string, so optional fields can be passed in directly.
        if (string.IsNullOrEmpty(value))
            return "";
        // The extra 8 only sizes the initial buffer. Each escaped character grows the output, for
        // example '<' adds three characters.
        var sb = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                // Single quotes and backticks are encoded too, so the result also fits inside
                // single-quoted attribute values.
                case '\'': sb.Append("&#39;"); break;
                case '`': sb.Append("&#96;"); break;
                default:
                    // Other control characters, including tabs and newlines, are dropped rather
                    // than encoded. Accented letters and all other characters pass through
                    // unchanged.
                    if (!char.IsControl(c))
                        sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    public static string List(
        IReadOnlyList<DirectoryListing> profiles,
        string origin,
        bool indexable,
        ProfessionCatalog? catalog = null)
    {
        // A null catalog falls back to the embedded one, so callers can supply their own.
        catalog ??= ProfessionCatalog.Embedded;

        var body = new StringBuilder();
        body.Append("<section class=\"card intro\">")
            .Append("<span class=\"kicker\">Directorio</span>")
            .Append("<h1>Profesionales de salud que atienden por teleconsulta</h1>")
            .Append("<p class=\"muted\">Elija a un profesional y pídale una cita por WhatsApp. Usted conversa y coordina directamente con él o con ella; el profesional le responde cuando puede.</p>");

        // Filters are built only when there is at least one profile. With none, the page gets
        // neither filters nor the script.
        if (profiles.Count > 0)
        {
            // There is one option per distinct profession id, labelled with the catalog name or
            // the generic fallback for an unknown id. Options are sorted by that label, ignoring
            // case.
            var professions = profiles
                .Select(p => p.Profile.ProfessionId)
                .Distinct()
                .Select(id => (Id: id, Name: catalog.Find(id)?.Name ?? "Profesional de la salud"))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
            // Cities are grouped by their folded form. So "Cusco" and "cusco" give one option with
            // value "cusco", labelled with whichever spelling came first. Options keep
            // first-appearance order, not alphabetical order.
            var cities = profiles
                .Select(p => p.Profile.City)
                .GroupBy(PlainText.Fold)
                .Select(g => (Id: g.Key, Name: g.First()));

            // The block is emitted with the hidden attribute and stays hidden unless something on
            // the client removes it.
            body.Append("<div class=\"filters\" id=\"filters\" hidden>")
                .Append("<label class=\"field\">Profesión<select id=\"f-profession\"><option value=\"\">Todas</option>");
            foreach (var (id, name) in professions)
                body.Append($"<option value=\"{E(id)}\">{E(name)}</option>");
            body.Append("</select></label>")
                .Append("<label class=\"field\">Ciudad<select id=\"f-city\"><option value=\"\">Todas</option>");
            foreach (var (id, name) in cities)
                body.Append($"<option value=\"{E(id)}\">{E(name)}</option>");
            body.Append("</select></label></div>");
        }
        body.Append("</section>");

        if (profiles.Count == 0)
        {
            body.Append("<p class=\"card muted\">Todavía no hay profesionales en el directorio.</p>");
        }
        else
        {
            // The no-match message is also emitted hidden. Its id lets the client show it when a
            // filter leaves no items.
            body.Append("<p id=\"empty\" class=\"card muted\" hidden>No hay profesionales con ese filtro.</p>")
                .Append("<ul class=\"list\" id=\"list\">");
            foreach (var listing in profiles)
            {
                var p = listing.Profile;
                var href = E(ProfilePath(listing.Slug));
                // data-profession holds the raw id and data-city the folded city. These are the
                // same strings used as option values above, so an option matches its items by
                // plain equality.
                body.Append($"<li class=\"card person\" data-profession=\"{E(p.ProfessionId)}\" data-city=\"{E(PlainText.Fold(p.City))}\">")
                    .Append($"<h2><a href=\"{href}\">{E(p.Name)}</a></h2>")
                    .Append($"<p>{E(ProfessionLine(p, catalog))}</p>")
                    .Append($"<p class=\"muted small\">{E(p.City)}, {E(p.Department)} · {E(DirectoryTexts.Modalities(p))}</p>");
                // The verified line appears only when the listing has a VerifiedAt value.
                if (listing.VerifiedAt is { } verified)
                    body.Append($"<p class=\"verified small\">{E(DirectoryTexts.VerifiedLine(verified))}</p>");
                body.Append($"<a class=\"btn\" href=\"{href}\">Ver perfil y pedir cita</a></li>");
            }
            body.Append("</ul>");
        }

        // The last argument loads the script only when there are profiles to filter.
        return Shell("Profesionales de salud por teleconsulta · RaldaRix",
            "Profesionales de salud del Perú que atienden por teleconsulta. Pida su cita por WhatsApp, directo con el profesional.",
            ListPath, origin, indexable, body.ToString(), profiles.Count > 0);
    }

    public static string Profile(DirectoryListing listing, string origin, bool indexable,
        ProfessionCatalog? catalog = null)
    {
        catalog ??= ProfessionCatalog.Embedded;
        var p = listing.Profile;
        // The profession is looked up once, so the heading, the registration row and the page
        // title share one result.
        var profession = catalog.Find(p.ProfessionId);
        var professionName = profession?.Name ?? "Profesional de la salud";

        var body = new StringBuilder();
        body.Append("<article class=\"card profile\">")
            .Append($"<span class=\"kicker\">{E(professionName)}</span>")
            .Append($"<h1>{E(p.Name)}</h1>");

        if (listing.VerifiedAt is { } verified)
        {
            body.Append($"<p class=\"verified\">{E(DirectoryTexts.VerifiedLine(verified))}</p>")
                .Append($"<p class=\"small muted\">{E(DirectoryTexts.VerifiedHelp)}</p>");
        }

        body.Append("<dl>");
        if (p.Specialty is { Length: > 0 } specialty)
            Row(body, "Especialidad", E(specialty));

        // For an unknown profession the row holds only the escaped number. For a known one it
        // reads "<college> · <acronym> <number>". A non-empty region is then appended after
        // another " · ".
        var registration = profession is null
            ? E(p.Registration)
            : $"{E(profession.College)} · {E(profession.CollegeAcronym)} {E(p.Registration)}";
        if (p.CollegeRegion is { Length: > 0 } region)
            registration += " · " + E(region);
        // Row inserts its value unescaped, so every piece above was escaped when it was built. Row
        // escapes only the label itself.
        Row(body, "Colegiatura", registration);

        // The note span is added after E on purpose, so it renders as markup next to the escaped
        // code.
        if (p.Renipress is { Length: > 0 } renipress)
            Row(body, "Código RENIPRESS", E(renipress) + " <span class=\"small muted\">(declarado por el profesional)</span>");

        Row(body, "Ciudad", E(p.City) + ", " + E(p.Department));
        Row(body, "Atiende por", E(DirectoryTexts.Modalities(p)));
        Row(body, "Días y horarios", E(p.Hours));
        if (p.Fee is { } fee)
            Row(body, "Honorario", E(DirectoryTexts.FeeLabel(fee)) + " <span class=\"small muted\">(dato informado por el profesional)</span>");
        body.Append("</dl>");

        // The WhatsApp button and its privacy note appear only when Link returns a value for the
        // stored number.
        if (WhatsAppBooking.Link(p.WhatsApp) is { } waLink)
        {
            body.Append($"<a class=\"btn primary wa\" href=\"{E(waLink)}\" target=\"_blank\" rel=\"noopener noreferrer\">Pedir cita por WhatsApp</a>")
                .Append($"<p class=\"small muted\">{E(DirectoryTexts.NoPatientData)}</p>");
        }

        body.Append($"<p class=\"small muted\">{E(DirectoryTexts.FirstVisit)}</p>")
            .Append("</article>")
            .Append("<p class=\"back\"><a href=\"/profesionales\">Ver todos los profesionales</a></p>");

        // This text becomes the meta description. It stays unescaped here because Shell escapes
        // both title and description.
        var title = $"{p.Name}, {professionName}" + (p.Specialty is { Length: > 0 } s ? $" ({s})" : "")
            + ". Atiende por teleconsulta desde " + p.City + ". Pida su cita por WhatsApp.";
        // Profile pages have no filters, so they load no script.
        return Shell($"{p.Name} · {professionName} · RaldaRix", title,
            ProfilePath(listing.Slug), origin, indexable, body.ToString(), script: false);
    }

    /// <summary>
    /// Missing profiles are always noindex and use the list path, so any canonical URL points to
    /// the list.
    /// </summary>
    public static string NotFound(string origin) =>
        Shell("Perfil no disponible · RaldaRix",
            "Este perfil no está disponible.", ListPath, origin, indexable: false,
            "<section class=\"card center\"><h1>Este perfil no está disponible</h1><p class=\"muted\">Puede que el profesional lo haya quitado o que todavía no esté publicado.</p><a class=\"btn\" href=\"/profesionales\">Ver todos los profesionales</a></section>",
            script: false);

    public static string Unavailable(string origin) =>
        Shell("Directorio no disponible · RaldaRix",
            "El directorio no está disponible en este momento.", ListPath, origin, indexable: false,
            "<section class=\"card center\"><h1>El directorio no está disponible en este momento</h1><p class=\"muted\">Vuelva a intentar en unos minutos.</p></section>",
            script: false);

    private static string ProfessionLine(PublicProfile p, ProfessionCatalog catalog)
    {
        var name = catalog.Find(p.ProfessionId)?.Name ?? "Profesional de la salud";
        // An empty specialty is treated like a missing one. Otherwise the result reads
        // "<profession> · <specialty>".
        return p.Specialty is { Length: > 0 } s ? name + " · " + s : name;
    }

    /// <summary>
    /// The label is escaped here; valueHtml must already be HTML.
    /// </summary>
    private static void Row(StringBuilder body, string label, string valueHtml) =>
        body.Append($"<dt>{E(label)}</dt><dd>{valueHtml}</dd>");

    private static string Shell(string title, string description, string path, string origin,
        bool indexable, string bodyHtml, bool script)
    {
        var sb = new StringBuilder(4096);
        sb.Append("<!DOCTYPE html>\n<html lang=\"es-PE\">\n<head>\n<meta charset=\"utf-8\" />\n")
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1, viewport-fit=cover\" />\n")
          .Append("<meta name=\"theme-color\" content=\"#00C8D0\" />\n<meta name=\"referrer\" content=\"no-referrer\" />\n");
        // Non-indexable pages ask crawlers neither to index the page nor to follow its links.
        if (!indexable)
            sb.Append("<meta name=\"robots\" content=\"noindex, nofollow\" />\n");
        sb.Append($"<title>{E(title)}</title>\n<meta name=\"description\" content=\"{E(description)}\" />\n")
          .Append("<meta property=\"og:type\" content=\"website\" />\n<meta property=\"og:site_name\" content=\"RaldaRix\" />\n<meta property=\"og:locale\" content=\"es_PE\" />\n")
          .Append($"<meta property=\"og:title\" content=\"{E(title)}\" />\n<meta property=\"og:description\" content=\"{E(description)}\" />\n");
        // og:url and canonical need an absolute URL, so they are skipped when origin is empty.
        // og:image below is written either way, and with an empty origin it is just the path.
        if (origin.Length > 0)
            sb.Append($"<meta property=\"og:url\" content=\"{E(origin + path)}\" />\n<link rel=\"canonical\" href=\"{E(origin + path)}\" />\n");
        sb.Append($"<meta property=\"og:image\" content=\"{E(origin + PreviewImagePath)}\" />\n<meta property=\"og:image:type\" content=\"image/png\" />\n")
          .Append("<meta property=\"og:image:width\" content=\"1200\" />\n<meta property=\"og:image:height\" content=\"630\" />\n<meta name=\"twitter:card\" content=\"summary_large_image\" />\n")
          .Append("<link rel=\"icon\" type=\"image/svg+xml\" href=\"/_content/RaldaRix.Shared/brand/raldarix-icono.svg\" />\n")
          .Append("<link rel=\"stylesheet\" href=\"/directorio/directorio.css\" />\n");
        // The script is deferred, so it runs after the document is parsed and can find the filter
        // and list elements by id.
        if (script)
            sb.Append($"<script defer src=\"/directorio/directorio.js\"></script>\n");
        sb.Append("</head>\n<body>\n<header class=\"top\"><img src=\"/_content/RaldaRix.Shared/brand/raldarix-icono.svg\" alt=\"\" width=\"28\" height=\"28\" />")
          .Append("<a class=\"brand\" href=\"/profesionales\">RaldaRix <small>Profesionales</small></a></header>\n<main>\n")
          .Append(bodyHtml)
          .Append($"\n</main>\n<footer class=\"foot\"><p class=\"notice\">{E(DirectoryTexts.Disclaimer)}</p>")
          .Append($"<p class=\"small muted\">{E("Los datos de cada perfil los escribe y los autoriza el propio profesional. RaldaRix no recibe ni guarda datos de pacientes en este directorio.")}</p></footer>\n</body>\n</html>\n");
        return sb.ToString();
    }
}
