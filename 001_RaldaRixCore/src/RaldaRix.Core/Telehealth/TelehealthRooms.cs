using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace RaldaRix.Core.Telehealth;

/// <summary>
/// Formatos canónicos de los identificadores de la teleconsulta: base64url sin
/// relleno de bytes aleatorios (16 bytes para la sala y el paciente, 32 para el
/// código del médico).
/// </summary>
public static class RoomIds
{
    /// <summary>Bytes de entropía del id de sala (16 bytes = 22 caracteres
    /// en base64url, sin <c>=</c> de relleno).</summary>
    public const int RoomIdBytes = 16;
    /// <summary>
    /// 16 bytes is 128 bits, which takes 22 base64url characters at 6 bits each. The last character
    /// carries 2 unused bits.
    /// </summary>
    public const int RoomIdLength = 22;

    public const int HostKeyBytes = 32;
    /// <summary>
    /// 32 bytes is 256 bits, which takes 43 characters. The last character carries 2 unused bits.
    /// </summary>
    public const int HostKeyLength = 43;

    /// <summary>Longitud del campo <c>Subject</c>.</summary>
    public const int SubjectLength = 22;

    /// <summary>un id de sala canónico nuevo (base64url de 16 bytes, sin relleno).</summary>
    public static string NewRoomId() =>
        Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(RoomIdBytes));

    public static string NewHostKey() =>
        Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(HostKeyBytes));

    /// <summary>
    /// Subjects share the room id format, so they are validated with the room id length and byte
    /// count.
    /// </summary>
    public static string NewSubject() => NewRoomId();

    /// <summary>¿Es un identificador de sala canónico?</summary>
    public static bool IsValidRoomId(string? s) => IsCanonical(s, RoomIdLength, RoomIdBytes);

    public static bool IsValidHostKey(string? s) => IsCanonical(s, HostKeyLength, HostKeyBytes);

    public static bool IsValidSubject(string? s) => IsCanonical(s, SubjectLength, RoomIdBytes);

    /// <param name="baseUrl">URL base del sitio.</param>
    /// <returns><c>{baseUrl}/t/{roomId}</c>, sin barra final duplicada.</returns>
    public static string PatientLink(string baseUrl, string roomId)
    {
        if (!IsValidRoomId(roomId))
            throw new ArgumentException("Código de sala no válido.", nameof(roomId));
        // Trailing slashes are trimmed, so a base ending in "/" gives a single slash. A null base
        // gives the relative path "/t/{roomId}".
        return (baseUrl ?? "").TrimEnd('/') + "/t/" + roomId;
    }

    /// <summary>Hex en minúsculas de SHA-256 del código del médico: el servidor
    /// sólo guarda esto.</summary>
    public static string HashKey(string hostKey) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(hostKey ?? "")));

    public static bool KeyMatches(string storedHashHex, string candidate)
    {
        // A malformed candidate is rejected before it is hashed or compared.
        if (!IsValidHostKey(candidate)) return false;
        // The hex text is compared byte by byte, so the stored hash must be lowercase like
        // HashKey's output. FixedTimeEquals returns false when the lengths differ.
        var a = Encoding.ASCII.GetBytes(storedHashHex ?? "");
        var b = Encoding.ASCII.GetBytes(HashKey(candidate));
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    private static bool IsCanonical(string? s, int length, int bytes)
    {
        if (s is null || s.Length != length) return false;
        foreach (char c in s)
            if (c is not (>= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
                return false;
        try
        {
            var decoded = Base64Url.DecodeFromChars(s);
            // Re-encoding must give back the same string. Otherwise a final character with nonzero
            // unused bits would decode to the same bytes and give two spellings of one id.
            return decoded.Length == bytes && Base64Url.EncodeToString(decoded) == s;
        }
        catch (FormatException) { return false; }
    }
}

/// <summary>
/// Opciones de las salas de videoconsulta, efímeras y en memoria.
/// </summary>
public sealed class TelehealthRoomOptions
{
    /// <summary>Cuánto sobrevive una sala.</summary>
    public TimeSpan RoomTtl { get; set; } = TimeSpan.FromHours(24);

    /// <summary>Techo global de salas vivas.</summary>
    public int MaxRooms { get; set; } = 5000;

    /// <summary>Techo de salas vivas por <c>Subject</c>.</summary>
    public int MaxRoomsPerSubject { get; set; } = 30;
}

/// <summary>
/// Estado de una sala: transitorio, en memoria, sin persistencia.
/// </summary>
public sealed class Room
{
    /// <summary>Identificador canónico (<see cref="RoomIds.NewRoomId"/>).</summary>
    public required string Id { get; init; }

    /// <summary>Hash SHA-256 (hex en minúsculas) del código del médico:
    /// el servidor no guarda el código.</summary>
    public required string HostKeyHash { get; init; }

    /// <summary>Referencia opaca del paciente.</summary>
    public required string Subject { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Rooms are not persisted. RoomTtl in the options (24 hours by default) governs how long a
    /// room lives.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Id de conexión de cada rol; null si ese rol no está conectado.</summary>
    public string? HostConnection { get; internal set; }
    public string? GuestConnection { get; internal set; }

    /// <summary>Si ya se contó una llamada en esta sala.</summary>
    public bool CallCounted { get; internal set; }

    /// <summary>Hora UTC en que debe terminar la llamada; null si no la hay.</summary>
    public DateTimeOffset? CallEndsAt { get; internal set; }

    /// <summary>El otro participante, o null si la conexión no está en la sala.</summary>
    public string? Peer(string connection) =>
        connection == HostConnection ? GuestConnection
        : connection == GuestConnection ? HostConnection
        : null;

    /// <summary>El rol de la conexión, o null si no está en la sala.</summary>
    public RoomRole? RoleOf(string connection) =>
        connection == HostConnection ? RoomRole.Host
        : connection == GuestConnection ? RoomRole.Guest
        : null;
}

/// <summary>Salida de una conexión de una sala.</summary>
/// <param name="NotifyConnection">La conexión a avisar, o null si no queda nadie.</param>
public sealed record Departure(
    string RoomId,
    RoomRole Role,
    string? NotifyConnection);
