/*
 * Shows, under one Doki answer, which library passages backed it. With no passages it renders only
 * a warning that the answer comes from the model alone, then stops. Otherwise DokiAnswer.Citations
 * turns the passages into text and optional-link pairs, each rendered as a list item. After a
 * fixed reminder to check the source, DokiAnswer.Credits adds one credit line per entry it
 * returns.
 */
using RaldaRix.Core.Knowledge;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace RaldaRix.Shared.Components;

/// <summary>De dónde salió lo que dijo Doki.</summary>
public class DokiSources : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<Passage> Sources { get; set; } = Array.Empty<Passage>();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Sources.Count == 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "dks none");
            __builder.OpenComponent<Icon>(2);
            __builder.AddComponentParameter(3, "Name", "alert");
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, " Sin apoyo de la biblioteca: esta respuesta sale solo del modelo. Revísela con más cuidado.");
            __builder.CloseElement();
            // The early return skips the citation list and credits entirely.
            return;
        }

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "dks");
        __builder.AddMarkupContent(7, "<b>Doki consultó en la biblioteca:</b>\n        ");
        __builder.OpenElement(8, "ul");
        // An entry with a null url is shown as plain text. The others open in a new tab with
        // noopener noreferrer, so the opened page gets no handle back to this one.
        foreach (var (text, url) in DokiAnswer.Citations(Sources))
        {
            __builder.OpenElement(9, "li");
            if (url != null)
            {
                __builder.OpenElement(10, "a");
                __builder.AddAttribute(11, "href", url);
                __builder.AddAttribute(12, "target", "_blank");
                __builder.AddAttribute(13, "rel", "noopener noreferrer");
                __builder.AddContent(14, text);
                __builder.CloseElement();
            }
            else
            {
                __builder.AddContent(15, text);
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\n        ");
        __builder.AddMarkupContent(17, "<span class=\"dks-credit\">Compruebe lo importante en la fuente: Doki puede agregar algo que no esté ahí.</span>");
        foreach (var credit in DokiAnswer.Credits(Sources))
        {
            __builder.OpenElement(18, "span");
            __builder.AddAttribute(19, "class", "dks-credit");
            __builder.AddContent(20, credit);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
