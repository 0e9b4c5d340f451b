// Stand-in for the product's own server (not in the first commit), hosting Core's logic: the
// teleconsult's signalling hub (/hubs/telesalud) over Core's RoomRegistry, FixedWindowLimiter and
// call quota, and the patient's page that the room link opens (/t/{roomId}).
using System.Net.Http.Headers;
using Microsoft.AspNetCore.SignalR;
using RaldaRix.Core.Billing;
using RaldaRix.Core.Telehealth;

namespace RaldaRix.Server;

/// <summary>
/// The teleconsult on the server: settings <c>Telesalud:PublicUrl</c> (the origin of the room
/// links; by default the one the doctor's app reached), <c>Telesalud:Rooms</c>
/// (<see cref="TelehealthRoomOptions"/>) and <c>Telesalud:Ice</c> (<see cref="TelehealthIceOptions"/>;
/// the credentials come from the environment, e.g. <c>Telesalud__Ice__CoturnSecret</c>).
/// </summary>
public static class Telesalud
{
    public const string HubPath = "/hubs/telesalud";

    /// <summary>Join attempts (starting or entering a room) allowed per address and minute.</summary>
    public const int JoinsPerMinute = 30;

    public static void AddServices(WebApplicationBuilder builder)
    {
        var config = builder.Configuration;
        builder.Services.AddSignalR();
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton(_ => new TelesaludState(
            TimeProvider.System,
            config.GetSection("Telesalud:Rooms").Get<TelehealthRoomOptions>() ?? new(),
            config.GetSection("Telesalud:Ice").Get<TelehealthIceOptions>() ?? new(),
            config["Telesalud:PublicUrl"]));
        builder.Services.AddHostedService<TelesaludSweep>();
    }

    public static void Map(WebApplication app, ServerData data)
    {
        var state = app.Services.GetRequiredService<TelesaludState>();
        state.Quota = new MemoryCallQuota(new LicensedPlans(data), state.Clock);
        app.MapHub<TelesaludHub>(HubPath);

        IResult Resource(string name, string type) => ServerApp.Embedded("telesalud/" + name, type);

        // La página del paciente: la sala la lee ella misma de la dirección.
        app.MapGet("/t/{roomId}", (string roomId) => RoomIds.IsValidRoomId(roomId)
            ? Resource("paciente.html", "text/html; charset=utf-8")
            : Results.Text("<!doctype html><meta charset=\"utf-8\"><title>Sala no válida</title><p>El enlace de la videollamada no es válido. Pídale a su profesional uno nuevo.</p>",
                "text/html; charset=utf-8", statusCode: StatusCodes.Status404NotFound));
        app.MapGet("/telesalud/paciente.js", () => Resource("paciente.js", "text/javascript; charset=utf-8"));
        app.MapGet("/telesalud/signalr.min.js", () => Resource("signalr.min.js", "text/javascript; charset=utf-8"));
    }
}

/// <summary>
/// The plan of a subject (the doctor's install) from the server's billing data: the paid plan of the
/// licence it announced while that licence is in force and not revoked; otherwise, the free plan.
/// </summary>
public sealed class LicensedPlans(ServerData data) : IPlanResolver
{
    public TelehealthPlan PlanFor(string subject)
    {
        var billing = data.Billing();
        var paid = data.Licensed.PlanIdFor(subject, data.Today, billing.IsRevoked) is { } id && BillingPlans.IsPaid(id)
            ? new Dictionary<string, string> { [subject] = id }
            : null;
        return new ConfiguredPlanResolver(PlanCatalog.Embedded, BillingPlans.Free, paid).PlanFor(subject);
    }
}

/// <summary>What the hub keeps between calls: the rooms, the join limiter and the quota.</summary>
public sealed class TelesaludState(TimeProvider clock, TelehealthRoomOptions rooms, TelehealthIceOptions ice, string? publicUrl)
{
    public TimeProvider Clock => clock;
    public RoomRegistry Rooms { get; } = new(clock, rooms);
    public FixedWindowLimiter Joins { get; } = new(clock);
    public TelehealthIceOptions Ice => ice;
    public string? PublicUrl => publicUrl;
    public ICallQuota Quota { get; internal set; } = default!;

    /// <summary>Counting a call and marking its room go together.</summary>
    public object Gate { get; } = new();
}

/// <summary>The quota as the app reads it (<c>CallQuota</c>): the daily count, or the monthly one for a monthly plan.</summary>
public sealed record QuotaReply(string Plan, int Used, int? Limit, string Line)
{
    public static QuotaReply From(QuotaStatus s) => s.Limit is null && s.MonthLimit is { } month
        ? new(s.PlanName, s.UsedThisMonth, month, s.Line)
        : new(s.PlanName, s.Used, s.Limit, s.Line);
}

/// <summary>The doctor's start, as the app reads it (<c>StartResult</c>), with the ICE servers for the browser.</summary>
public sealed record StartReply(
    bool Ok, string? Error = null, string? RoomId = null, string? HostKey = null, DateTimeOffset? ExpiresAt = null,
    string? Link = null, QuotaReply? Quota = null, bool PeerPresent = false, string? Relay = null, IceConfig? Ice = null);

/// <summary>The patient's entry: whether the doctor is there, and the ICE servers.</summary>
public sealed record JoinReply(bool Ok, string? Error = null, bool PeerPresent = false, IceConfig? Ice = null);

/// <summary>
/// The signalling hub. The doctor calls <c>Start</c> (a new room, or his own with its host key),
/// the patient <c>Join</c>; <c>Signal</c> carries offers, answers and ICE candidates to the other one
/// of the room (chat, files and consent go by the browsers' data channel); <c>Leave</c> hangs up,
/// and closes the room when the host key comes with it. The browsers hear <c>PeerJoined</c>,
/// <c>PeerLeft</c>, <c>Signal</c>, <c>CallLimit</c> and <c>RoomClosed</c>.
/// </summary>
public sealed class TelesaludHub(TelesaludState state, IHttpClientFactory http, ILogger<TelesaludHub> log) : Hub
{
    /// <summary>Largest signalling message relayed (an SDP is a few kilobytes).</summary>
    public const int MaxSignalChars = 30_000;

    public async Task<StartReply> Start(string? roomId, string? hostKey, string? subject)
    {
        if (!RoomIds.IsValidSubject(subject)) return new(false, "subject");
        var quota = state.Quota.Status(subject!);
        if (!MayTry()) return new(false, "rate", Quota: QuotaReply.From(quota));

        var rooms = state.Rooms;
        if (string.IsNullOrEmpty(roomId))
        {
            if (quota.Exhausted) return new(false, "limit", Quota: QuotaReply.From(quota));
            var created = rooms.Create(subject!, out var fresh, out hostKey);
            if (created != CreateRoomResult.Ok)
                return new(false, created switch
                {
                    CreateRoomResult.TooManyRoomsForSubject => "too-many-rooms",
                    CreateRoomResult.BadSubject => "subject",
                    _ => "busy",
                }, Quota: QuotaReply.From(quota));
            roomId = fresh!.Id;
        }

        var joined = rooms.JoinHost(roomId, hostKey, Context.ConnectionId, out var room, out var replaced);
        if (joined != JoinRoomResult.Ok)
            return new(false, Error(joined), Quota: QuotaReply.From(quota));
        if (replaced is not null)
            await Clients.Client(replaced).SendAsync("RoomClosed", "replaced");
        if (room!.GuestConnection is { } guest)
        {
            await Clients.Client(guest).SendAsync("PeerJoined");
            if (!await CountCallAsync(room)) return new(false, "limit", Quota: QuotaReply.From(state.Quota.Status(room.Subject)));
        }

        var ice = await IceAsync(room.Id);
        return new(true, null, room.Id, hostKey, room.ExpiresAt, RoomIds.PatientLink(Origin(), room.Id),
            QuotaReply.From(state.Quota.Status(room.Subject)), room.GuestConnection is not null, ice.Provider, ice);
    }

    public async Task<JoinReply> Join(string roomId)
    {
        if (!MayTry()) return new(false, "rate");
        var joined = state.Rooms.JoinGuest(roomId, Context.ConnectionId, out var room);
        if (joined != JoinRoomResult.Ok) return new(false, Error(joined));
        var ice = await IceAsync(room!.Id);
        if (room.HostConnection is { } host)
        {
            await Clients.Client(host).SendAsync("PeerJoined");
            if (!await CountCallAsync(room)) return new(false, "limit");
        }
        return new(true, null, room.HostConnection is not null, ice);
    }

    public async Task<bool> Signal(string roomId, string message)
    {
        if (message is null || message.Length > MaxSignalChars) return false;
        if (state.Rooms.PeerOf(roomId, Context.ConnectionId) is not { } peer) return false;
        await Clients.Client(peer).SendAsync("Signal", message);
        return true;
    }

    public async Task Leave(string roomId, string? hostKey)
    {
        if (!string.IsNullOrEmpty(hostKey) && state.Rooms.Close(roomId, hostKey, out var guest))
        {
            if (guest is not null) await Clients.Client(guest).SendAsync("RoomClosed", "closed");
            return;
        }
        await DepartAsync();
    }

    public QuotaReply? Quota(string subject) =>
        RoomIds.IsValidSubject(subject) ? QuotaReply.From(state.Quota.Status(subject)) : null;

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await DepartAsync();
        await base.OnDisconnectedAsync(exception);
    }

    async Task DepartAsync()
    {
        if (state.Rooms.Leave(Context.ConnectionId) is { NotifyConnection: { } other })
            await Clients.Client(other).SendAsync("PeerLeft");
    }

    /// <summary>
    /// With both in the room the call starts: the first time, it is counted against the plan of the
    /// room's subject and gets the plan's time limit. Past the quota the patient is sent away (and the
    /// room stays uncounted, so a new entry is checked again).
    /// </summary>
    async Task<bool> CountCallAsync(Room room)
    {
        bool counted;
        lock (state.Gate)
        {
            counted = room.CallCounted
                || state.Quota.TryStartCall(room.Subject, out _)
                   && state.Rooms.MarkCallStarted(room.Id, state.Quota.Status(room.Subject).MaxCallMinutes);
        }
        if (!counted)
        {
            var host = room.HostConnection;
            var guest = room.GuestConnection;
            if (guest is not null)
            {
                state.Rooms.Leave(guest);
                await Clients.Client(guest).SendAsync("RoomClosed", "limit");
            }
            if (host is not null) await Clients.Client(host).SendAsync("RoomClosed", "limit");
            return false;
        }
        if (room.CallEndsAt is { } end)
            await Clients.Clients(new[] { room.HostConnection, room.GuestConnection }.OfType<string>().ToList())
                .SendAsync("CallLimit", end.ToString("O"));
        return true;
    }

    bool MayTry()
    {
        var address = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "?";
        return state.Joins.TryAcquire("join:" + address, Telesalud.JoinsPerMinute, TimeSpan.FromMinutes(1));
    }

    static string Error(JoinRoomResult r) => r switch
    {
        JoinRoomResult.BadKey => "bad-key",
        JoinRoomResult.Full => "full",
        _ => "not-found",
    };

    string Origin()
    {
        if (state.PublicUrl is { Length: > 0 } set) return set;
        var request = Context.GetHttpContext()?.Request;
        return request is null ? "" : $"{request.Scheme}://{request.Host}";
    }

    /// <summary>The servers the browsers use for this room, from <c>Telesalud:Ice</c>; plain STUN if the relay is not fully set or does not answer.</summary>
    async Task<IceConfig> IceAsync(string roomId)
    {
        var o = state.Ice;
        var now = state.Clock.GetUtcNow();
        var stun = o.StunOnly();
        IceConfig plain = new(stun.Urls.Count > 0 ? [stun] : [], null, "none");
        if (!o.IsComplete) return plain;
        try
        {
            switch (o.Provider)
            {
                case TurnProvider.Coturn:
                    return CoturnRest.Config(o, roomId, now);
                case TurnProvider.Cloudflare:
                    using (var request = new HttpRequestMessage(HttpMethod.Post, CloudflareTurn.GenerateUrl(o.CloudflareKeyId!)))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", o.CloudflareApiToken);
                        request.Content = new StringContent(CloudflareTurn.RequestBody(o.Ttl), System.Text.Encoding.UTF8, "application/json");
                        using var response = await http.CreateClient().SendAsync(request, Context.ConnectionAborted);
                        response.EnsureSuccessStatusCode();
                        return new([.. plain.IceServers, .. CloudflareTurn.Parse(await response.Content.ReadAsStringAsync())], now + o.Ttl, "cloudflare");
                    }
            }
        }
        catch (Exception e) when (e is HttpRequestException or FormatException or System.Text.Json.JsonException or TaskCanceledException)
        {
            log.LogWarning("El servidor de apoyo de la videollamada no respondió: {Message}", e.Message);
        }
        return plain;
    }
}

/// <summary>Every half minute: the rooms past their date, and the calls past the plan's time, are closed.</summary>
public sealed class TelesaludSweep(TelesaludState state, IHubContext<TelesaludHub> hub) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30), state.Clock);
        while (await timer.WaitForNextTickAsync(stop))
        {
            foreach (var connection in state.Rooms.Sweep())
                await hub.Clients.Client(connection).SendAsync("RoomClosed", "expired", stop);
            foreach (var connection in state.Rooms.SweepOverTime())
                await hub.Clients.Client(connection).SendAsync("RoomClosed", "time", stop);
            state.Joins.Prune();
        }
    }
}
