// Stand-in for a clinic's EHR: the server that hands RaldaRix a signing job and takes back the signed PDFs.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ClinicEhr;

/// <summary>
/// El servidor de la historia clínica en 127.0.0.1: entrega el trabajo con el token del enlace,
/// los PDF con el jobToken, y guarda lo que se sube al resultado.
/// </summary>
public sealed class ClinicServer : IDisposable
{
    public const string JobId = "job-0123456789abcdef";
    public const string LinkToken = "tok_ABCDEFGHIJKLMNOPQRSTUVWXYZ012345";
    public const string JobToken = "jobtok-9876543210";

    private readonly HttpListener _listener = new();
    private readonly Task _loop;
    private readonly string _job;
    private readonly string? _resultsFolder;

    public string Origin { get; }
    public Dictionary<string, byte[]> Pdfs { get; } = [];
    public string? RedirectJobTo { get; set; }
    public string? UploadedManifest { get; private set; }
    public Dictionary<string, byte[]> UploadedFiles { get; } = [];

    /// <summary>
    /// El trabajo <paramref name="job"/> (JSON: quién pide, establecimiento, prescriptor y los documentos
    /// que RaldaRix genera; por defecto el de <c>trabajo.json</c>) en el puerto dado (0: uno libre). Lo que
    /// se sube se guarda también en <paramref name="resultsFolder"/>, si se da.
    /// </summary>
    public ClinicServer(string? job = null, int port = 0, string? resultsFolder = null)
    {
        _job = job ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "trabajo.json"));
        _resultsFolder = resultsFolder;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Origin = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Origin + "/");
        _listener.Start();
        _loop = Task.Run(Serve);
    }

    /// <summary>El enlace que abre el trabajo en RaldaRix.</summary>
    public string Link => $"raldarix://firmar?v=1&origin={Uri.EscapeDataString(Origin)}&job={JobId}&token={LinkToken}";

    /// <summary>El trabajo, con un documento «pdf» por cada PDF registrado antes de los del archivo.</summary>
    public string JobJson(DateTimeOffset now)
    {
        var job = JsonNode.Parse(_job)!.AsObject();
        var documents = new JsonArray([.. Pdfs.Select(p => JsonNode.Parse($$"""
            { "documentId": "{{p.Key}}", "type": "pdf", "kind": "documento", "title": "Informe {{p.Key}}",
              "pdf": { "url": "/files/{{p.Key}}.pdf", "sha256": "{{Convert.ToHexStringLower(SHA256.HashData(p.Value))}}" },
              "signature": { "page": 1, "rect": [300, 40, 560, 110] } }
            """))]);
        foreach (var d in job["documents"]?.AsArray().ToList() ?? []) documents.Add(d?.DeepClone());
        job["version"] = 1;
        job["jobId"] = JobId;
        job["expiresAt"] = now.AddHours(1).ToString("O");
        job["documents"] = documents;
        job["result"] = new JsonObject { ["url"] = $"/api/raldarix/jobs/{JobId}/result" };
        job["jobToken"] = JobToken;
        return job.ToJsonString();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(ctx); }
            finally { ctx.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath;
        string auth = ctx.Request.Headers["Authorization"] ?? "";
        var res = ctx.Response;
        if (path == "/api/raldarix/jobs/" + JobId && ctx.Request.HttpMethod == "GET")
        {
            if (RedirectJobTo is not null) { res.StatusCode = 302; res.RedirectLocation = RedirectJobTo; return; }
            if (auth != "Bearer " + LinkToken) { res.StatusCode = 401; return; }
            Write(res, "application/json", Encoding.UTF8.GetBytes(JobJson(DateTimeOffset.Now)));
        }
        else if (path.StartsWith("/files/") && Pdfs.TryGetValue(path[7..^4], out var pdf))
        {
            if (auth != "Bearer " + JobToken) { res.StatusCode = 401; return; }
            Write(res, "application/pdf", pdf);
        }
        else if (path == $"/api/raldarix/jobs/{JobId}/result" && ctx.Request.HttpMethod == "POST")
        {
            if (auth != "Bearer " + JobToken) { res.StatusCode = 401; return; }
            ReadMultipart(ctx.Request);
            if (_resultsFolder is not null) SaveResults(_resultsFolder);
            res.StatusCode = 200;
        }
        else res.StatusCode = 404;
    }

    private void ReadMultipart(HttpListenerRequest req)
    {
        using var ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        // Las partes se separan por el límite que declara la cabecera.
        string boundary = "--" + req.ContentType!.Split("boundary=")[1].Trim('"');
        byte[] body = ms.ToArray();
        byte[] sep = Encoding.ASCII.GetBytes(boundary);
        int at = IndexOf(body, sep, 0);
        while (at >= 0)
        {
            int start = at + sep.Length;
            int next = IndexOf(body, sep, start);
            if (next < 0) break;
            byte[] part = body[(start + 2)..(next - 2)];                  // sin CRLF de los bordes
            int headerEnd = IndexOf(part, "\r\n\r\n"u8.ToArray(), 0);
            string headers = Encoding.UTF8.GetString(part, 0, headerEnd);
            byte[] value = part[(headerEnd + 4)..];
            string name = headers.Split("name=")[1].Split(';', '\r')[0].Trim('"');
            if (name == "manifest") UploadedManifest = Encoding.UTF8.GetString(value);
            else UploadedFiles[name] = value;
            at = next;
        }
    }

    /// <summary>El manifiesto y los PDF firmados, en la carpeta de resultados.</summary>
    private void SaveResults(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "manifest.json"), UploadedManifest ?? "");
        foreach (var (name, bytes) in UploadedFiles) File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(name)), bytes);
        Console.WriteLine($"Recibidos {UploadedFiles.Count} PDF firmados en {folder}");
    }

    private static int IndexOf(byte[] haystack, byte[] needle, int from)
        => from > haystack.Length ? -1 : haystack.AsSpan(from).IndexOf(needle) is var i and >= 0 ? i + from : -1;

    private static void Write(HttpListenerResponse res, string type, byte[] body)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
