// Stand-in for the product's own server (not in the first commit), hosting Core's logic behind
// the addresses the app's clients call (HttpBillingSource, HttpDirectorySource, the feature
// source, VerificationRegistry) and the public directory pages.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RaldaRix.Core.Billing;
using RaldaRix.Core.PublicDirectory;

namespace RaldaRix.Server;

/// <summary>
/// The server: settings from ASP.NET Core configuration (appsettings.json, environment,
/// command line): <c>Urls</c>, <c>DataFolder</c>, <c>Admin:User</c>, <c>Admin:Password</c> and
/// <c>Registry:PublishableKey</c>. Without a superadmin set, every admin call is refused. It holds
/// no licence key, so it issues no licence.
/// </summary>
public static class ServerApp
{
    public const string AdminUserHeader = "X-RaldaRix-Admin-User";
    public const string AdminPasswordHeader = "X-RaldaRix-Admin-Password";
    public const string DirectoryKeyHeader = "X-RaldaRix-Directory-Key";

    /// <summary>Where the data goes when <c>DataFolder</c> is not set.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaRix-servidor");

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var folder = builder.Configuration["DataFolder"] is { Length: > 0 } set ? set : DefaultFolder;
        Telesalud.AddServices(builder);
        var app = builder.Build();
        var data = new ServerData(folder, report: m => app.Logger.LogWarning("{Message}", m));
        var config = app.Configuration;

        if (AdminMissing(config))
            app.Logger.LogWarning("Sin superadministrador: configure Admin:User y Admin:Password; hasta entonces se rechaza todo lo de administración.");
        app.Logger.LogInformation("Datos en {Folder}", folder);

        MapBilling(app, data, config);
        MapFeatures(app, data, config);
        MapDirectory(app, data, config);
        Register.Map(app, new Register(Path.Combine(folder, "registro.json")));
        Telesalud.Map(app, data);
        return app;
    }

    // ─── Superadministrador ─────────────────────────────────────────────

    static bool AdminMissing(IConfiguration config) =>
        string.IsNullOrWhiteSpace(config["Admin:User"]) || string.IsNullOrEmpty(config["Admin:Password"]);

    /// <summary>
    /// Null when the request carries the superadmin's user and password; else the refusal:
    /// 503 while no superadmin is set, 401 for a wrong user or password.
    /// </summary>
    static IResult? AdminRefusal(HttpRequest request, IConfiguration config)
    {
        if (AdminMissing(config))
            return Results.Text("Este servidor no tiene superadministrador configurado (Admin:User y Admin:Password).",
                statusCode: StatusCodes.Status503ServiceUnavailable);
        var user = request.Headers[AdminUserHeader].ToString().Trim();
        var password = Uri.UnescapeDataString(request.Headers[AdminPasswordHeader].ToString());
        return Same(user, config["Admin:User"]!.Trim()) & Same(password, config["Admin:Password"]!)
            ? null : Results.Unauthorized();
    }

    static bool IsAdmin(HttpRequest request, IConfiguration config) => AdminRefusal(request, config) is null;

    static bool Same(string given, string expected) => CryptographicOperations.FixedTimeEquals(
        SHA256.HashData(Encoding.UTF8.GetBytes(given)), SHA256.HashData(Encoding.UTF8.GetBytes(expected)));

    static async Task<string> BodyAsync(HttpRequest request, int max)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var buffer = new char[max + 1];
        var read = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
        return read > max ? "" : new string(buffer, 0, read);
    }

    static IResult JsonText(string json) => Results.Text(json, "application/json; charset=utf-8");

    // ─── Planes y licencias (HttpBillingSource) ─────────────────────────

    static void MapBilling(WebApplication app, ServerData data, IConfiguration config)
    {
        app.MapGet("/api/planes", () => JsonText(data.Billing().ToJson()));

        app.MapPut("/api/admin/planes", async (HttpRequest request) =>
        {
            if (AdminRefusal(request, config) is { } refusal) return refusal;
            if (BillingConfig.Parse(await BodyAsync(request, BillingConfig.MaxJsonLength)) is not { } sent)
                return Results.Text("No se entendió la lista de precios.", statusCode: StatusCodes.Status400BadRequest);
            return JsonText(data.SaveBilling(sent).ToJson());
        });

        // Sin la clave privada no hay emisión: se rechaza siempre.
        app.MapPost("/api/admin/licencias", (HttpRequest request) =>
            AdminRefusal(request, config) ?? Results.Text(
                "Este servidor no emite códigos de activación: no tiene la clave de licencias.",
                statusCode: StatusCodes.Status400BadRequest));

        // Nada emitido, y sin clave que mostrar.
        app.MapGet("/api/admin/licencias", (HttpRequest request) =>
            AdminRefusal(request, config) ?? Results.Json(new IssuedReply([], null)));

        // El equipo avisa su licencia para el cupo de telesalud; solo cuenta un código que verifica.
        app.MapPost("/api/planes/telesalud", async (HttpRequest request) =>
        {
            Announce? sent;
            try { sent = JsonSerializer.Deserialize<Announce>(await BodyAsync(request, LicenseCodes.MaxCodeLength + 512)); }
            catch (JsonException) { sent = null; }
            if (sent is not { Subject.Length: > 0 and <= 128 })
                return Results.Text("Falta el titular.", statusCode: StatusCodes.Status400BadRequest);
            var today = data.Today;
            var check = LicenseCodes.Verify(sent.Code, "", today, data.Billing().Revoked, anyDevice: true);
            if (!check.Ok)
                return Results.Text(check.Message, statusCode: StatusCodes.Status400BadRequest);
            return data.Licensed.Register(check.License!, sent.Subject, today)
                ? Results.NoContent()
                : Results.Text("Esa licencia ya está en uso en todos sus puestos.", statusCode: StatusCodes.Status409Conflict);
        });
    }

    sealed record IssuedReply(
        [property: JsonPropertyName("items")] IReadOnlyList<IssuedLicense> Items,
        [property: JsonPropertyName("serverPublicKey")] string? ServerPublicKey);

    sealed record Announce(
        [property: JsonPropertyName("subject")] string? Subject,
        [property: JsonPropertyName("code")] string? Code);

    // ─── Funciones (IFeatureSource) ─────────────────────────────────────

    static void MapFeatures(WebApplication app, ServerData data, IConfiguration config)
    {
        app.MapGet("/api/funciones", () => Results.Json(data.Features(), ServerData.Json));

        // Con la cuenta: así comprueba la app al superadministrador.
        app.MapGet("/api/admin/funciones", (HttpRequest request) =>
            AdminRefusal(request, config) ?? Results.Json(data.Features(), ServerData.Json));

        app.MapPut("/api/admin/funciones", async (HttpRequest request) =>
        {
            if (AdminRefusal(request, config) is { } refusal) return refusal;
            FeatureStates? sent;
            try { sent = JsonSerializer.Deserialize<FeatureStates>(await BodyAsync(request, 4096), ServerData.Json); }
            catch (JsonException) { sent = null; }
            return sent?.States is null
                ? Results.Text("No se entendieron los estados.", statusCode: StatusCodes.Status400BadRequest)
                : Results.Json(data.SaveFeatures(sent), ServerData.Json);
        });
    }

    // ─── Directorio (HttpDirectorySource y las páginas públicas) ────────

    static void MapDirectory(WebApplication app, ServerData data, IConfiguration config)
    {
        var profiles = data.Profiles;
        static string Key(HttpRequest r) => r.Headers[DirectoryKeyHeader].ToString();
        static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        static IResult Html(string html, int status = 200) =>
            Results.Text(html, "text/html; charset=utf-8", statusCode: status);

        app.MapPost(HttpDirectoryPaths.Api, async (HttpRequest request) =>
        {
            if (!DirectoryGate.MayPublish(data.StateOf(DirectoryGate.FeatureId), IsAdmin(request, config)))
                return Results.Text("El directorio todavía no recibe perfiles.", statusCode: StatusCodes.Status403Forbidden);
            if (DirectoryBook.ParseRequest(await BodyAsync(request, DirectoryBook.MaxRequestChars)) is not { } sent)
                return Results.Text("Revise los datos del perfil.", statusCode: StatusCodes.Status400BadRequest);
            return Reply(profiles.Publish(sent, Key(request)));
        });

        app.MapGet(HttpDirectoryPaths.Own, (HttpRequest request) => Reply(profiles.MineByKey(Key(request))));

        app.MapGet(HttpDirectoryPaths.Api + "/{slug}", (string slug, HttpRequest request) =>
            Reply(profiles.Mine(slug, Key(request))));

        app.MapPut(HttpDirectoryPaths.Api + "/{slug}", async (string slug, HttpRequest request) =>
        {
            if (DirectoryBook.ParseRequest(await BodyAsync(request, DirectoryBook.MaxRequestChars)) is not { } sent)
                return Results.Text("Revise los datos del perfil.", statusCode: StatusCodes.Status400BadRequest);
            return Reply(profiles.Update(slug, sent, Key(request)));
        });

        app.MapDelete(HttpDirectoryPaths.Api + "/{slug}", (string slug, HttpRequest request) =>
            Reply(profiles.Remove(slug, Key(request))));

        app.MapGet(HttpDirectoryPaths.Admin, (HttpRequest request) =>
        {
            if (AdminRefusal(request, config) is { } refusal) return refusal;
            return profiles.ForAdmin() is { } all
                ? Results.Json(all)
                : Results.Text(DirectoryResult.UnreadableForAdmin, statusCode: StatusCodes.Status503ServiceUnavailable);
        });

        app.MapPost(HttpDirectoryPaths.Admin + "/{slug}/{word}", async (string slug, string word, HttpRequest request) =>
        {
            if (AdminRefusal(request, config) is { } refusal) return refusal;
            DirectoryAction? action = word switch
            {
                "verificar" => DirectoryAction.Verify,
                "ocultar" => DirectoryAction.Hide,
                "quitar" => DirectoryAction.Remove,
                _ => null,
            };
            if (action is null) return Results.NotFound();
            var review = action == DirectoryAction.Verify
                ? DirectoryBook.ParseReview(await BodyAsync(request, DirectoryBook.MaxReviewChars))
                : null;
            return Reply(profiles.Moderate(slug, action.Value, review?.UpdatedAt));
        });

        // Lo que enlazan las páginas: su hoja de estilos, el filtro de la lista y el ícono.
        app.MapGet(DirectoryPages.StylePath, () => Embedded("directorio/directorio.css", "text/css; charset=utf-8"));
        app.MapGet(DirectoryPages.ScriptPath, () => Embedded("directorio/directorio.js", "text/javascript; charset=utf-8"));
        app.MapGet("/_content/RaldaRix.Shared/brand/raldarix-icono.svg", () => Embedded("brand/raldarix-icono.svg", "image/svg+xml"));

        app.MapGet(DirectoryPages.ListPath, (HttpRequest request) =>
        {
            var state = data.StateOf(DirectoryGate.FeatureId);
            if (!DirectoryGate.PagesOpen(state)) return Html(DirectoryPages.NotFound(Origin(request)), 404);
            if (!profiles.Available) return Html(DirectoryPages.Unavailable(Origin(request)), 503);
            return Html(DirectoryPages.List(profiles.Public(), Origin(request), DirectoryGate.PagesIndexable(state)));
        });

        app.MapGet(DirectoryPages.ProfilePath("{slug}"), (string slug, HttpRequest request) =>
        {
            var state = data.StateOf(DirectoryGate.FeatureId);
            if (!DirectoryGate.PagesOpen(state)) return Html(DirectoryPages.NotFound(Origin(request)), 404);
            if (!profiles.Available) return Html(DirectoryPages.Unavailable(Origin(request)), 503);
            return profiles.FindPublic(slug) is { } listing
                ? Html(DirectoryPages.Profile(listing, Origin(request), DirectoryGate.PagesIndexable(state)))
                : Html(DirectoryPages.NotFound(Origin(request)), 404);
        });
    }

    /// <summary>
    /// A directory result as the client reads it: the listing, 204 once gone, or the reason
    /// in plain text with the status it maps to its failures.
    /// </summary>
    static IResult Reply(DirectoryResult result) => result.Problem switch
    {
        DirectoryProblem.None when result.Entry!.State == ProfileState.Removed => Results.NoContent(),
        DirectoryProblem.None => Results.Json(result.Entry!.ToListing()),
        DirectoryProblem.NotFound => Results.Text(result.Message, statusCode: StatusCodes.Status404NotFound),
        DirectoryProblem.NotOwner => Results.Text(result.Message, statusCode: StatusCodes.Status403Forbidden),
        DirectoryProblem.Unavailable => Results.Text(result.Message, statusCode: StatusCodes.Status503ServiceUnavailable),
        DirectoryProblem.Duplicate or DirectoryProblem.Changed or DirectoryProblem.Full =>
            Results.Text(result.Message, statusCode: StatusCodes.Status409Conflict),
        _ => Results.Text(result.Message, statusCode: StatusCodes.Status400BadRequest),
    };

    /// <summary>The directory's addresses, as HttpDirectorySource names them.</summary>
    static class HttpDirectoryPaths
    {
        public const string Api = "/api/directorio";
        public const string Admin = "/api/admin/directorio";
        public const string Own = "/api/directorio/mio";
    }

    /// <summary>Un archivo que el servidor lleva dentro (páginas, guiones, estilos, el ícono).</summary>
    internal static IResult Embedded(string name, string type)
        => Results.Stream(typeof(ServerApp).Assembly.GetManifestResourceStream(name)!, type);
}
