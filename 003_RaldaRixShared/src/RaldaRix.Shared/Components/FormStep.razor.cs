using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Un paso del acordeón del registro de profesional: un carril numerado con
/// título, estado compacto y, al estar activo, el detalle + CTA "Continuar".
/// Lo resuelto y plegado muestra ✓ en lugar del número.
/// </summary>
public class FormStep : ComponentBase
{
  /// <summary>Número que se muestra en la marca del paso.</summary>
  [Parameter, EditorRequired] public int Number { get; set; }

  [Parameter, EditorRequired] public string Title { get; set; } = "";

  /// <summary>Kicker pequeño encima del título ("Verificación de identidad").</summary>
  [Parameter] public string? Kicker { get; set; }

  /// <summary>Resumen (plegado). Si está vacío y Optional → "Opcional";
  /// si está vacío → "Pendiente".</summary>
  [Parameter] public string? Summary { get; set; }

  /// <summary>Sub-hint que se muestra con el paso abierto.</summary>
  [Parameter] public string? Hint { get; set; }

  [Parameter] public bool Open { get; set; }

  /// <summary>Paso ya resuelto: marca ✓ (plegado) y botón destacado.</summary>
  [Parameter] public bool Done { get; set; }

  /// <summary>El botón "Continuar" queda habilitado aunque el paso no esté resuelto.</summary>
  [Parameter] public bool Optional { get; set; }

  /// <summary>Alterna abierto/cerrado (lo invoca el header).</summary>
  [Parameter] public EventCallback OnToggle { get; set; }

  /// <summary>Null en el último paso: sin botón "Continuar".</summary>
  [Parameter] public EventCallback? Next { get; set; }

  /// <summary>Etiqueta del botón; por defecto "Continuar".</summary>
  [Parameter] public string? NextLabel { get; set; }

  [Parameter] public RenderFragment? ChildContent { get; set; }

  /// <summary>
  /// Sequence numbers are fixed per source position so the diff can match frames across renders;
  /// keep each literal unique and unchanged when branches toggle.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // Continue stays disabled until the step is done, unless it is optional; the same flag shows
    // the "*" hint below.
    var locked = !Done && !Optional;

    builder.OpenElement(0, "section");
    builder.AddAttribute(1, "class", "step " + (Open ? "open" : "") + " " + (Done ? "done" : ""));

    // Header: marca, título y chevron.
    builder.OpenElement(2, "button");
    // Without type="button", a click inside an enclosing form would submit it.
    builder.AddAttribute(3, "type", "button");
    builder.AddAttribute(4, "class", "step-head");
    builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggle));
    builder.AddAttribute(6, "aria-expanded", Open ? "true" : "false");

    builder.OpenElement(7, "span");
    builder.AddAttribute(8, "class", "step-num");
    // The check mark appears only when collapsed; an open step always shows its number, even if
    // done.
    if (Done && !Open)
    {
      builder.OpenComponent<Icon>(9);
      builder.AddComponentParameter(10, "Name", "check");
      builder.CloseComponent();
    }
    else
    {
      builder.AddContent(11, Number);
    }
    builder.CloseElement();
    // Keeps the whitespace between the inline spans.
    builder.AddMarkupContent(12, "\r\n        ");

    builder.OpenElement(13, "span");
    builder.AddAttribute(14, "class", "step-title");
    if (Kicker != null)
    {
      builder.OpenElement(15, "span");
      builder.AddAttribute(16, "class", "step-kicker");
      builder.AddContent(17, Kicker);
      builder.CloseElement();
    }
    builder.OpenElement(18, "b");
    builder.AddContent(19, Title);
    builder.CloseElement();
    if (!Open)
    {
      // Whitespace-only Summary counts as empty, so it falls back to "Opcional" or "Pendiente".
      var summary = string.IsNullOrWhiteSpace(Summary)
        ? (Optional ? "Opcional" : "Pendiente")
        : Summary;
      builder.OpenElement(20, "span");
      builder.AddAttribute(21, "class", "step-summary");
      builder.AddContent(22, summary);
      builder.CloseElement();
    }
    else if (Hint != null)
    {
      builder.OpenElement(23, "span");
      builder.AddAttribute(24, "class", "step-summary");
      builder.AddContent(25, Hint);
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.AddMarkupContent(26, "\r\n        ");

    builder.OpenElement(27, "span");
    builder.AddAttribute(28, "class", "step-chevron");
    builder.OpenComponent<Icon>(29);
    builder.AddComponentParameter(30, "Name", "arrow");
    builder.CloseComponent();
    builder.CloseElement();

    builder.CloseElement();

    // Cuerpo: sólo con el paso abierto.
    if (Open)
    {
      builder.OpenElement(31, "div");
      builder.AddAttribute(32, "class", "step-body");
      builder.AddContent(33, ChildContent);

      // A null Next marks the last step, so the whole footer is omitted.
      if (Next.HasValue)
      {
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "step-foot");

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", "btn " + (Done ? "primary glow" : ""));
        // Blazor drops the disabled attribute entirely when the value is false.
        builder.AddAttribute(39, "disabled", locked);
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next.Value));
        builder.AddContent(41, NextLabel ?? "Continuar");
        builder.AddContent(42, " ");
        builder.OpenComponent<Icon>(43);
        builder.AddComponentParameter(44, "Name", "arrow");
        builder.CloseComponent();
        builder.CloseElement();

        // Shown only while the button is disabled.
        if (locked)
        {
          builder.AddMarkupContent(45, "<span class=\"muted small\">Complete lo marcado con *</span>");
        }

        builder.CloseElement();
      }

      builder.CloseElement();
    }

    builder.CloseElement();
  }
}
