/*
 * Builds the third-party licences page directly as a render tree in C#. The intro and the licence
 * box are fixed strings. The three lists and the full licence texts are read from the notices
 * catalogue on every render. Section wraps each group of notices in its own render region, and Row
 * turns each notice into a fragment. Inside both, sequence numbering starts again from zero, so it
 * cannot clash with the page's own numbers. The component holds no state, so each render shows the
 * catalogue as it is at that moment.
 */
using RaldaRix.Core.Legal;
using RaldaRix.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// Avisos de las licencias de terceros. Lee la lista y los textos de las licencias que
/// van en <see cref="ThirdPartyNotices"/>, así que cambiar una versión o un aviso en ese archivo lo deja
/// reflejado aquí sin tocar esta página. La ruta <c>/licencias</c> no lleva pedido de autenticación:
/// ahí sólo hay texto público.
/// </summary>
[Route("/licencias")]
public class Licencias : ComponentBase
{
    /// <summary>
    /// Sequence numbers 0–33 are fixed per source position and reused on every loop pass, which
    /// lets the renderer's diff match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle receives its text through the ChildContent parameter, so the title is passed
        // as a fragment that writes a single text node.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Licencias y créditos · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(3, "article");
        builder.AddAttribute(4, "class", "lc");

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "eyebrow");
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "info");
        builder.CloseComponent();
        builder.AddContent(9, " RaldaRix");
        builder.CloseElement();

        // AddMarkupContent inserts its string as raw HTML without encoding. Only fixed literals go
        // through it. Values from the catalogue go through AddContent, which encodes them as text.
        builder.AddMarkupContent(10, "<h1>Licencias y créditos</h1>");
        builder.AddMarkupContent(11, "<p class=\"muted\">RaldaRix se apoya en programas y datos de otras personas e instituciones. Aquí están sus nombres, sus licencias y los avisos que piden mostrar. Ninguna de ellas respalda ni avala este producto.</p>");
        builder.AddMarkupContent(12, "<p class=\"muted small\">Revisado el 13 de noviembre de 2026. Donde dice <span class=\"lc-tag\">Por confirmar</span>, todavía no pudimos comprobar la licencia en la página de su dueño.</p>");

        // The calls run in page order: packages, then the licence box, then data sources, then
        // models.
        Section(builder, 13, "Programas que usa RaldaRix",
            "Son piezas de programa que vienen dentro de la app. Algunas solo van en Windows o solo en Android.",
            NoticeKind.Package);

        builder.AddMarkupContent(14,
            "<div class=\"lc-box\">" +
            "<p><b>Biblioteca con licencia LGPL.</b> RaldaRix usa la biblioteca iTextSharp.LGPLv2.Core, que está bajo la licencia GNU LGPL versión 2. Se usa sin cambios. En la app de Windows va en un archivo aparte (iTextSharp.LGPLv2.Core.dll), que usted puede cambiar por otra versión compatible. Su código fuente está publicado por su autor; si no lo encuentra, escríbanos a <a href=\"mailto:soporte@norrevik.example\">soporte@norrevik.example</a> y se lo enviamos.</p>" +
            "<p><b>Piezas con licencia Apache 2.0.</b> Se entregan sin cambios. El texto completo de la licencia está al final de esta página, y el aviso de cada pieza que trae uno aparece debajo de su nombre.</p>" +
            "</div>");

        Section(builder, 15, "Datos y fuentes",
            "De aquí salen los medicamentos, los diagnósticos y los textos que la app le muestra. Son datos de referencia: no hay datos de pacientes.",
            NoticeKind.Data);

        Section(builder, 16, "Inteligencia artificial que usted instala",
            "No vienen dentro de RaldaRix: usted las instala, o la app las descarga cuando usted lo pide. Funcionan en su equipo.",
            NoticeKind.Model);

        builder.AddMarkupContent(17, "<h2>Textos de las licencias</h2>");
        builder.AddMarkupContent(18, "<p class=\"lc-lead\">Estos son los textos completos, tal como los publican sus autores (en inglés). Donde dice «copyright holders», el titular es el que figura junto a cada pieza de la lista.</p>");

        // Each licence text becomes one collapsible details block. If the collection is empty, the
        // heading and lead above still render with nothing under them.
        foreach (LicenseText text in ThirdPartyNotices.LicenseTexts)
        {
            builder.OpenElement(19, "details");
            builder.AddAttribute(20, "class", "lc-text");
            builder.OpenElement(21, "summary");
            builder.AddContent(22, text.Title);
            builder.AddContent(23, " ");
            builder.OpenElement(24, "a");
            builder.AddAttribute(25, "href", text.Url);
            builder.AddAttribute(26, "target", "_blank");
            builder.AddAttribute(27, "rel", "noopener noreferrer");
            // Stops the link's click from propagating to the enclosing summary element, which
            // would otherwise also receive it.
            builder.AddEventStopPropagationAttribute(28, "onclick", true);
            builder.AddContent(29, "Texto oficial");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(30, "pre");
            // The pre text is marked as English because the licence texts are kept as published in
            // English while the rest of the page is Spanish.
            builder.AddAttribute(31, "lang", "en");
            builder.AddContent(32, text.Text);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The href has no leading slash, so it resolves against the document's base href.
        builder.AddMarkupContent(33, "<p class=\"muted small lc-foot\"><a href=\"privacidad\">Política de privacidad</a></p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Each caller passes its own outer sequence number (13, 15 or 16), and OpenRegion gives the
    /// inner frames a fresh numbering from 0. That is why all three sections can reuse 0–7. A kind
    /// with no notices still renders its heading, lead and an empty list.
    /// </summary>
    private static void Section(RenderTreeBuilder builder, int sequence, string title, string lead, NoticeKind kind)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h2");
        builder.AddContent(1, title);
        builder.CloseElement();
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "lc-lead");
        builder.AddContent(4, lead);
        builder.CloseElement();
        builder.OpenElement(5, "ul");
        builder.AddAttribute(6, "class", "lc-list");
        foreach (ThirdPartyNotice n in ThirdPartyNotices.Of(kind))
        {
            // AddContent with a fragment invokes it inside its own region, so Row's numbering 0–37
            // stays separate from this method's.
            builder.AddContent(7, Row(n));
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The lambda captures the notice and runs when the fragment is added. License and Holder are
    /// always written, and every other field only appears when present.
    /// </summary>
    private static RenderFragment Row(ThirdPartyNotice n) => builder =>
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "lc-row");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "lc-name");
        builder.OpenElement(4, "b");
        builder.AddContent(5, n.Name);
        builder.CloseElement();
        // An empty Version omits the span entirely. For example, "" renders just the bold name,
        // while "2.1" adds a version span after it.
        if (n.Version.Length > 0)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "lc-ver");
            builder.AddContent(8, n.Version);
            builder.CloseElement();
        }
        // Adds the same fixed tag that the intro paragraph explains, so the legend and the rows
        // use the same markup.
        if (n.Unconfirmed)
        {
            builder.AddMarkupContent(9, "<span class=\"lc-tag\">Por confirmar</span>");
        }
        builder.CloseElement();

        // A null Use skips the paragraph. Note, Attribution, Url and LicenseUrl below follow the
        // same rule.
        if (n.Use is not null)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "lc-use");
            builder.AddContent(12, n.Use);
            builder.CloseElement();
        }

        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "lc-meta");
        builder.OpenElement(15, "span");
        builder.AddMarkupContent(16, "<b>Licencia:</b> ");
        builder.AddContent(17, n.License);
        builder.CloseElement();
        builder.OpenElement(18, "span");
        builder.AddContent(19, n.Holder);
        builder.CloseElement();
        builder.CloseElement();

        if (n.Note is not null)
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "lc-note");
            builder.AddContent(22, n.Note);
            builder.CloseElement();
        }
        if (n.Attribution is not null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "lc-attr");
            builder.AddContent(25, n.Attribution);
            builder.CloseElement();
        }

        // This paragraph is always emitted, even when both URLs are null. In that case it stays
        // empty.
        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "lc-links");
        if (n.Url is not null)
        {
            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "href", n.Url);
            builder.AddAttribute(30, "target", "_blank");
            builder.AddAttribute(31, "rel", "noopener noreferrer");
            builder.AddContent(32, "Página oficial");
            builder.CloseElement();
        }
        if (n.LicenseUrl is not null)
        {
            builder.OpenElement(33, "a");
            builder.AddAttribute(34, "href", n.LicenseUrl);
            builder.AddAttribute(35, "target", "_blank");
            builder.AddAttribute(36, "rel", "noopener noreferrer");
            builder.AddContent(37, "Licencia");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    };
}
