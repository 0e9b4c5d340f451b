using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RaldaRix.Tests.Knowledge;

/// <summary>The answer a loopback server gives to one request.</summary>
public sealed record Reply(int Status, string ContentType, byte[] Body)
{
    public static Reply Json(string json, int status = 200) => new(status, "application/json", Encoding.UTF8.GetBytes(json));
    /// <summary>
    /// Text adds a UTF-8 charset to the type, while Bytes sends the type exactly as given.
    /// </summary>
    public static Reply Text(string text, string type = "text/html") => new(200, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));
    public static Reply Bytes(byte[] body, string type) => new(200, type, body);
}

/// <summary>One request as the server saw it.</summary>
public sealed record Seen(string Method, string PathAndQuery, string Body);

/// <summary>
/// An HTTP server on 127.0.0.1 at a free port that answers as the test says, in the shapes of the
/// outside services, and keeps the requests it saw.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<Seen, Reply> _answer;

    public LoopbackServer(Func<Seen, Reply> answer)
    {
        _answer = answer;
        // HttpListener prefixes need a concrete port. A TcpListener on port 0 gets a free one from
        // the OS and is stopped so the listener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The loop runs in the background for the server's lifetime.
        _ = Task.Run(Loop);
    }

    public string BaseUrl { get; }
    public ConcurrentQueue<Seen> Requests { get; } = new();

    /// <summary>A client whose requests to any host reach this server instead, as a proxy would.</summary>
    public HttpClient Client() => ClientTo(BaseUrl);

    /// <summary>A client whose requests to any host reach the server at <paramref name="baseUrl"/> instead.</summary>
    public static HttpClient ClientTo(string baseUrl) => new(new ToLoopback(new Uri(baseUrl)) { InnerHandler = new HttpClientHandler() });

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is stopped, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The body is read in full before answering, so each Seen carries it.
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var seen = new Seen(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, await reader.ReadToEndAsync());
            Requests.Enqueue(seen);
            Reply reply;
            // An exception thrown by the test's answer becomes a 500 with its message, instead of
            // stopping the loop.
            try { reply = _answer(seen); }
            catch (Exception e) { reply = new Reply(500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = reply.Body.Length;
            await context.Response.OutputStream.WriteAsync(reply.Body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (!_listener.IsListening) return;
        _listener.Stop();
        _listener.Close();
    }

    /// <summary>Sends each request to the loopback server, keeping its path and query, and gives the request back its own address.</summary>
    private sealed class ToLoopback(Uri server) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var original = request.RequestUri!;
            // Only the path and query are kept, so the host in the original URI never matters.
            request.RequestUri = new Uri(server, original.PathAndQuery);
            try { return await base.SendAsync(request, ct); }
            finally { request.RequestUri = original; }
        }
    }
}
