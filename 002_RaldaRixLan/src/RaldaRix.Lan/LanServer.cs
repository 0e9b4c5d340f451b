/*
 * Builds the Kestrel web application that serves the clinic's Blazor app to phones and tablets. It
 * registers the shared clinic services from LanServerContext as singletons and adds per-circuit
 * services. One inline middleware checks every request before any endpoint runs. It rejects remote
 * addresses outside the local network and Host headers that do not name this PC. It then adds
 * hardening headers and requires a device cookie everywhere except /vincular. The device found is
 * placed in HttpContext.Items for the /archivo endpoint. That endpoint serves files through
 * one-time links from LanDownloads, and /pdf serves handed-off PDFs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace RaldaRix.Lan;

/// <summary>
/// El servidor de la red local: solo atiende direcciones privadas, exige un equipo vinculado
/// y sirve la misma aplicación de la clínica.
/// </summary>
public static class LanServer
{
    /// <summary>
    /// This key is shared by the middleware, which writes the linked device, and the /archivo
    /// endpoint, which reads it.
    /// </summary>
    internal const string DeviceItem = "df-equipo";

    /// <summary>
    /// The content root is the context folder, and logging is switched off entirely.
    /// </summary>
    public static WebApplication Build(LanServerContext context, LanAccess access, LanServerOptions options)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(LanServer).Assembly.GetName().Name,
            ContentRootPath = context.Folder,
            EnvironmentName = "Production",
        });
        builder.Logging.ClearProviders();
        // Sin publicar, los archivos de la biblioteca compartida (_content/RaldaRix.Shared/…) se
        // leen del manifiesto de la compilación; publicada, están en WebRoot.
        builder.WebHost.UseStaticWebAssets();
        // Without LoopbackOnly, the server listens on every interface. Without a certificate,
        // UseCertificate adds nothing and the listener serves plain HTTP.
        builder.WebHost.UseKestrel(k =>
        {
            k.AddServerHeader = false;
            if (options.LoopbackOnly)
                k.Listen(IPAddress.Loopback, options.Port, UseCertificate);
            else
                k.Listen(IPAddress.Any, options.Port, UseCertificate);
        });

        var services = builder.Services;
        services.AddRazorComponents().AddInteractiveServerComponents();
        // A device that drops off Wi-Fi has ten minutes to reconnect to the same circuit before
        // its state is discarded.
        services.Configure<CircuitOptions>(o => o.DisconnectedCircuitRetentionPeriod = TimeSpan.FromMinutes(10));
        services.AddSingleton(context);
        services.AddSingleton(access);
        services.AddSingleton(options);
        // Registering the context clock lets LanDownloads, which takes a TimeProvider, time its
        // two-minute links against the same clock.
        services.AddSingleton(context.Clock);
        services.AddSingleton<LanDownloads>();
        services.AddSingleton<IFeatureSource, NoFeatureSource>();
        // Cada equipo guarda su historial en su navegador: uno por circuito, con el JavaScript de su página.
        services.AddScoped<IHistoryStore, BrowserHistoryStore>();
        services.AddRaldaRix<LanPlatformHost>(false);
        services.AddSingleton<ICardReaderService, NoCardReader>();
        services.AddSingleton(context.Record);
        services.AddSingleton(context.Profile);
        services.AddSingleton(context.Assist);
        // Plans is optional. ClinicPcPlan is registered only when the context carries a
        // PlanService.
        if (context.Plans is { } plans)
            services.AddSingleton(new ClinicPcPlan(plans));
        // LanCircuit and the circuit handler are scoped, so each connected browser circuit gets
        // its own instance.
        services.AddScoped<LanCircuit>();
        services.AddScoped<CircuitHandler, LanCircuitHandler>();

        var app = builder.Build();

        // The order matters: network check, then host check, then headers, then device check. A
        // request from an outside address gets 403 before anything else runs.
        app.Use(async (HttpContext http, Func<Task> next) =>
        {
            if (!LanAccess.IsLocalNetwork(http.Connection.RemoteIpAddress))
            {
                http.Response.StatusCode = 403;
                return;
            }
            // A Host header that names something other than this PC, such as a DNS name that
            // points here, is refused with 400.
            if (!IsThisPc(http.Request.Host.Host))
            {
                http.Response.StatusCode = 400;
                return;
            }

            http.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
            http.Response.Headers["X-Content-Type-Options"] = "nosniff";
            http.Response.Headers["Referrer-Policy"] = "no-referrer";
            http.Response.Headers["X-Frame-Options"] = "DENY";

            // The linking page must be reachable without a cookie, or a new device could never
            // link.
            if (http.Request.Path.StartsWithSegments("/vincular"))
            {
                await next();
                return;
            }

            var device = access.Find(http.Request.Cookies["df_equipo"]);
            if (device is null)
            {
                // Only plain page navigations are redirected to /vincular. Blazor, framework,
                // /archivo and file-extension requests get 401, since a redirect to HTML would not
                // help them. For example, GET /clinica redirects, while GET /css/app.css returns
                // 401.
                var page = HttpMethods.IsGet(http.Request.Method)
                    && !http.Request.Path.StartsWithSegments("/_blazor")
                    && !http.Request.Path.StartsWithSegments("/_framework")
                    && !http.Request.Path.StartsWithSegments("/archivo")
                    && !Path.HasExtension(http.Request.Path.Value);
                if (page)
                    http.Response.Redirect("/vincular");
                else
                    http.Response.StatusCode = 401;
                return;
            }

            http.Items[DeviceItem] = device;
            // The user is set from the device id so that the circuit code downstream can see which
            // device it serves.
            http.User = LanCircuitHandler.Principal(device.Id);
            await next();
        });

        // Files in options.WebRoot are served with no-cache so browsers revalidate them. The
        // second UseStaticFiles serves the default web root and the static web assets set up
        // earlier.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(options.WebRoot)),
            OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-cache",
        });
        app.UseStaticFiles();
        app.UseAntiforgery();

        LanPages.Map(app, access, options);

        app.MapGet("/archivo/{id}", (string id, string? descargar, HttpContext http, LanDownloads downloads) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            // A link only resolves for the device that requested it: LanDownloads.Find compares
            // the stored device id and the expiry. A missing device, an unknown or expired id, or
            // a file deleted since then all give the 404 message.
            var path = http.Items[DeviceItem] is LanDevice device ? downloads.Find(id, device.Id) : null;
            if (path is null || !File.Exists(path))
                return Results.Text("Este enlace ya venció. Vuelva a pulsar «Abrir» en la historia clínica.", "text/plain; charset=utf-8", statusCode: 404);

            var extension = Path.GetExtension(path).ToLowerInvariant();
            // The extension is lowercased first, so "scan.JPG" maps to image/jpeg. Any extension
            // not in the list falls back to octet-stream.
            var type = extension switch
            {
                ".pdf" => "application/pdf",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                _ => "application/octet-stream",
            };
            // A download name is sent when ?descargar is present or the type is unknown. For
            // example, "informe.docx" becomes an attachment named "documento.docx", while a PDF
            // without ?descargar opens inline.
            var downloadName = descargar is not null || type == "application/octet-stream" ? "documento" + extension : null;
            return Results.File(path, type, downloadName, enableRangeProcessing: true);
        });

        // Los PDF sin firmar que un puesto emite (PdfHandoff) se ven y se bajan por su token hasta que vence.
        app.MapGet("/pdf/{token}", (string token, string? descargar, HttpContext http, PdfHandoff handoff) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            // This route is not exempt in the middleware, so it also needs a linked device. An
            // unknown or expired token gives 404.
            if (handoff.Find(token) is not { } pdf)
                return Results.Text("El enlace de este PDF ya venció. Vuelva a emitirlo.", "text/plain; charset=utf-8", statusCode: 404);
            return Results.File(pdf.Bytes, "application/pdf", descargar is not null ? pdf.Name : null);
        });

        app.MapGet("/_framework/blazor.web.js", (HttpContext http) =>
        {
            http.Response.Headers.CacheControl = "no-cache";
            // The Blazor script comes from an embedded resource in this assembly, with no-cache.
            // If the resource is absent, the route returns 404.
            var stream = typeof(LanServer).Assembly.GetManifestResourceStream("RaldaRix.Lan.blazor.web.js");
            if (stream is not null)
                return Results.Stream(stream, "text/javascript");
            return Results.NotFound();
        });

        app.MapRazorComponents<RaldaRix.Lan.Components.LanApp>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(RaldaRix.Shared._Imports).Assembly);

        // Any unmatched route, including the root path, is redirected to the clinic app.
        app.MapFallback(() => Results.Redirect("/clinica"));

        return app;

        void UseCertificate(ListenOptions listen)
        {
            if (options.Certificate is { } certificate)
                listen.UseHttps(certificate);
        }
    }

    /// <summary>
    /// The host is accepted when it is localhost, this machine's name, or an IP literal that
    /// LanAccess.IsLocalNetwork accepts. Brackets are trimmed first so that an IPv6 host like
    /// "[::1]" can parse. A null or empty host is rejected.
    /// </summary>
    internal static bool IsThisPc(string? host)
    {
        if (string.IsNullOrEmpty(host))
            return false;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;
        return IPAddress.TryParse(host.Trim('[', ']'), out var address) && LanAccess.IsLocalNetwork(address);
    }

    public static int BoundPort(WebApplication app)
    {
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        return address is null ? 0 : new Uri(address).Port;
    }
}
