using System.Net;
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
    internal static readonly HttpClient Browser = new();

    internal static readonly DirectoryRequest Request = new(new PublicProfile
    {
        Name = "Ana María Torres", ProfessionId = "obstetra", Specialty = "Control prenatal",
        Registration = "COP 00123", City = "Arequipa", Department = "arequipa", Video = true,
        Hours = "Lunes a viernes, de 4 a 8 p. m.", Fee = 50, WhatsApp = "+51 987 654 321",
    }, Consent: true);

    [Fact]
    public async Task Superadmin_reads_and_edits_the_plans()
    {
        await using var server = await StandInServer.StartAsync();
        var billing = new HttpBillingSource(server.Options);

        var config = await billing.GetAsync();
        Assert.NotNull(config);
        var edited = config with
        {
            Plans = new(config.Plans) { ["profesional"] = config.OfferOf("profesional") with { PriceMonth = 35, Visible = true } },
        };

        Assert.Null(await billing.SaveAsync(edited, StandInServer.Login with { Password = "otra" }));
        var saved = await billing.SaveAsync(edited, StandInServer.Login);
        Assert.Equal(35, saved!.OfferOf("profesional").PriceMonth);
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
        Assert.Null(issued.Issued);
        Assert.Contains("no emite", issued.Error);
        Assert.Equal("Vuelva a entrar con su usuario y contraseña.",
            (await billing.IssueAsync(request, StandInServer.Login with { User = "otro" })).Error);

        var list = await billing.ListIssuedAsync(StandInServer.Login);
        Assert.Empty(list!.Items);
        Assert.Null(list.ServerPublicKey);

        // Un código que no firmó la clave de licencias no da plan.
        Assert.False(await billing.AnnounceAsync("sujeto-1", "DF1.e30.AAAA"));
    }

    [Fact]
    public async Task A_published_profile_is_shown_once_verified()
    {
        await using var server = await StandInServer.StartAsync();
        var directory = new HttpDirectorySource(server.Options);
        var key = OwnerKey.New();

        var published = await directory.PublishAsync(Request, key, null);
        Assert.True(published.Ok, published.Message);
        var listing = published.Listing!;
        Assert.Equal(ProfileState.Pending, listing.State);
        Assert.Equal(listing.Slug, (await directory.FindMineAsync(key)).Listing!.Slug);
        Assert.DoesNotContain("Ana María Torres", await Browser.GetStringAsync(server.Url + DirectoryPages.ListPath));

        Assert.Null((await directory.ListAllAsync(StandInServer.Login with { Password = "x" })).Listings);
        var pending = Assert.Single((await directory.ListAllAsync(StandInServer.Login)).Listings!);
        var verified = await directory.ModerateAsync(pending.Slug, DirectoryAction.Verify, pending.UpdatedAt, StandInServer.Login);
        Assert.Equal(ProfileState.Published, verified.Listing!.State);

        Assert.Contains("Ana María Torres", await Browser.GetStringAsync(server.Url + DirectoryPages.ListPath));
        var page = await Browser.GetAsync(server.Url + DirectoryPages.ProfilePath(listing.Slug));
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("wa.me/51987654321", await page.Content.ReadAsStringAsync());

        // Sin la clave de su dueño no se quita; con ella, sí.
        Assert.Equal(DirectoryFailure.NotFound, (await directory.RemoveAsync(listing.Slug, OwnerKey.New())).Failure);
        Assert.True((await directory.RemoveAsync(listing.Slug, key)).Ok);
        Assert.Equal(HttpStatusCode.NotFound, (await Browser.GetAsync(server.Url + DirectoryPages.ProfilePath(listing.Slug))).StatusCode);
    }

    [Fact]
    public async Task A_signed_prescription_is_published_and_found_by_its_code()
    {
        await using var server = await StandInServer.StartAsync();
        using LocalTestHost doctorHost = new(), anyoneHost = new(), otherHost = new();
        var doctor = new VerificationRegistry(server.Registry, doctorHost);
        using var key = TestSigner.CreateKey(TestSigner.CreateCa());
        var signed = new PdfSignEngine().Sign(TestSigner.CreatePdf(), key, new SignOptions { Reason = "Prescripción médica" });
        var id = VerificationIds.New();
        var entry = RegistryEntry.ForSigned(id, "receta", signed, key.Certificate,
            new Profile { Cmp = "012345", EstablishmentName = "Consultorio San Martín" });

        Assert.Equal(PublishOutcome.Off, await doctor.PublishAsync(entry));   // sin cuenta no se publica
        Assert.True((await doctor.SignUpAsync("rosa@consultorio.pe", "clave-del-registro")).Ok);
        Assert.Equal(PublishOutcome.Registered, await doctor.PublishAsync(entry));

        // Cualquiera lo verifica con la llave pública: el código, quién firmó y la huella del PDF.
        var anyone = new VerificationRegistry(server.Registry, anyoneHost);
        var found = (await anyone.VerifyAsync(id.ToLowerInvariant())).Record!;
        Assert.Equal("Rosa Quispe Huamán", found.SignerName);
        Assert.Equal("012345", found.SignerCmp);
        Assert.Equal("vigente", found.Status);
        Assert.True(found.Matches(signed));
        Assert.True((await anyone.VerifyAsync(VerificationIds.New())).NotFound);
        Assert.NotNull((await new VerificationRegistry(server.Registry with { PublishableKey = "otra" }, anyoneHost)
            .VerifyAsync(id)).Error);

        // Solo su dueño lo anula.
        var other = new VerificationRegistry(server.Registry, otherHost);
        Assert.False((await other.SignInAsync("rosa@consultorio.pe", "otra-clave")).Ok);
        Assert.True((await other.SignUpAsync("otro@consultorio.pe", "clave-del-otro")).Ok);
        Assert.False(await other.SetStatusAsync(id, "anulado", null));
        Assert.True(await doctor.SetStatusAsync(id, "anulado", null));
        Assert.Equal("anulado", (await anyone.VerifyAsync(id)).Record!.Status);
    }

    [Fact]
    public async Task Without_a_superadmin_set_nothing_admin_is_done()
    {
        await using var server = await StandInServer.StartAsync(withAdmin: false);
        var billing = new HttpBillingSource(server.Options);

        Assert.Null(await billing.SaveAsync(BillingConfig.Defaults, new AdminLogin("", "")));
        Assert.Null(await billing.ListIssuedAsync(StandInServer.Login));
        var list = await new HttpDirectorySource(server.Options).ListAllAsync(StandInServer.Login);
        Assert.Null(list.Listings);
        Assert.Contains("Admin:User", list.Error);
    }
}
