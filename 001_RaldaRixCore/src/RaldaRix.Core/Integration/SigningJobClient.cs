using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Core.Integration;

public static class SigningJobJson
{
    /// <summary>
    /// Shared by parsing and by the upload manifest. Web defaults make property names camelCase and
    /// case-insensitive on read, null members are left out when writing, and MaxDepth 16 rejects
    /// deeper nesting while parsing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        MaxDepth = 16,
    };
}

/// Cliente HTTP del canal de trabajos de firma con la historia clínica.
public sealed class SigningJobClient
{
    /// Tamaño máximo aceptado para un PDF descargado (20 MiB).
    public const long MaxPdfBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Requests are expected to go through a client like the one from CreateHttpClient, so that a
    /// 3xx is returned instead of followed.
    /// </summary>
    private readonly HttpClient _http;

    public SigningJobClient(HttpClient http)
    {
        _http = http;
    }

    /// Cliente que NO sigue redirecciones: el canal autentica con el token en la cabecera y
    /// seguir una redirección podría entregar ese token a otro origen.
    /// PooledConnectionLifetime explícito para que las conexiones se renueven en un desktop
    /// de larga vida. Cookies desactivadas: el canal no las usa.
    public static HttpClient CreateHttpClient()
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });
        // A timeout surfaces as TaskCanceledException without the caller's token cancelled;
        // SendAsync turns that into a message.
        http.Timeout = TimeSpan.FromSeconds(60);
        return http;
    }

    /// GET del job. Valida la estructura del job y que el destino del resultado y cada
    /// documento PDF estén en el mismo origen que el enlace. Además el jobId de la respuesta
    /// debe coincidir con el del enlace.
    public async Task<SigningJob> FetchJobAsync(SigningLink link, DateTimeOffset now, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, link.JobUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", link.Token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var res = await SendAsync(req, link.Origin, ct);
        // The size cap is applied while reading, before the bytes are decoded or parsed.
        var body = await ReadLimitedAsync(res, SigningJobParser.MaxJsonBytes, ct);   // los manifiestos son pequeños
        var text = Encoding.UTF8.GetString(body);
        // Expiry is always enforced for jobs fetched from the server.
        var parsed = SigningJobParser.Parse(text, now, true);
        if (!parsed.Ok)
        {
            throw new IntegrationException(string.Join(Environment.NewLine, parsed.Errors));
        }
        var job = parsed.Job!;
        if (job.JobId != link.JobId)
        {
            throw new IntegrationException("El servidor devolvió un trabajo distinto al del enlace. No se firma.");
        }
        // The jobToken is later sent as the Bearer header for the PDF download and the upload, so
        // it is required here and its length is capped.
        if (string.IsNullOrWhiteSpace(job.JobToken) || job.JobToken.Length > 512)
        {
            throw new IntegrationException("El servidor no entregó el permiso del trabajo (jobToken).");
        }
        if (job.Result == null || string.IsNullOrWhiteSpace(job.Result.Url))
        {
            throw new IntegrationException("El trabajo no indica a dónde devolver los documentos firmados.");
        }
        // Every URL is checked before any download or upload starts, so a bad job fails as a
        // whole. The download and upload methods check again.
        SigningJobParser.ResolveSameOrigin(job.Result.Url, link.Origin);
        foreach (var d in job.Documents.Where(d => d.IsPdf))
        {
            SigningJobParser.ResolveSameOrigin(d.Pdf!.Url, link.Origin);
        }
        return job;
    }

    /// Descarga el PDF de un documento (hasta MaxPdfBytes, 20 MiB).
    public async Task<byte[]> DownloadPdfAsync(SigningLink link, SigningJob job, JobDocument doc,
        CancellationToken ct = default)
    {
        // A missing URL becomes "" so that ResolveSameOrigin raises its own message.
        var url = SigningJobParser.ResolveSameOrigin(doc.Pdf?.Url ?? "", link.Origin);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Downloads and uploads use the job's token; the link token is only used to fetch the job.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", job.JobToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));
        using var res = await SendAsync(req, link.Origin, ct);
        return await ReadLimitedAsync(res, MaxPdfBytes, ct);
    }

    /// Sube el resultado de la firma. El manifiesto se envía en la parte "manifest" y cada PDF
    /// firmado en una parte con su nombre de archivo.
    public async Task UploadResultAsync(SigningLink link, SigningJob job, SignedJob signed,
        CancellationToken ct = default)
    {
        var url = SigningJobParser.ResolveSameOrigin(job.Result?.Url ?? "", link.Origin);
        using var form = new MultipartFormDataContent();
        var manifestJson = JsonSerializer.Serialize(signed.Result, SigningJobJson.Options);
        using var manifestPart = new StringContent(manifestJson, Encoding.UTF8, "application/json");
        form.Add(manifestPart, "manifest");
        foreach (var (name, bytes) in signed.Files)
        {
            var part = new ByteArrayContent(bytes);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            // The file name is both the form field name and the filename, so each PDF part is
            // identified by it.
            form.Add(part, name, name);
        }
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", job.JobToken);
        // Only the status matters; SendAsync throws on anything other than success.
        using var res = await SendAsync(req, link.Origin, ct);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, Uri origin, CancellationToken ct)
    {
        HttpResponseMessage res;
        try
        {
            // Only headers are awaited, so the body is never buffered without a limit;
            // ReadLimitedAsync enforces the size. The caller disposes the returned response.
            res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new IntegrationException("No se pudo conectar con " + SigningLink.OriginText(origin) +
                                           ". Revise su conexión a internet.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new IntegrationException(SigningLink.OriginText(origin) + " tardó demasiado en responder.", ex);
        }
        // Salvaguarda extra: si la URL final de la respuesta no es del mismo origen,
        // se aborta antes de leer el cuerpo.
        var finalUrl = res.RequestMessage?.RequestUri;
        // RequestMessage.RequestUri holds the URI the response finally came from.
        if (finalUrl != null && !SigningLink.SameOrigin(finalUrl, origin))
        {
            // The response never reaches the caller, so it must be disposed here.
            res.Dispose();
            throw new IntegrationException("El servidor redirigió a otro dominio. Por seguridad no se continúa.");
        }
        if (res.IsSuccessStatusCode)
        {
            return res;
        }
        var code = res.StatusCode;
        res.Dispose();
        string msg;
        // With redirects disabled, a 3xx arrives here as a normal response and is rejected.
        if ((int)code >= 300 && (int)code < 400)
        {
            msg = "El servidor intentó redirigir la conexión. Por seguridad no se continúa.";
        }
        else
        {
            msg = code switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    "El permiso del trabajo venció o ya se usó. Vuelva a pulsar «Firmar con RaldaRix» en la historia clínica.",
                HttpStatusCode.NotFound => "El trabajo de firma ya no existe en la historia clínica.",
                HttpStatusCode.Gone => "El trabajo de firma ya venció.",
                HttpStatusCode.Conflict => "Ese trabajo ya fue firmado o cancelado.",
                _ => $"La historia clínica respondió con un error ({(int)code}).",
            };
        }
        throw new IntegrationException(msg);
    }

    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage res, long max, CancellationToken ct)
    {
        // This only rejects early. The header may be missing or wrong, so the loop below enforces
        // the limit on the bytes actually read.
        if (res.Content.Headers.ContentLength is long len && len > max)
        {
            throw new IntegrationException("La respuesta del servidor es demasiado grande.");
        }
        await using var s = await res.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[81_920];
        int read;
        while ((read = await s.ReadAsync(buf, ct)) > 0)
        {
            // Checked before writing, so the buffer never exceeds max. Example: max is 20 MiB, 10
            // bytes are left, and 81 920 bytes are read, so it throws.
            if (ms.Length + read > max)
            {
                throw new IntegrationException("La respuesta del servidor es demasiado grande.");
            }
            ms.Write(buf, 0, read);
        }
        return ms.ToArray();
    }
}
