/*
 * Drives the app's HttpFeatureSource, FeatureFlags, HttpDirectorySource and DirectoryService
 * against StandInServer, in one sequence. The superadmin signs in, saves feature states, and a
 * freshly initialised FeatureFlags hides or shows routes according to them. With the directory in
 * Prueba only the superadmin's login may publish and moderate, and switching it to Apagada makes
 * the public list page answer 404.
 */
using System.Net;
using RaldaRix.Core.Admin;
using RaldaRix.Core.PublicDirectory;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Shared;

namespace RaldaRix.Tests.Server;

/// <summary>The feature states through the app's HttpFeatureSource against the server stand-in.</summary>
public class FeatureSourceTests
{
    /// <summary>
    /// A profile that passes DirectoryRules, so only the feature state and the login decide the
    /// outcome.
    /// </summary>
    private static readonly DirectoryRequest Request = new(new PublicProfile
    {
        Name = "Ana María Torres", ProfessionId = "obstetra", Specialty = "Control prenatal",
        Registration = "COP 00123", City = "Arequipa", Department = "arequipa", Video = true,
        Hours = "Lunes a viernes, de 4 a 8 p. m.", Fee = 50, WhatsApp = "+51 987 654 321",
    }, Consent: true);

    [Fact]
    public async Task Superadmin_saves_the_feature_states_and_the_directory_follows_them()
    {
        await using var server = await StandInServer.StartAsync();
        var features = new HttpFeatureSource(server.Options);
        Assert.Empty((await features.GetAsync())!.States);                      // nada guardado: todo encendido

        var admin = new FeatureFlags(features);
        // A wrong password fails sign-in, and saving with it on the source returns null instead of
        // a config.
        Assert.False(await admin.SignInAsync(StandInServer.Login with { Password = "x" }));
        Assert.True(await admin.SignInAsync(StandInServer.Login));
        var states = new FeatureConfig(new Dictionary<string, FeatureState>
        {
            [DirectoryGate.FeatureId] = FeatureState.Prueba, ["agenda"] = FeatureState.Beta,
        });
        Assert.Null(await features.SaveAsync(states, StandInServer.Login with { Password = "x" }));
        // admin.SaveAsync uses the login kept by the successful sign-in.
        Assert.True(await admin.SaveAsync(states));
        Assert.Equal(FeatureState.Prueba, admin.StateOf(DirectoryGate.FeatureId));

        // A second FeatureFlags that is not signed in reads the saved states. The directory route
        // in Prueba is hidden from it, while /agenda in Beta is visible.
        var app = new FeatureFlags(features);
        await app.InitializeAsync();
        Assert.False(app.IsRouteVisible("/profesionales"));
        Assert.True(app.IsRouteVisible("/agenda"));

        // En prueba solo publica el superadministrador, que modera desde la app; apagado, no hay páginas.
        var directory = new HttpDirectorySource(server.Options);
        // Publishing without a login is refused while the directory is in Prueba.
        Assert.Equal(DirectoryFailure.Refused, (await directory.PublishAsync(Request, OwnerKey.New(), null)).Failure);
        Assert.True((await directory.PublishAsync(Request, OwnerKey.New(), admin.Login)).Ok);
        using var host = new LocalTestHost();
        // The moderator's DirectoryService gets the signed-in FeatureFlags, so it lists and
        // moderates with the superadmin's login.
        var moderator = new DirectoryService(directory, new ProfileStore(host), admin, host, server.Options);
        var pending = Assert.Single((await moderator.ListAllAsync())!);
        Assert.Equal(ProfileState.Hidden, (await moderator.ModerateAsync(pending.Slug, DirectoryAction.Hide, null)).Listing!.State);
        await features.SaveAsync(new FeatureConfig(new Dictionary<string, FeatureState> { [DirectoryGate.FeatureId] = FeatureState.Apagada }), StandInServer.Login);
        // Browser is the shared client from ServerTests; with the directory Apagada the list page
        // is gone.
        Assert.Equal(HttpStatusCode.NotFound, (await ServerTests.Browser.GetAsync(server.Url + DirectoryPages.ListPath)).StatusCode);
    }
}
