/*
 * Tests the signing channel: link parsing, the job client talking to a local test clinic server,
 * and the job parser. The Link helper builds a link for the test server and parses it back with
 * that server's origin as the only trusted one.
 */
using ClinicEhr;
using RaldaRix.Core.Integration;

namespace RaldaRix.Tests.Integration;

public sealed class SigningChannelTests
{
    /// <summary>
    /// allowLoopbackHttp lets the parser accept a plain-http loopback origin, which it otherwise
    /// refuses, as the http case below shows.
    /// </summary>
    private static SigningLink Link(ClinicServer server, string token = ClinicServer.LinkToken)
        => SigningLink.Parse(SigningLink.Build(server.Origin, ClinicServer.JobId, token), [server.Origin], allowLoopbackHttp: true);

    [Fact]
    public async Task WrongToken_IsRefusedByTheClinic()
    {
        using var server = new ClinicServer();
        server.Pdfs["inf-1"] = "%PDF-1.4 prueba"u8.ToArray();
        var client = new SigningJobClient(SigningJobClient.CreateHttpClient());

        var ex = await Assert.ThrowsAsync<IntegrationException>(
            () => client.FetchJobAsync(Link(server, "tok_" + new string('x', 40)), DateTimeOffset.Now));

        Assert.Contains("permiso del trabajo venció", ex.Message);
    }

    [Fact]
    public async Task Redirect_IsNotFollowed()
    {
        // The server answers the job request with a redirect to another address, and the client
        // must report it rather than follow it.
        using var server = new ClinicServer { RedirectJobTo = "http://127.0.0.2:9/robado" };
        var client = new SigningJobClient(SigningJobClient.CreateHttpClient());

        var ex = await Assert.ThrowsAsync<IntegrationException>(() => client.FetchJobAsync(Link(server), DateTimeOffset.Now));

        Assert.Contains("redirigir", ex.Message);
    }

    /// <summary>
    /// Each case breaks one rule: an untrusted origin, plain http, version 2, a too-short job id, a
    /// too-short token, or a scheme other than raldarix.
    /// </summary>
    [Theory]
    [InlineData("https://clinica.example", "raldarix://firmar?v=1&origin=https%3A%2F%2Fotra.example&job=job-0123456789abcdef&token=tok_ABCDEFGHIJKLMNOPQRSTUVWXYZ012345", "no está autorizado")]
    [InlineData("http://clinica.example", "raldarix://firmar?v=1&origin=http%3A%2F%2Fclinica.example&job=job-0123456789abcdef&token=tok_ABCDEFGHIJKLMNOPQRSTUVWXYZ012345", "HTTPS")]
    [InlineData("https://clinica.example", "raldarix://firmar?v=2&origin=https%3A%2F%2Fclinica.example&job=job-0123456789abcdef&token=tok_ABCDEFGHIJKLMNOPQRSTUVWXYZ012345", "Versión")]
    [InlineData("https://clinica.example", "raldarix://firmar?v=1&origin=https%3A%2F%2Fclinica.example&job=corto&token=tok_ABCDEFGHIJKLMNOPQRSTUVWXYZ012345", "identificador")]
    [InlineData("https://clinica.example", "raldarix://firmar?v=1&origin=https%3A%2F%2Fclinica.example&job=job-0123456789abcdef&token=corto", "permiso")]
    [InlineData("https://clinica.example", "https://firmar?v=1", "raldarix://firmar")]
    public void Link_RefusesWhatItShouldNotTrust(string trusted, string link, string message)
    {
        var ex = Assert.Throws<IntegrationException>(() => SigningLink.Parse(link, [trusted]));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void Job_RefusesAnotherOriginExpiredAndBadHash()
    {
        var now = DateTimeOffset.Now;
        string json = """
            { "version": 1, "jobId": "job-0123456789abcdef", "expiresAt": "2000-01-01T00:00:00Z",
              "documents": [ { "documentId": "a", "type": "pdf", "pdf": { "url": "/a.pdf", "sha256": "xyz" } } ],
              "result": { "url": "/r" }, "jobToken": "t" }
            """;

        // The parser collects every problem rather than stopping at the first, so both the past
        // expiry and the malformed hash are reported.
        var parsed = SigningJobParser.Parse(json, now);

        Assert.False(parsed.Ok);
        Assert.Contains(parsed.Errors, e => e.Contains("ya venció"));
        Assert.Contains(parsed.Errors, e => e.Contains("SHA-256"));
        // An absolute URL on another host is refused when resolved against the clinic's origin.
        Assert.Throws<IntegrationException>(() => SigningJobParser.ResolveSameOrigin("https://otra.example/a.pdf", new Uri("https://clinica.example/")));
    }
}
