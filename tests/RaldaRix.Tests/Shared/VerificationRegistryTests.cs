/*
 * Runs a VerificationRegistry against a loopback server whose replies depend on the flags below,
 * covering the whole flow: lookup before any publish, publishing with no account, a wrong then a
 * right sign-in, queuing while the server answers 503, reloading the queue and session in a second
 * instance, flushing once online, verifying, and renewing an expired token.
 */
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Knowledge;

namespace RaldaRix.Tests.Shared;

public sealed class VerificationRegistryTests : IDisposable
{
    private readonly LocalTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_signed_document_waits_in_the_queue_while_offline_is_published_later_and_anyone_verifies_it()
    {
        var online = false;
        var expired = false;
        string? stored = null;
        // Renew clears expired, so the retried POST after a refresh falls to the online branch and
        // gets 201.
        Reply Renew() { expired = false; return Reply.Json("{\"access_token\":\"t2\",\"refresh_token\":\"r2\"}"); }
        // Case order matters: the expired branch comes before online, so a 401 takes precedence
        // over a successful store.
        using var server = new LoopbackServer(seen => (seen.Method, seen.PathAndQuery) switch
        {
            ("POST", "/auth/v1/token?grant_type=password") => seen.Body.Contains("\"clave-1\"")
                ? Reply.Json("{\"access_token\":\"t1\",\"refresh_token\":\"r1\"}") : Reply.Json("{}", 400),
            ("POST", "/auth/v1/token?grant_type=refresh_token") when seen.Body.Contains("\"r1\"") => Renew(),
            ("POST", "/rest/v1/documentos") when expired => Reply.Json("{}", 401),
            ("POST", "/rest/v1/documentos") when online => Reply.Json((stored = seen.Body), 201),
            ("POST", "/rest/v1/documentos") => Reply.Json("{}", 503),
            ("GET", _) => Reply.Json(stored is null ? "[]" : "[" + stored + "]"),
            _ => Reply.Json("{}", 404),
        });
        var options = new RegistryOptions(server.BaseUrl, "llave-publica");
        var registry = new VerificationRegistry(options, _host);
        // Nothing is stored yet, so GET returns an empty array and the lookup reports NotFound.
        Assert.True((await registry.VerifyAsync("AB12C-DE34F")).NotFound);
        var entry = new RegistryEntry { Id = "AB12C-DE34F", Kind = "receta", SignerName = "ANA TORRES", Sha256 = "00ff" };

        Assert.Equal(PublishOutcome.Off, await registry.PublishAsync(entry));   // sin cuenta no se publica
        Assert.False((await registry.SignInAsync("ana@example.com", "otra")).Ok);
        Assert.True((await registry.SignInAsync("ana@example.com", "clave-1")).Ok);

        Assert.Equal(PublishOutcome.Queued, await registry.PublishAsync(entry));
        // The second instance shares the host's data directory, so it reads the session and outbox
        // files the first one wrote.
        var reopened = new VerificationRegistry(options, _host);
        await reopened.InitializeAsync();
        Assert.Equal(1, reopened.PendingCount);   // la cola y la cuenta quedan en el equipo
        Assert.True(reopened.IsSignedIn);

        online = true;
        // The flushed POST saves its body in stored, which later GETs return as the found row.
        Assert.Empty(await registry.FlushOutboxAsync());
        Assert.Equal(0, registry.PendingCount);

        // The lowercase code works because NormalizeId uppercases it before the query.
        var found = await registry.VerifyAsync("ab12c-de34f");
        Assert.Equal("ANA TORRES", found.Record?.SignerName);
        Assert.Equal("Receta médica", found.Record?.KindLabel);

        expired = true;   // el token de acceso vence; la sesión se renueva con su refresh_token
        Assert.Equal(PublishOutcome.Registered, await registry.PublishAsync(entry with { Id = "AB12C-DE34G" }));
    }
}
