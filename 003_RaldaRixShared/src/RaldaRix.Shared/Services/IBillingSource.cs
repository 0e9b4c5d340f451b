using System.Text.Json.Serialization;
using RaldaRix.Core.Billing;

namespace RaldaRix.Shared.Services;

/// <summary>Resultado de pedir un código al servidor.</summary>
public sealed record IssueResult(IssuedLicense? Issued, string? Error);

/// <summary>Lo que devuelve el servidor al listar las emisiones.</summary>
public sealed record IssuedList(IReadOnlyList<IssuedLicense> Items, string ServerPublicKey);

/// <summary>
/// The JSON names stay "subject" and "code" whatever naming policy the serializer uses.
/// </summary>
public sealed record AnnounceRequest(
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("code")] string Code);
