/*
 * Renders one certificate as a radio-style pick button with holder, status badge and expiry date,
 * plus a toggle that opens a list of the certificate's details. Usability, expiry and the badge
 * label are recomputed from DateTime.Now on every render, so a certificate that expires while
 * shown changes look at its next render. Picking only raises OnPick with the certificate. Selected
 * comes back from the parent, so the row keeps no selection state of its own; its only local state
 * is the expand flag.
 */
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// One selectable certificate row: a radio circle, the holder name, the
/// use badge and the validity dates, with a toggle for the full details.
/// An expired certificate keeps its place, dimmed and unselectable — rows
/// never shift or vanish, so where to click is learned once.
/// <c>ShowProvider</c> adds the name of the issuing entity.
/// </summary>
public class CertificateRow : ComponentBase
{
    /// <summary>
    /// A valueless attribute on every element, repeated inside the literal dt and dd markup
    /// strings; change all occurrences together.
    /// </summary>
    private const string Scope = "b-hrqfe6qg1a";

    /// <summary>The certificate shown on this row.</summary>
    [Parameter, EditorRequired] public CertificateInfo Cert { get; set; } = null!;

    /// <summary>True while this certificate is the picked one.</summary>
    [Parameter] public bool Selected { get; set; }

    /// <summary>Refuse the pick even for a usable certificate.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Show the name of the issuing entity.</summary>
    [Parameter] public bool ShowProvider { get; set; }

    /// <summary>Fires with this certificate when the doctor picks it.</summary>
    [Parameter] public EventCallback<CertificateInfo> OnPick { get; set; }

    /// <summary>
    /// Per-instance expand flag, starting collapsed. It is not reported to the parent and survives
    /// re-renders caused by new parameters.
    /// </summary>
    private bool _details;

    private bool Usable => Cert.IsUsable(DateTime.Now);

    /// <summary>
    /// Expiry takes precedence over use: an expired certificate that can sign shows «Vencido», not
    /// its UseLabel. A valid one that cannot sign shows «No firma».
    /// </summary>
    private string Label => Cert.IsExpired(DateTime.Now) ? "Vencido"
        : Cert.CanSign ? Cert.UseLabel
        : "No firma";

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once here for the badge class and the date wording; Usable and Label each read
        // DateTime.Now separately.
        var expired = Cert.IsExpired(DateTime.Now);

        builder.OpenElement(0, "div");
        // For example, a selected usable row gets "cr on " and an unselected unusable one gets "cr
        // off".
        builder.AddAttribute(1, "class", $"cr {(Selected ? "on" : "")} {(Usable ? "" : "off")}");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "cr-pick");
        builder.AddAttribute(6, "role", "radio");
        builder.AddAttribute(7, "aria-checked", Selected ? "true" : "false");
        // Either an unusable certificate or the parent's Disabled flag blocks the click, so OnPick
        // can only fire for an enabled row; aria-checked still follows Selected.
        builder.AddAttribute(8, "disabled", !Usable || Disabled);
        // Cert is read when the click happens, so the callback carries whatever certificate the
        // row holds at that moment.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(Cert)));
        builder.AddAttribute(10, Scope);

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "cr-radio");
        builder.AddAttribute(13, "aria-hidden", "true");
        builder.AddAttribute(14, Scope);
        // The check icon appears only for the selected row; otherwise the radio circle is empty.
        if (Selected)
        {
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, "Name", "check");
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "cr-main");
        builder.AddAttribute(20, Scope);
        builder.OpenElement(21, "b");
        builder.AddAttribute(22, Scope);
        builder.AddContent(23, Cert.Holder);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n            ");

        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "cr-meta");
        builder.AddAttribute(27, Scope);
        builder.OpenElement(28, "span");
        // Usable gives "brand"; unusable and expired gives "bad"; unusable but not expired, for
        // example unable to sign, leaves a plain badge.
        builder.AddAttribute(29, "class", "badge " + (Usable ? "brand" : expired ? "bad" : ""));
        builder.AddAttribute(30, Scope);
        builder.AddContent(31, Label);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n                ");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, Scope);
        // Past tense for an expired certificate, so the same date reads «Venció» rather than
        // «Vence».
        builder.AddContent(35, expired ? "Venció" : "Vence");
        builder.AddContent(36, " ");
        // In a .NET custom format the slash becomes the current culture's date separator, so the
        // shown separator can vary by culture.
        builder.AddContent(37, Cert.NotAfter.ToString("dd/MM/yyyy"));
        builder.CloseElement();
        if (ShowProvider)
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "muted");
            builder.AddAttribute(40, Scope);
            builder.AddMarkupContent(41, "· ");
            // Provider is only dereferenced when ShowProvider is on.
            builder.AddContent(42, Cert.Provider.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n    ");

        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "link-btn cr-more");
        builder.AddAttribute(47, "aria-expanded", _details ? "true" : "false");
        // Flips only the local flag. Because the callback targets this component, it re-renders
        // and shows or hides the details list.
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _details = !_details));
        builder.AddAttribute(49, Scope);
        builder.AddContent(50, _details ? "Ocultar detalles" : "Ver detalles");
        builder.CloseElement();

        if (_details)
        {
            builder.OpenElement(51, "dl");
            builder.AddAttribute(52, "class", "cr-details");
            builder.AddAttribute(53, Scope);

            builder.AddMarkupContent(54, "<dt b-hrqfe6qg1a>Titular</dt>");
            builder.OpenElement(55, "dd");
            builder.AddAttribute(56, Scope);
            builder.AddContent(57, Cert.SubjectDn);
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n            ");

            builder.AddMarkupContent(59, "<dt b-hrqfe6qg1a>Emisor</dt>");
            builder.OpenElement(60, "dd");
            builder.AddAttribute(61, Scope);
            builder.AddContent(62, Cert.IssuerDn);
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n            ");

            builder.AddMarkupContent(64, "<dt b-hrqfe6qg1a>Lista de INDECOPI</dt>");
            builder.OpenElement(65, "dd");
            builder.AddAttribute(66, Scope);
            // A null TrustedProvider means the issuer is not on the list and shows «No figura su
            // emisor».
            builder.AddContent(67, Cert.TrustedProvider ?? "No figura su emisor");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n            ");

            builder.AddMarkupContent(69, "<dt b-hrqfe6qg1a>N.° de serie</dt>");
            builder.OpenElement(70, "dd");
            builder.AddAttribute(71, "class", "mono");
            builder.AddAttribute(72, Scope);
            builder.AddContent(73, Cert.SerialNumber);
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n            ");

            builder.AddMarkupContent(75, "<dt b-hrqfe6qg1a>Huella SHA-1</dt>");
            builder.OpenElement(76, "dd");
            builder.AddAttribute(77, "class", "mono");
            builder.AddAttribute(78, Scope);
            builder.AddContent(79, Cert.Thumbprint);
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n            ");

            builder.AddMarkupContent(81, "<dt b-hrqfe6qg1a>Vigencia</dt>");
            builder.OpenElement(82, "dd");
            builder.AddAttribute(83, Scope);
            builder.AddContent(84, Cert.NotBefore.ToString("dd/MM/yyyy"));
            builder.AddContent(85, " al ");
            builder.AddContent(86, Cert.NotAfter.ToString("dd/MM/yyyy"));
            builder.CloseElement();

            // The extra «Uso» row appears only for certificates that cannot sign, matching the «No
            // firma» badge.
            if (!Cert.CanSign)
            {
                builder.AddMarkupContent(87, "<dt b-hrqfe6qg1a>Uso</dt>");
                builder.AddMarkupContent(88, "<dd b-hrqfe6qg1a>Solo para identificarse (no tiene permiso de firma)</dd>");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
