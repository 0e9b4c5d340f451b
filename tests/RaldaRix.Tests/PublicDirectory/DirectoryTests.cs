/*
 * Tests the public directory of professionals in the core library. DirectoryBook publishes an
 * entry as pending, and moderation verifies it against the timestamp the moderator saw.
 * DirectoryRules validates and normalises profile fields, and DirectoryPages renders escaped HTML.
 * DirectoryGate maps a feature state to who may publish and what is indexed, ProfessionCatalog
 * says what each profession may issue, and ThirdPartyNotices holds the licence texts. Profile()
 * returns a valid profile that the tests vary one field at a time with `with`.
 */
using RaldaRix.Core.Admin;
using RaldaRix.Core.Legal;
using RaldaRix.Core.Professions;
using RaldaRix.Core.PublicDirectory;

namespace RaldaRix.Tests.PublicDirectory;

public class DirectoryTests
{
    /// <summary>
    /// A fixed instant, so timestamps can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 11, 20, 15, 0, 0, TimeSpan.Zero);

    private static PublicProfile Profile(string name = "Ana María Torres") => new()
    {
        Name = name, ProfessionId = "obstetra", Specialty = "Control prenatal", Registration = "COP 00123",
        City = "Arequipa", Department = "arequipa", Video = true, Hours = "Lunes a viernes, de 4 a 8 p. m.",
        Fee = 50, WhatsApp = "+51 987 654 321",
    };

    [Fact]
    public void Publish_review_and_show_a_profile()
    {
        var book = new DirectoryBook();
        var key = OwnerKey.New();

        // Publishing normalises fields: the WhatsApp number loses its country prefix and spaces,
        // and the department id becomes its display name.
        var result = book.Publish(new DirectoryRequest(Profile(), Consent: true), key, Now);
        Assert.True(result.Ok);
        var slug = result.Entry!.Slug;
        Assert.Equal("987654321", result.Entry.Profile.WhatsApp);
        Assert.Equal("Arequipa", result.Entry.Profile.Department);
        Assert.Null(book.FindPublic(slug));                       // pendiente: el público no lo ve

        // Moderation needs the last-seen UpdatedAt. Without it the result is Changed; passing the
        // entry's own timestamp (Now) lets the verify go through.
        Assert.Equal(DirectoryProblem.Changed, book.Moderate(slug, DirectoryAction.Verify, Now).Problem);
        Assert.True(book.Moderate(slug, DirectoryAction.Verify, Now, seenUpdatedAt: Now).Ok);
        Assert.NotNull(book.FindPublic(slug));
        Assert.Single(book.Public());

        // Otro nombre con la misma colegiatura no se publica a la vez.
        var twin = book.Publish(new DirectoryRequest(Profile("Ana Torres Ríos") with { Registration = "123" }, true), OwnerKey.New(), Now);
        // "123" is the same registration key as "COP 00123", because RegistrationKey drops the
        // prefix and leading zeros, so verifying the twin is refused as Duplicate.
        Assert.Equal(DirectoryProblem.Duplicate, book.Moderate(twin.Entry!.Slug, DirectoryAction.Verify, Now, Now).Problem);

        // Un cambio de colegiatura vuelve a revisión.
        var edited = book.Publish(new DirectoryRequest(Profile() with { Registration = "COP 999" }, true), key, Now.AddDays(1));
        Assert.Equal(ProfileState.Pending, edited.Entry!.State);
        Assert.Null(book.FindPublic(slug));
        // Removing with a key that is not the owner's answers NotFound.
        Assert.Equal(DirectoryProblem.NotFound, book.Remove(slug, OwnerKey.New()).Problem);
    }

    [Theory]
    [InlineData("City", "Lima 2")]
    [InlineData("Hours", "Lunes: 50% de descuento")]
    [InlineData("Hours", "Llame al 987 654 321")]
    [InlineData("Specialty", "Obstetricia en www.ejemplo.pe")]
    [InlineData("Name", "Ana Gratis Torres")]
    [InlineData("WhatsApp", "12345678")]
    public void Rules_refuse_offers_links_phones_and_symbols(string field, string value)
    {
        // Any field other than the four named ones falls to the WhatsApp case.
        var p = field switch
        {
            "City" => Profile() with { City = value },
            "Hours" => Profile() with { Hours = value },
            "Specialty" => Profile() with { Specialty = value },
            "Name" => Profile() with { Name = value },
            _ => Profile() with { WhatsApp = value },
        };

        var check = DirectoryRules.Check(p);

        Assert.False(check.Ok);
        // Each bad value produces exactly one error, so every rule is tested on its own.
        Assert.Single(check.Errors);
    }

    [Fact]
    public void Rules_accept_hours_with_digits_and_know_the_profession()
    {
        // Digits in a time range are accepted, while a phone-like sequence in Hours is refused by
        // the theory above.
        var check = DirectoryRules.Check(Profile() with { Hours = "Lun-Vie 16:00-20:00" });
        Assert.True(check.Ok, string.Join(" ", check.Errors));
        Assert.Contains("Elija su profesión.", DirectoryRules.Check(Profile() with { ProfessionId = "astrologo" }).Errors);
        // The registration key keeps the digits without leading zeros: "COP 00123" gives "123".
        Assert.Equal("123", DirectoryRules.RegistrationKey("COP 00123", ProfessionCatalog.Embedded.Find("obstetra")));
    }

    [Fact]
    public void Profile_page_shows_the_college_and_escapes_what_the_professional_wrote()
    {
        var listing = new DirectoryListing("ana-torres", Profile() with { Specialty = "<b>Control</b>", Registration = "00123" },
            ProfileState.Published, Now, Now, Now);

        // indexable false is passed explicitly; the assertions look only at the visible content.
        var html = DirectoryPages.Profile(listing, "https://raldarix.example", indexable: false);

        // The college name and acronym come from the profession catalog and are put before the
        // stored registration "00123".
        Assert.Contains("Colegio de Obstetras del Perú · COP 00123", html);
        Assert.Contains("&lt;b&gt;Control&lt;/b&gt;", html);
        Assert.DoesNotContain("<b>Control</b>", html);
        // Link prefixes the nine-digit number with 51 and appends FixedText URL-escaped as the
        // text parameter.
        Assert.Equal("https://wa.me/51987654321?text=" + Uri.EscapeDataString(WhatsAppBooking.FixedText), WhatsAppBooking.Link("987 654 321"));
    }

    [Fact]
    public void Directory_flag_decides_who_publishes_and_what_is_indexed()
    {
        // Apagada blocks even the superadmin, Prueba lets only the superadmin publish, and Beta
        // lets everyone publish.
        Assert.False(DirectoryGate.MayPublish(FeatureState.Apagada, superAdmin: true));
        Assert.False(DirectoryGate.MayPublish(FeatureState.Prueba, superAdmin: false));
        Assert.True(DirectoryGate.MayPublish(FeatureState.Prueba, superAdmin: true));
        Assert.True(DirectoryGate.MayPublish(FeatureState.Beta, superAdmin: false));
        // In Prueba the pages are served but marked not indexable.
        Assert.True(DirectoryGate.PagesOpen(FeatureState.Prueba));
        Assert.False(DirectoryGate.PagesIndexable(FeatureState.Prueba));
        // A nested route resolves to the feature that owns its first segment; "receta" matches no
        // feature.
        Assert.Equal("hce-clinica", FeatureCatalog.ForRoute("/clinica/atencion/12")!.Id);
        Assert.Null(FeatureCatalog.ForRoute("receta"));
    }

    [Fact]
    public void Professions_say_what_each_one_may_issue()
    {
        var catalog = ProfessionCatalog.Embedded;
        var nurse = catalog.Find("enfermero")!;

        Assert.False(nurse.CanPrescribe);
        Assert.Equal("CEP", nurse.CollegeAcronym);
        Assert.Equal("Su profesión (Enfermero(a)) no emite recetas.", ProfessionCatalog.Notice(nurse, prescriptionRequest: true));
        Assert.Null(ProfessionCatalog.Notice(catalog.Find("medico")!, prescriptionRequest: false));
        Assert.Contains("dentro de su campo", ProfessionCatalog.Notice(catalog.Find("cirujano-dentista")!, true));
        // Resolve falls back to medico for null. An unknown id falls back to the second argument,
        // matched regardless of case: "OBSTETRA" gives obstetra.
        Assert.Equal("medico", catalog.Resolve(null).Id);
        Assert.Equal("obstetra", catalog.Resolve("desconocida", "OBSTETRA").Id);
        // IssueRight values serialise as kebab-case strings, not numbers.
        Assert.Equal("\"en-su-campo\"", System.Text.Json.JsonSerializer.Serialize(IssueRight.WithinField));
    }

    [Fact]
    public void Licence_page_lists_notices_and_full_texts()
    {
        Assert.Contains(ThirdPartyNotices.Of(NoticeKind.Package), n => n.Name == "iTextSharp.LGPLv2.Core" && n.License == "LGPL-2.0-only");
        Assert.Contains("Apache License", ThirdPartyNotices.LicenseTexts.Single(t => t.Id == "Apache-2.0").Text);
        Assert.Contains("GNU LIBRARY GENERAL PUBLIC LICENSE", ThirdPartyNotices.LicenseTexts.Single(t => t.Id == "LGPL-2.0-only").Text);
    }
}
