/*
 * Exercises the telehealth SignalR hub end to end. Each test starts its own server on a loopback
 * port with a fresh data folder, connects real hub clients, and checks the JSON replies of Start,
 * Join, Signal, Quota and Leave. The nested Server owns the web app and its folder, and disposing
 * it stops the app and deletes the folder. Client wraps one connection and turns what the server
 * pushes into channels that the test awaits with a timeout. Extra settings passed to
 * Server.StartAsync are appended after the default arguments.
 */
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using RaldaRix.Core.Telehealth;
using RaldaRix.Server;

namespace RaldaRix.Tests.Server;

/// <summary>The server's /hubs/telesalud through a real SignalR client, on loopback.</summary>
public class TelesaludHubTests
{
    [Fact]
    public async Task The_host_key_opens_the_room_and_the_guest_joins_and_hears_the_doctor()
    {
        await using var server = await Server.StartAsync();
        var subject = RoomIds.NewSubject();
        await using var doctor = await server.ConnectAsync();
        // Subscribing to PeerJoined before the patient joins means the push cannot be missed,
        // because the channel buffers it until the test reads it.
        var joined = doctor.Heard("PeerJoined");

        // A null room id and a null host key ask the hub to open a new room. The reply carries ok,
        // roomId, link and hostKey, and the link is the server URL plus /t/ plus the room id.
        var start = await doctor.Hub.InvokeAsync<JsonElement>("Start", null, null, subject);
        Assert.True(start.GetProperty("ok").GetBoolean());
        var roomId = start.GetProperty("roomId").GetString()!;
        Assert.Equal(server.Url + "/t/" + roomId, start.GetProperty("link").GetString());

        // Sin la clave del anfitrión, la sala no es suya.
        await using var other = await server.ConnectAsync();
        // A second connection that names the same room with a freshly made host key gets
        // "bad-key", so only the key returned by Start opens that room.
        var stranger = await other.Hub.InvokeAsync<JsonElement>("Start", roomId, RoomIds.NewHostKey(), subject);
        Assert.Equal("bad-key", stranger.GetProperty("error").GetString());

        await using var patient = await server.ConnectAsync();
        var closed = patient.Heard("RoomClosed");
        var join = await patient.Hub.InvokeAsync<JsonElement>("Join", roomId);
        Assert.True(join.GetProperty("ok").GetBoolean());
        Assert.True(join.GetProperty("peerPresent").GetBoolean());
        // WaitAsync turns a PeerJoined that never arrives into a TimeoutException after five
        // seconds, so the test fails instead of hanging.
        await joined.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        // Once doctor and patient are both in, a third Join gets "full", so a room takes two
        // peers.
        Assert.Equal("full", (await other.Hub.InvokeAsync<JsonElement>("Join", roomId)).GetProperty("error").GetString());

        // Lo que manda uno le llega al otro; la llamada cuenta en el plan.
        var signal = patient.Heard("Signal");
        // Signal returns true when it relays, and the patient's handler receives the payload
        // string unchanged.
        Assert.True(await doctor.Hub.InvokeAsync<bool>("Signal", roomId, "{\"t\":\"offer\"}"));
        Assert.Equal("{\"t\":\"offer\"}", await signal.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        // One room that was started and then joined counts as one call for the subject, so used is
        // 1.
        var quota = await doctor.Hub.InvokeAsync<JsonElement>("Quota", subject);
        Assert.Equal(1, quota.GetProperty("used").GetInt32());

        // Leave takes the host key that Start returned. The patient is then told RoomClosed with
        // the argument "closed".
        await doctor.Hub.InvokeAsync("Leave", roomId, start.GetProperty("hostKey").GetString());
        Assert.Equal("closed", await closed.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)));

        // The room link is also an ordinary HTTP page that references the patient script, and the
        // SignalR client script is served next to it.
        var page = await ServerTests.Browser.GetStringAsync(start.GetProperty("link").GetString());
        Assert.Contains("/telesalud/paciente.js", page);
        Assert.Contains("signalR", await ServerTests.Browser.GetStringAsync(server.Url + "/telesalud/signalr.min.js"));
    }

    [Fact]
    public async Task An_expired_room_refuses_the_guest()
    {
        // With a one-second RoomTtl and a 1.2-second wait, the room expires before anyone joins,
        // so Join answers "not-found".
        await using var server = await Server.StartAsync("--Telesalud:Rooms:RoomTtl", "00:00:01");
        await using var doctor = await server.ConnectAsync();
        var start = await doctor.Hub.InvokeAsync<JsonElement>("Start", null, null, RoomIds.NewSubject());
        await Task.Delay(TimeSpan.FromSeconds(1.2));

        await using var patient = await server.ConnectAsync();
        var join = await patient.Hub.InvokeAsync<JsonElement>("Join", start.GetProperty("roomId").GetString());
        Assert.Equal("not-found", join.GetProperty("error").GetString());
    }

    [Fact]
    public async Task The_free_plan_refuses_a_call_past_its_monthly_quota()
    {
        await using var server = await Server.StartAsync();
        var subject = RoomIds.NewSubject();
        // The free plan's monthly call limit is read from the embedded catalog. The null-forgiving
        // operators assume "gratis" exists and has a limit.
        var free = PlanCatalog.Embedded.Find("gratis")!.VideoCallsPerMonth!.Value;
        // Each pass opens one room and has it joined, which uses one call. Both connections are
        // disposed at the end of the pass.
        for (var call = 0; call < free; call++)
        {
            await using var doctor = await server.ConnectAsync();
            await using var patient = await server.ConnectAsync();
            var start = await doctor.Hub.InvokeAsync<JsonElement>("Start", null, null, subject);
            Assert.True((await patient.Hub.InvokeAsync<JsonElement>("Join", start.GetProperty("roomId").GetString())).GetProperty("ok").GetBoolean());
        }

        await using var last = await server.ConnectAsync();
        // After the free allowance is used, the next Start for the same subject gets "limit". The
        // quota in that reply shows used equal to limit.
        var refused = await last.Hub.InvokeAsync<JsonElement>("Start", null, null, subject);
        Assert.Equal("limit", refused.GetProperty("error").GetString());
        Assert.Equal(free, refused.GetProperty("quota").GetProperty("used").GetInt32());
        Assert.Equal(free, refused.GetProperty("quota").GetProperty("limit").GetInt32());
    }

    /// <summary>The server stand-in on a free loopback port, with its data in a folder of its own.</summary>
    sealed class Server(WebApplication app, string folder) : IAsyncDisposable
    {
        /// <summary>
        /// This is read at construction, and StartAsync only constructs after the app has started,
        /// so the real port chosen for :0 is known. Single throws unless exactly one address is
        /// bound.
        /// </summary>
        public string Url { get; } = app.Urls.Single();

        public static async Task<Server> StartAsync(params string[] settings)
        {
            var folder = Path.Combine(Path.GetTempPath(), "raldarix-telesalud-" + Guid.NewGuid().ToString("N"));
            var app = ServerApp.Build(["--urls", "http://127.0.0.1:0", "--DataFolder", folder,
                "--Logging:LogLevel:Default", "Warning", .. settings]);
            await app.StartAsync();
            return new Server(app, folder);
        }

        public async Task<Client> ConnectAsync()
        {
            var hub = new HubConnectionBuilder().WithUrl(Url + Telesalud.HubPath).Build();
            await hub.StartAsync();
            return new Client(hub);
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
            Directory.Delete(folder, recursive: true);
        }
    }

    sealed class Client(HubConnection hub) : IAsyncDisposable
    {
        public HubConnection Hub => hub;

        /// <summary>What the server sends this browser under <paramref name="method"/> (its one text argument, or "").</summary>
        public Channel<string> Heard(string method)
        {
            var heard = Channel.CreateUnbounded<string>();
            // PeerJoined and PeerLeft are registered with no parameters and every other method
            // with one string, so the handler matches what the server sends. For the no-argument
            // methods FirstOrDefault yields null, and the handler writes "". The channel is
            // unbounded, so TryWrite keeps every message.
            hub.On(method, method is "PeerJoined" or "PeerLeft" ? [] : [typeof(string)],
                args => { heard.Writer.TryWrite(args.FirstOrDefault()?.ToString() ?? ""); return Task.CompletedTask; });
            return heard;
        }

        public ValueTask DisposeAsync() => hub.DisposeAsync();
    }
}
