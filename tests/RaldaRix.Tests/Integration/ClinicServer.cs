using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RaldaRix.Tests.Integration;

/// <summary>
/// El servidor de la historia clínica en 127.0.0.1: entrega el trabajo con el token del enlace,
/// los PDF con el jobToken, y guarda lo que se sube al resultado.
/// </summary>
internal sealed class ClinicServer : IDisposable
{
    public const string JobId = "job-0123456789abcdef";
    public const string LinkToken = "tok_ABCDEFGHIJKLMNOPQRSTUVWXYZ012345";
    public const string JobToken = "jobtok-9876543210";

    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public string Origin { get; }
    public Dictionary<string, byte[]> Pdfs { get; } = [];
    public string? RedirectJobTo { get; set; }
    public string? UploadedManifest { get; private set; }
    public Dictionary<string, byte[]> UploadedFiles { get; } = [];

    public ClinicServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Origin = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Origin + "/");
        _listener.Start();
        _loop = Task.Run(Serve);
    }

    /// <summary>El trabajo, con un documento «pdf» por cada PDF registrado.</summary>
    public string JobJson(DateTimeOffset now) => $$"""
        {
          "version": 1,
          "jobId": "{{JobId}}",
          "expiresAt": "{{now.AddHours(1):O}}",
          "requester": { "system": "Historia Clínica de Prueba", "user": "admision" },
          "establishment": { "name": "Clínica San Martín", "ruc": "20123456789", "address": "Av. Arequipa 1234, Lima" },
          "prescriber": { "fullName": "Rosa Quispe Huamán", "cmp": "012345", "specialty": "Medicina General" },
          "documents": [{{string.Join(",", Pdfs.Select(p => $$"""
            { "documentId": "{{p.Key}}", "type": "pdf", "kind": "documento", "title": "Informe {{p.Key}}",
              "pdf": { "url": "/files/{{p.Key}}.pdf", "sha256": "{{Convert.ToHexStringLower(SHA256.HashData(p.Value))}}" },
              "signature": { "page": 1, "rect": [300, 40, 560, 110] } }
            """).Append(Prescription))}}],
          "result": { "url": "/api/raldarix/jobs/{{JobId}}/result" },
          "jobToken": "{{JobToken}}"
        }
        """;

    /// <summary>Una receta que RaldaRix genera a partir de los datos del trabajo.</summary>
    private const string Prescription = """
        { "documentId": "rx-1", "type": "receta",
          "patient": { "fullName": "Juan Pérez Mamani", "documentType": "DNI", "documentNumber": "45678912", "ageYears": 34, "sex": "M" },
          "diagnosisCie10": "J06.9", "diagnosisText": "Infección aguda de las vías respiratorias superiores",
          "items": [ { "dci": "Paracetamol", "concentration": "500 mg", "pharmaceuticalForm": "Tableta", "quantity": "15",
                       "dose": "1 tableta", "frequency": "cada 8 horas", "duration": "5 días" } ],
          "instructions": "Abundantes líquidos.", "place": "Lima" }
        """;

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
