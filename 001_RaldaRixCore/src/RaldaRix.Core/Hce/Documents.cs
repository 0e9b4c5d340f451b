namespace RaldaRix.Core.Hce;

/// <summary>Входные данные создания документа пациента.</summary>
public sealed record NewDocument(
    string PatientId, string EncounterId, PatientDocumentKind Kind, string Title, string FileName,
    string Mime = "application/pdf", bool Signed = false, string? VerificationId = null, bool Uploaded = false,
    string? Section = null);

/// <summary>Запись журнала доступа.</summary>
public sealed record AccessLogEntry(
    long Seq, DateTime At, string? UserId, string? UserName, AccessKind Kind, string? PatientId, string? EncounterId, string Detail, string Hash);

/// <summary>Фильтр журнала доступа.</summary>
public sealed record AccessLogFilter(
    DateOnly? From = null, DateOnly? To = null, string? UserId = null, string? PatientId = null, AccessKind? Kind = null,
    int Limit = 200, long? BeforeSeq = null);
