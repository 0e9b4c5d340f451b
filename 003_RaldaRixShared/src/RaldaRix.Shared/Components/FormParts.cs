using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Piezas de formulario que comparten <see cref="ProfileForm"/>, la administración de la
/// clínica y el superadministrador: un campo con su etiqueta y el aviso de error.
/// </summary>
internal static class FormParts
{
    /// <summary>
    /// Un <c>label.field</c> con su texto y un <c>input</c> ligado a <paramref name="set"/>;
    /// <paramref name="receiver"/> es el componente que se vuelve a dibujar al escribir.
    /// Usa las secuencias <paramref name="seq"/> a <paramref name="seq"/> + 8.
    /// </summary>
    public static void Field(RenderTreeBuilder b, int seq, object receiver, string label, string value, Action<string> set,
        string? type = null, string? placeholder = null)
    {
        b.OpenElement(seq, "label");
        b.AddAttribute(seq + 1, "class", "field");
        b.OpenElement(seq + 2, "span");
        b.AddContent(seq + 3, label);
        b.CloseElement();
        b.OpenElement(seq + 4, "input");
        if (type != null)
            b.AddAttribute(seq + 5, "type", type);
        b.AddAttribute(seq + 6, "value", value);
        if (placeholder != null)
            b.AddAttribute(seq + 7, "placeholder", placeholder);
        b.AddAttribute(seq + 8, "oninput", EventCallback.Factory.CreateBinder(receiver, set, value));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>El aviso <c>p.alert.bad</c> con <paramref name="error"/>; nada si no hay error. Secuencias <paramref name="seq"/> a <paramref name="seq"/> + 3.</summary>
    public static void Error(RenderTreeBuilder b, int seq, string? error)
    {
        if (error == null)
            return;
        b.OpenElement(seq, "p");
        b.AddAttribute(seq + 1, "class", "alert bad");
        b.AddAttribute(seq + 2, "role", "alert");
        b.AddContent(seq + 3, error);
        b.CloseElement();
    }
}
