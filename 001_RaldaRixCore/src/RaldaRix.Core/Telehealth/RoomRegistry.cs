using System.Security.Cryptography;

namespace RaldaRix.Core.Telehealth;

/// <summary>
/// Las salas de videollamada en memoria: quién es anfitrión y quién invitado en cada una, y en qué sala
/// está cada conexión. El host le entrega ya el <em>connection id</em>, que aquí es opaco.
/// </summary>
public sealed class RoomRegistry(System.TimeProvider clock, TelehealthRoomOptions? options = null)
{
    /// <summary>Holgura que se deja pasar tras el tope de tiempo de la llamada antes del cierre duro.</summary>
    public static readonly TimeSpan OverTimeGrace = TimeSpan.FromMinutes(2);
    private readonly TelehealthRoomOptions _o = options ?? new TelehealthRoomOptions();
    private readonly object _gate = new();
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _roomOfConnection = new(StringComparer.Ordinal);

    /// <summary>Cuántas salas hay en el registro, también las caducadas que aún no se barrieron.</summary>
    public int Count { get { lock (_gate) return _rooms.Count; } }

    /// <summary>Los topes vigentes.</summary>
    public TelehealthRoomOptions Options => _o;

    /// <summary>
    /// Una sala nueva, con su puerta de anfitrión. Barre las caducadas <em>antes</em> de contar, de lo
    /// contrario un consultorio se quedaría sin crear salas hasta que salte el barrido del reloj.
    /// </summary>
    public CreateRoomResult Create(string subject, out Room? room, out string? hostKey)
    {
        room = null;
        hostKey = null;
        if (!RoomIds.IsValidSubject(subject)) return CreateRoomResult.BadSubject;
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            // Primero se barre y luego se mira el resto: contar antes dejaría a un consultorio sin crear
            // salas hasta que el barrido del reloj quitara las viejas.
            SweepLocked(now, notify: null);
            // La igualdad ENTERA del subject y no un prefijo: con Ordinal, "consulta:4" y "consulta:42" son
            // subjects distintos.
            if (_rooms.Count >= _o.MaxRooms) return CreateRoomResult.TooManyRooms;
            // The sweep just above means expired rooms of this subject no longer count toward its
            // limit.
            if (_rooms.Values.Count(r => r.Subject == subject) >= _o.MaxRoomsPerSubject)
                return CreateRoomResult.TooManyRoomsForSubject;
            string id;
            // Ids are drawn again until one is unused, so a collision never overwrites a live
            // room.
            do id = RoomIds.NewRoomId(); while (_rooms.ContainsKey(id));
            // The plain key goes back to the caller only here. The room keeps just its hash, so
            // the key cannot be recovered later.
            hostKey = RoomIds.NewHostKey();
            room = new Room
            {
                Id = id,
                HostKeyHash = RoomIds.HashKey(hostKey),
                Subject = subject,
                CreatedAt = now,
                ExpiresAt = now + _o.RoomTtl,
            };
            _rooms[id] = room;
            return CreateRoomResult.Ok;
        }
    }

    /// <summary>La sala, o null si no existe o se pasó de su fecha. No saca del registro la caducada.</summary>
    public Room? Find(string roomId)
    {
        if (!RoomIds.IsValidRoomId(roomId)) return null; // antes sería null igual, pero aquí no busca
        // Unlike FindLocked, this leaves an expired room in place. Expiry is strict: at exactly
        // ExpiresAt the room already counts as gone.
        lock (_gate) return _rooms.TryGetValue(roomId, out var r) && r.ExpiresAt > clock.GetUtcNow() ? r : null;
    }

    /// <summary>
    /// El profesional entra con su clave.
    /// <paramref name="replaced"/> trae el connection id anterior del anfitrión para que el manager lo despida.</summary>
    public JoinRoomResult JoinHost(string roomId, string? hostKey, string connection, out Room? room, out string? replaced)
    {
        replaced = null;
        lock (_gate)
        {
            room = FindLocked(roomId);
            if (room is null) return JoinRoomResult.NotFound;
            if (!RoomIds.KeyMatches(room.HostKeyHash, hostKey)) { room = null; return JoinRoomResult.BadKey; }
            // One connection cannot hold both roles in the same room.
            if (room.GuestConnection == connection) { room = null; return JoinRoomResult.Full; }
            // This runs after the key check, so a rejected join leaves the connection in its
            // current room. A connection is mapped to at most one room.
            LeaveOthersLocked(connection, roomId);
            var old = room.HostConnection;
            // When the same connection joins again as host, nothing is replaced and nobody is
            // dismissed.
            if (old is not null && old != connection)
            {
                replaced = old;
                _roomOfConnection.Remove(old);
            }
            room.HostConnection = connection;
            _roomOfConnection[connection] = room.Id;
            return JoinRoomResult.Ok;
        }
    }

    /// <summary>El paciente entra, sin credencial. Si ya hay otro invitado, la sala está llena.</summary>
    public JoinRoomResult JoinGuest(string roomId, string connection, out Room? room)
    {
        lock (_gate)
        {
            room = FindLocked(roomId);
            if (room is null) return JoinRoomResult.NotFound;
            if (room.HostConnection == connection) { room = null; return JoinRoomResult.Full; }
            var guest = room.GuestConnection;
            // The same guest may join again, but a second guest connection is refused.
            if (guest is not null && guest != connection) { room = null; return JoinRoomResult.Full; }
            LeaveOthersLocked(connection, roomId);
            room.GuestConnection = connection;
            _roomOfConnection[connection] = room.Id;
            return JoinRoomResult.Ok;
        }
    }

    /// <summary>Con quién habla esta conexión, o null si no está en esa sala o su sala no tiene a nadie más.</summary>
    public string? PeerOf(string roomId, string connection)
    {
        lock (_gate)
        {
            // A connection only gets the peer of the room it is mapped to, never of an arbitrary
            // room id.
            if (!_roomOfConnection.TryGetValue(connection, out var r) || r != roomId) return null;
            return FindLocked(roomId)?.Peer(connection);
        }
    }

    /// <summary>
    /// Apunta el arranque de la llamada —la primera vez, con los dos dentro— y, si se da
    /// <paramref name="maxCallMinutes"/>, la hora en que la llamada debe terminar. Devuelve falso si ya
    /// estaba apuntada, si la sala no está o si falta alguno de los dos.
    /// </summary>
    public bool MarkCallStarted(string roomId, int? maxCallMinutes = null)
    {
        lock (_gate)
        {
            var r = FindLocked(roomId);
            // CallCounted makes this succeed once per room, even if both parties leave and return.
            if (r is null || r.CallCounted || r.HostConnection is null || r.GuestConnection is null) return false;
            r.CallCounted = true;
            // The limit runs from this mark, not from room creation. Marked at 10:00 with 30
            // minutes, the call ends at 10:30, and SweepOverTime closes it from 10:32.
            if (maxCallMinutes is { } mins) r.CallEndsAt = clock.GetUtcNow().AddMinutes(mins);
            return true;
        }
    }

    /// <summary>
    /// Las salas que ya pasaron su tope más la holgura, para el cierre duro. Las saca del registro y
    /// devuelve a quiénes había en ellas, para que el host los despida. Se diferencia de
    /// <see cref="Sweep"/> en que ese barre por la fecha de la sala, y aquí la vara es el tope de tiempo
    /// de la llamada.
    /// </summary>
    public IReadOnlyList<string> SweepOverTime()
    {
        var evicted = new List<string>();
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            // The list is copied because RemoveLocked changes _rooms. Rooms without CallEndsAt are
            // never closed here.
            foreach (var r in _rooms.Values
                .Where(r => r.CallEndsAt is { } end && end + OverTimeGrace <= now).ToList())
            {
                if (r.HostConnection is { } h) evicted.Add(h);
                if (r.GuestConnection is { } g) evicted.Add(g);
                RemoveLocked(r);
            }
        }
        return evicted;
    }

    /// <summary>
    /// Saca a esta conexión de su sala, si la hay, y dice qué papel dejó y quién queda. La sala sigue
    /// viva para quien queda.
    /// </summary>
    public Departure? Leave(string connection)
    {
        lock (_gate) return LeaveLocked(connection);
    }

    /// <summary>
    /// El anfitrión cierra la sala con su clave y la saca del registro; <paramref name="notify"/> trae al
    /// paciente, si lo había, para despedirlo.
    /// </summary>
    public bool Close(string roomId, string? hostKey, out string? notify)
    {
        notify = null;
        lock (_gate)
        {
            var r = FindLocked(roomId);
            if (r is null || !RoomIds.KeyMatches(r.HostKeyHash, hostKey)) return false;
            RemoveLocked(r);
            // This is read after removal: RemoveLocked clears only the maps, not the room's
            // fields. The host is not included.
            notify = r.GuestConnection;
            return true;
        }
    }

    /// <summary>Saca las salas caducadas y devuelve los connection ids que había en ellas, para que los despidan.</summary>
    public IReadOnlyList<string> Sweep()
    {
        var notify = new List<string>();
        lock (_gate) SweepLocked(clock.GetUtcNow(), notify);
        return notify;
    }

    // --- internos ------------------------------------------------------------------------------

    /// <summary>
    /// La sala, si está. Si se pasó de su fecha, la quita aquí mismo y no espera al barrido.
    /// </summary>
    private Room? FindLocked(string roomId)
    {
        if (!RoomIds.IsValidRoomId(roomId) || !_rooms.TryGetValue(roomId, out var r)) return null;
        if (r.ExpiresAt > clock.GetUtcNow()) return r;
        // An expired room found here is dropped without reporting its connections to anyone.
        RemoveLocked(r);
        return null;
    }

    private void SweepLocked(DateTimeOffset now, List<string>? notify)
    {
        // The list is copied because RemoveLocked changes _rooms. With a null notify, as Create
        // passes, the connections are dropped silently.
        foreach (var r in _rooms.Values.Where(r => r.ExpiresAt <= now).ToList())
        {
            if (notify is not null)
            {
                if (r.HostConnection is { } h) notify.Add(h);
                if (r.GuestConnection is { } g) notify.Add(g);
            }
            RemoveLocked(r);
        }
    }

    private void RemoveLocked(Room r)
    {
        _rooms.Remove(r.Id);
        // An entry is erased only while it still points to this room, so a connection mapped to
        // another room keeps its entry.
        if (r.HostConnection is { } h && _roomOfConnection.TryGetValue(h, out var hr) && hr == r.Id)
            _roomOfConnection.Remove(h);
        if (r.GuestConnection is { } g && _roomOfConnection.TryGetValue(g, out var gr) && gr == r.Id)
            _roomOfConnection.Remove(g);
    }

    private void LeaveOthersLocked(string connection, string roomId)
    {
        if (_roomOfConnection.TryGetValue(connection, out var was) && was != roomId)
            LeaveLocked(connection);
    }

    private Departure? LeaveLocked(string connection)
    {
        if (!_roomOfConnection.Remove(connection, out var roomId)) return null;
        // The mapping is already gone even when the room no longer exists.
        if (!_rooms.TryGetValue(roomId, out var r)) return null;

        if (r.HostConnection == connection)
        {
            r.HostConnection = null;
            return new Departure(roomId, RoomRole.Host, r.GuestConnection);
        }
        if (r.GuestConnection == connection)
        {
            r.GuestConnection = null;
            return new Departure(roomId, RoomRole.Guest, r.HostConnection);
        }
        return null;
    }
}
