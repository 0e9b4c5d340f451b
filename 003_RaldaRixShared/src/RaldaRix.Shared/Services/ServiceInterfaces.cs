using RaldaRix.Core.Agenda;
using RaldaRix.Core.Billing;
using RaldaRix.Core.Knowledge;
using RaldaRix.Core.PublicDirectory;
using RaldaRix.Core.Telehealth;

namespace RaldaRix.Shared.Services;

/// <summary>Las citas del consultorio, sus plantillas de mensajes y el precio de la teleconsulta.</summary>
public interface IAgendaStore
{
    event Action? Changed;

    /// <summary>Lo que falló al leer o guardar, dicho para el médico; null si nada.</summary>
    string? Problem { get; }
    void ClearProblem();

    IReadOnlyList<Appointment> All();
    Appointment? Find(string id);
    bool Save(Appointment appointment);
    bool Delete(string id);

    string Template(MessageKind kind);
    bool IsCustom(MessageKind kind);
    bool SaveTemplate(MessageKind kind, string text);

    string? TeleconsultPrice { get; }
    bool SaveTeleconsultPrice(string? price);
}

/// <summary>La lista de precios y las licencias, en el servidor.</summary>
public interface IBillingSource
{
    Task<BillingConfig?> GetAsync(CancellationToken ct = default);
    Task<BillingConfig?> SaveAsync(BillingConfig config, AdminLogin login, CancellationToken ct = default);
    Task<IssueResult> IssueAsync(IssueRequest request, AdminLogin login, CancellationToken ct = default);
    Task<bool> AnnounceAsync(string subject, string code, CancellationToken ct = default);
    Task<IssuedList?> ListIssuedAsync(AdminLogin login, CancellationToken ct = default);
}

/// <summary>Las aceptaciones del video que llegan a este equipo.</summary>
public interface IConsentEvidenceStore
{
    /// <summary>Guarda la aceptación; falso si solo quedó en memoria.</summary>
    bool Add(VideoConsentEvidence evidence);

    IReadOnlyList<VideoConsentEvidence> Recent(int max = 50);
}

/// <summary>El directorio público de profesionales, en el servidor.</summary>
public interface IDirectorySource
{
    Task<DirectoryReply> PublishAsync(DirectoryRequest request, string? ownerKey, AdminLogin? login, CancellationToken ct = default);
    Task<DirectoryReply> UpdateAsync(string slug, DirectoryRequest request, string? ownerKey, AdminLogin? login, CancellationToken ct = default);
    Task<DirectoryReply> MineAsync(string slug, string ownerKey, CancellationToken ct = default);
    Task<DirectoryReply> FindMineAsync(string ownerKey, CancellationToken ct = default);
    Task<DirectoryReply> RemoveAsync(string slug, string ownerKey, CancellationToken ct = default);
    Task<DirectoryListReply> ListAllAsync(AdminLogin login, CancellationToken ct = default);
    Task<DirectoryReply> ModerateAsync(string slug, DirectoryAction action, DateTimeOffset? seenUpdatedAt, AdminLogin login, CancellationToken ct = default);
}

/// <summary>
/// La videollamada en el navegador (WebRTC, <c>telesalud/host.js</c>): lo que la llamada le pide a
/// la página que la lleva.
/// </summary>
public interface ICallTransport
{
    Task<StartResult> StartAsync(string roomId, string hostKey, string subject);
    Task<CallQuota?> QuotaAsync(string subject);
    Task SetConsentOfferAsync(ConsentOffer offer);
    Task<bool> ToggleMicAsync();
    Task<bool> ToggleCamAsync();
    Task<bool> SetAudioOnlyAsync(bool on);
    Task RestartIceAsync();
    Task<SendResult> SendDocumentAsync(byte[] pdf, DocumentMeta meta);
    Task<SendResult> SendFileAsync(byte[] bytes, FileMeta meta);
    Task<bool> RequestFileAsync(string? note);
    Task<bool> SendChatAsync(string text);
    Task<bool> ToggleScreenShareAsync();
    Task HangupAsync(bool closeRoom);
}

/// <summary>Lo que dejó leer un PDF a la biblioteca: la fuente, sus pasajes y sus páginas.</summary>
public sealed record PdfAdded(KnowledgeSource Source, int Passages, int Pages, int PagesWithoutText,
    int PagesReadByOcr, int PagesOverOcrLimit, string? OcrProblem);
