/*
 * Records exchanged during a call: send acknowledgements, document and file metadata, consent
 * verdicts, shared files and chat messages. JsonPropertyName fixes lowercase wire names on the
 * annotated records, while CallFile and ChatMessage serialize under their default member names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRix.Shared.Services;

/// <summary>Лёгкий ACK: WebSocket не доказывает, что клиент обработал фрейм.</summary>
public sealed record SendResult([property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("ms")] long? Ms = null, [property: JsonPropertyName("error")] string? Error = null);

public sealed record DocumentMeta([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("title")] string Title, [property: JsonPropertyName("verifyUrl")] string VerifyUrl, [property: JsonPropertyName("signed")] bool Signed = false);

public sealed record ConsentVerdict([property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("reason")] string? Reason);

public sealed record FileMeta([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("mime")] string Mime, [property: JsonPropertyName("size")] long Size, [property: JsonPropertyName("note")] string? Note = null);

public sealed record CallFile(string Id, string Name, string Mime, byte[]? Bytes, long Size, DateTimeOffset AtUtc, bool FromPatient, string? Note = null)
{
    /// <summary>
    /// The prefix match ignores case, so "Image/PNG" also counts as an image.
    /// </summary>
    public bool IsImage => Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null Bytes means the contents are not held here, even though Size is still set.
    /// </summary>
    public bool InBrowser => Bytes is null;
    /// <summary>
    /// Integer division truncates and Math.Max lifts small files to 1, so 500 bytes shows "1 KB",
    /// 2047 shows "1 KB", and 1572864 shows "1.5 MB".
    /// </summary>
    public string SizeLabel => Size >= 1024 * 1024 ? $"{Size / 1048576.0:0.#} MB" : $"{Math.Max(1, Size / 1024)} KB";
}

public sealed record ChatMessage(DateTimeOffset AtUtc, bool FromPatient, string Text);
