/*
 * Renders the privacy policy page at /privacidad by writing its Blazor render tree directly.
 * BuildRenderTree first sets the browser tab title through PageTitle. It then emits one article
 * holding an Icon-led header strip, a box of three key points, numbered sections of fixed markup
 * and a contact paragraph whose visible address comes from ContactEmail. The page has no
 * parameters, state or event handlers, so it renders the same output every time. Elements must be
 * opened and closed in strict nesting order, and each call carries its own fixed sequence number.
 */
using Microsoft.AspNetCore.Components;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// Política de privacidad (ruta /privacidad). Una página simple en texto corrido,
/// con lo importante en negrita: qué datos se procesan y dónde.
/// </summary>
[Route("/privacidad")]
public class Privacidad : ComponentBase
{
    /// <summary>
    /// Public const, so other code can show the same contact address; C# copies a const's value
    /// into any assembly that references it at build time, so those assemblies must be rebuilt to
    /// pick up a change.
    /// </summary>
    public const string ContactEmail = "soporte@norrevik.com";

    /// <summary>
    /// Builds the whole page in a single pass with no branches or loops, so every render produces
    /// the same frames in the same order and the diff between renders is always empty.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // PageTitle takes its text as ChildContent rather than as a string parameter, which is why
        // a RenderFragment lambda with its own builder is passed below.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        // The lambda receives a separate builder (__builder2) for the child content; mixing it up
        // with the outer builder would put the title text into the page body instead of the title.
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(2, "Política de privacidad · RaldaRix");
        }
        ));
        __builder.CloseComponent();
        // Whitespace-only markup between siblings, kept so the rendered HTML spacing matches the
        // laid-out source; removing it does not change what the browser displays.
        __builder.AddMarkupContent(3, "\r\n\r\n");
        // Root article of the page; its CloseElement is the last call in the method, and every
        // element opened in between must be closed before that call.
        __builder.OpenElement(4, "article");
        __builder.AddAttribute(5, "class", "pv");
        // Every element in this page, including those inside the markup strings, carries this same
        // valueless attribute; new elements should carry it too so they match the others.
        __builder.AddAttribute(6, "b-7irs8emiz1", true);
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "eyebrow");
        __builder.AddAttribute(9, "b-7irs8emiz1", true);
        // Icon is a separate component whose Name parameter picks the glyph; each OpenComponent
        // here is closed before any text that follows it.
        __builder.OpenComponent<RaldaRix.Shared.Components.Icon>(10);
        __builder.AddComponentParameter(11, "Name", "shield");
        __builder.CloseComponent();
        __builder.AddContent(12, " RaldaRix");
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n    ");
        // AddMarkupContent inserts the string as raw HTML, so tags such as b, ul and code inside
        // it become real elements and any literal angle brackets would have to be written as
        // entities.
        __builder.AddMarkupContent(14, "<h1 b-7irs8emiz1>Política de privacidad</h1>\r\n    ");
        __builder.AddMarkupContent(15, "<p class=\"muted\" b-7irs8emiz1>Vigente desde el 8 de octubre de 2026. Proveedor: <b b-7irs8emiz1>NORREVIK.COM S.A.C.S.</b>, Huánuco, Perú. Es una empresa privada y no tiene relación con EsSalud (Seguro Social de Salud del Perú).</p>\r\n\r\n    ");
        // Highlighted box of three key statements; each is a paragraph opened with a check Icon,
        // and the box is closed only after the third one.
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "pv-key");
        __builder.AddAttribute(18, "b-7irs8emiz1", true);
        __builder.OpenElement(19, "p");
        __builder.AddAttribute(20, "b-7irs8emiz1", true);
        __builder.OpenComponent<RaldaRix.Shared.Components.Icon>(21);
        __builder.AddComponentParameter(22, "Name", "check");
        __builder.CloseComponent();
        // Plain text goes through AddContent, which encodes it, while the bold part that follows
        // needs AddMarkupContent because it contains a tag.
        __builder.AddContent(23, " Los datos de sus pacientes se procesan ");
        // The sentence continues across two calls, so the leading space in the text above and the
        // markup here must stay together to read correctly.
        __builder.AddMarkupContent(24, "<b b-7irs8emiz1>en su equipo</b>. RaldaRix no los envía a NORREVIK.");
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n        ");
        __builder.OpenElement(26, "p");
        __builder.AddAttribute(27, "b-7irs8emiz1", true);
        __builder.OpenComponent<RaldaRix.Shared.Components.Icon>(28);
        __builder.AddComponentParameter(29, "Name", "check");
        __builder.CloseComponent();
        __builder.AddContent(30, " Su clave privada y su PIN ");
        __builder.AddMarkupContent(31, "<b b-7irs8emiz1>nunca salen</b> de su equipo.");
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\r\n        ");
        __builder.OpenElement(33, "p");
        __builder.AddAttribute(34, "b-7irs8emiz1", true);
        __builder.OpenComponent<RaldaRix.Shared.Components.Icon>(35);
        __builder.AddComponentParameter(36, "Name", "check");
        __builder.CloseComponent();
        __builder.AddContent(37, " No vendemos datos ni los usamos para publicidad.");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\r\n\r\n    ");
        __builder.AddMarkupContent(39, "<h2 b-7irs8emiz1>1. Datos de los pacientes</h2>\r\n    ");
        __builder.AddMarkupContent(40, "<p b-7irs8emiz1>Nombre, documento, edad, sexo, diagnóstico, medicamentos e indicaciones se procesan en la app de Windows o Android del médico. En su equipo pueden quedar los PDF que emite, un historial de actividad (tipo de documento, nombre del paciente y código de verificación) y el borrador en curso. El médico controla esos archivos.</p>\r\n    ");
        __builder.AddMarkupContent(41, "<p b-7irs8emiz1>La agenda de citas (nombre, celular, correo, documento, notas privadas y consentimientos de teleconsulta) se guarda <b b-7irs8emiz1>solo en el equipo del médico</b>. Los recordatorios se abren en el WhatsApp o el correo del propio médico, solo para los pacientes que lo aceptaron, y él decide si los envía: RaldaRix no los envía ni los guarda en un servidor.</p>\r\n    ");
        __builder.AddMarkupContent(42, "<p b-7irs8emiz1>El código QR impreso lleva solo un código de verificación aleatorio, nunca datos del paciente.</p>\r\n    ");
        __builder.AddMarkupContent(43, "<p b-7irs8emiz1>Para la ley peruana de protección de datos personales (Ley 29733 y su reglamento, DS 016-2024-JUS), el médico o su establecimiento es el responsable del tratamiento de los datos de sus pacientes. Los pacientes ejercen sus derechos de acceso, rectificación, cancelación y oposición ante el médico o el establecimiento que los atendió.</p>\r\n\r\n    ");
        __builder.AddMarkupContent(44, "<h2 b-7irs8emiz1>2. Voz, foto e inteligencia artificial</h2>\r\n    ");
        // A whole list is passed as one markup string; its items cannot be changed one at a time
        // from code, only by editing this string.
        __builder.AddMarkupContent(45, "<ul b-7irs8emiz1><li b-7irs8emiz1><b b-7irs8emiz1>Voz en Windows:</b> el audio se transcribe en la computadora con un modelo local y se descarta. No se envía a nadie.</li>\r\n        <li b-7irs8emiz1><b b-7irs8emiz1>Voz en Android:</b> se usa el reconocedor de voz del teléfono. Según la configuración del teléfono, ese servicio del sistema puede procesar el audio fuera del equipo. Para evitarlo, use el texto o descargue el español para uso sin conexión.</li>\r\n        <li b-7irs8emiz1><b b-7irs8emiz1>Foto e IA médica:</b> la lectura de fotos y Doki, el Soporte médico IA, usan un modelo que se ejecuta en la computadora del médico. Las consultas no se envían a NORREVIK.</li>\r\n        <li b-7irs8emiz1><b b-7irs8emiz1>Voz de Doki:</b> Doki lee sus respuestas en voz alta con las voces instaladas en el equipo (Windows o Android) o, en la web, solo con las voces locales del navegador. En Android, según la configuración del teléfono, el servicio de voz del sistema puede usar internet; para evitarlo, descargue la voz en español o apague la voz de Doki.</li>\r\n        <li b-7irs8emiz1>El micrófono y la cámara solo se usan cuando el médico pulsa <b b-7irs8emiz1>Voz</b>, <b b-7irs8emiz1>Foto</b> o el micrófono de Doki, o durante una videollamada de Telesalud.</li></ul>\r\n\r\n    ");
        __builder.AddMarkupContent(46, "<h2 b-7irs8emiz1>Telesalud (videollamada)</h2>\r\n    ");
        // Telesalud section has no number in its heading, unlike the sections before and after it;
        // the numbering is part of the fixed text and is not calculated.
        __builder.AddMarkupContent(47, "<ul b-7irs8emiz1><li b-7irs8emiz1>La imagen, el sonido, el consentimiento (nombre, documento y casillas) y los PDF van <b b-7irs8emiz1>directo entre el equipo del profesional y el del paciente</b>, cifrados de punta a punta (DTLS-SRTP y DTLS). La videollamada no se graba.</li>\r\n        <li b-7irs8emiz1>El servidor de RaldaRix solo pone en contacto a los dos equipos: recibe el código de la sala y los datos técnicos de la conexión, nunca nombres, documentos ni datos clínicos, y no guarda nada. Las salas viven en memoria y vencen solas.</li>\r\n        <li b-7irs8emiz1>Si la red no permite la conexión directa, la llamada pasa, todavía cifrada, por un servidor de apoyo (TURN). Hoy puede ser de <b b-7irs8emiz1>Cloudflare, Inc.</b>, cuya red está en muchos países, o de NORREVIK: en ambos casos puede estar fuera del Perú y solo ve datos técnicos (dirección IP y horario). El texto del consentimiento se lo dice al paciente antes de empezar.</li>\r\n        <li b-7irs8emiz1>La constancia del consentimiento se guarda en el equipo del profesional (en la app) o en su navegador (en la web). El enlace del paciente solo lleva un código al azar.</li>\r\n        <li b-7irs8emiz1>Al terminar, la app guarda en el equipo del profesional <b b-7irs8emiz1>una carpeta por teleconsulta</b> (<code b-7irs8emiz1>Documentos\\RaldaRix\\Teleconsultas</code> en Windows; la carpeta de documentos de la app en Android) con la constancia del consentimiento, las copias de los documentos enviados, los archivos que se intercambiaron, el chat y sus apuntes. Nada de eso va al servidor de RaldaRix; el profesional decide cuánto tiempo la conserva y cuándo la borra.</li></ul>\r\n\r\n    ");
        __builder.AddMarkupContent(48, "<h2 b-7irs8emiz1>3. Registro de verificación (opcional)</h2>\r\n    ");
        // Lists the exact fields sent to the verification registry; a change to what the app
        // uploads should be reflected in this sentence.
        __builder.AddMarkupContent(49, "<p b-7irs8emiz1>Si el médico crea una cuenta del registro, al emitir un documento firmado se sube <b b-7irs8emiz1>solo</b>: el código de verificación, el tipo de documento, la huella SHA-256 del PDF (que no permite reconstruirlo), la fecha, el nombre y CMP del médico, el establecimiento y el estado (vigente, anulado o dispensado). <b b-7irs8emiz1>Nunca</b> se suben datos del paciente ni el PDF.</p>\r\n    ");
        __builder.AddMarkupContent(50, "<p b-7irs8emiz1>El registro funciona en Supabase, con servidores en São Paulo, Brasil. El correo y la contraseña de esa cuenta los gestiona Supabase; la app guarda solo un token de sesión en el almacén seguro del sistema.</p>\r\n\r\n    ");
        __builder.AddMarkupContent(51, "<h2 b-7irs8emiz1>4. Datos del médico en su equipo</h2>\r\n    ");
        __builder.AddMarkupContent(52, "<p b-7irs8emiz1>El perfil profesional (nombre, CMP, especialidad, establecimiento, ciudad, logotipo, diseño del PDF y preferencias de la voz de Doki) y la fecha de aceptación de los términos se guardan en el equipo del médico.</p>\r\n\r\n    ");
        __builder.AddMarkupContent(53, "<h2 b-7irs8emiz1>5. Sitio web</h2>\r\n    ");
        // States a fifteen-minute in-memory lifetime for PDFs generated on the web; this page
        // holds only the text, not the timer.
        __builder.AddMarkupContent(54, "<p b-7irs8emiz1>La web sirve para verificar documentos y probar la app; no firma documentos. Cuando alguien genera un PDF sin certificado digital en la web, el PDF se guarda <b b-7irs8emiz1>15 minutos en la memoria del servidor</b> para poder abrirlo o descargarlo, no se escribe en disco y luego se borra. La web es una demostración: use datos de prueba, no datos reales de pacientes.</p>\r\n    ");
        __builder.AddMarkupContent(55, "<p b-7irs8emiz1>La web no usa cookies de publicidad ni herramientas de rastreo. Guarda en su navegador solo preferencias como el tema claro u oscuro.</p>\r\n\r\n    ");
        __builder.AddMarkupContent(56, "<h2 b-7irs8emiz1>6. Seguridad</h2>\r\n    ");
        __builder.AddMarkupContent(57, "<p b-7irs8emiz1>Las conexiones usan HTTPS. Los certificados .p12 se leen en memoria y no se guardan; el PIN no se guarda en disco, en registros ni en el perfil.</p>\r\n\r\n    ");
        __builder.AddMarkupContent(58, "<h2 b-7irs8emiz1>Planes de pago (solo si contrata uno)</h2>\r\n    ");
        __builder.AddMarkupContent(59, "<p b-7irs8emiz1>RaldaRix es gratis. Si usted contrata un plan, NORREVIK guarda en su servidor el nombre o la razón social a nombre de quien va el plan, el código de su instalación (un código al azar de su equipo), el plan, sus fechas y una nota del pago (monto y medio). Se usa para activar su plan, emitir su comprobante y atender reclamos.</p>\r\n    ");
        __builder.AddMarkupContent(60, "<p b-7irs8emiz1>El pago se hace desde su banco o billetera, fuera de la app: RaldaRix no recibe ni guarda datos de su tarjeta ni de su cuenta. El código de activación se comprueba en su equipo. Si usa Telesalud, la app le muestra ese código al servidor para aplicar los límites de su plan; el servidor lo comprueba y no lo guarda.</p>\r\n    ");
        __builder.AddMarkupContent(61, "<p b-7irs8emiz1>Puede pedir que se borren estos datos escribiendo al correo de contacto, salvo lo que la ley obligue a conservar.</p>\r\n\r\n    ");
        __builder.AddMarkupContent(62, "<h2 b-7irs8emiz1>7. Sus derechos y contacto</h2>\r\n    ");
        // The contact paragraph is built from separate frames, not one markup string, so that the
        // address text can come from ContactEmail.
        __builder.OpenElement(63, "p");
        __builder.AddAttribute(64, "b-7irs8emiz1", true);
        __builder.AddMarkupContent(65, "Puede pedir acceso, rectificación o eliminación de su cuenta del registro, o hacer cualquier consulta sobre privacidad, escribiendo a ");
        // The link keeps its target in its href attribute, written here as a literal, while its
        // visible text is added separately below.
        __builder.OpenElement(66, "a");
        __builder.AddAttribute(67, "href", "mailto:soporte@norrevik.com");
        __builder.AddAttribute(68, "b-7irs8emiz1", true);
        // AddContent encodes the constant as text, so characters in the address cannot be read as
        // markup.
        __builder.AddContent(69, ContactEmail);
        __builder.CloseElement();
        // Closing text of the same paragraph; it begins with a period because it follows straight
        // after the link with no space.
        __builder.AddMarkupContent(70, ". Si no queda conforme, puede acudir a la Autoridad Nacional de Protección de Datos Personales del Perú.");
        __builder.CloseElement();
        __builder.AddMarkupContent(71, "\r\n    ");
        // Small muted footnotes, styled by the muted and small classes; like the other markup
        // strings they are inserted as raw HTML.
        __builder.AddMarkupContent(72, "<p class=\"muted small\" b-7irs8emiz1>Si cambiamos esta política, publicaremos la nueva versión en esta página con su fecha. Los términos y condiciones completos se muestran en la app al aceptar el uso del sistema.</p>\r\n    ");
        // The href has no leading slash, so the browser resolves it against the document's base
        // address rather than against /privacidad.
        __builder.AddMarkupContent(73, "<p class=\"muted small\" b-7irs8emiz1><a href=\"licencias\" b-7irs8emiz1>Licencias y créditos</a> de los programas y datos de terceros que usa RaldaRix.</p>");
        // Closes the article opened at the start; with this call every OpenElement and
        // OpenComponent in the method is matched.
        __builder.CloseElement();
    }
}
