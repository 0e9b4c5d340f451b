using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Card;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// «Directo al chip»: lee el DNIe puesto en el lector (<see cref="ICardReaderService"/>)
/// y muestra lo que trae: sus certificados, sus claves y sus PIN. Luego abre la firma con él:
/// el CAN abre el canal PACE si la tarjeta lo publica, el PIN calibra la llave
/// (<see cref="DnieSigningKey"/>) y la sesión de firma queda abierta por la duración elegida.
/// </summary>
[Route("/dnie")]
public sealed class Dnie : ComponentBase, IDisposable
{
    [Inject] private ICardReaderService Reader { get; set; } = default!;
    [Inject] private SigningSession Session { get; set; } = default!;
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>La página a la que «Mi firma» vuelve después (la trae y la revisa «Mi firma»).</summary>
    [SupplyParameterFromQuery(Name = "volver")] public string? Return { get; set; }

    private CancellationTokenSource? _cts;
    private bool _waiting;
    private string? _error;
    private CardReport? _report;
    private IApduTransport? _card;      // la tarjeta leída, hasta que la llave la tome
    private IApduTransport? _channel;   // la tarjeta o su canal PACE, listo para el PIN
    private PaceInfo? _pace;
    private PinStatus? _pin;
    private string _can = "", _pinText = "";

    private async Task Read()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        _waiting = true;
        _error = null;
        _report = null;
        Release();
        try
        {
            _card = await Reader.WaitForCardAsync(_cts.Token);
            var card = _card;
            _report = await Task.Run(() => CardExplorer.Explore(card), _cts.Token);
            _pace = await Task.Run(() => CardPace(card), _cts.Token);
            if (_pace is null)
                await Task.Run(() => Ready(card), _cts.Token);
        }
        catch (OperationCanceledException) { _error = "No se puso ninguna tarjeta en el lector."; }
        catch (Exception ex) when (ex is CardException or NotSupportedException or InvalidOperationException) { _error = ex.Message; }
        finally { _waiting = false; }
    }

    /// <summary>La variante PACE que publica la tarjeta (EF.CardAccess), o null si no publica ninguna.</summary>
    private static PaceInfo? CardPace(IApduTransport card)
    {
        try
        {
            var infos = Pace.ReadCardAccess(card);
            return infos.FirstOrDefault(i => i.IsSupported) ?? infos.FirstOrDefault();
        }
        catch (CardException) { return null; }
    }

    /// <summary>El canal para el PIN: lo que la tarjeta trae por él y cuántos intentos le quedan al PIN.</summary>
    private void Ready(IApduTransport channel)
    {
        if (!ReferenceEquals(channel, _card))
            _report = CardExplorer.Explore(channel);
        _pin = DnieSigningKey.ProbePin(channel, _report!, null);
        _channel = channel;
    }

    /// <summary>Abre el canal PACE con el CAN impreso en el DNIe.</summary>
    private Task Connect() => Step(() => Ready(Pace.Establish(_card!, _can, _pace!)));

    /// <summary>Calibra la llave con el PIN y abre la firma por la duración elegida en «Mi firma».</summary>
    private async Task Open()
    {
        if (await Step(() =>
            {
                var key = DnieSigningKey.Calibrate(_channel!, _report!, _pinText, _pin!.Reference);
                _card = _channel = null;   // la tarjeta es ahora de la llave
                Session.OpenDnie(key, TimeSpan.FromMinutes(Profiles.Current.SessionMinutes));
            }))
            Nav.NavigateTo(Return is null ? "mi-firma" : "mi-firma?volver=" + Uri.EscapeDataString(Return));
    }

    /// <summary>Un paso con la tarjeta; su error queda a la vista.</summary>
    private async Task<bool> Step(Action step)
    {
        _waiting = true;
        _error = null;
        try { await Task.Run(step); return true; }
        catch (Exception ex) when (ex is CardException or SigningException) { _error = ex.Message; return false; }
        finally { _waiting = false; }
    }

    /// <summary>Suelta la tarjeta leída (el canal PACE la suelta con él).</summary>
    private void Release()
    {
        (_channel ?? _card)?.Dispose();
        _card = _channel = null;
        _pace = null;
        _pin = null;
        _can = _pinText = "";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "DNIe · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stage");
        builder.AddMarkupContent(5, "<header class=\"stage-head\"><span class=\"eyebrow\">Mi firma</span><h1>Directo al chip del DNIe</h1><p class=\"stage-sub\">Ponga su DNIe electrónico en el lector para ver los certificados que trae y abrir su firma con él.</p></header>");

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

        if (_card != null && _channel == null && _pace != null)
        {
            builder.OpenElement(33, "section");
            builder.AddAttribute(34, "class", "card");
            builder.AddMarkupContent(35, "<h2>Canal seguro</h2>");
            FormParts.Field(builder, 36, this, "CAN (los 6 dígitos impresos en el DNIe)", _can, v => _can = v);
            AddButton(builder, 45, "Conectar con el DNIe", Connect);
            builder.CloseElement();
        }
        else if (_channel != null && _pin != null)
        {
            builder.OpenElement(52, "section");
            builder.AddAttribute(53, "class", "card");
            builder.AddMarkupContent(54, "<h2>PIN del DNIe</h2>");
            if (_pin.AttemptsLeft is int left)
            {
                builder.OpenElement(55, "p");
                builder.AddAttribute(56, "class", "muted small");
                builder.AddContent(57, left == 1 ? "Le queda 1 intento: si se equivoca, el DNIe se bloquea." : $"Le quedan {left} intentos.");
                builder.CloseElement();
            }
            FormParts.Field(builder, 58, this, "PIN", _pinText, v => _pinText = v, type: "password");
            AddButton(builder, 67, "Abrir la firma", Open);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>El botón de un paso, desactivado mientras la tarjeta trabaja. Secuencias <paramref name="seq"/> a <paramref name="seq"/> + 5.</summary>
    private void AddButton(RenderTreeBuilder builder, int seq, string text, Func<Task> onClick)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        builder.AddAttribute(seq + 2, "class", "btn primary");
        builder.AddAttribute(seq + 3, "disabled", _waiting);
        builder.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(seq + 5, text);
        builder.CloseElement();
    }

    public void Dispose()
    {
        _cts?.Cancel();
        Release();
    }
}
