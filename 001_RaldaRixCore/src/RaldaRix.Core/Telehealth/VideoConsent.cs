using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using RaldaRix.Core.Agenda;

namespace RaldaRix.Core.Telehealth;

/// <summary>
/// Los datos del profesional y del consultorio que llenan el texto del consentimiento de videollamada.
/// </summary>
public sealed record VideoConsentValues(
    string? Professional,
    string? Registration,
    string? Office,
    string? Price,
    string Relay);

/// <summary>El texto del consentimiento de videollamada y su huella.</summary>
public static class VideoConsent
{
    /// <summary>Versión de este texto.</summary>
    public const string Version = "1.0-video";

    /// <summary>Cuántas casillas son obligatorias.</summary>
    public const int RequiredItems = 2;

    /// <summary>
    /// La línea del texto que dice por dónde pasa la llamada según el relé configurado.
    /// </summary>
    public static string RelayLine(string relay) => relay switch
    {
        "cloudflare" => "- Si su red no permite la conexión directa, la llamada pasa, cifrada, por un servidor de apoyo de Cloudflare, Inc. (red mundial, puede estar fuera del Perú). Ese servidor no puede ver ni oír la llamada; solo conoce datos técnicos de la conexión (dirección IP y horario).",
        "coturn" => "- Si su red no permite la conexión directa, la llamada pasa, cifrada, por un servidor de apoyo de NORREVIK, que puede estar fuera del Perú. Ese servidor no puede ver ni oír la llamada; solo conoce datos técnicos de la conexión (dirección IP y horario).",
        _ => "- La llamada solo funciona con conexión directa entre los dos equipos.",
    };

    /// <summary>
    /// El texto que se le muestra al paciente, rellenado con los datos del profesional y del consultorio.
    /// </summary>
    public static string Render(VideoConsentValues v)
    {
        // The professional text is computed once and reused for both the «Profesional» and
        // «Responsable» lines, so the two always match. Registration is trimmed and appended after
        // a comma only when it is not blank.
        var professional = MessageTemplates.DoctorText(v.Professional);
        var b = new StringBuilder();
        // Render emits only "\n" line breaks. Any change to this text, including whitespace or
        // line order, changes the Sha256 fingerprint of every offer built from it.
        b.Append($"CONSENTIMIENTO PARA LA TELECONSULTA Y EL USO DE SUS DATOS\n");
        b.Append($"Profesional: {professional}{(string.IsNullOrWhiteSpace(v.Registration) ? "" : ", " + v.Registration.Trim())}\n");
        // Office and Price lines are left out entirely when blank, so the hash of a filled and an
        // unfilled text always differs.
        if (!string.IsNullOrWhiteSpace(v.Office)) b.Append($"Consultorio: {v.Office.Trim()}\n");
        b.Append('\n');

        b.Append("SOBRE LA TELECONSULTA\n");
        b.Append("- Es una consulta a distancia por videollamada. El profesional no puede examinarle físicamente: si hace falta, le pedirá una consulta presencial o exámenes.\n");
        b.Append("- No es para emergencias. Ante una emergencia, acuda de inmediato a la emergencia más cercana.\n");
        b.Append("- Al inicio mostrará su documento de identidad a la cámara; no se guarda una foto de su documento. La videollamada no se graba.\n");
        b.Append("- Si corresponde, recibirá su receta o su descanso médico en PDF, con un código QR para verificarlo.\n");
        if (!string.IsNullOrWhiteSpace(v.Price)) b.Append($"- Costo: {v.Price.Trim()}\n");
        b.Append("- Puede no aceptar o retirar esta autorización cuando quiera, sin perder su derecho a atenderse en persona. Vale para sus próximas teleconsultas con este profesional hasta que la retire.\n");

        b.Append('\n');
        b.Append("SOBRE LA VIDEOLLAMADA\n");
        b.Append("- La imagen y el sonido van directo entre su equipo y el del profesional, cifrados de punta a punta.\n");
        b.Append("- El servidor de RaldaRix (NORREVIK) solo pone en contacto a los dos equipos: no recibe su nombre, su documento ni lo que se dice, y no guarda nada.\n");
        // Only "cloudflare" and "coturn" select a relay line. Any other value, including an empty
        // one, produces the direct-connection-only line.
        b.Append(RelayLine(v.Relay)).Append('\n');

        b.Append('\n');
        b.Append("SOBRE SUS DATOS PERSONALES (Ley 29733)\n");
        b.Append($"- Responsable: {professional}{(string.IsNullOrWhiteSpace(v.Registration) ? "" : ", " + v.Registration.Trim())}\n");
        b.Append("- Su nombre, su documento y esta aceptación llegan solo al equipo del profesional, por la misma conexión cifrada. Sus datos de identificación, de contacto y de salud (datos sensibles) se usan solo para atenderle, llevar su historia clínica y emitir sus documentos. Son necesarios para la teleconsulta.\n");
        b.Append("- Nadie vende ni cede sus datos.\n");
        b.Append("- Puede pedir ver, corregir o borrar sus datos, o retirar sus autorizaciones, escribiendo al profesional.\n");

        b.Append('\n');
        // The version footer is part of the hashed text, so the same body under two versions never
        // shares a hash.
        b.Append($"(Texto versión {Version})");
        return b.ToString();
    }

    /// <summary>SHA-256 en hex minúsculas sobre UTF-8, con los saltos de línea normalizados.</summary>
    public static string Sha256(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n"))));

    /// <summary>Las casillas, en el orden en que el paciente las marca.</summary>
    public static readonly IReadOnlyList<string> Items =
    [
        "Acepto la atención por teleconsulta (videollamada).",
        "Autorizo el uso de mis datos personales y de salud para esta atención.",
        "Autorizo que me envíen mis documentos (receta, descanso) por esta videollamada y por WhatsApp o correo.",
        "Autorizo recibir recordatorios de mis citas por WhatsApp o correo.",
    ];

    /// <summary>La oferta: el texto ya rellenado, su huella y las casillas.</summary>
    public static ConsentOffer Offer(VideoConsentValues v)
    {
        // The fingerprint is taken over exactly the rendered text. Sha256 turns CRLF into LF
        // before hashing, so a copy that picked up Windows line endings still hashes the same.
        var text = Render(v);
        // Items is the single static list, shared by every offer.
        return new ConsentOffer(Version, text, Sha256(text), Items);
    }
}

/// <summary>El consentimiento de videollamada que se le enseña al paciente, con su huella.</summary>
/// <param name="Version">La versión de este texto.</param>
/// <param name="Text">El texto ya rellenado con los datos del consultorio.</param>
/// <param name="Sha256">La huella de ese texto.</param>
/// <param name="Items">Las casillas que el paciente marca, en orden.</param>
public sealed record ConsentOffer(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("items")] IReadOnlyList<string> Items);
