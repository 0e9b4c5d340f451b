/*
 * Runs the app's HTTP clients (billing, directory and verification registry) against StandInServer
 * on loopback, each test on its own server instance disposed by await using. Admin calls carry
 * StandInServer.Login and fail with a wrong password or user or when the server has no admin
 * configured. Directory and registry tests pair a client that writes, owned by a LocalTestHost,
 * with public reads through Browser or a second host, and check that only the owner's key or
 * account can remove or change an entry.
 */
using System.Net;
using System.Text.RegularExpressions;
using RaldaRix.Core.Billing;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Signing;
using RaldaRix.Core.PublicDirectory;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Shared;
using RaldaRix.Tests.Signing;

namespace RaldaRix.Tests.Server;

/// <summary>The app's own clients against the server stand-in on loopback.</summary>
public class ServerTests
{
    /// <summary>
    /// One client shared by the tests here and in FeatureSourceTests for plain public GETs.
    /// </summary>
    internal static readonly HttpClient Browser = new();

    [Fact]
    public async Task Superadmin_reads_and_edits_the_plans()
    {
        await using var server = await StandInServer.StartAsync();
        var billing = new HttpBillingSource(server.Options);

        var config = await billing.GetAsync();
        Assert.NotNull(config);
        // The plans dictionary is copied before the change, so the edit does not alter the config
        // that was read.
        var edited = config with
        {
            Plans = new(config.Plans) { ["profesional"] = config.OfferOf("profesional") with { PriceMonth = 35, Visible = true } },
        };

        // A wrong password yields null and saves nothing, as the read further down shows.
        Assert.Null(await billing.SaveAsync(edited, StandInServer.Login with { Password = "otra" }));
        var saved = await billing.SaveAsync(edited, StandInServer.Login);
        Assert.Equal(35, saved!.OfferOf("profesional").PriceMonth);
        // The server stamps UpdatedAt on save.
        Assert.NotNull(saved.UpdatedAt);

        var read = await billing.GetAsync();
        Assert.Equal(35, read!.OfferOf("profesional").PriceMonth);
        Assert.Contains(read.VisiblePlans(), p => p.Id == "profesional");
    }

    [Fact]
    public async Task Licence_issuing_is_refused_and_nothing_is_paid()
    {
        await using var server = await StandInServer.StartAsync();
        var billing = new HttpBillingSource(server.Options);
        var request = new IssueRequest { PlanId = "profesional", Until = new DateOnly(2027, 12, 31), Holder = "Clínica Prueba" };

        var issued = await billing.IssueAsync(request, StandInServer.Login);
        // Issuing is refused with a message, and a different user gets the sign-in-again message
        // instead.
        Assert.Null(issued.Issued);
        Assert.Contains("no emite", issued.Error);
        Assert.Equal("Vuelva a entrar con su usuario y contraseña.",
            (await billing.IssueAsync(request, StandInServer.Login with { User = "otro" })).Error);

        var list = await billing.ListIssuedAsync(StandInServer.Login);
        Assert.Empty(list!.Items);
        // No licences are listed and no server public key is returned.
        Assert.Null(list.ServerPublicKey);

        // Un código que no firmó la clave de licencias no da plan.
        Assert.False(await billing.AnnounceAsync("sujeto-1", "DF1.e30.AAAA"));
    }

    [Fact]
    public async Task A_profile_published_from_the_app_is_shown_once_verified()
    {
        await using var server = await StandInServer.StartAsync();
        using var doctorHost = new LocalTestHost();
        var profiles = new ProfileStore(doctorHost);
        var mine = profiles.Current;
        (mine.DoctorName, mine.ProfessionId, mine.Cmp, mine.City) = ("Ana María Torres", "obstetra", "COP 00123", "Arequipa");
        profiles.Save(mine);
        var source = new HttpDirectorySource(server.Options);
        // The default FeatureFlags has no admin login, so the profile is published as an ordinary
        // professional.
        var doctor = new DirectoryService(source, profiles, new FeatureFlags(), doctorHost, server.Options);
        await doctor.InitializeAsync();

        // The draft is built from the saved profile, and the fields the profile lacks are added
        // here.
        var draft = doctor.Draft() with
        {
            Department = "arequipa", Hours = "Lunes a viernes, de 4 a 8 p. m.", WhatsApp = "+51 987 654 321",
        };
        // A null result means no error; the entry starts Pending.
        Assert.Null(await doctor.SaveAsync(draft, consent: true));
        Assert.Equal(ProfileState.Pending, doctor.Mine!.State);
        // A pending entry has no public link, and the public list leaves it out.
        Assert.Null(doctor.PublicLink(""));
        Assert.DoesNotContain("Ana María Torres", await Browser.GetStringAsync(server.Url + DirectoryPages.ListPath));

        // El superadministrador revisa la colegiatura y verifica.
        Assert.Null((await source.ListAllAsync(StandInServer.Login with { Password = "x" })).Listings);
        var pending = Assert.Single((await source.ListAllAsync(StandInServer.Login)).Listings!);
        // The listing's own UpdatedAt is passed as the last-seen timestamp, so moderation is not
        // refused as changed.
        var verified = await source.ModerateAsync(pending.Slug, DirectoryAction.Verify, pending.UpdatedAt, StandInServer.Login);
        Assert.Equal(ProfileState.Published, verified.Listing!.State);

        // The doctor's service learns of the verification only after RefreshAsync.
        await doctor.RefreshAsync();
        var link = doctor.PublicLink("")!;
        Assert.Equal(server.Url + DirectoryPages.ProfilePath(pending.Slug), link);
        var list = await Browser.GetStringAsync(server.Url + DirectoryPages.ListPath);
        Assert.Contains("Ana María Torres", list);
        Assert.Contains("Video y solo audio", list);   // las dos formas marcadas de inicio
        // La hoja de estilos, el filtro y el ícono que enlaza la lista se sirven.
        var linked = Regex.Matches(list, "(?:href|src)=\"(/[^\"]+\\.(?:css|js|svg))\"").Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Equal(3, linked.Count);
        foreach (var path in linked)
            Assert.NotEmpty(await Browser.GetStringAsync(server.Url + path));
        Assert.Contains("wa.me/51987654321", await Browser.GetStringAsync(link));

        // Sin la clave de su dueño no se quita; con ella, sí.
        Assert.Equal(DirectoryFailure.NotFound, (await source.RemoveAsync(pending.Slug, OwnerKey.New())).Failure);
        Assert.Null(await doctor.RemoveAsync());
        // After removal the profile page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Browser.GetAsync(link)).StatusCode);
    }

    [Fact]
    public async Task A_signed_prescription_is_published_and_found_by_its_code()
    {
        await using var server = await StandInServer.StartAsync();
        using LocalTestHost doctorHost = new(), anyoneHost = new(), otherHost = new();
        // Each VerificationRegistry has its own host, so the doctor's account and keys are not
        // seen by the other registries.
        var doctor = new VerificationRegistry(server.Registry, doctorHost);
        using var key = TestSigner.CreateKey(TestSigner.CreateCa());
        var signed = new PdfSignEngine().Sign(TestSigner.CreatePdf(), key, new SignOptions { Reason = "Prescripción médica" });
        var id = VerificationIds.New();
        var entry = RegistryEntry.ForSigned(id, "receta", signed, key.Certificate,
            new Profile { Cmp = "012345", EstablishmentName = "Consultorio San Martín" });

        // Off before the doctor has an account; Registered after sign-up.
        Assert.Equal(PublishOutcome.Off, await doctor.PublishAsync(entry));   // sin cuenta no se publica
        Assert.True((await doctor.SignUpAsync("rosa@consultorio.pe", "clave-del-registro")).Ok);
        Assert.Equal(PublishOutcome.Registered, await doctor.PublishAsync(entry));

        // Cualquiera lo verifica con la llave pública: el código, quién firmó y la huella del PDF.
        var anyone = new VerificationRegistry(server.Registry, anyoneHost);
        // The id is looked up in lower case and still found.
        var found = (await anyone.VerifyAsync(id.ToLowerInvariant())).Record!;
        Assert.Equal("Rosa Quispe Huamán", found.SignerName);
        Assert.Equal("012345", found.SignerCmp);
        Assert.Equal("vigente", found.Status);
        // Matches compares the record's PDF fingerprint with the signed bytes.
        Assert.True(found.Matches(signed));
        Assert.True((await anyone.VerifyAsync(VerificationIds.New())).NotFound);
        // Another publishable key makes the lookup fail with an error instead of a record.
        Assert.NotNull((await new VerificationRegistry(server.Registry with { PublishableKey = "otra" }, anyoneHost)
            .VerifyAsync(id)).Error);

        // Solo su dueño lo anula.
        var other = new VerificationRegistry(server.Registry, otherHost);
        Assert.False((await other.SignInAsync("rosa@consultorio.pe", "otra-clave")).Ok);
        Assert.True((await other.SignUpAsync("otro@consultorio.pe", "clave-del-otro")).Ok);
        // A second account cannot change the status of an entry it does not own; the owner's
        // change is then visible to anyone.
        Assert.False(await other.SetStatusAsync(id, "anulado", null));
        Assert.True(await doctor.SetStatusAsync(id, "anulado", null));
        Assert.Equal("anulado", (await anyone.VerifyAsync(id)).Record!.Status);
    }

    [Fact]
    public async Task Without_a_superadmin_set_nothing_admin_is_done()
    {
        // Without an admin configured, every admin call fails, even with the usual login.
        await using var server = await StandInServer.StartAsync(withAdmin: false);
        var billing = new HttpBillingSource(server.Options);

        Assert.Null(await billing.SaveAsync(BillingConfig.Defaults, new AdminLogin("", "")));
        Assert.Null(await billing.ListIssuedAsync(StandInServer.Login));
        var list = await new HttpDirectorySource(server.Options).ListAllAsync(StandInServer.Login);
        Assert.Null(list.Listings);
        // The directory error names the Admin:User setting that is missing.
        Assert.Contains("Admin:User", list.Error);
    }
}
