/*
 * These tests check licence codes and the billing rules built on them. They cover signature and
 * format checks on a code, device and expiry rules, launch prices, the ordering of the client
 * book, and seats per licence. A fixed Today makes expiry and day counts exact.
 */
using RaldaRix.Core.Billing;

namespace RaldaRix.Tests.Billing;

public class LicenseTests
{
    private static readonly DateOnly Today = new(2026, 6, 15);

    /// <summary>
    /// A plan profesional licence valid for 30 days. With no devices listed it covers any device.
    /// </summary>
    private static License Sample(params string[] devices) => new()
    {
        PlanId = "profesional", Until = Today.AddDays(30), Holder = "Consultorio Ejemplo", Devices = devices,
    };

    [Fact]
    public void A_code_signed_by_another_key_is_refused_by_the_embedded_key()
    {
        // Una clave de la prueba, que el programa no conoce: su código no vale.
        var (privateKey, _) = LicenseCodes.NewKeyPair();
        // The private key is freshly generated and its public half is not embedded. Verify checks
        // against the embedded keys, so it reports BadSignature and returns no License.
        var code = LicenseCodes.Issue(Sample(), privateKey);

        var check = LicenseCodes.Verify(code, DeviceCode.New(), Today);

        Assert.Equal(LicenseProblem.BadSignature, check.Problem);
        Assert.Null(check.License);
        Assert.False(check.Ok);
        // Peek lee el contenido, pero no decide nada.
        Assert.Equal("profesional", LicenseCodes.Peek(code)!.PlanId);
    }

    /// <summary>
    /// Verify checks the shape before the signature. Empty text gives Empty, while a wrong prefix,
    /// too few parts or a signature of the wrong length give Malformed.
    /// </summary>
    [Theory]
    [InlineData("", LicenseProblem.Empty)]
    [InlineData("DF1.abc", LicenseProblem.Malformed)]
    [InlineData("XX1.eyJwIjoiY2xpbmljYSJ9.AAAA", LicenseProblem.Malformed)]
    [InlineData("DF1.eyJwIjoiY2xpbmljYSJ9.AAAA", LicenseProblem.Malformed)]   // firma de largo equivocado
    public void Empty_and_malformed_codes_are_refused(string code, LicenseProblem problem)
        => Assert.Equal(problem, LicenseCodes.Verify(code, DeviceCode.New(), Today).Problem);

    [Fact]
    public void No_keys_means_activations_are_off()
        => Assert.Equal(LicenseProblem.NotEnabled, LicenseCodes.Verify("DF1.a.b", DeviceCode.New(), Today, publicKeys: []).Problem);

    [Fact]
    public void Licence_rules_for_device_and_expiry()
    {
        var device = DeviceCode.New();
        var license = Sample(device);

        // Matching a device ignores case and dashes.
        Assert.True(license.CoversDevice(device.ToLowerInvariant().Replace("-", "")));
        Assert.False(license.CoversDevice(DeviceCode.New()));
        Assert.True(Sample().CoversDevice("cualquiera"));        // sin equipos: todos
        Assert.False(license.IsExpired(license.Until));           // el último día vale
        Assert.True(license.IsExpired(license.Until.AddDays(1)));
        // DaysLeft counts the Until day itself, so on Until it is 1.
        Assert.Equal(1, license.DaysLeft(license.Until));
    }

    [Fact]
    public void Device_codes_read_as_typed()
    {
        // Normalize uppercases, reads the letter o as a zero and groups with dashes. A U among the
        // digits gives null.
        Assert.Equal("DF-0123-4567", DeviceCode.Normalize("df o123 4567"));
        Assert.Null(DeviceCode.Normalize("DF-0123-456U"));
    }

    [Fact]
    public void Launch_prices_and_the_first_purchase_promo()
    {
        var config = BillingConfig.Defaults;

        Assert.Equal(29.90m, config.OfferOf("profesional").PriceMonth);
        Assert.Equal(299m, config.OfferOf("profesional").PriceYear);
        // 40% off 29.90 is 29.90 × 0.6 = 17.94. The free plan has no promo price.
        Assert.Equal(17.94m, config.PromoPrice("profesional", yearly: false, Today));   // 40 % el primer mes
        Assert.Null(config.PromoPrice("gratis", yearly: false, Today));
    }

    [Fact]
    public void Client_book_orders_by_what_needs_attention()
    {
        static IssuedLicense Issued(string holder, DateOnly until, string reference) => new()
        {
            Code = "DF1.x.y",
            License = new License { PlanId = "profesional", Until = until, Holder = holder, Reference = reference, IssuedAt = DateTimeOffset.UnixEpoch },
        };
        // The predicate marks reference D1 as revoked.
        var book = ClientOverview.From(
            [Issued("Ana", Today.AddDays(200), "A1"), Issued("Beto", Today.AddDays(10), "B1"),
             Issued("Carla", Today.AddDays(-1), "C1"), Issued("Dino", Today.AddDays(90), "D1")],
            r => r == "D1", Today);

        // The order puts what needs attention first. B1, ten days from expiry, is ExpiresSoon. A1
        // is active, C1 expired yesterday, and D1 comes last as revoked despite 90 days left.
        Assert.Equal([("Beto", ClientState.ExpiresSoon), ("Ana", ClientState.Active), ("Carla", ClientState.Expired), ("Dino", ClientState.Revoked)],
                     book.Clients.Select(c => (c.Holder!, c.State)));
        // Valid counts only the licences neither expired nor revoked: B1 and A1.
        Assert.Equal(2, book.Valid);
        // Counting both today and Until, ten days ahead gives 11.
        Assert.Equal(11, book.Clients[0].DaysLeft);
    }

    [Fact]
    public void Seats_free_up_after_a_week_unseen()
    {
        var subjects = new LicensedSubjects();
        var license = new License { PlanId = "profesional", Until = Today.AddDays(30), Reference = "R1" };

        // Each licence has one seat. A second device is refused the same day, but accepted once
        // the first has gone unseen for more than StaleDays; the first then has no plan.
        Assert.True(subjects.Register(license, "equipo-1", Today));
        Assert.False(subjects.Register(license, "equipo-2", Today));
        Assert.True(subjects.Register(license, "equipo-2", Today.AddDays(LicensedSubjects.StaleDays + 1)));
        Assert.Null(subjects.PlanIdFor("equipo-1", Today));
        Assert.Null(subjects.PlanIdFor("equipo-2", Today.AddDays(31)));   // venció
    }
}
