using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Card;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// «Directo al chip»: lee el DNIe puesto en el lector (<see cref="ICardReaderService"/>)
/// y muestra lo que trae: sus certificados, sus claves y sus PIN.
/// </summary>
[Route("/dnie")]
public sealed class Dnie : ComponentBase, IDisposable
{
    [Inject] private ICardReaderService Reader { get; set; } = default!;

    private CancellationTokenSource? _cts;
    private bool _waiting;
    private string? _error;
    private CardReport? _report;

    private async Task Read()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        _waiting = true;
        _error = null;
        _report = null;
        try
        {
            using var card = await Reader.WaitForCardAsync(_cts.Token);
            _report = await Task.Run(() => CardExplorer.Explore(card), _cts.Token);
        }
        catch (OperationCanceledException) { _error = "No se puso ninguna tarjeta en el lector."; }
        catch (Exception ex) when (ex is CardException or NotSupportedException or InvalidOperationException) { _error = ex.Message; }
        finally { _waiting = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "DNIe · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stage");
        builder.AddMarkupContent(5, "<header class=\"stage-head\"><span class=\"eyebrow\">Mi firma</span><h1>Directo al chip del DNIe</h1><p class=\"stage-sub\">Ponga su DNIe electrónico en el lector para ver los certificados que trae.</p></header>");

        var problem = Reader.IsSupported ? Reader.Problem : Reader.Problem ?? "Este equipo no lee tarjetas.";
        if (problem != null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "alert warn");
            builder.AddContent(8, problem);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "btn primary");
            builder.AddAttribute(12, "disabled", _waiting);
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Read));
            builder.OpenComponent<Icon>(14);
            builder.AddComponentParameter(15, "Name", "idcard");
            builder.CloseComponent();
            builder.AddContent(16, _waiting ? " Esperando la tarjeta…" : " Leer el DNIe");
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "alert bad");
            builder.AddAttribute(19, "role", "alert");
            builder.AddContent(20, _error);
            builder.CloseElement();
        }

        if (_report is { } r)
        {
            builder.OpenElement(21, "section");
            builder.AddAttribute(22, "class", "card");
            builder.AddMarkupContent(23, "<h2>Certificados</h2>");
            if (r.Certificates.Count == 0)
                builder.AddMarkupContent(24, "<p class=\"muted\">La tarjeta no trae certificados legibles.</p>");
            builder.OpenElement(25, "ul");
            foreach (var c in r.Certificates)
            {
                builder.OpenElement(26, "li");
                builder.OpenElement(27, "b");
                builder.AddContent(28, c.IsSigning ? "Firma" : "Autenticación");
                builder.CloseElement();
                builder.AddContent(29, $" · {c.Certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)} · vence el {c.Certificate.NotAfter:dd/MM/yyyy}");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "muted small");
            builder.AddContent(32, $"{r.Keys.Count} claves · {r.Pins.Count} PIN");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    public void Dispose() => _cts?.Cancel();
}
