/*
 * Serves the device linking page at /vincular, which the LanServer middleware lets through without
 * a linked device. A GET shows the form only while the df_equipo cookie resolves to no device
 * through LanAccess.Find, and otherwise redirects to /clinica. A POST hands the typed code and
 * name to LanAccess.Link. On success it stores the returned value as the df_equipo cookie and
 * redirects. On failure it renders the same page again with the error and the typed name, and a
 * 400 status.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace RaldaRix.Lan;

/// <summary>
/// La página de vinculación: el equipo nuevo la ve hasta que se vincula con el código que
/// muestra la computadora principal.
/// </summary>
internal static class LanPages
{
    public static void Map(IEndpointRouteBuilder app, LanAccess access, LanServerOptions options)
    {
        // The browser warning paragraph is only shown when the server runs with a certificate,
        // because without one it serves plain HTTP.
        var secure = options.Certificate is not null;

        app.MapGet("/vincular", (HttpContext http) =>
        {
            // no-store keeps the browser from reusing a cached form after the device has been
            // linked.
            http.Response.Headers.CacheControl = "no-store";
            // A device that is already linked never sees the form again and goes straight to the
            // clinic app.
            if (access.Find(http.Request.Cookies["df_equipo"]) is null)
                return Results.Content(Page(null, null, secure), "text/html; charset=utf-8");
            return Results.Redirect("/clinica");
        });

        app.MapPost("/vincular", async (HttpContext http) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            var form = await http.Request.ReadFormAsync();
            var name = form["nombre"].ToString();
            // The cast turns a missing codigo field into null. When linking fails, Link returns
            // null and the reason comes back through error.
            var cookie = access.Link((string?)form["codigo"], name, out var error);
            if (cookie is null)
                return Results.Content(Page(error, name, secure), "text/html; charset=utf-8", statusCode: 400);

            // The cookie is HttpOnly and SameSite Strict and lasts a year. Secure follows the
            // request scheme, so the cookie still works in plain HTTP mode when no certificate is
            // set.
            http.Response.Cookies.Append("df_equipo", cookie, new CookieOptions
            {
                HttpOnly = true,
                Secure = http.Request.IsHttps,
                SameSite = SameSiteMode.Strict,
                IsEssential = true,
                Expires = DateTimeOffset.UtcNow.AddYears(1),
                Path = "/",
            });
            return Results.Redirect("/clinica");
        }).DisableAntiforgery();
    }

    /// <summary>
    /// Builds the whole linking page as one HTML string. The error and the name are optional, and
    /// the certificate notice appears only when secure is true.
    /// </summary>
    private static string Page(string? error, string? name, bool secure)
    {
        // The error text is HTML-encoded before it goes into the alert paragraph, so markup in the
        // message is not interpreted.
        var alert = error is null ? "" : "<p class=\"bad\" role=\"alert\">" + Encode(error) + "</p>";
        var warning = secure
            ? "<p class=\"small\">El aviso de seguridad del navegador debe salir <b>una sola vez</b> en este equipo. Si otro día vuelve a salir, no continúe y avise a Administración.</p>"
            : "";

        // The $$ raw string keeps single braces in the CSS literal. Only the doubled braces are
        // interpolation holes.
        return $$"""
        <!DOCTYPE html>
        <html lang="es">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <meta name="robots" content="noindex">
        <title>Vincular este equipo · HCE</title>
        <style>
        *{box-sizing:border-box} body{margin:0;min-height:100vh;display:grid;place-items:center;padding:20px;font:16px/1.5 system-ui,-apple-system,"Segoe UI",Roboto,sans-serif;background:#0f1030;color:#e9eaff}
        main{width:100%;max-width:420px;background:#191a45;border:1px solid #34367a;border-radius:18px;padding:26px}
        h1{font-size:1.35rem;margin:0 0 6px} p{margin:0 0 14px;color:#b9bbe6} .small{font-size:.85rem} b{color:#fff}
        label{display:block;font-size:.9rem;color:#c9cbf2;margin:14px 0 6px}
        input{width:100%;padding:13px 14px;border-radius:12px;border:1px solid #4a4da0;background:#0f1030;color:#fff;font-size:1.1rem}
        input.code{letter-spacing:.35em;text-align:center;font-size:1.6rem;font-variant-numeric:tabular-nums}
        input:focus{outline:3px solid #7c83ff;outline-offset:1px}
        button{width:100%;margin-top:20px;padding:14px;border:0;border-radius:12px;background:#6c72ff;color:#fff;font-size:1.05rem;font-weight:600;cursor:pointer}
        .bad{background:#4a1530;border:1px solid #a33a63;color:#ffd7e4;padding:10px 12px;border-radius:10px}
        ol{margin:0 0 14px;padding-left:20px;color:#b9bbe6}
        </style>
        </head>
        <body>
        <main>
        <h1>Vincular este equipo a la historia clínica</h1>
        <ol>
        <li>En la computadora principal abra <b>Administración → Celulares y tablets</b>.</li>
        <li>Pulse <b>«Vincular un equipo»</b> y escriba aquí el código de 6 números.</li>
        </ol>
        {{alert}}
        <form method="post" action="/vincular" autocomplete="off">
        <label for="nombre">Nombre de este equipo</label>
        <input id="nombre" name="nombre" maxlength="40" placeholder="Tablet de triaje" value="{{Encode(name)}}" required>
        <label for="codigo">Código que muestra la computadora principal</label>
        <input id="codigo" name="codigo" class="code" inputmode="numeric" pattern="[0-9 ]{6,7}" maxlength="7" placeholder="000000" required autofocus>
        <button type="submit">Vincular</button>
        </form>
        <p class="small" style="margin-top:16px">Se hace una sola vez por equipo. Después, cada persona entra con su PIN. Las historias siguen guardadas solo en la computadora de la clínica.</p>
        {{warning}}
        </main>
        </body>
        </html>
        """;
    }

    /// <summary>
    /// A null value encodes as an empty string, so the first GET, where name is null, renders
    /// value="" in the name field.
    /// </summary>
    internal static string Encode(string? s) => WebUtility.HtmlEncode(s ?? "");
}
