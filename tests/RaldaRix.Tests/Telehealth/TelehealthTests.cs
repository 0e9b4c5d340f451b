/*
 * Unit tests for the telehealth core: the room registry's lifecycle and expiry, monthly and daily
 * call quotas counted on Lima time, and the embedded plan catalog. They also cover ICE options
 * with coturn credentials, video consent tied to a text hash, a fixed-window rate limiter and
 * Cloudflare TURN parsing. Clock() gives each test the same fake starting time, so dates and day
 * boundaries are fixed.
 */
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Billing;
using RaldaRix.Core.Telehealth;

namespace RaldaRix.Tests.Telehealth;

public class TelehealthTests
{
    // 12:00 en Lima.
    private static FakeTimeProvider Clock() => new(new DateTimeOffset(2026, 6, 15, 17, 0, 0, TimeSpan.Zero));

    [Fact]
    public void Room_lifecycle_host_guest_full_and_close()
    {
        var clock = Clock();
        var rooms = new RoomRegistry(clock);
        var subject = RoomIds.NewSubject();

        // Create returns the room and its host key, and only that key lets the host join.
        Assert.Equal(CreateRoomResult.Ok, rooms.Create(subject, out var room, out var hostKey));
        Assert.Equal(JoinRoomResult.BadKey, rooms.JoinHost(room!.Id, RoomIds.NewHostKey(), "h", out _, out _));
        Assert.Equal(JoinRoomResult.Ok, rooms.JoinHost(room.Id, hostKey, "h", out _, out _));
        Assert.Equal(JoinRoomResult.Ok, rooms.JoinGuest(room.Id, "g", out _));
        // A second guest is turned away, because the room takes one host and one guest.
        Assert.Equal(JoinRoomResult.Full, rooms.JoinGuest(room.Id, "g2", out _));
        // For the host "h", PeerOf gives the other participant, the guest "g".
        Assert.Equal("g", rooms.PeerOf(room.Id, "h"));

        // Starts the clock with a 20-minute limit. A second mark returns false, so the start is
        // counted once.
        Assert.True(rooms.MarkCallStarted(room.Id, maxCallMinutes: 20));
        Assert.False(rooms.MarkCallStarted(room.Id));             // se cuenta una sola vez
        clock.Advance(TimeSpan.FromMinutes(21));
        // At 21 minutes the call is past its limit but still within the grace period, so nothing
        // is swept.
        Assert.Empty(rooms.SweepOverTime());                       // todavía en la holgura
        clock.Advance(RoomRegistry.OverTimeGrace);
        // Once the grace has also passed, the sweep returns both participants, host first, and
        // removes the room.
        Assert.Equal(["h", "g"], rooms.SweepOverTime());
        Assert.Null(rooms.Find(room.Id));
    }

    [Fact]
    public void Rooms_expire_and_subjects_are_capped()
    {
        var clock = Clock();
        // One room per subject, and each room lives one hour.
        var rooms = new RoomRegistry(clock, new TelehealthRoomOptions { MaxRoomsPerSubject = 1, RoomTtl = TimeSpan.FromHours(1) });
        var subject = RoomIds.NewSubject();

        // A subject that did not come from RoomIds.NewSubject is refused.
        Assert.Equal(CreateRoomResult.BadSubject, rooms.Create("consulta:4", out _, out _));
        Assert.Equal(CreateRoomResult.Ok, rooms.Create(subject, out var room, out var key));
        Assert.Equal(CreateRoomResult.TooManyRoomsForSubject, rooms.Create(subject, out _, out _));
        // Closing with a host key other than the room's own fails.
        Assert.False(rooms.Close(room!.Id, RoomIds.NewHostKey(), out _));

        clock.Advance(TimeSpan.FromHours(1));
        Assert.Null(rooms.Find(room.Id));
        // After the hour the room is gone, and the freed slot lets the same subject create
        // another.
        Assert.Equal(CreateRoomResult.Ok, rooms.Create(subject, out _, out _));   // la vieja se barrió
    }

    [Fact]
    public void Free_plan_allows_five_calls_a_month_counted_on_lima_time()
    {
        var clock = Clock();
        // The resolver is given no plan, so the subject uses the catalog's default: the free plan,
        // with five calls a month and 20-minute calls.
        var quota = new MemoryCallQuota(new ConfiguredPlanResolver(PlanCatalog.Embedded), clock);

        for (var i = 0; i < 5; i++)
        {
            Assert.True(quota.TryStartCall("s1", out _));
            // One call per day, June 15 to 19, all in the same month.
            clock.Advance(TimeSpan.FromDays(1));
        }
        Assert.False(quota.TryStartCall("s1", out var status));
        Assert.True(status.Exhausted);
        Assert.Equal("Este mes: 5 de 5 videollamadas · Gratis", status.Line);
        Assert.Equal(20, status.MaxCallMinutes);

        // 1 de julio, 00:30 en Lima (05:30 UTC): mes nuevo.
        clock.SetUtcNow(new DateTimeOffset(2026, 7, 1, 5, 30, 0, TimeSpan.Zero));
        // July 1 in Lima opens a new month, so one call leaves 4 of 5.
        Assert.True(quota.TryStartCall("s1", out status));
        Assert.Equal(4, status.Remaining);
    }

    [Fact]
    public void Daily_plans_reset_at_lima_midnight_and_fair_use_shows_as_such()
    {
        var clock = Clock();
        // Subjects default to "inicia", which allows two calls a day, and the map puts "grande" on
        // "clinica".
        var resolver = new ConfiguredPlanResolver(PlanCatalog.Embedded, "inicia",
            new Dictionary<string, string> { ["grande"] = "clinica" });
        var quota = new MemoryCallQuota(resolver, clock);

        Assert.True(quota.TryStartCall("s1", out _));
        Assert.True(quota.TryStartCall("s1", out _));
        Assert.False(quota.TryStartCall("s1", out var status));
        Assert.Equal("Hoy: 2 de 2 videollamadas · Inicia", status.Line);

        // 12:00 plus 11 hours is 23:00 in Lima, still the same day, so a third call is still
        // refused.
        clock.Advance(TimeSpan.FromHours(11));   // 23:00 en Lima: el mismo día
        Assert.False(quota.TryStartCall("s1", out _));
        clock.Advance(TimeSpan.FromHours(1));    // medianoche en Lima
        Assert.True(quota.TryStartCall("s1", out _));

        // The clinic plan has no count limit, only a fair-use ceiling of 100 a day, which the
        // status line shows.
        Assert.True(quota.TryStartCall("grande", out status));
        Assert.True(status.FairUse);
        Assert.Equal("Hoy: 1 videollamada · Clínica (sin límite, uso justo de 100 al día)", status.Line);
    }

    [Fact]
    public void Embedded_plans_match_the_billing_catalog()
    {
        var catalog = PlanCatalog.Embedded;

        // Ids and names must match BillingPlans.All one for one and in the same order.
        Assert.Equal(BillingPlans.All.Select(p => (p.Id, p.Name)), catalog.Plans.Select(p => (p.Id, p.Name)));
        Assert.Equal(BillingPlans.Free, catalog.DefaultPlanId);
        Assert.Equal(100, catalog.Find("clinica")!.DailyCeiling);
        Assert.Equal(90, catalog.Find("clinica")!.MaxCallMinutes);
    }

    [Fact]
    public void Ice_options_default_to_stun_and_coturn_signs_the_room()
    {
        // The default provider is STUN, which is complete without further settings.
        var options = new TelehealthIceOptions();
        Assert.Equal(TurnProvider.Stun, options.Provider);
        Assert.True(options.IsComplete);

        options.Provider = TurnProvider.Coturn;
        // Coturn needs URLs and a shared secret before it counts as complete.
        Assert.False(options.IsComplete);
        options.CoturnUrls.Add("turn:turn.example.net:3478");
        options.CoturnSecret = "secreto";
        var room = RoomIds.NewRoomId();
        // Built for this room at Unix time 1000.
        var config = CoturnRest.Config(options, room, DateTimeOffset.UnixEpoch.AddSeconds(1000));

        var turn = config.IceServers[1];
        // The username is expiry:room, where expiry is the given time plus one day: 1000 + 86400 =
        // 87400.
        Assert.Equal($"{1000 + 86_400}:{room}", turn.Username);
        // The credential is derived from the secret and that username by CoturnRest.Password.
        Assert.Equal(CoturnRest.Password("secreto", turn.Username!), turn.Credential);
        // The first ICE server stays the plain STUN entry.
        Assert.Equal(["stun:stun.l.google.com:19302"], config.IceServers[0].Urls);
    }

    [Fact]
    public void Video_consent_is_tied_to_the_text_that_was_shown()
    {
        // The offer carries the text shown and the SHA-256 of exactly that text.
        var offer = VideoConsent.Offer(new VideoConsentValues("Dra. Ana Torres", "CMP 12345", null, "S/ 50", "coturn"));
        Assert.Contains("Profesional: Dra. Ana Torres, CMP 12345", offer.Text);
        Assert.Equal(VideoConsent.Sha256(offer.Text), offer.Sha256);

        string Reply(string sha, bool[] items) => System.Text.Json.JsonSerializer.Serialize(new
        {
            t = "consent-accept", version = offer.Version, sha256 = sha, items, name = "Rosa  Quispe", docType = "dni", docNumber = "45678912",
        });
        var now = DateTimeOffset.UnixEpoch;

        // Boxes 1, 2 and 4 ticked are accepted. The reply line collapses the doubled space in the
        // name and upper-cases the document type.
        var evidence = ConsentAcceptance.Parse(Reply(offer.Sha256, [true, true, false, true]), offer, now, "cita-1", out var error);
        Assert.Null(error);
        Assert.Equal("ACEPTO en la página de la videollamada · casillas 1 2 4 · Rosa Quispe · DNI 45678912", evidence!.ReplyLine());
        // A reply whose hash does not match the offer's is rejected with this message.
        Assert.Null(ConsentAcceptance.Parse(Reply(new string('0', 64), [true, true, true, true]), offer, now, null, out error));
        Assert.Equal("El texto aceptado no es el que se envió.", error);
        // With box 2 unticked and the rest ticked, the reply is refused.
        Assert.Null(ConsentAcceptance.Parse(Reply(offer.Sha256, [true, false, true, true]), offer, now, null, out _));

        // En la agenda vale como el «sí» por mensaje, con sus permisos.
        var a = new RaldaRix.Core.Agenda.Appointment { Id = "cita-1", PatientName = "Rosa Quispe", Start = DateTime.Today.AddDays(1) };
        // The evidence turns the appointment into one with consent and reminders but no document
        // sharing, and copies the DNI from the reply.
        var signed = RaldaRix.Core.Agenda.AgendaLogic.ConsentFromVideo(a, evidence, DateTime.Today);
        Assert.True(signed.HasConsent && signed.RemindersOptIn && !signed.DocumentsOptIn);
        Assert.Equal("45678912", signed.Dni);
    }

    [Fact]
    public void Limiter_counts_per_key_within_a_fixed_window()
    {
        var clock = Clock();
        var limiter = new FixedWindowLimiter(clock);
        var minute = TimeSpan.FromMinutes(1);

        // Two per minute for the key "ip": the third call in the same window fails, while another
        // key keeps its own count.
        Assert.True(limiter.TryAcquire("ip", 2, minute));
        Assert.True(limiter.TryAcquire("ip", 2, minute));
        Assert.False(limiter.TryAcquire("ip", 2, minute));
        Assert.True(limiter.TryAcquire("otra", 2, minute));
        clock.Advance(minute);
        // A full minute later a new window starts, and Used then counts just this one call.
        Assert.True(limiter.TryAcquire("ip", 2, minute));
        Assert.Equal(1, limiter.Used("ip", minute));
    }

    [Fact]
    public void Cloudflare_servers_drop_port_53()
    {
        // Here iceServers is a single object. The URL on port 53 is dropped, and the others keep
        // their order.
        var servers = CloudflareTurn.Parse("""
            {"iceServers":{"urls":["stun:stun.cloudflare.com:3478","turn:turn.cloudflare.com:53?transport=udp","turns:turn.cloudflare.com:443?transport=tcp"],
             "username":"u","credential":"c"}}
            """);
        Assert.Equal(["stun:stun.cloudflare.com:3478", "turns:turn.cloudflare.com:443?transport=tcp"], Assert.Single(servers).Urls);
        // An iceServers array holding only a port-53 URL is refused with FormatException.
        Assert.Throws<FormatException>(() => CloudflareTurn.Parse("""{"iceServers":[{"urls":"turn:x:53"}]}"""));
    }
}
