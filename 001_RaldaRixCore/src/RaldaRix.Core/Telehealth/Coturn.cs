using System.Security.Cryptography;
using System.Text;

namespace RaldaRix.Core.Telehealth;

/// <summary>
/// Credenciales TURN de corta duración, ligadas a una sala.
/// </summary>
public static class CoturnRest
{
    /// <summary>
    /// Credenciales para una sala. El nombre es <c>&lt;expiración unix&gt;:&lt;sala&gt;</c> y la
    /// clave es HMAC-SHA1 sobre él, con el secreto de coturn: así el propio equipo de coturn verifica
    /// que el usuario no venció, sin consultar a un backend.
    /// </summary>
    public static Credentials Create(string secret, string roomId, DateTimeOffset now, TimeSpan ttl)
    {
        if (string.IsNullOrEmpty(secret))
            throw new ArgumentException("Falta el secreto de coturn.", nameof(secret));
        // The room id is checked before it is embedded in the username after the colon.
        if (!RoomIds.IsValidRoomId(roomId))
            throw new ArgumentException("Código de sala no válido.", nameof(roomId));

        // Rounding through unix seconds drops the sub-second part, so ExpiresAt equals exactly the
        // timestamp written into the username.
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(now.Add(ttl).ToUnixTimeSeconds());
        // The expiry goes before the colon. For example, now at 1700000000 with a one-hour ttl
        // gives "1700003600:<room>".
        var username = $"{expiresAt.ToUnixTimeSeconds()}:{roomId}";
        return new Credentials(username, Password(secret, username), expiresAt);
    }

    /// <summary>
    /// HMAC-SHA1 del usuario con el secreto compartido.
    /// </summary>
    public static string Password(string secret, string username)
    {
        var key = Encoding.UTF8.GetBytes(secret);
        var data = Encoding.UTF8.GetBytes(username);
        return Convert.ToBase64String(HMACSHA1.HashData(key, data));
    }

    /// <summary>
    /// Devuelve los servidores de una sala: el propio <c>stun:</c> y un TURN de coturn.
    /// </summary>
    public static IceConfig Config(TelehealthIceOptions o, string roomId, DateTimeOffset now)
    {
        var c = Create(o.CoturnSecret, roomId, now, o.Ttl);
        var turn = new IceServer(o.CoturnUrls.ToList(), c.Username, c.Password);
        // The STUN-only entry is listed ahead of the TURN server, and both share the credential
        // expiry.
        return new IceConfig([o.StunOnly(), turn], c.ExpiresAt, "coturn");
    }

    /// <param name="Username"><c>&lt;expiración&gt;:&lt;sala&gt;</c>.</param>
    /// <param name="Password">HMAC-SHA1 en base64 del usuario, con el secreto de coturn.</param>
    /// <param name="ExpiresAt">Cuándo deja de servir.</param>
    public sealed record Credentials(string Username, string Password, DateTimeOffset ExpiresAt);
}
