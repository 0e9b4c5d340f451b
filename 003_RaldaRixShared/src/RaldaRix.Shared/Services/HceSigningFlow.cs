using RaldaRix.Core.Integration;
using RaldaRix.Core.Signing;

namespace RaldaRix.Shared.Services;

/// <summary>Dónde va un pedido de firma de una historia clínica externa.</summary>
public enum HceStage { Idle, Loading, Failed, Review, Signing, Uploading, Done }

/// <summary>Lo que pasó con un documento del pedido: firmado y guardado, o por qué no.</summary>
public sealed record HceOutcome(string Title, bool Signed, string? VerificationId, string? SavedPath, string? Error, RegistryEntry? Registry);

/// <summary>
/// «Firmar con RaldaRix» desde una historia clínica externa: llega el enlace <c>raldarix://firmar</c>,
/// se trae el pedido de su sistema (solo de los sistemas conectados en el perfil), el médico revisa y
/// confirma, se firma con su firma abierta, y los PDF firmados vuelven a su sistema.
/// </summary>
public sealed class HceSigningFlow(IIncomingLinkService links, SigningSession session, ProfileStore profiles,
    IPlatformHost host, VerificationRegistry registry, TimeProvider clock)
{
    private static readonly HttpClient Http = SigningJobClient.CreateHttpClient();
    private string? _raw;
    private SigningLink? _link;
    private SignedJob? _signed;

    public event Action? Changed;

    public HceStage Stage { get; private set; }
    public string? Error { get; private set; }
    /// <summary>El sistema que pidió firmar, cuando no está entre los conectados.</summary>
    public string? UntrustedOrigin { get; private set; }
    /// <summary>El sistema que pidió firmar.</summary>
    public string? Origin { get; private set; }
    public SigningJob? Job { get; private set; }
    public IReadOnlyList<PreparedDocument> Documents { get; private set; } = [];
    public IReadOnlyList<HceOutcome> Outcomes { get; private set; } = [];
    public bool Uploaded { get; private set; }
    public string? UploadError { get; private set; }
    public bool CanRetryUpload => Stage == HceStage.Done && !Uploaded && _signed is not null;

    /// <summary>Quién pidió firmar: el usuario y el sistema.</summary>
    public string RequesterName => Job?.Requester is { } r
        ? string.Join(" · ", new[] { r.User, r.System }.Where(s => !string.IsNullOrWhiteSpace(s)))
        : Origin ?? "";

    /// <summary>La firma abierta es del profesional que el pedido nombra.</summary>
    public bool SignerMatches => Job is { } job && session.IsOpen
        && SigningJobProcessor.SignerMatches(session.SignerName, job.Prescriber.FullName);

    /// <summary>Abre el pedido que llegó, si hay uno. Devuelve si había.</summary>
    public async Task<bool> TryStartPendingAsync()
    {
        if (links.TakePending() is not { } raw) return false;
        Reset(restorePendingLink: false);
        _raw = raw;
        Stage = HceStage.Loading;
        Changed?.Invoke();
        try
        {
            Origin = SigningLink.ClaimedOrigin(raw, allowLoopbackHttp: true);
            var trusted = profiles.Current.ConnectedSystems ?? [];
            if (Origin is not null && !trusted.Contains(Origin, StringComparer.OrdinalIgnoreCase))
                UntrustedOrigin = Origin;
            var link = _link = SigningLink.Parse(raw, trusted, allowLoopbackHttp: true);
            var client = new SigningJobClient(Http);
            var job = await client.FetchJobAsync(link, clock.GetUtcNow());
            var pdfs = new Dictionary<string, byte[]>();
            foreach (var d in job.Documents.Where(d => d.IsPdf))
                pdfs[d.DocumentId] = await client.DownloadPdfAsync(link, job, d);
            var processor = new SigningJobProcessor(new PdfSignEngine(), profiles.Current.VerificationBaseUrl);
            Documents = processor.Prepare(job, d => pdfs[d.DocumentId], clock.GetUtcNow());
            Job = job;
            Stage = HceStage.Review;
        }
        catch (Exception ex) when (ex is IntegrationException or HttpRequestException or TaskCanceledException or IOException)
        {
            Error = ex is IntegrationException ? ex.Message : "No se pudo traer el pedido de su historia clínica. Revise su internet e intente otra vez.";
            Stage = HceStage.Failed;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Firma los documentos que el médico vio (<paramref name="shownCount"/>), los guarda en el equipo y
    /// los devuelve a su sistema.
    /// </summary>
    public async Task SignAsync(int shownCount)
    {
        if (Stage != HceStage.Review || Job is not { } job) return;
        Error = null;
        Stage = HceStage.Signing;
        Changed?.Invoke();
        try
        {
            var key = session.RequireKey();
            var confirmation = new HumanConfirmation(job.JobId, shownCount, clock.GetUtcNow());
            var docs = Documents;
            var signed = _signed = await Task.Run(() => new SigningJobProcessor(new PdfSignEngine(), profiles.Current.VerificationBaseUrl)
                .Sign(job, docs, key, confirmation));
            var outcomes = new List<HceOutcome>();
            foreach (var p in docs)
            {
                var result = signed.Result.Documents.FirstOrDefault(r => r.DocumentId == p.Source.DocumentId);
                if (result is not { Status: "signed" } || !signed.Files.TryGetValue(p.FileName, out var bytes))
                {
                    outcomes.Add(new HceOutcome(p.Title, false, null, null, result?.Error ?? "No se firmó.", null));
                    continue;
                }
                var path = await host.SaveOutputAsync($"{p.Source.Type}_{p.VerificationId}.pdf", bytes);
                var entry = RegistryEntry.ForSigned(p.VerificationId, p.Source.RegistryKind, bytes, key.Certificate,
                    new Profile { Cmp = job.Prescriber.Cmp, EstablishmentName = job.Establishment.Name });
                _ = PublishQuietly(entry);
                outcomes.Add(new HceOutcome(p.Title, true, p.VerificationId, path, null, entry));
            }
            Outcomes = outcomes;
            Stage = HceStage.Uploading;
            Changed?.Invoke();
            await UploadAsync();
        }
        catch (Exception ex) when (ex is SigningException or IntegrationException or IOException)
        {
            Error = ex.Message;
            Stage = HceStage.Review;
            Changed?.Invoke();
        }
    }

    /// <summary>Vuelve a enviar a su sistema lo que ya se firmó.</summary>
    public async Task RetryUploadAsync()
    {
        if (!CanRetryUpload) return;
        Stage = HceStage.Uploading;
        Changed?.Invoke();
        await UploadAsync();
    }

    /// <summary>Deja el PDF sin firmar en un archivo para verlo antes de firmar; null si no se pudo.</summary>
    public async Task<string?> PreviewFileAsync(PreparedDocument p)
    {
        try
        {
            var dir = Path.Combine(host.DataDirectory, "vista-previa");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, p.FileName);
            await File.WriteAllBytesAsync(path, p.UnsignedPdf);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Deja el pedido sin hacer.</summary>
    public void Cancel()
    {
        Reset(restorePendingLink: false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Vuelve a empezar. Con <paramref name="restorePendingLink"/>, un pedido que no se llegó a firmar
    /// vuelve a quedar pendiente (por ejemplo, tras conectar su sistema).
    /// </summary>
    public void Reset(bool restorePendingLink)
    {
        if (restorePendingLink && _raw is { } raw && Stage is not HceStage.Done && !links.HasPending)
            links.Deliver(raw);
        _raw = null;
        _link = null;
        _signed = null;
        Job = null;
        Documents = [];
        Outcomes = [];
        Origin = UntrustedOrigin = Error = UploadError = null;
        Uploaded = false;
        Stage = HceStage.Idle;
    }

    private async Task UploadAsync()
    {
        try
        {
            await new SigningJobClient(Http).UploadResultAsync(_link!, Job!, _signed!);
            Uploaded = true;
            UploadError = null;
        }
        catch (Exception ex) when (ex is IntegrationException or HttpRequestException or TaskCanceledException)
        {
            UploadError = "Los PDF quedaron firmados en este equipo, pero no llegaron a su historia clínica. Pulse «Reintentar envío».";
        }
        Stage = HceStage.Done;
        Changed?.Invoke();
    }

    private async Task PublishQuietly(RegistryEntry entry)
    {
        try { await registry.PublishAsync(entry); }
        catch (Exception) { /* el registro es accesorio */ }
    }
}
