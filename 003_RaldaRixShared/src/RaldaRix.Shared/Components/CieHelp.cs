/*
 * Shows a button that opens a CIE-10 code search under the diagnosis question. Once opened, each
 * keystroke runs a search and draws up to 12 matches. Picking a match closes the search and passes
 * the diagnosis to the parent through OnPick. All state lives in three fields: _open, _query and
 * _hits. They are reset together in Pick, so reopening always starts from an empty box.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Clinical;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Ayuda para el código CIE-10 bajo la pregunta del diagnóstico: se busca por
/// código o por palabras y se elige uno de la lista.
/// </summary>
public class CieHelp : ComponentBase
{
    [Inject] private ClinicalAssist Assist { get; set; } = default!;

    [Parameter] public EventCallback<Diagnosis> OnPick { get; set; }

    private bool _open;
    private string _query = "";
    private IReadOnlyList<Diagnosis> _hits = Array.Empty<Diagnosis>();

    /// <summary>
    /// _query keeps the text exactly as typed, so the input shows it back unchanged. Only the
    /// trimmed length decides whether to search: "J" or " J " gives an empty list, while "J0" calls
    /// Diagnoses.Search with a limit of 12.
    /// </summary>
    private void Search(string q)
    {
        _query = q;
        _hits = q.Trim().Length < 2 ? Array.Empty<Diagnosis>() : Assist.Parser.Diagnoses.Search(q, 12);
    }

    /// <summary>
    /// The state is cleared before OnPick runs, so the next render shows the closed button again,
    /// whatever the parent does with the diagnosis.
    /// </summary>
    private async Task Pick(Diagnosis d)
    {
        _open = false;
        _query = "";
        _hits = Array.Empty<Diagnosis>();
        await OnPick.InvokeAsync(d);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cie-help");
        // While closed, the button and the outer div are both closed here before returning. That
        // is why two CloseElement calls appear in this branch.
        if (!_open)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "btn ghost small");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = true));
            builder.OpenComponent<Icon>(6);
            builder.AddComponentParameter(7, "Name", "search");
            builder.CloseComponent();
            builder.AddContent(8, " Buscar el código CIE-10");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "search");
        builder.AddAttribute(12, "class", "cie-q");
        builder.AddAttribute(13, "placeholder", "Código o palabras: J06, faringitis…");
        builder.AddAttribute(14, "aria-label", "Buscar en la CIE-10");
        builder.AddAttribute(15, "value", _query);
        builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Search(e.Value?.ToString() ?? "")));
        builder.CloseElement();

        if (_hits.Count > 0)
        {
            builder.OpenElement(20, "ul");
            builder.AddAttribute(21, "class", "cie-list");
            foreach (var d in _hits)
            {
                builder.OpenElement(22, "li");
                // The code is the key, so each li stays tied to its diagnosis while the list
                // changes between keystrokes. Blazor rejects duplicate sibling keys, so a result
                // list must not repeat a code.
                builder.SetKey(d.Code);
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "type", "button");
                builder.AddAttribute(25, "class", "cie-hit");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(d)));
                builder.OpenElement(27, "b");
                builder.AddContent(28, d.Code);
                builder.CloseElement();
                builder.AddContent(29, " " + d.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_query.Trim().Length >= 2)
        {
            builder.AddMarkupContent(30, "<p class=\"muted small\">Sin coincidencias. Pruebe con otra palabra o con el código.</p>");
        }
        builder.CloseElement();
    }
}
