/*
 * Keeps one clinic's records in a single SQLite database, optionally encrypted with an SQLCipher
 * key, plus a folder of attached files. The records are staff with PINs, patients, encounters with
 * their addenda, templates, settings and a hash-chained access log. Open prepares the folders,
 * encrypts a plain database when a key arrives, proves the key with a read, then Migrate builds
 * the schema, seeds templates and loads staff into memory. Most instance calls go through Locked,
 * which serializes work on one connection behind one semaphore, checks permissions with Require
 * against the in-memory staff list, and disposes reader commands afterwards. Most writes share a
 * transaction with Append, so a change and its log row commit or roll back together. BackupAsync
 * copies data under the lock and encrypts it outside the lock.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Professions;

namespace RaldaRix.Core.Hce;

/// <summary>
/// Historia clínica de una computadora, en SQLite cifrado con SQLCipher.
/// </summary>
public sealed class SqliteClinicStore : IClinicStore, IAsyncDisposable
{
    /// <summary>
    /// Name of the database inside the clinic directory, and also the entry name the database gets
    /// inside the backup zip.
    /// </summary>
    public const string DatabaseFile = "clinica.db";
    /// <summary>
    /// Every relative path stored in the documents table begins with this folder; the backup zips
    /// everything beneath it except files ending in .tmp.
    /// </summary>
    public const string DocumentsFolder = "documentos";
    /// <summary>
    /// Written into each stored hash, and VerifyPin reads the count back from the hash, so changing
    /// this only affects PINs hashed afterwards.
    /// </summary>
    private const int PinIterations = 100_000;
    /// <summary>
    /// The fifth consecutive wrong PIN triggers a lock; the failure counter then goes back to zero
    /// and lock_streak climbs by one.
    /// </summary>
    private const int MaxFailures = 5;
    /// <summary>
    /// Replaces the reason shown to non-professionals, both in the queue and in redacted
    /// encounters.
    /// </summary>
    private const string HiddenText = "Información reservada";
    /// <summary>
    /// Indexed by lock_streak and clamped to the last entry: streak 0 gives 1 minute, 1 gives 5, 2
    /// gives 15, and 3 or more give 30.
    /// </summary>
    private static readonly int[] LockMinutes = [1, 5, 15, 30];
    // Cada cuánto se vuelve a anotar en el registro que la misma persona editó o abrió lo mismo.
    private static readonly TimeSpan EditLogEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Throttle keys also carry the user and record id, so opening a different patient or encounter
    /// is logged at once.
    /// </summary>
    private static readonly TimeSpan ViewLogEvery = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Shared by every JSON column in this class and internal so the rest of the assembly reads the
    /// same format; null properties are left out, and renaming an enum member would make existing
    /// rows fail to parse.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Los enums se guardan por su nombre.
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Inserted only while the meta table has no 'schema' row, so later edits to this list never
    /// reach a database that already exists; the third argument is the field ListTemplatesAsync
    /// sorts by.
    /// </summary>
    public static readonly IReadOnlyList<ClinicTemplate> DefaultTemplates =
    [
        new("tpl-exam-adulto", "Examen normal (adulto)", "exam",
            "Despierto, lúcido, orientado en tiempo, espacio y persona. Piel y mucosas hidratadas, sin palidez. " +
            "Tórax: murmullo vesicular pasa bien en ambos campos pulmonares, no ruidos agregados. Cardiovascular: " +
            "ruidos cardiacos rítmicos, de buena intensidad, no soplos. Abdomen: blando, depresible, no doloroso a " +
            "la palpación, ruidos hidroaéreos presentes. Neurológico: sin signos de focalización."),
        new("tpl-exam-pediatrico", "Examen normal (pediátrico)", "exam",
            "Activo, reactivo al medio, hidratado. Fontanela normotensa (si aplica). Orofaringe sin congestión. " +
            "Otoscopía sin alteraciones. Tórax: buen pasaje de aire, no tirajes ni ruidos agregados. Abdomen blando, " +
            "depresible, no doloroso. Piel sin lesiones."),
        new("tpl-exam-ira", "Infección respiratoria alta", "exam",
            "Orofaringe congestiva, sin exudado. Rinorrea hialina. Tórax: murmullo vesicular pasa bien en ambos " +
            "campos pulmonares, no ruidos agregados. Sin signos de dificultad respiratoria."),
        new("tpl-plan-control", "Control y signos de alarma", "plan",
            "Tratamiento sintomático. Control en 72 horas o antes si presenta signos de alarma: fiebre persistente " +
            "mayor de 38,5 °C, dificultad para respirar, vómitos persistentes, decaimiento marcado."),
        new("tpl-trat-hidratacion", "Medidas generales", "treatment",
            "Reposo relativo. Abundantes líquidos. Dieta blanda fraccionada. No automedicarse."),
    ];

    /// <summary>
    /// Root folder holding the database and the documents folder.
    /// </summary>
    public string Directory => _dir;

    // Los comandos de las lecturas abiertas se liberan al terminar cada llamada.
    private readonly List<SqliteCommand> _queries = [];

    /// <summary>
    /// Base for resolving the relative document paths stored in the database.
    /// </summary>
    private readonly string _dir;
    /// <summary>
    /// The single connection for every call; it is only used while _gate is held, or in Open before
    /// the store is returned.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Count of one: at most one operation touches _db and the caches at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TimeProvider _clock;
    // La llave de cifrado de la base; hace falta para descifrar la copia del respaldo.
    private string _key;
    /// <summary>
    /// Cache of the users table; SaveUserAsync swaps in a new dictionary only after its commit, so
    /// a failed save leaves this untouched.
    /// </summary>
    private Dictionary<string, ClinicUser> _users = new();
    /// <summary>
    /// Last logged time per throttle key; in memory only, so a restart logs the next view or edit
    /// again.
    /// </summary>
    private readonly Dictionary<string, DateTime> _throttle = new();
    /// <summary>
    /// Set once by DisposeAsync under the gate; ThrowIfDisposed reads it at the start of each
    /// locked call.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Only Open builds a store; the key is set through an initializer there.
    /// </summary>
    private SqliteClinicStore(string dir, SqliteConnection db, TimeProvider clock)
    {
        _dir = dir;
        _db = db;
        _clock = clock;
    }

    /// <param name="key">Llave de cifrado de la base. Vacía o sin dar: la base queda sin cifrar.</param>
    public static SqliteClinicStore Open(
        string directory,
        TimeProvider? clock = null,
        string? key = null)
    {
        // Does nothing when the folders already exist.
        System.IO.Directory.CreateDirectory(directory);
        System.IO.Directory.CreateDirectory(Path.Combine(directory, DocumentsFolder));

        // The key check below applies only to this file; a missing file counts as not plain, so a
        // new database is created already keyed by the connection.
        var file = Path.Combine(directory, DatabaseFile);
        // Una base sin cifrar que encuentra una llave se cifra ahí mismo: usted no tiene que hacer
        // nada y, por primera vez, lo que hay ahí ya no se puede leer abriendo el archivo.
        if (key is { Length: > 0 } && IsPlain(file)) EncryptInPlace(file, key);

        // A null key becomes an empty password in ConnectionString.
        var db = new SqliteConnection(ConnectionString(file, key));
        try
        {
            // Opening does not read pages, which is why the schema query follows.
            db.Open();
            // La llave solo se comprueba al leer: Migrate abre la base cifrada y no sabría el error.
            // La llave equivocada es el caso real: otra computadora, o una copia restaurada sin su llave.
            using var check = db.CreateCommand();
            // Reading the schema forces the first page to be decoded, which is where a wrong key
            // shows up.
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master";
            check.ExecuteScalar();
        }
        catch (SqliteException e) when (e.SqliteErrorCode == 26) // SQLITE_NOTADB: la llave no es esta base
        {
            // The connection is released before throwing so the file is not left open.
            db.Dispose();
            // Locked is the error kind reported for a missing or wrong key.
            throw new ClinicException(
                "No se puede abrir la historia clínica de esta computadora: falta su llave o no es la " +
                "correcta. Restaure su respaldo.",
                ClinicError.Locked);
        }

        // Without a clock, system time is used; tests can pass their own TimeProvider.
        var store = new SqliteClinicStore(directory, db, clock ?? TimeProvider.System) { _key = key };
        try
        {
            // Migrate runs outside Locked, so its reader commands are not disposed by the usual
            // path.
            store.Migrate();
        }
        catch
        {
            // Frees the commands LoadUsers left in _queries before closing the connection on
            // failure.
            store.ReleaseQueries();
            db.Dispose();
            throw;
        }
        // Same cleanup on success, since no Locked call has run yet to do it.
        store.ReleaseQueries();
        return store;
    }

    /// <summary>
    /// Pooling is off and the mode creates a missing file; a null key becomes an empty password.
    /// </summary>
    private static string ConnectionString(string file, string? key) => new SqliteConnectionStringBuilder
    {
        DataSource = file,
        Mode = SqliteOpenMode.ReadWriteCreate,
        // Sin pool: cada conexión se cierra de verdad al terminar.
        Pooling = false,
        Password = key ?? ""
    }.ToString();

    // Una base de SQLite sin cifrar empieza siempre por la misma cabecera de 16 bytes;
    // una cifrada no. Por eso se puede saber abriendo el archivo.
    public static bool IsPlain(string file)
    {
        // Missing files and files under 16 bytes count as not plain, so an empty new file is never
        // passed to EncryptInPlace.
        if (!File.Exists(file) || new FileInfo(file).Length < 16) return false;
        // Exactly the header length, read without a heap allocation.
        Span<byte> header = stackalloc byte[16];
        using (var read = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            read.ReadExactly(header);
        // Compares raw bytes, including the trailing zero of the header text.
        return header.SequenceEqual("SQLite format 3\0"u8);
    }

    /// <summary>
    /// Pone la llave a una base que hasta entonces no la tenía: SQLCipher pasa a cifrarla.
    /// </summary>
    private static void EncryptInPlace(string file, string key)
    {
        // Opened with no key, since the file is still plain at this point.
        using (var db = new SqliteConnection(ConnectionString(file, null)))
        {
            db.Open();
            using var exec = db.CreateCommand();
            // Folds the -wal into the main file and leaves WAL mode, so all content sits in the
            // main file before rekey rewrites it.
            exec.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;";
            exec.ExecuteNonQuery();
            // The key goes into the SQL text itself; CheckKey lets through only hex digits, so it
            // cannot hold a quote.
            exec.CommandText = "PRAGMA rekey = '" + CheckKey(key) + "'";
            exec.ExecuteNonQuery();
        }
        // Drops any cached handle on the file before Open reconnects with the key.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// An empty string passes, because All is true for no characters; Open calls this only with a
    /// non-empty key.
    /// </summary>
    private static string CheckKey(string key)
    {
        // Throws ArgumentException rather than ClinicException, so callers see it as a programming
        // error, not a user message.
        if (!key.All(char.IsAsciiHexDigit)) throw new ArgumentException("The clinic key must be hexadecimal.", nameof(key));
        return key;
    }

    // ------------------------------------------------------------------ esquema

    // Las tablas guardan identificador, fechas y el documento entero en JSON.
    //
    // Los pacientes llevan además en claro el tipo y número de documento: mantienen el índice y
    // la clave única sobre DNI, carnet de extranjería y pasaporte.
    private void Migrate()
    {
        // busy_timeout waits up to 5000 ms on a locked file, and foreign_keys makes the REFERENCES
        // clauses enforced; journal_mode is stored in the file, the others last only for this
        // connection.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS makes the script harmless on each open. The unique index skips 'SD', so
        // patients with no document can share the empty number. The triggers block deletes and
        // updates; code 19 errors they raise become ClinicException in Locked. Status holds the
        // numeric enum: a row at 3 can never change, and a row at 2 may only move to 3.
        Exec(
            "CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);" +

            "CREATE TABLE IF NOT EXISTS users(id TEXT PRIMARY KEY, json TEXT NOT NULL, pin_hash TEXT," +
            "    failures INTEGER NOT NULL DEFAULT 0, locked_until TEXT, lock_streak INTEGER NOT NULL DEFAULT 0);" +

            "CREATE TABLE IF NOT EXISTS patients(id TEXT PRIMARY KEY, doc_type TEXT NOT NULL, doc_number TEXT NOT NULL," +
            "    record_number TEXT NOT NULL, list_name TEXT NOT NULL, birth_date TEXT, sex TEXT, phone TEXT," +
            "    last_encounter_at TEXT, created_at TEXT NOT NULL, has_allergies INTEGER NOT NULL DEFAULT 0," +
            "    rev INTEGER NOT NULL, json TEXT NOT NULL, background TEXT);" +

            "CREATE UNIQUE INDEX IF NOT EXISTS ux_patients_doc ON patients(doc_type, doc_number) WHERE doc_type <> 'SD';" +
            "CREATE INDEX IF NOT EXISTS ix_patients_docnum ON patients(doc_number);" +
            "CREATE INDEX IF NOT EXISTS ix_patients_record ON patients(record_number);" +
            "CREATE INDEX IF NOT EXISTS ix_patients_last ON patients(last_encounter_at);" +
            "CREATE INDEX IF NOT EXISTS ix_patients_created ON patients(created_at);" +
            "CREATE VIRTUAL TABLE IF NOT EXISTS patients_fts USING fts5(names, tokenize='unicode61 remove_diacritics 2', prefix='2 3');" +

            "CREATE TABLE IF NOT EXISTS encounters(id TEXT PRIMARY KEY, number TEXT NOT NULL UNIQUE," +
            "    patient_id TEXT NOT NULL REFERENCES patients(id), status INTEGER NOT NULL, opened_at TEXT NOT NULL," +
            "    opened_day TEXT NOT NULL, closed_at TEXT, closed_by TEXT, rev INTEGER NOT NULL, json TEXT NOT NULL);" +
            "CREATE INDEX IF NOT EXISTS ix_enc_patient ON encounters(patient_id, opened_at);" +
            "CREATE INDEX IF NOT EXISTS ix_enc_day ON encounters(opened_day);" +
            "CREATE INDEX IF NOT EXISTS ix_enc_status ON encounters(status);" +

            "CREATE TABLE IF NOT EXISTS addenda(id TEXT PRIMARY KEY, encounter_id TEXT NOT NULL REFERENCES encounters(id)," +
            "    at TEXT NOT NULL, by_name TEXT NOT NULL, text TEXT NOT NULL);" +
            "CREATE INDEX IF NOT EXISTS ix_addenda_enc ON addenda(encounter_id);" +

            "CREATE TABLE IF NOT EXISTS documents(id TEXT PRIMARY KEY, patient_id TEXT NOT NULL REFERENCES patients(id)," +
            "    encounter_id TEXT, created_at TEXT NOT NULL, path TEXT NOT NULL, json TEXT NOT NULL);" +
            "CREATE INDEX IF NOT EXISTS ix_docs_patient ON documents(patient_id, created_at);" +

            "CREATE TABLE IF NOT EXISTS templates(id TEXT PRIMARY KEY, json TEXT NOT NULL);" +

            "CREATE TABLE IF NOT EXISTS access_log(seq INTEGER PRIMARY KEY, at TEXT NOT NULL, user_id TEXT NOT NULL," +
            "    user_name TEXT NOT NULL, kind TEXT NOT NULL, patient_id TEXT, encounter_id TEXT, detail TEXT, hash TEXT NOT NULL);" +
            "CREATE INDEX IF NOT EXISTS ix_log_patient ON access_log(patient_id);" +
            "CREATE INDEX IF NOT EXISTS ix_log_at ON access_log(at);" +
            "CREATE INDEX IF NOT EXISTS ix_log_user ON access_log(user_id);" +

            // triggers: el registro y los documentos cerrados no se tocan ni se borran
            "CREATE TRIGGER IF NOT EXISTS access_log_no_update BEFORE UPDATE ON access_log" +
            "    BEGIN SELECT RAISE(ABORT, 'El registro de accesos no se puede modificar'); END;" +
            "CREATE TRIGGER IF NOT EXISTS access_log_no_delete BEFORE DELETE ON access_log" +
            "    BEGIN SELECT RAISE(ABORT, 'El registro de accesos no se puede borrar'); END;" +
            "CREATE TRIGGER IF NOT EXISTS addenda_no_update BEFORE UPDATE ON addenda" +
            "    BEGIN SELECT RAISE(ABORT, 'Una adenda no se puede modificar'); END;" +
            "CREATE TRIGGER IF NOT EXISTS addenda_no_delete BEFORE DELETE ON addenda" +
            "    BEGIN SELECT RAISE(ABORT, 'Una adenda no se puede borrar'); END;" +
            "CREATE TRIGGER IF NOT EXISTS documents_no_delete BEFORE DELETE ON documents" +
            "    BEGIN SELECT RAISE(ABORT, 'Un documento de la historia no se puede borrar'); END;" +
            "CREATE TRIGGER IF NOT EXISTS encounters_no_delete BEFORE DELETE ON encounters" +
            "    BEGIN SELECT RAISE(ABORT, 'Una atención no se puede borrar; se anula'); END;" +
            "CREATE TRIGGER IF NOT EXISTS encounters_closed BEFORE UPDATE ON encounters" +
            "    WHEN OLD.status = 3 OR (OLD.status = 2 AND NEW.status <> 3)" +
            "    BEGIN SELECT RAISE(ABORT, 'Una atención cerrada no se puede modificar'); END;");

        // Columnas añadidas después de la primera versión: las bases existentes ya tienen sus filas.
        if (Scalar("SELECT 1 FROM pragma_table_info('users') WHERE name='lock_streak'") is null)
            Exec("ALTER TABLE users ADD COLUMN lock_streak INTEGER NOT NULL DEFAULT 0");

        // Seeds templates and the schema marker only on first creation; the stored value is not
        // read anywhere in this class.
        if (Scalar("SELECT value FROM meta WHERE key='schema'") is null)
        {
            Exec("INSERT INTO meta(key, value) VALUES('schema', '1')");
            foreach (var t in DefaultTemplates)
                Exec("INSERT INTO templates(id, json) VALUES($id, $j)",
                    ("$id", t.Id), ("$j", JsonSerializer.Serialize(t, Json)));
        }

        // Runs after the schema exists, so the users table is there even in a new database.
        LoadUsers();

        // Los sobrantes de un respaldo que no terminó
        foreach (var old in System.IO.Directory.EnumerateDirectories(_dir, ".respaldo-*"))
        {
            // A work folder left by an interrupted backup is removed here.
            try { System.IO.Directory.Delete(old, true); }
            // Si sigue en uso, se intenta de nuevo la próxima vez que se abra.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    // ------------------------------------------------------------------ personal y PIN

    public Task<bool> IsEmptyAsync(CancellationToken ct = default)
        => Locked(() => _users.Count == 0);

    /// <summary>
    /// Active staff come first, because true sorts above false in descending order, then names in
    /// current-culture order ignoring case.
    /// </summary>
    public Task<IReadOnlyList<ClinicUser>> ListUsersAsync(CancellationToken ct = default)
        => Locked<IReadOnlyList<ClinicUser>>(() => _users.Values.OrderByDescending(u => u.Active).ThenBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList());

    /// <summary>
    /// Creates or updates a staff member and optionally sets or clears the PIN. The row, the log
    /// entry and the cache swap happen in that order, with the cache swapped only after commit.
    /// </summary>
    public Task<ClinicUser> SaveUserAsync(ClinicActor actor, ClinicUser user, string? newPin, CancellationToken ct = default)
        => Locked(() =>
        {
            // Bootstrap: with no users yet no permission check is possible, so the actor is
            // ignored and the first person must be an administrator.
            var first = _users.Count == 0;
            if (first)
            {
                // La primera persona crea la clínica y podrá con todo
                if (!user.Roles.HasFlag(ClinicRole.Administrador))
                    throw new ClinicException("La primera persona debe tener el perfil de Administración.", ClinicError.Invalid);
            }
            else Require(actor, ClinicAction.ManageUsers);

            // Spaces collapses runs of spaces, so "  Ana  " counts as 3 characters.
            var name = Spaces(user.DisplayName);
            if (name.Length < 3) throw new ClinicException("Escriba el nombre de la persona.", ClinicError.Invalid);
            if (user.Roles == ClinicRole.None) throw new ClinicException("Elija al menos un perfil.", ClinicError.Invalid);
            // null keeps the PIN and "" removes it; anything else must be 4 to 12 ASCII digits, so
            // "0123" passes and "12a4" or "123" fail.
            if (newPin is { Length: > 0 } && (newPin.Length < 4 || newPin.Length > 12 || !newPin.All(char.IsAsciiDigit)))
                throw new ClinicException("El PIN debe tener de 4 a 12 números.", ClinicError.Invalid);

            // An empty Id means a new person, who gets a fresh "u-" id.
            var isNew = string.IsNullOrEmpty(user.Id);
            var id = isNew ? NewId("u") : user.Id;
            if (!isNew && !_users.ContainsKey(id)) throw new ClinicException("Esa persona ya no existe.", ClinicError.NotFound);

            // The stored copy supplies CreatedAt and the previous HasPin value.
            var current = isNew ? null : _users[id];
            var saved = user with
            {
                Id = id,
                DisplayName = name,
                CreatedAt = current?.CreatedAt ?? Now(),
                // Sin PIN nuevo se conserva el que tenía; con PIN vacío se le quita
                HasPin = newPin is null ? (current?.HasPin ?? false) : newPin.Length > 0,
                CollegeNumber = Clean(user.CollegeNumber),
                Rne = Clean(user.Rne),
                Specialty = Clean(user.Specialty),
            };
            // The check runs on a copy that already includes this change, so demoting or
            // deactivating the last active administrator is refused before anything is written.
            var next = new Dictionary<string, ClinicUser>(_users) { [id] = saved };
            // Siempre queda alguien que pueda administrar: sin esto la clínica se encierra sola
            if (!next.Values.Any(u => u.Active && u.Roles.HasFlag(ClinicRole.Administrador)))
                throw new ClinicException("Debe quedar al menos una persona activa con el perfil de Administración.", ClinicError.Invalid);

            // Keeps the user row and its log entry in one commit.
            using var tx = _db.BeginTransaction();
            var json = JsonSerializer.Serialize(saved, Json);
            // Insert with a hash or NULL; update without a new PIN leaves the hash and counters as
            // they are; a new or cleared PIN also resets failures and locked_until, but not
            // lock_streak.
            if (isNew)
                Exec("INSERT INTO users(id, json, pin_hash) VALUES($id, $j, $p)",
                    ("$id", id), ("$j", json), ("$p", newPin is { Length: > 0 } ? HashPin(newPin) : null));
            else if (newPin is null)
                Exec("UPDATE users SET json=$j WHERE id=$id", ("$id", id), ("$j", json));
            else
                Exec("UPDATE users SET json=$j, pin_hash=$p, failures=0, locked_until=NULL WHERE id=$id",
                    ("$id", id), ("$j", json), ("$p", newPin.Length > 0 ? HashPin(newPin) : null));

            // On bootstrap the saved person is logged as the author, because the passed actor is
            // not a known user.
            var act = first ? ClinicActor.Of(saved) : actor;
            Append(act, AccessKind.UserChanged, null, null,
                $"{(isNew ? "Alta" : "Cambio")}: {saved.DisplayName} ({ClinicPermissions.RoleLabel(saved.Roles)})" +
                (newPin is null ? "" : newPin.Length > 0 ? " · PIN nuevo" : " · sin PIN"));
            tx.Commit();
            // Replaced only after commit, so a rollback leaves the cache matching the table.
            _users = next;
            return saved;
        });

    /// <summary>
    /// Returns null for an unknown or inactive id or a plain wrong PIN, throws while locked or on
    /// the attempt that locks, and returns the user on success.
    /// </summary>
    public Task<ClinicUser?> SignInAsync(string userId, string? pin, CancellationToken ct = default)
        => Locked<ClinicUser?>(() =>
        {
            // A null id becomes "" and simply finds nobody.
            if (!_users.TryGetValue(userId ?? "", out var user) || !user.Active) return null;

            // Counters are read from the table each time because the cached user does not carry
            // them.
            using var query = Query("SELECT pin_hash, failures, locked_until, lock_streak FROM users WHERE id=$id", ("$id", user.Id));
            // The cache said the user exists, so a row is expected.
            query.Read();
            var hash = query.IsDBNull(0) ? null : query.GetString(0);
            var failures = query.GetInt32(1);
            DateTime? until = query.IsDBNull(2) ? null : ParseTime(query.GetString(2));
            // 0: un minuto; 1: cinco; 2: quince; y desde ahí siempre treinta.
            var steps = query.GetInt32(3);
            // The reader is closed before the writes below; its command is disposed when Locked
            // ends.
            query.Close();

            // Millisecond-trimmed local time, the same precision the lock times are stored with.
            var now = Now();
            // The lock is checked before the PIN, so even a correct PIN during a lock is refused
            // and not counted.
            if (until is { } wait && wait > now)
                throw new ClinicException($"Demasiados intentos. Espere {Wait(wait - now)}.", ClinicError.Locked);

            // Quien no tiene PIN entra sin él.
            if (hash is not null && (pin is not { Length: > 0 } || !VerifyPin(pin, hash)))
            {
                // Example: at 4 stored failures this attempt makes 5 and locks; with streak 0 it
                // locks for 1 minute, stores failures 0 and streak 1, so the next lock lasts 5
                // minutes.
                failures++;
                var locks = failures >= MaxFailures;
                // Computed on every failure but only used when this attempt locks.
                var minutes = LockMinutes[Math.Min(steps, LockMinutes.Length - 1)];
                var span = minutes == 1 ? "1 minuto" : $"{minutes} minutos";
                // Each Exec here commits on its own, as no transaction is open.
                Exec("UPDATE users SET failures=$f, locked_until=$l, lock_streak=$s WHERE id=$id",
                    ("$id", user.Id), ("$f", locks ? 0 : failures),
                    ("$l", locks ? Iso(now.AddMinutes(minutes)) : null), ("$s", locks ? steps + 1 : steps));
                // The failed attempt is logged under the user who was tried.
                Append(ClinicActor.Of(user), AccessKind.LoginFailed, null, null,
                    locks ? $"PIN incorrecto · bloqueado {span}" : "PIN incorrecto");
                if (locks)
                    throw new ClinicException(
                        minutes == 1 ? "Demasiados intentos. Espere un minuto." : $"Demasiados intentos. Espere {span}.",
                        ClinicError.Locked);
                // Below the limit the caller just sees a failed sign-in.
                return null;
            }

            // Skips the write when nothing needs resetting; a successful sign-in also ends the
            // lock streak.
            if (failures > 0 || until is not null || steps > 0)
                Exec("UPDATE users SET failures=0, locked_until=NULL, lock_streak=0 WHERE id=$id", ("$id", user.Id));
            // The successful sign-in is logged after any counter reset.
            Append(ClinicActor.Of(user), AccessKind.Login, null, null, null);
            return user;
        });

    /// <summary>
    /// Up to 90 s shows whole seconds rounded up, never under 1; beyond that minutes rounded up, so
    /// 30.2 s gives "31 segundos" and 250 s gives "5 minutos".
    /// </summary>
    private static string Wait(TimeSpan left) => left.TotalSeconds <= 90
        ? $"{Math.Max(1, (int)Math.Ceiling(left.TotalSeconds))} segundos"
        : $"{(int)Math.Ceiling(left.TotalMinutes)} minutos";

    // Entrar desde un equipo de recepción conectado por red. El PIN se comprueba contra esta
    // base y no viaja: el único que entra por red es el que conoce el PIN. El nombre del
    // equipo queda anotado en el registro de accesos, que sigue siendo el de la clínica.
    public Task<ClinicUser?> SignInFromStationAsync(string userId, string? pin, string station, CancellationToken ct = default)
        => Locked(() =>
        {
            // Same counters and lock rules as SignInAsync, but a PIN is mandatory and each log
            // entry names the station.
            if (!_users.TryGetValue(userId ?? "", out var user) || !user.Active) return null;

            using var query = Query("SELECT pin_hash, failures, locked_until, lock_streak FROM users WHERE id=$id", ("$id", user.Id));
            query.Read();
            var hash = query.IsDBNull(0) ? null : query.GetString(0);
            var failures = query.GetInt32(1);
            DateTime? until = query.IsDBNull(2) ? null : ParseTime(query.GetString(2));
            var steps = query.GetInt32(3);
            query.Close();

            // Checked before the lock and the PIN, so a user with no PIN gets NotAllowed without a
            // failure being counted.
            if (hash is null)
                throw new ClinicException(
                    "Desde otro equipo se entra con PIN. Pida a Administración que le ponga uno en la computadora principal.",
                    ClinicError.NotAllowed);

            var now = Now();
            if (until is { } wait && wait > now)
                throw new ClinicException($"Demasiados intentos. Espere {Wait(wait - now)}.", ClinicError.Locked);

            // Collapsed spaces, "sin nombre" when blank, and at most 60 characters before it goes
            // into the log.
            var lugar = Spaces(station ?? "");
            if (lugar.Length == 0) lugar = "sin nombre";
            if (lugar.Length > 60) lugar = lugar[..60]; // Lo acepta cualquiera en la red: no se guarda un texto sin tope.

            // hash is known to be non-null here, so only a missing or wrong PIN counts as a
            // failure.
            if (pin is not { Length: > 0 } || !VerifyPin(pin, hash))
            {
                failures++;
                var locks = failures >= MaxFailures;
                var minutes = LockMinutes[Math.Min(steps, LockMinutes.Length - 1)];
                var span = minutes == 1 ? "1 minuto" : $"{minutes} minutos";
                Exec("UPDATE users SET failures=$f, locked_until=$l, lock_streak=$s WHERE id=$id",
                    ("$id", user.Id), ("$f", locks ? 0 : failures),
                    ("$l", locks ? Iso(now.AddMinutes(minutes)) : null), ("$s", locks ? steps + 1 : steps));
                // The station name is added to both the plain and the locking failure messages.
                Append(ClinicActor.Of(user), AccessKind.LoginFailed, null, null,
                    (locks ? $"PIN incorrecto · bloqueado {span}" : "PIN incorrecto") + " · desde otro equipo de la red local: " + lugar);
                if (locks)
                    throw new ClinicException(
                        minutes == 1 ? "Demasiados intentos. Espere un minuto." : $"Demasiados intentos. Espere {span}.",
                        ClinicError.Locked);
                // Below the limit the station just sees a failed sign-in.
                return null;
            }

            if (failures > 0 || until is not null || steps > 0)
                Exec("UPDATE users SET failures=0, locked_until=NULL, lock_streak=0 WHERE id=$id", ("$id", user.Id));
            // The successful sign-in is logged with the station name.
            Append(ClinicActor.Of(user), AccessKind.Login, null, null, "Desde otro equipo de la red local: " + lugar);
            return user;
        });

    /// <summary>
    /// No permission check: an inactive but known user still gets a logout entry, while an unknown
    /// id is ignored.
    /// </summary>
    public Task SignOutAsync(ClinicActor actor, CancellationToken ct = default)
        => Locked(() =>
        {
            if (_users.ContainsKey(actor.UserId)) Append(actor, AccessKind.Logout, null, null, null);
            // The value only satisfies Locked<T>.
            return true;
        });

    // ------------------------------------------------------------------ consultorio

    public Task<ClinicSettings> GetSettingsAsync(CancellationToken ct = default)
        => Locked(ReadSettings);

    /// <summary>
    /// A missing row, or JSON that reads as null, gives default settings.
    /// </summary>
    private ClinicSettings ReadSettings()
        => Scalar("SELECT value FROM meta WHERE key='settings'") is string json
            ? JsonSerializer.Deserialize<ClinicSettings>(json, Json) ?? new()
            : new();

    /// <summary>
    /// Writes the clinic settings, normalized, and logs the change once staff exist.
    /// </summary>
    public Task SaveSettingsAsync(ClinicActor actor, ClinicSettings settings, CancellationToken ct = default)
        => Locked(() =>
        {
            if (_users.Count > 0) Require(actor, ClinicAction.ManageSettings); // la primera vez la escribe el asistente
            // Service names are trimmed, blanks dropped and case-insensitive duplicates removed,
            // keeping the first; LockMinutes is clamped, so 300 becomes 240 and -5 becomes 0.
            var clean = settings with
            {
                Name = Spaces(settings.Name),
                Services = settings.Services.Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList(),
                LockMinutes = Math.Clamp(settings.LockMinutes, 0, 240),
                // Lo pone el respaldo, no se escribe desde aquí: no sea que una ventana
                // con un valor viejo lo borrara.
                LastBackupAt = ReadSettings().LastBackupAt,
            };
            // An empty list gets the single default service.
            if (clean.Services.Count == 0) clean = clean with { Services = new[] { "Medicina general" } };

            // The settings row and its log entry commit together.
            using var tx = _db.BeginTransaction();
            PutSettings(clean);
            // Antes de crear a la primera persona no hay quién quede como autor.
            if (_users.Count > 0) Append(actor, AccessKind.SettingsSaved, null, null, null);
            tx.Commit();
            return true;
        });

    /// <summary>
    /// Upserts the single settings row as JSON.
    /// </summary>
    private void PutSettings(ClinicSettings settings) => Exec(
        "INSERT INTO meta(key, value) VALUES('settings', $v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
        ("$v", JsonSerializer.Serialize(settings, Json)));

    // ------------------------------------------------------------------ pacientes

    public Task<IReadOnlyList<PatientSummary>> SearchPatientsAsync(ClinicActor actor, string query, int limit = 30, CancellationToken ct = default)
        => Locked<IReadOnlyList<PatientSummary>>(() =>
        {
            // Searching only needs queue access.
            Require(actor, ClinicAction.ViewQueue);
            // 0 becomes 1 and 500 becomes 200.
            limit = Math.Clamp(limit, 1, 200);
            // null and blank queries both become the empty string.
            var text = (query ?? "").Trim();

            SqliteDataReader read;
            if (text.Length == 0)
                read = Query("SELECT p.id, p.doc_type, p.doc_number, p.record_number, p.list_name, p.birth_date, p.sex, p.phone, p.last_encounter_at FROM patients p ORDER BY p.last_encounter_at IS NULL, p.last_encounter_at DESC, p.created_at DESC LIMIT $n",
                    ("$n", limit));
            else if (text.All(c => char.IsAsciiDigit(c) || c == '-') || text.StartsWith("SD-", StringComparison.OrdinalIgnoreCase))
                read = Query("SELECT p.id, p.doc_type, p.doc_number, p.record_number, p.list_name, p.birth_date, p.sex, p.phone, p.last_encounter_at FROM patients p WHERE (p.doc_number >= $a AND p.doc_number < $b) OR (p.record_number >= $a AND p.record_number < $b) ORDER BY p.doc_number LIMIT $n",
                    ("$a", text.ToUpperInvariant()), ("$b", text.ToUpperInvariant() + "\uFFFF"), ("$n", limit));
            else
            {
                // When only punctuation was typed the query has no words, so an empty list is
                // returned without querying.
                var match = FtsQuery(text);
                if (match.Length == 0) return Array.Empty<PatientSummary>();
                // The FTS row shares the patient's rowid, which is what the join uses.
                read = Query("SELECT p.id, p.doc_type, p.doc_number, p.record_number, p.list_name, p.birth_date, p.sex, p.phone, p.last_encounter_at FROM patients_fts f JOIN patients p ON p.rowid = f.rowid WHERE patients_fts MATCH $m ORDER BY p.list_name LIMIT $n",
                    ("$m", match), ("$n", limit));
            }

            // Disposes the reader; its command is freed by ReleaseQueries.
            using (read)
            {
                var found = new List<PatientSummary>();
                // Columns follow the SELECT order shared by all three queries.
                while (read.Read())
                    found.Add(new PatientSummary(
                        read.GetString(0), read.GetString(1), read.GetString(2), read.GetString(3), read.GetString(4),
                        read.IsDBNull(5) ? null : DateOnly.ParseExact(read.GetString(5), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                        read.IsDBNull(6) ? null : read.GetString(6),
                        read.IsDBNull(7) ? null : read.GetString(7),
                        read.IsDBNull(8) ? null : ParseTime(read.GetString(8))));
                return found;
            }
        });

    // Cada palabra se cita y recibe el prefijo, y van unidas: la búsqueda es la que el
    // recepcionista espera al teclear, palabra por palabra mientras la escribe.
    internal static string FtsQuery(string q)
    {
        // Ni tildes ni mayúsculas: «García» y «garcia» son la misma búsqueda.
        var words = new List<string>();
        // Collects one word at a time from the normalized text.
        var sb = new StringBuilder();
        // The appended space flushes the last word; e.g. "García, Pé" gives "\"garcia\"* \"pe\"*",
        // and separate terms must all match.
        foreach (var c in SpanishText.Normalize(q) + " ")
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0) { words.Add(sb.ToString()); sb.Clear(); }
        }
        // Only the first 8 words are used, and since words hold only letters and digits the added
        // quotes cannot be broken.
        return string.Join(' ', words.Take(8).Select(w => "\"" + w + "\"*"));
    }

    /// <summary>
    /// Lookup by exact normalized document; a null type is read as DNI. No access log entry is
    /// written.
    /// </summary>
    public Task<PatientRecord?> FindPatientByDocumentAsync(ClinicActor actor, string documentType, string documentNumber, CancellationToken ct = default)
        => Locked<PatientRecord?>(() =>
        {
            Require(actor, ClinicAction.RegisterPatient);
            var json = Scalar("SELECT json FROM patients WHERE doc_type=$t AND doc_number=$n",
                ("$t", NormDocType(documentType)), ("$n", NormDocNumber(documentNumber))) as string;
            return json is null ? null : JsonSerializer.Deserialize<PatientRecord>(json, Json);
        });

    /// <summary>
    /// Returns null for a missing patient; logAccess false skips logging, and otherwise one entry
    /// per user and patient per ten minutes.
    /// </summary>
    public Task<PatientRecord?> GetPatientAsync(ClinicActor actor, string patientId, bool logAccess = true, CancellationToken ct = default)
        => Locked<PatientRecord?>(() =>
        {
            Require(actor, ClinicAction.ViewQueue);
            var found = ReadPatient(patientId);
            if (found is not null && logAccess && Throttle($"view:{actor.UserId}:{patientId}", ViewLogEvery))
                Append(actor, AccessKind.PatientOpened, patientId, null, null);
            return found;
        });

    /// <summary>
    /// A null id becomes "" and matches no row.
    /// </summary>
    private PatientRecord? ReadPatient(string id)
        => Scalar("SELECT json FROM patients WHERE id=$id", ("$id", id ?? "")) is string json
            ? JsonSerializer.Deserialize<PatientRecord>(json, Json)
            : null;

    /// <summary>
    /// Creates or updates a patient after validation, the revision check and the duplicate check,
    /// then rewrites the search row and logs, all in one transaction.
    /// </summary>
    public Task<PatientRecord> SavePatientAsync(ClinicActor actor, PatientRecord patient, CancellationToken ct = default)
        => Locked(() =>
        {
            var isNew = string.IsNullOrEmpty(patient.Id);
            Require(actor, isNew ? ClinicAction.RegisterPatient : ClinicAction.EditPatient);

            // Unknown document types throw here, before any other check.
            var docType = NormDocType(patient.DocumentType);
            // Sin documento no hay número: la ficha recibe uno propio
            var docNumber = docType == "SD" ? "" : NormDocNumber(patient.DocumentNumber);
            // DNI must be exactly 8 digits after normalization, so "4512-3456" becomes "45123456"
            // and passes.
            if (docType == "DNI" && (docNumber.Length != 8 || !docNumber.All(char.IsAsciiDigit)))
                throw new ClinicException("El DNI debe tener 8 números.", ClinicError.Invalid);
            // "AB-12345" normalizes to "AB12345", 7 characters, and passes.
            if ((docType is "CE" or "PAS") && (docNumber.Length is < 5 or > 15))
                throw new ClinicException("Revise el número de documento.", ClinicError.Invalid);
            // Only the first names and the first surname are required.
            if (string.IsNullOrWhiteSpace(patient.FirstNames) || string.IsNullOrWhiteSpace(patient.LastName1))
                throw new ClinicException("Escriba los nombres y el primer apellido.", ClinicError.Invalid);
            // A birth date is accepted from today back 125 years.
            var today = DateOnly.FromDateTime(Now());
            if (patient.BirthDate is { } born && (born > today || born < today.AddYears(-125)))
                throw new ClinicException("Revise la fecha de nacimiento.", ClinicError.Invalid);

            // Stamps created and updated times.
            var now = Now();
            PatientRecord? existing = null;
            if (!isNew)
            {
                // Optimistic check: the caller must send the Rev it loaded, or the save is refused
                // with Conflict.
                existing = ReadPatient(patient.Id) ?? throw new ClinicException("Ese paciente ya no existe.", ClinicError.NotFound);
                if (existing.Rev != patient.Rev) throw new ClinicException("Otra persona cambió estos datos. Vuelva a abrir la ficha.", ClinicError.Conflict);
            }

            // Gives a readable message before the unique index would reject the row; the patient's
            // own row does not count as a duplicate.
            if (docType != "SD")
            {
                var dup = Scalar("SELECT id FROM patients WHERE doc_type=$t AND doc_number=$n",
                    ("$t", docType), ("$n", docNumber)) as string;
                if (dup is not null && dup != patient.Id)
                    throw new ClinicException($"Ya existe un paciente con {docType} {docNumber}.", ClinicError.Duplicate);
            }

            // Opened before the record number so that a rollback also undoes the counter step.
            using var tx = _db.BeginTransaction();
            // Patients with a document use the number itself. A patient already 'SD' keeps the
            // record number. A new 'SD' patient, or one switching to 'SD', takes the next counter,
            // so counter 42 gives "SD-000042".
            var record = docType == "SD"
                ? existing is { DocumentType: "SD" } ? existing.RecordNumber : $"SD-{NextCounter("SD"):000000}"
                : docNumber;

            // Names are title-cased, sex is kept only as "M" or "F", creation fields come from the
            // stored copy, and Rev climbs by one.
            var saved = patient with
            {
                Id = isNew ? NewId("p") : patient.Id,
                DocumentType = docType,
                DocumentNumber = docNumber,
                RecordNumber = record,
                FirstNames = Title(patient.FirstNames),
                LastName1 = Title(patient.LastName1),
                LastName2 = Clean(patient.LastName2) is { } a2 ? Title(a2) : null,
                Sex = patient.Sex is "M" or "F" ? patient.Sex : null,
                Phone = Clean(patient.Phone),
                Email = Clean(patient.Email),
                Address = Clean(patient.Address),
                CreatedAt = existing?.CreatedAt ?? now,
                CreatedBy = existing?.CreatedBy ?? actor.DisplayName,
                UpdatedAt = now,
                Rev = (existing?.Rev ?? 0) + 1,
            };

            // One parameter set serves both statements; the update leaves created_at as first
            // stored.
            var vals = new (string, object?)[]
            {
                ("$id", saved.Id), ("$t", docType), ("$n", docNumber), ("$r", record),
                ("$ln", saved.ListName),
                ("$bd", saved.BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                ("$sx", saved.Sex), ("$ph", saved.Phone), ("$ca", Iso(saved.CreatedAt)), ("$rev", saved.Rev),
                ("$j", JsonSerializer.Serialize(saved, Json)),
            };
            // last_encounter_at and has_allergies are left as they are, since other methods
            // maintain them.
            if (isNew) Exec("INSERT INTO patients(id, doc_type, doc_number, record_number, list_name, birth_date, sex, phone, created_at, rev, json) VALUES($id,$t,$n,$r,$ln,$bd,$sx,$ph,$ca,$rev,$j)", vals);
            else Exec("UPDATE patients SET doc_type=$t, doc_number=$n, record_number=$r, list_name=$ln, birth_date=$bd, sex=$sx, phone=$ph, rev=$rev, json=$j WHERE id=$id", vals);

            // El índice de búsqueda por nombre se rehace con cada guardado
            var rowid = (long)Scalar("SELECT rowid FROM patients WHERE id=$id", ("$id", saved.Id))!;
            // Removing the old search row first means a renamed patient is no longer found under
            // the old name.
            Exec("DELETE FROM patients_fts WHERE rowid=$r", ("$r", rowid));
            // A null second surname just leaves an extra space in the indexed text.
            Exec("INSERT INTO patients_fts(rowid, names) VALUES($r, $t)",
                ("$r", rowid),
                ("$t", $"{saved.FirstNames} {saved.LastName1} {saved.LastName2} {docNumber} {record}"));

            // The log row commits together with the patient.
            Append(actor, isNew ? AccessKind.PatientCreated : AccessKind.PatientChanged, saved.Id, null, null);
            tx.Commit();
            return saved;
        });

    /// <summary>
    /// A missing patient or an empty column returns an empty background; reading it is not logged.
    /// </summary>
    public Task<PatientBackground> GetBackgroundAsync(ClinicActor actor, string patientId, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.ViewClinicalRecord);
            var json = Scalar("SELECT background FROM patients WHERE id=$id", ("$id", patientId)) as string;
            return json is null ? new PatientBackground() : JsonSerializer.Deserialize<PatientBackground>(json, Json) ?? new();
        });

    /// <summary>
    /// Stores the background JSON together with a has_allergies flag the queue shows.
    /// </summary>
    public Task<PatientBackground> SaveBackgroundAsync(ClinicActor actor, string patientId, PatientBackground background, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.RecordTriage);
            if (ReadPatient(patientId) is null) throw new ClinicException("Ese paciente ya no existe.", ClinicError.NotFound);
            // The caller's stamps are overwritten with now and the actor.
            var clean = background with { UpdatedAt = Now(), UpdatedBy = actor.DisplayName };
            using var tx = _db.BeginTransaction();
            Exec("UPDATE patients SET background=$b, has_allergies=$a WHERE id=$id",
                ("$id", patientId), ("$b", JsonSerializer.Serialize(clean, Json)), ("$a", HasRealAllergy(clean.Allergies) ? 1 : 0));
            Append(actor, AccessKind.BackgroundEdited, patientId, null, null);
            tx.Commit();
            return clean;
        });

    /// <summary>
    /// «Niega» y «Ninguna» no son alergias: una persona que dice que no tiene ninguna
    /// no tiene que aparecer con un aviso cuando la llaman para mostrarle sus notas.
    /// </summary>
    public static bool HasRealAllergy(string? text)
    {
        // "Niega." becomes "niega" and is not an allergy; "Niega alergias" starts with niega and
        // is not one either; "Penicilina" is, and blank text is not.
        var t = SpanishText.Normalize((text ?? "").Trim()).TrimEnd('.');
        return t.Length > 0
            && t is not ("niega" or "no" or "ninguna" or "ninguno" or "no refiere" or "nega" or "nar" or "ram negativo" or "-")
            && !t.StartsWith("niega", StringComparison.Ordinal)
            && !t.StartsWith("no refiere", StringComparison.Ordinal);
    }

    /// <summary>
    /// A plain count, with no permission check and no log.
    /// </summary>
    public Task<int> CountPatientsAsync(CancellationToken ct = default)
        => Locked(() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM patients")));

    /// <summary>
    /// Opens a waiting encounter with a yearly number, updates the patient's last visit, and logs
    /// it, in one transaction.
    /// </summary>
    public Task<Encounter> OpenEncounterAsync(ClinicActor actor, string patientId, EncounterKind kind, string? service = null, string? assignedTo = null, string? reason = null, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.OpenEncounter);
            if (ReadPatient(patientId) is null) throw new ClinicException("Ese paciente ya no existe.", ClinicError.NotFound);
            // A patient may have only one encounter at status 0 or 1 at a time.
            var busy = Scalar("SELECT number FROM encounters WHERE patient_id=$p AND status IN (0,1)", ("$p", patientId)) as string;
            if (busy is not null) throw new ClinicException($"Este paciente ya tiene una atención abierta ({busy}). Ciérrela o anúlela antes.", ClinicError.Duplicate);

            // Assigning is optional, but an assigned person must exist and have the Medico role.
            ClinicUser? doctor = null;
            if (!string.IsNullOrEmpty(assignedTo))
            {
                if (!_users.TryGetValue(assignedTo, out doctor) || !doctor.Roles.HasFlag(ClinicRole.Medico))
                    throw new ClinicException("Elija un profesional de la lista.", ClinicError.Invalid);
            }

            // The same moment serves the number, the open time and the patient's last visit.
            var now = Now();
            using var tx = _db.BeginTransaction();
            // The counter key includes the year, so numbering restarts each year: the third of a
            // year becomes AT-<year>-000003.
            var encounter = new Encounter
            {
                Id = NewId("e"),
                Number = $"AT-{now.Year}-{NextCounter($"AT-{now.Year}"):000000}",
                PatientId = patientId,
                Status = EncounterStatus.EnEspera,
                Kind = kind,
                Service = Clean(service),
                AssignedTo = doctor?.Id,
                AssignedName = doctor?.DisplayName,
                OpenedAt = now,
                OpenedBy = actor.DisplayName,
                Reason = Clean(reason),
                UpdatedAt = now,
                Rev = 1,
            };
            // Stored with an empty addenda list, like every encounter write.
            WriteEncounter(encounter, insert: true);
            // Feeds the blank-search ordering in SearchPatientsAsync.
            Exec("UPDATE patients SET last_encounter_at=$t WHERE id=$id", ("$id", patientId), ("$t", Iso(now)));
            // The detail is the encounter number.
            Append(actor, AccessKind.EncounterOpened, patientId, encounter.Id, encounter.Number);
            tx.Commit();
            return encounter;
        });

    // ------------------------------------------------------------------ atenciones

    public Task<IReadOnlyList<QueueItem>> GetQueueAsync(ClinicActor actor, DateOnly day, CancellationToken ct = default)
        => Locked(() =>
        {
            // Lists the day's queue with patient data, redacting the reason of sensitive
            // encounters for non-professionals.
            Require(actor, ClinicAction.ViewQueue);
            // Checked once for the whole list.
            var profesional = IsProfessional(actor);
            // Later days are not shown; earlier days appear only while still at status 0 or 1.
            using var read = Query(
                "SELECT e.json, p.list_name, p.doc_type, p.doc_number, p.birth_date, p.sex, p.has_allergies " +
                "FROM encounters e JOIN patients p ON p.id = e.patient_id " +
                // Los sin cerrar de días anteriores siguen a la vista hasta que alguien los cierre
                "WHERE e.opened_day = $d OR (e.status IN (0,1) AND e.opened_day < $d) ORDER BY e.opened_at",
                ("$d", Day(day)));
            var queue = new List<QueueItem>();
            while (read.Read())
            {
                // The JSON column holds the full encounter except addenda.
                var e = JsonSerializer.Deserialize<Encounter>(read.GetString(0), Json)!;
                var docType = read.GetString(2);
                // Patients with no document are shown as "Sin documento" instead of a type and
                // number.
                queue.Add(new QueueItem(
                    e.Id, e.Number, e.Status, e.Kind, e.Service, e.AssignedTo, e.AssignedName, e.OpenedAt, e.StartedAt,
                    e.ClosedAt, e.Vitals is { IsEmpty: false }, e.PatientId,
                    read.GetString(1),
                    docType == "SD" ? "Sin documento" : docType + " " + read.GetString(3),
                    read.IsDBNull(4) ? null : DateOnly.ParseExact(read.GetString(4), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    read.IsDBNull(5) ? null : read.GetString(5),
                    // El motivo de una atención reservada solo lo ve un profesional de salud.
                    e.Sensitive && !profesional ? HiddenText : e.Reason,
                    read.GetInt32(6) == 1));
            }
            // Cast so the lambda's type matches the interface.
            return (IReadOnlyList<QueueItem>)queue;
        });

    /// <summary>
    /// Redaction happens before logging, and the throttle key prefix differs from patient opens, so
    /// both views log separately.
    /// </summary>
    public Task<Encounter?> GetEncounterAsync(ClinicActor actor, string encounterId, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.ViewClinicalRecord);
            var e = ReadEncounter(encounterId) is { } found ? RedactFor(actor, found) : null;
            if (e is not null && Throttle($"enc:{actor.UserId}:{encounterId}", ViewLogEvery))
                Append(actor, AccessKind.EncounterViewed, e.PatientId, e.Id, e.Number);
            return e;
        });

    /// <summary>
    /// Addenda live in their own table and the JSON is written with none, so they are attached here
    /// on every read.
    /// </summary>
    private Encounter? ReadEncounter(string id)
    {
        if (Scalar("SELECT json FROM encounters WHERE id=$id", ("$id", id ?? "")) is not string json) return null;
        var e = JsonSerializer.Deserialize<Encounter>(json, Json)!;
        return e with { Addenda = ReadAddenda(e.Id) };
    }

    /// <summary>Un profesional de salud: solo él lee el contenido de las atenciones con información reservada.</summary>
    private bool IsProfessional(ClinicActor actor)
        => _users.TryGetValue(actor.UserId, out var user) && user.Roles.HasFlag(ClinicRole.Medico);

    /// <summary>
    /// Un documento de una atención con información reservada solo lo abre un profesional de salud.
    /// </summary>
    private bool DocumentHiddenFrom(ClinicActor actor, string? encounterId)
    {
        // With no encounter, or for a professional, nothing is hidden; an encounter that no longer
        // exists is not treated as sensitive.
        if (encounterId is not { Length: > 0 } || IsProfessional(actor)) return false;
        return ReadEncounter(encounterId) is { Sensitive: true };
    }

    /// <summary>
    /// Lo que sale hacia quien no es profesional de salud en una atención con información reservada:
    /// ni el motivo de consulta, ni los diagnósticos, ni el tratamiento, ni la evolución.
    /// </summary>
    private Encounter RedactFor(ClinicActor actor, Encounter e) =>
        !e.Sensitive || IsProfessional(actor) ? e : e with
        {
            Reason = HiddenText,
            IllnessTime = null, History = null, BiologicalFunctions = null, Exam = null,
            Diagnoses = [], Plan = null, Treatment = null,
            Prescription = [], PrescriptionNotes = null, Orders = [], Leave = null,
            Referral = null,
            Notes = null, Addenda = [],
        };

    /// <summary>
    /// Times are stored as ISO text, so sorting by text is chronological.
    /// </summary>
    private List<EncounterAddendum> ReadAddenda(string encounterId)
    {
        using var query = Query("SELECT id, at, by_name, text FROM addenda WHERE encounter_id=$e ORDER BY at", ("$e", encounterId));
        var list = new List<EncounterAddendum>();
        while (query.Read())
            list.Add(new EncounterAddendum(query.GetString(0), ParseTime(query.GetString(1)), query.GetString(2), query.GetString(3)));
        return list;
    }

    /// <summary>
    /// Ids are gathered first, then each encounter is read with its own query and its addenda, and
    /// redacted for the actor.
    /// </summary>
    public Task<IReadOnlyList<Encounter>> ListEncountersAsync(ClinicActor actor, string patientId, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.ViewClinicalRecord);
            var ids = new List<string>();
            using (var query = Query("SELECT id FROM encounters WHERE patient_id=$p ORDER BY opened_at DESC", ("$p", patientId)))
                while (query.Read()) ids.Add(query.GetString(0));
            return (IReadOnlyList<Encounter>)ids.Select(id => RedactFor(actor, ReadEncounter(id)!)).ToList();
        });

    /// <summary>
    /// Records vitals on an open encounter. It builds on the stored copy and raises Rev, so an
    /// editor still holding the old Rev gets Conflict on the next save.
    /// </summary>
    public Task<Encounter> SaveTriageAsync(ClinicActor actor, string encounterId, Vitals vitals, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.RecordTriage);
            var encounter = ReadEncounter(encounterId) ?? throw new ClinicException("Esa atención ya no existe.", ClinicError.NotFound);
            if (!encounter.IsOpen) throw new ClinicException("La atención ya está cerrada.", ClinicError.Closed);
            if (vitals.IsEmpty) throw new ClinicException("Anote al menos un signo vital.", ClinicError.Invalid);
            if (ValidateVitals(vitals) is { } problem) throw new ClinicException(problem, ClinicError.Invalid);

            var now = Now();
            var updated = encounter with { Vitals = vitals with { TakenAt = now, TakenBy = actor.DisplayName }, UpdatedAt = now, Rev = encounter.Rev + 1 };
            using var tx = _db.BeginTransaction();
            WriteEncounter(updated, insert: false);
            Append(actor, AccessKind.TriageRecorded, encounter.PatientId, encounter.Id, encounter.Number);
            tx.Commit();
            return updated;
        });

    /// <summary>Los signos vitales fuera de rango se rechazan al guardar.</summary>
    public static string? ValidateVitals(Vitals v)
    {
        // A missing value fails no range because a null never matches; the systolic versus
        // diastolic rule applies only when both are present, so 120 over 130 is refused.
        if (v.Systolic is < 40 or > 300) return "Revise la presión sistólica.";
        if (v.Diastolic is < 20 or > 200) return "Revise la presión diastólica.";
        if (v.Systolic is { } s && v.Diastolic is { } d && d >= s) return "La presión diastólica debe ser menor que la sistólica.";
        if (v.HeartRate is < 20 or > 300) return "Revise la frecuencia cardiaca.";
        if (v.RespiratoryRate is < 4 or > 100) return "Revise la frecuencia respiratoria.";
        if (v.TemperatureC is < 30 or > 45) return "Revise la temperatura.";
        if (v.SpO2 is < 40 or > 100) return "Revise la saturación.";
        if (v.WeightKg is < 0.3m or > 400) return "Revise el peso.";
        if (v.HeightCm is < 20 or > 250) return "Revise la talla.";
        if (v.GlucoseMgDl is < 10 or > 1500) return "Revise la glucosa.";
        if (v.Pain is < 0 or > 10) return "El dolor va de 0 a 10.";
        return null;
    }

    /// <summary>
    /// Saves the writable fields of an open encounter under the optimistic Rev check, moving it
    /// into attention on the first write.
    /// </summary>
    public Task<Encounter> SaveEncounterAsync(ClinicActor actor, Encounter encounter, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.WriteEncounter);
            var current = ReadEncounter(encounter.Id) ?? throw new ClinicException("Esa atención ya no existe.", ClinicError.NotFound);
            if (!current.IsOpen) throw new ClinicException("La atención ya está cerrada. Para corregir, agregue una adenda.", ClinicError.Closed);
            if (current.Rev != encounter.Rev)
                throw new ClinicException("Otra persona guardó esta atención. Se cargará la última versión.", ClinicError.Conflict);
            if (encounter.Vitals is { } taken && ValidateVitals(taken) is { } vitalsProblem)
                throw new ClinicException(vitalsProblem, ClinicError.Invalid);

            var now = Now();
            // The first write to a waiting encounter is always logged, regardless of the throttle.
            var starts = current.Status == EncounterStatus.EnEspera;
            // Built from the stored copy, so Number, PatientId, OpenedAt, addenda and closure
            // fields cannot be changed by the caller. The assignee is kept, or else taken by the
            // first writer. Diagnoses with neither code nor text are dropped, and codes are
            // trimmed and upper-cased. A leave that ends before it starts throws while building.
            var updated = current with
            {
                // Escribir en la consulta la pone en atención y anota quién la tomó
                Status = EncounterStatus.EnAtencion,
                StartedAt = current.StartedAt ?? now,
                AssignedTo = current.AssignedTo ?? actor.UserId,
                AssignedName = current.AssignedName ?? actor.DisplayName,
                Kind = encounter.Kind,
                Service = Clean(Spaces(encounter.Service)),
                Vitals = encounter.Vitals,
                Reason = Clean(encounter.Reason),
                IllnessTime = Clean(encounter.IllnessTime),
                History = Clean(encounter.History),
                Exam = Clean(encounter.Exam),
                BiologicalFunctions = Clean(encounter.BiologicalFunctions),
                Referral = Clean(encounter.Referral),
                Sensitive = encounter.Sensitive,
                // Diagnósticos sin código ni texto no guardan nada
                Diagnoses = encounter.Diagnoses.Where(d => !string.IsNullOrWhiteSpace(d.Code) || !string.IsNullOrWhiteSpace(d.Text))
                    .Select(d => d with { Code = (d.Code ?? "").Trim().ToUpperInvariant(), Text = Spaces(d.Text) }).ToList(),
                Plan = Clean(encounter.Plan),
                Treatment = Clean(encounter.Treatment),
                Prescription = encounter.Prescription.ToList(),
                PrescriptionNotes = Clean(encounter.PrescriptionNotes),
                Orders = encounter.Orders.Where(o => !string.IsNullOrWhiteSpace(o.Text)).ToList(),
                Leave = encounter.Leave is { To: var to, From: var from } && to < from
                    ? throw new ClinicException("El descanso termina antes de empezar.", ClinicError.Invalid)
                    : encounter.Leave,
                NextVisit = encounter.NextVisit,
                Notes = Clean(encounter.Notes),
                UpdatedAt = now,
                Rev = current.Rev + 1,
            };

            // The encounter row and any log entry commit together.
            using var tx = _db.BeginTransaction();
            WriteEncounter(updated, insert: false);
            // Later edits log at most once a minute per user and encounter.
            if (starts || Throttle($"edit:{actor.UserId}:{current.Id}", EditLogEvery))
                Append(actor, AccessKind.EncounterEdited, current.PatientId, current.Id, starts ? $"{current.Number} · inicia la atención" : current.Number);
            tx.Commit();
            return updated;
        });

    /// <summary>
    /// Closing needs a reason or at least one diagnosis; after this the database trigger lets the
    /// row change only to status 3.
    /// </summary>
    public Task<Encounter> CloseEncounterAsync(ClinicActor actor, string encounterId, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.CloseEncounter);
            var encounter = ReadEncounter(encounterId) ?? throw new ClinicException("Esa atención ya no existe.", ClinicError.NotFound);
            if (!encounter.IsOpen) throw new ClinicException("La atención ya está cerrada.", ClinicError.Closed);
            if (string.IsNullOrWhiteSpace(encounter.Reason) && encounter.Diagnoses.Count == 0)
                throw new ClinicException("Para cerrar, escriba el motivo de consulta o al menos un diagnóstico.", ClinicError.Invalid);

            var now = Now();
            // Closure stamps the signer and fills StartedAt if nobody ever started the encounter.
            var closed = encounter with
            {
                Status = EncounterStatus.Cerrada,
                ClosedAt = now,
                ClosedBy = actor.UserId,
                ClosedBySignature = SignatureOf(actor),
                StartedAt = encounter.StartedAt ?? now,
                UpdatedAt = now,
                Rev = encounter.Rev + 1,
            };
            using var tx = _db.BeginTransaction();
            WriteEncounter(closed, insert: false);
            Append(actor, AccessKind.EncounterClosed, encounter.PatientId, encounter.Id, encounter.Number);
            tx.Commit();
            return closed;
        });

    /// <summary>Nombre para las firmas: nombre, colegiatura, RNE y especialidad.</summary>
    private string SignatureOf(ClinicActor actor)
    {
        // An unknown user falls back to the display name; otherwise the name, college number, RNE
        // and specialty are joined with " · " where present.
        if (!_users.TryGetValue(actor.UserId, out var user)) return actor.DisplayName;
        var parts = new List<string> { user.DisplayName };
        if (user.CollegeNumber is { } cmp) parts.Add(ProfessionCatalog.Embedded.Resolve(user.ProfessionId).CollegeAcronym + " " + cmp);
        if (user.Rne is { } rne) parts.Add("RNE " + rne);
        if (user.Specialty is { } specialty) parts.Add(specialty);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Annuls an encounter in any state except already annulled, closed ones included; a reason of
    /// at least 5 trimmed characters is required.
    /// </summary>
    public Task<Encounter> AnnulEncounterAsync(ClinicActor actor, string encounterId, string reason, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.AnnulEncounter);
            var clean = (reason ?? "").Trim();
            if (clean.Length < 5) throw new ClinicException("Escriba por qué se anula (por ejemplo, «paciente equivocado»).", ClinicError.Invalid);
            var encounter = ReadEncounter(encounterId) ?? throw new ClinicException("Esa atención ya no existe.", ClinicError.NotFound);
            if (encounter.Status == EncounterStatus.Anulada) throw new ClinicException("La atención ya está anulada.", ClinicError.Closed);

            var now = Now();
            var annulled = encounter with
            {
                Status = EncounterStatus.Anulada,
                AnnulledAt = now,
                AnnulledBy = actor.DisplayName,
                AnnulReason = clean,
                UpdatedAt = now,
                Rev = encounter.Rev + 1,
            };
            using var tx = _db.BeginTransaction();
            WriteEncounter(annulled, insert: false);
            Append(actor, AccessKind.EncounterAnnulled, encounter.PatientId, encounter.Id, encounter.Number);
            tx.Commit();
            return annulled;
        });

    /// <summary>
    /// Adds an addendum only to a closed encounter; the row cannot be changed or deleted afterwards
    /// because of the triggers.
    /// </summary>
    public Task<EncounterAddendum> AddAddendumAsync(ClinicActor actor, string encounterId, string text, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.AddAddendum);
            var clean = (text ?? "").Trim();
            if (clean.Length < 3) throw new ClinicException("Escriba el texto de la adenda.", ClinicError.Invalid);
            var encounter = ReadEncounter(encounterId) ?? throw new ClinicException("Esa atención ya no existe.", ClinicError.NotFound);
            if (encounter.Status == EncounterStatus.Anulada) throw new ClinicException("La atención está anulada.", ClinicError.Closed);
            if (encounter.Status != EncounterStatus.Cerrada)
                throw new ClinicException("Las adendas son para atenciones cerradas.", ClinicError.Invalid);

            var addendum = new EncounterAddendum(NewId("a"), Now(), SignatureOf(actor), clean);
            using var tx = _db.BeginTransaction();
            Exec("INSERT INTO addenda(id, encounter_id, at, by_name, text) VALUES($id,$e,$at,$by,$t)",
                ("$id", addendum.Id), ("$e", encounter.Id), ("$at", Iso(addendum.At)), ("$by", addendum.By), ("$t", addendum.Text));
            Append(actor, AccessKind.AddendumAdded, encounter.PatientId, encounter.Id, encounter.Number);
            tx.Commit();
            return addendum;
        });

    /// <summary>
    /// Addenda are stripped from the JSON because they are read from their own table. The update
    /// touches status, closure, rev and JSON but never number, patient or open time. Status is
    /// stored as its integer for the triggers and SQL filters.
    /// </summary>
    private void WriteEncounter(Encounter e, bool insert)
    {
        var json = JsonSerializer.Serialize(e with { Addenda = Array.Empty<EncounterAddendum>() }, Json);
        var vals = new (string, object?)[]
        {
            ("$id", e.Id), ("$n", e.Number), ("$p", e.PatientId), ("$s", (int)e.Status),
            ("$oa", Iso(e.OpenedAt)), ("$od", Day(DateOnly.FromDateTime(e.OpenedAt))),
            ("$ca", e.ClosedAt is { } c ? Iso(c) : null), ("$cb", e.ClosedBy),
            ("$rev", e.Rev), ("$j", json),
        };
        if (insert)
            Exec("INSERT INTO encounters(id, number, patient_id, status, opened_at, opened_day, closed_at, closed_by, rev, json) VALUES($id,$n,$p,$s,$oa,$od,$ca,$cb,$rev,$j)", vals);
        else
            Exec("UPDATE encounters SET status=$s, closed_at=$ca, closed_by=$cb, rev=$rev, json=$j WHERE id=$id", vals);
    }

    // ------------------------------------------------------------------ documentos

    public Task<PatientDocument> AddDocumentAsync(ClinicActor actor, NewDocument document, byte[] content, CancellationToken ct = default)
        => Locked(() =>
        {
            // Stores a file for a patient, and optionally an encounter, then records its row and
            // log entry.
            Require(actor, ClinicAction.AttachDocument);
            // Sizes from 1 byte up to 52,428,800 bytes are accepted.
            if (content.Length == 0) throw new ClinicException("El archivo está vacío.", ClinicError.Invalid);
            if (content.Length > 50 * 1024 * 1024) throw new ClinicException("El archivo pasa de 50 MB.", ClinicError.Invalid);
            if (ReadPatient(document.PatientId) is null) throw new ClinicException("Ese paciente ya no existe.", ClinicError.NotFound);
            // A missing encounter reads as null, differs from the patient id, and gets the same
            // error.
            if (document.EncounterId is { } encounterId
                && Scalar("SELECT patient_id FROM encounters WHERE id=$e", ("$e", encounterId)) as string != document.PatientId)
                throw new ClinicException("La atención no es de este paciente.", ClinicError.Invalid);

            var now = Now();
            var id = NewId("d");
            // "scan.jpeg" keeps ".jpeg"; a name with no extension, or one longer than 6 characters
            // counting the dot, becomes ".pdf" for PDF mime or ".bin" otherwise.
            var ext = Path.GetExtension(document.FileName);
            if (string.IsNullOrEmpty(ext) || ext.Length > 6 || !ext.Skip(1).All(char.IsAsciiLetterOrDigit))
                ext = document.Mime == "application/pdf" ? ".pdf" : ".bin";
            // Files are spread into year and month folders under the documents folder and named by
            // the new id.
            var relative = Path.Combine(DocumentsFolder, now.ToString("yyyy", CultureInfo.InvariantCulture), now.ToString("MM", CultureInfo.InvariantCulture), id + ext.ToLowerInvariant());
            var absolute = Path.Combine(_dir, relative);
            // Creates the year and month folders if they are missing.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);

            // Written under .tmp first, a name the backup skips; the move refuses to overwrite.
            var tmp = absolute + ".tmp";
            System.IO.File.WriteAllBytes(tmp, content);
            System.IO.File.Move(tmp, absolute, overwrite: false);

            // The hash is kept as hex and checked on each later read; a blank title falls back to
            // the file name without extension.
            var saved = new PatientDocument
            {
                Id = id,
                PatientId = document.PatientId,
                EncounterId = document.EncounterId,
                Kind = document.Kind,
                Title = string.IsNullOrWhiteSpace(document.Title) ? Path.GetFileNameWithoutExtension(document.FileName) : Spaces(document.Title),
                FileName = Path.GetFileName(document.FileName),
                Mime = document.Mime,
                Bytes = content.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(content)),
                Signed = document.Signed,
                VerificationId = document.VerificationId,
                Uploaded = document.Uploaded,
                Section = document.Section,
                CreatedAt = now,
                CreatedBy = actor.DisplayName,
            };
            // If the row or log insert fails, the transaction rolls back and the file just written
            // is deleted.
            try
            {
                using var tx = _db.BeginTransaction();
                Exec("INSERT INTO documents(id, patient_id, encounter_id, created_at, path, json) VALUES($id,$p,$e,$at,$path,$j)",
                    ("$id", id), ("$p", saved.PatientId), ("$e", saved.EncounterId), ("$at", Iso(now)),
                    ("$path", relative.Replace('\\', '/')), ("$j", JsonSerializer.Serialize(saved, Json)));
                Append(actor, AccessKind.DocumentAdded, saved.PatientId, saved.EncounterId, LogLabel(saved));
                tx.Commit();
            }
            catch { System.IO.File.Delete(absolute); throw; }
            // The file is on disk and the row committed.
            return saved;
        });

    /// <summary>
    /// Lists a patient's documents newest first, optionally for one encounter, then hides those of
    /// sensitive encounters from non-professionals.
    /// </summary>
    public Task<IReadOnlyList<PatientDocument>> ListDocumentsAsync(ClinicActor actor, string patientId, string? encounterId = null, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.ViewClinicalRecord);
            using var query = encounterId is null
                ? Query("SELECT json FROM documents WHERE patient_id=$p ORDER BY created_at DESC", ("$p", patientId))
                : Query("SELECT json FROM documents WHERE patient_id=$p AND encounter_id=$e ORDER BY created_at DESC", ("$p", patientId), ("$e", encounterId));
            var all = new List<PatientDocument>();
            while (query.Read()) all.Add(JsonSerializer.Deserialize<PatientDocument>(query.GetString(0), Json)!);
            // Closed before DocumentHiddenFrom issues its own queries.
            query.Close();

            // Quien no es profesional de salud no ve los documentos de las atenciones reservadas
            if (IsProfessional(actor)) return (IReadOnlyList<PatientDocument>)all;
            // One encounter lookup per distinct encounter, not per document.
            var hidden = all.Select(d => d.EncounterId).Where(id => id is not null).Distinct()
                .Where(id => DocumentHiddenFrom(actor, id)).ToHashSet();
            // Documents with no encounter are always kept.
            return hidden.Count == 0 ? all : all.Where(d => !hidden.Contains(d.EncounterId!)).ToList();
        });

    /// <summary>
    /// The hidden check comes before the existence check, so a hidden document throws even when its
    /// file is missing; a missing row or file gives null.
    /// </summary>
    public Task<byte[]?> ReadDocumentAsync(ClinicActor actor, string documentId, CancellationToken ct = default)
        => Locked<byte[]?>(() =>
        {
            Require(actor, ClinicAction.ViewClinicalRecord);
            var (doc, path) = DocumentRow(documentId);
            if (doc is not null && DocumentHiddenFrom(actor, doc.EncounterId))
                throw new ClinicException("Este documento es de una atención con información reservada. Solo lo abre un profesional de salud.", ClinicError.NotAllowed);
            if (doc is null || path is null || !System.IO.File.Exists(path)) return null;
            // The whole file is loaded to compare its SHA-256 with the stored one.
            var bytes = System.IO.File.ReadAllBytes(path);
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(doc.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ClinicException("El archivo fue cambiado fuera de RaldaRix: su huella no coincide con la guardada.", ClinicError.Invalid);
            // Logged only after the hash matched.
            Append(actor, AccessKind.DocumentOpened, doc.PatientId, doc.EncounterId, LogLabel(doc));
            return bytes;
        });

    /// <summary>
    /// La ruta del archivo, tras verificar su huella completa antes de entregarlo: quien lo
    /// abre no llega a ver un archivo cambiado por debajo. Devuelve null si falta en disco.
    /// </summary>
    public Task<string?> GetDocumentPathAsync(ClinicActor actor, string documentId, CancellationToken ct = default)
        => Locked<string?>(() =>
        {
            // Same checks as ReadDocumentAsync, but the file is hashed as a stream and only its
            // path is returned.
            Require(actor, ClinicAction.ViewClinicalRecord);
            var (doc, path) = DocumentRow(documentId);
            if (doc is not null && DocumentHiddenFrom(actor, doc.EncounterId))
                throw new ClinicException("Este documento es de una atención con información reservada. Solo lo abre un profesional de salud.", ClinicError.NotAllowed);
            if (doc is null || path is null || !System.IO.File.Exists(path)) return null;
            using (var read = System.IO.File.OpenRead(path))
                if (!Convert.ToHexString(SHA256.HashData(read)).Equals(doc.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ClinicException("El archivo fue cambiado fuera de RaldaRix: su huella no coincide con la guardada.", ClinicError.Invalid);
            Append(actor, AccessKind.DocumentOpened, doc.PatientId, doc.EncounterId, LogLabel(doc));
            return path;
        });

    /// <summary>Descripción breve de un documento, para el registro de accesos.</summary>
    public static string LogLabel(PatientDocument doc) => $"{doc.Kind} · {doc.Id}";

    /// <summary>
    /// A missing row gives two nulls; the stored path is rebased on the clinic directory with the
    /// platform separator.
    /// </summary>
    private (PatientDocument? doc, string? path) DocumentRow(string id)
    {
        using var query = Query("SELECT json, path FROM documents WHERE id=$id", ("$id", id ?? ""));
        if (!query.Read()) return (null, null);
        var doc = JsonSerializer.Deserialize<PatientDocument>(query.GetString(0), Json)!;
        return (doc, Path.Combine(_dir, query.GetString(1).Replace('/', Path.DirectorySeparatorChar)));
    }

    // ------------------------------------------------------------------ plantillas

    public Task<IReadOnlyList<ClinicTemplate>> ListTemplatesAsync(CancellationToken ct = default)
        => Locked(() =>
        {
            // No permission check and no log.
            using var query = Query("SELECT json FROM templates");
            var list = new List<ClinicTemplate>();
            while (query.Read()) list.Add(JsonSerializer.Deserialize<ClinicTemplate>(query.GetString(0), Json)!);
            // Grouped by field, then by name ignoring case.
            return (IReadOnlyList<ClinicTemplate>)list.OrderBy(t => t.Field).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        });

    public Task<ClinicTemplate> SaveTemplateAsync(ClinicActor actor, ClinicTemplate template, CancellationToken ct = default)
        => Locked(() =>
        {
            // Creating and editing templates need the right to write encounters; neither is
            // logged.
            Require(actor, ClinicAction.WriteEncounter);
            if (string.IsNullOrWhiteSpace(template.Name) || string.IsNullOrWhiteSpace(template.Text))
                throw new ClinicException("Escriba el nombre y el texto de la plantilla.", ClinicError.Invalid);
            // An empty id gets a new "tpl-" id, and an existing id is overwritten by the upsert.
            var saved = template with { Id = string.IsNullOrEmpty(template.Id) ? NewId("tpl") : template.Id, Name = template.Name.Trim(), Text = template.Text.Trim() };
            Exec("INSERT INTO templates(id, json) VALUES($id, $j) ON CONFLICT(id) DO UPDATE SET json=excluded.json",
                ("$id", saved.Id), ("$j", JsonSerializer.Serialize(saved, Json)));
            return saved;
        });

    /// <summary>
    /// Deleting an id that does not exist changes nothing.
    /// </summary>
    public Task DeleteTemplateAsync(ClinicActor actor, string templateId, CancellationToken ct = default)
        => Locked(() => { Require(actor, ClinicAction.WriteEncounter); Exec("DELETE FROM templates WHERE id=$id", ("$id", templateId)); return true; });

    // ------------------------------------------------------------------ registro de accesos

    public Task LogAsync(ClinicActor actor, AccessKind kind, string? patientId = null, string? encounterId = null, string? detail = null, CancellationToken ct = default)
        => Locked(() => { Require(actor, ClinicAction.ViewQueue); Append(actor, kind, patientId, encounterId, detail); return true; });

    /// <summary>
    /// Builds the WHERE from fixed fragments with parameter values only. Day strings compare
    /// against ISO times, so From and To equal to day D select D 00:00 up to, but excluding, the
    /// next day. Results come newest first; the next page passes the smallest seq seen as
    /// BeforeSeq.
    /// </summary>
    public Task<IReadOnlyList<AccessLogEntry>> GetAccessLogAsync(ClinicActor actor, AccessLogFilter filter, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.ViewAccessLog);
            var where = new List<string>();
            var args = new List<(string, object?)>();
            if (filter.From is { } from) { where.Add("at >= $from"); args.Add(("$from", Day(from))); }
            if (filter.To is { } to) { where.Add("at < $to"); args.Add(("$to", Day(to.AddDays(1)))); }
            if (filter.UserId is { Length: > 0 } u) { where.Add("user_id = $u"); args.Add(("$u", u)); }
            if (filter.PatientId is { Length: > 0 } p) { where.Add("patient_id = $p"); args.Add(("$p", p)); }
            if (filter.Kind is { } k) { where.Add("kind = $k"); args.Add(("$k", k.ToString())); }
            if (filter.BeforeSeq is { } before) { where.Add("seq < $b"); args.Add(("$b", before)); }
            // Page size is held between 1 and 2000.
            args.Add(("$n", Math.Clamp(filter.Limit, 1, 2000)));

            using var query = Query(
                "SELECT seq, at, user_id, user_name, kind, patient_id, encounter_id, detail, hash FROM access_log " +
                (where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "") +
                " ORDER BY seq DESC LIMIT $n", args.ToArray());
            var list = new List<AccessLogEntry>();
            while (query.Read()) list.Add(ReadLog(query));
            return (IReadOnlyList<AccessLogEntry>)list;
        });

    /// <summary>
    /// Returns null when the chain is whole, otherwise the first seq where it breaks. With rows 1
    /// to 10, editing row 7 returns 7; deleting rows 9 and 10 ends the loop at 9, and a stored head
    /// of "10:..." returns 9.
    /// </summary>
    public Task<long?> VerifyAccessLogAsync(CancellationToken ct = default)
        => Locked<long?>(() =>
        {
            using var query = Query("SELECT seq, at, user_id, user_name, kind, patient_id, encounter_id, detail, hash FROM access_log ORDER BY seq");
            // The first row chains from an empty string, as Append does.
            var prev = "";
            long expected = 1;
            while (query.Read())
            {
                var e = ReadLog(query);
                if (e.Seq != expected) return expected;
                // Iso and ParseTime are exact inverses at millisecond precision, so the stored
                // time text is reproduced byte for byte.
                if (ChainHash(prev, e.Seq, Iso(e.At), e.UserId, e.UserName, e.Kind.ToString(), e.PatientId, e.EncounterId, e.Detail) != e.Hash) return e.Seq;
                prev = e.Hash;
                expected++;
            }
            // Closed before Scalar runs on the same connection.
            query.Close();
            // Borrar las últimas filas delata: la cabecera guardada no cuadra. Es un
            // respaldo, no la prueba: la cabecera vive en la misma base.
            if (Scalar("SELECT value FROM meta WHERE key='log-head'") is string head && head != $"{expected - 1}:{prev}")
                return expected;
            // Every row and the stored head agree.
            return null;
        });

    /// <summary>
    /// Unrecognized kind names are read as Other.
    /// </summary>
    private static AccessLogEntry ReadLog(SqliteDataReader r) => new(
        r.GetInt64(0), ParseTime(r.GetString(1)), r.GetString(2), r.GetString(3),
        Enum.TryParse<AccessKind>(r.GetString(4), out var kind) ? kind : AccessKind.Other,
        r.IsDBNull(5) ? null : r.GetString(5),
        r.IsDBNull(6) ? null : r.GetString(6),
        r.IsDBNull(7) ? null : r.GetString(7),
        r.GetString(8));

    // Cada fila lleva la huella de la anterior: cambiar o quitar una rompe la cadena.
    private void Append(ClinicActor actor, AccessKind kind, string? patientId, string? encounterId, string? detail)
    {
        // An empty log starts at seq 1 with an empty previous hash.
        long last = 0;
        var prev = "";
        using (var query = Query("SELECT seq, hash FROM access_log ORDER BY seq DESC LIMIT 1"))
        {
            if (query.Read())
            {
                last = query.GetInt64(0);
                prev = query.GetString(1);
            }
        }
        // Sequence numbers are assigned here rather than by SQLite, so VerifyAccessLogAsync can
        // expect 1, 2, 3 without gaps.
        var seq = last + 1;
        var at = Iso(Now());
        // The hash covers the previous hash, so each row depends on all earlier rows.
        var hash = ChainHash(prev, seq, at, actor.UserId, actor.DisplayName, kind.ToString(), patientId, encounterId, detail);
        Exec("INSERT INTO access_log(seq, at, user_id, user_name, kind, patient_id, encounter_id, detail, hash) VALUES($s,$at,$u,$un,$k,$p,$e,$d,$h)",
            ("$s", seq), ("$at", at), ("$u", actor.UserId), ("$un", actor.DisplayName), ("$k", kind.ToString()),
            ("$p", patientId), ("$e", encounterId), ("$d", detail), ("$h", hash));
        // Inside the caller's transaction, if one is open, the row and the head roll back with the
        // change they record.
        Exec("INSERT INTO meta(key, value) VALUES('log-head', $v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            ("$v", $"{seq}:{hash}"));
    }

    internal static string ChainHash(string prev, long seq, string at, string userId, string userName, string kind, string? patientId, string? encounterId, string? detail)
    {
        var text = string.Join('\u001f', new[]
        {
            prev, seq.ToString(CultureInfo.InvariantCulture), at, userId, userName, kind,
            patientId ?? "", encounterId ?? "", detail ?? "",
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    // ------------------------------------------------------------------ estadísticas

    public Task<IReadOnlyList<DiagnosisCount>> GetFrequentDiagnosesAsync(ClinicActor actor, int limit = 30, CancellationToken ct = default)
        => Locked<IReadOnlyList<DiagnosisCount>>(() =>
        {
            // Counts codes over the latest 2000 encounters whose status is not 3, each code once
            // per encounter. The text kept is the first one seen, which is the most recent; ties
            // are broken by code.
            Require(actor, ClinicAction.ViewClinicalRecord);
            var counts = new Dictionary<string, (string Text, int Count)>();
            using (var query = Query("SELECT json FROM encounters WHERE status <> 3 ORDER BY opened_at DESC LIMIT 2000"))
                while (query.Read())
                    foreach (var d in JsonSerializer.Deserialize<Encounter>(query.GetString(0), Json)!.Diagnoses
                                 .Where(x => x.Code.Length > 0).DistinctBy(x => x.Code))
                        counts[d.Code] = (counts.TryGetValue(d.Code, out var seen) ? seen.Text : d.Text,
                            (counts.TryGetValue(d.Code, out var old) ? old.Count : 0) + 1);

            return counts.OrderByDescending(x => x.Value.Count).ThenBy(x => x.Key, StringComparer.Ordinal)
                .Take(Math.Clamp(limit, 1, 200))
                .Select(x => new DiagnosisCount(x.Key, x.Value.Text, x.Value.Count)).ToList();
        });

    /// <summary>
    /// Totals for days from through to inclusive, in one pass over encounters opened in that range.
    /// </summary>
    public Task<ClinicStats> GetStatsAsync(ClinicActor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
        => Locked(() =>
        {
            Require(actor, ClinicAction.ViewAccessLog);
            var a = Day(from);
            var b = Day(to.AddDays(1));
            // All patients ever, then those created in the range.
            var patients = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM patients"));
            var newPatients = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM patients WHERE created_at >= $a AND created_at < $b", ("$a", a), ("$b", b)));

            var codes = new Dictionary<string, (string Text, int Count)>();
            var byDoctor = new Dictionary<string, int>();
            var byDay = new SortedDictionary<DateOnly, int>();
            // total includes annulled encounters; closed and every breakdown below do not.
            int total = 0, closed = 0, annulled = 0;
            using (var read = Query("SELECT json FROM encounters WHERE opened_day >= $a AND opened_day < $b", ("$a", a), ("$b", b)))
                while (read.Read())
                {
                    var e = JsonSerializer.Deserialize<Encounter>(read.GetString(0), Json)!;
                    total++;
                    // Las anuladas solo se cuentan: no entran en los demás números
                    if (e.Status == EncounterStatus.Anulada) { annulled++; continue; }
                    // Only closed encounters are counted here; open ones still count in the other
                    // numbers.
                    if (e.Status == EncounterStatus.Cerrada) closed++;
                    // Keyed by the opening day, and sorted because the dictionary is a
                    // SortedDictionary.
                    var day = DateOnly.FromDateTime(e.OpenedAt);
                    byDay[day] = byDay.GetValueOrDefault(day) + 1;
                    // Grouped by assigned name, so encounters with nobody assigned are not
                    // counted.
                    if (e.AssignedName is { } name) byDoctor[name] = byDoctor.GetValueOrDefault(name) + 1;
                    foreach (var d in e.Diagnoses.Where(x => x.Code.Length > 0).DistinctBy(x => x.Code))
                        codes[d.Code] = (codes.TryGetValue(d.Code, out var seen) ? seen.Text : d.Text,
                            (codes.TryGetValue(d.Code, out var old) ? old.Count : 0) + 1);
                }

            // At most ten codes; staff ordered by count and days in date order.
            return new ClinicStats(patients, newPatients, total, closed, annulled,
                codes.OrderByDescending(x => x.Value.Count).ThenBy(x => x.Key).Take(10)
                    .Select(x => new DiagnosisCount(x.Key, x.Value.Text, x.Value.Count)).ToList(),
                byDoctor.OrderByDescending(x => x.Value).Select(x => new NameCount(x.Key, x.Value)).ToList(),
                byDay.Select(x => new DayCount(x.Key, x.Value)).ToList());
        });

    // ------------------------------------------------------------------ respaldo

    public async Task BackupAsync(ClinicActor actor, System.IO.Stream destination, string password, CancellationToken ct = default)
    {
        // The password is checked before any work or locking.
        var weak = ClinicBackup.Weakness(password);
        if (weak is not null) throw new ClinicException(weak, ClinicError.Invalid);

        // La copia de la base y los documentos se hace bajo el candado; el cifrado, que es
        // lo lento, fuera de él. Lo que se anota al final vuelve a pasar por el candado.
        var work = Path.Combine(_dir, ".respaldo-" + Guid.NewGuid().ToString("N"));
        // The ".respaldo-" prefix is what Migrate deletes on the next open if this run never
        // finishes.
        System.IO.Directory.CreateDirectory(work);
        var dbCopy = Path.Combine(work, DatabaseFile);
        var zipPath = Path.Combine(work, "respaldo.zip");
        try
        {
            // Takes the gate directly, not through Locked, so it can be released before the slow
            // encryption.
            await _gate.WaitAsync(ct);
            try
            {
                // Checked after the wait, so disposing during the wait is noticed here.
                ThrowIfDisposed();
                Require(actor, ClinicAction.Backup);
                // VACUUM INTO escribe la base ya compactada, con lo que aún vive en el -wal
                // (https://sqlite.org/lang_vacuum.html): copiar el archivo en vivo lo dejaría atrás.
                Exec("VACUUM INTO $f", ("$f", dbCopy));
                // Si la copia sale cifrada, se descifra: dentro del respaldo va en claro, porque
                // el respaldo entero se cifra con la contraseña.
                if (!IsPlain(dbCopy)) DecryptCopy(dbCopy, _key);
                // The database comes first, then every file under the documents folder except
                // .tmp, with paths written using '/'.
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    // Compressed, unlike the documents.
                    zip.CreateEntryFromFile(dbCopy, DatabaseFile, CompressionLevel.Optimal);
                    var files = Path.Combine(_dir, DocumentsFolder);
                    foreach (var doc in System.IO.Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories)
                                 .Where(f => !f.EndsWith(".tmp", StringComparison.Ordinal)))
                        zip.CreateEntryFromFile(doc, DocumentsFolder + "/" + Path.GetRelativePath(files, doc).Replace('\\', '/'),
                            CompressionLevel.NoCompression); // PDF y JPEG ya vienen comprimidos
                }
            }
            finally { ReleaseQueries(); _gate.Release(); }

            // The zip is read and encrypted after the gate is released, so other calls proceed
            // meanwhile.
            await using var plain = System.IO.File.OpenRead(zipPath);
            // ClinicBackup writes the encrypted zip to the caller's stream using the password.
            await ClinicBackup.EncryptAsync(plain, destination, password, ct);

            // Only a completed encryption reaches this point; the log entry and LastBackupAt are
            // committed together, and SaveSettingsAsync never overwrites that value.
            await Locked(() =>
            {
                using var tx = _db.BeginTransaction();
                Append(actor, AccessKind.BackupCreated, null, null, null);
                PutSettings(ReadSettings() with { LastBackupAt = Now() });
                tx.Commit();
                return true;
            });
        }
        finally
        {
            // A folder still in use is left for the cleanup in Migrate.
            try { System.IO.Directory.Delete(work, true); }
            catch (IOException) { /* se limpia la próxima vez que se abra */ }
        }
    }

    /// <summary>Descifra la copia para el respaldo: dentro del zip va en claro, el respaldo entero se cifra aparte.</summary>
    private static void DecryptCopy(string file, string key)
    {
        // Opens the copy with the store's key; rekey to empty rewrites it as a plain file, and the
        // DELETE journal mode leaves no -wal beside it.
        using (var db = new SqliteConnection(ConnectionString(file, key)))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA rekey = '';";
            cmd.ExecuteNonQuery();
        }
        // Drops cached handles so the header check and the zip see the closed file.
        SqliteConnection.ClearAllPools();
        // Fails the backup unless the copy is now plain.
        if (!IsPlain(file)) throw new ClinicException("No se pudo preparar la copia de la base para el respaldo.", ClinicError.Invalid);
    }

    // ------------------------------------------------------------------ infraestructura

    private void Require(ClinicActor actor, ClinicAction action)
    {
        // Reads the cache, so a deactivated person is refused on the next call even while still
        // signed in.
        if (actor is null || !_users.TryGetValue(actor.UserId, out var user) || !user.Active)
            throw new ClinicException("Su sesión no es válida. Vuelva a ingresar.", ClinicError.NotAllowed);
        // The role table in ClinicPermissions decides each action.
        if (!ClinicPermissions.Can(user.Roles, action))
            throw new ClinicException("Su perfil no permite esta acción.", ClinicError.NotAllowed);
    }

    /// <summary>
    /// Replaces the cache from the table, taking HasPin from whether pin_hash is set rather than
    /// from the JSON.
    /// </summary>
    private void LoadUsers()
    {
        var loaded = new Dictionary<string, ClinicUser>();
        using var query = Query("SELECT json, pin_hash IS NOT NULL FROM users");
        while (query.Read())
        {
            var user = JsonSerializer.Deserialize<ClinicUser>(query.GetString(0), Json)!;
            loaded[user.Id] = user with { HasPin = query.GetBoolean(1) };
        }
        _users = loaded;
    }

    /// <summary>
    /// No row reads as 0 and gives 1; the value is read, incremented and written back, so it
    /// depends on the gate and the caller's transaction.
    /// </summary>
    private long NextCounter(string name)
    {
        var key = "seq:" + name;
        var next = Convert.ToInt64(Scalar("SELECT COALESCE((SELECT CAST(value AS INTEGER) FROM meta WHERE key=$k), 0) + 1", ("$k", key)));
        Exec("INSERT INTO meta(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
            ("$k", key), ("$v", next.ToString(CultureInfo.InvariantCulture)));
        return next;
    }

    /// <summary>Las lecturas repetidas no llenan el registro con una fila por cada paso de quien trabaja.</summary>
    private bool Throttle(string key, TimeSpan every)
    {
        var now = Now();
        if (_throttle.TryGetValue(key, out var last) && now - last < every) return false;
        _throttle[key] = now;
        // Clearing everything lets each key log again once, but keeps the map from growing without
        // limit.
        if (_throttle.Count > 5000) _throttle.Clear(); // memoria acotada en un puesto ocupado todo el día
        return true;
    }

    // El PIN se guarda con PBKDF2-SHA256 y sal aleatoria, y se compara en tiempo constante.
    private static string HashPin(string pin)
    {
        // Stored as "pbkdf2-sha256$iterations$salt$hash", with a 16-byte salt and a 32-byte
        // result.
        var salt = RandomNumberGenerator.GetBytes(16);
        var sum = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, PinIterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${PinIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(sum)}";
    }

    /// <summary>
    /// A malformed hash is simply false; the iteration count and the hash length come from the
    /// stored text, so older settings still verify.
    /// </summary>
    private static bool VerifyPin(string pin, string stored)
    {
        var parts = stored.Split('$');
        if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations)) return false;
        var salt = Convert.FromBase64String(parts[2]);
        var expected = Convert.FromBase64String(parts[3]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        // Compares every byte whatever the mismatch position.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// null is read as DNI and blank as SD; "c.e." maps to CE and "Pasaporte" to PAS; anything else
    /// throws.
    /// </summary>
    private static string NormDocType(string? t) => (t ?? "DNI").Trim().ToUpperInvariant() switch
    {
        "DNI" => "DNI",
        "CE" or "C.E." or "CARNET DE EXTRANJERIA" => "CE",
        "PAS" or "PASAPORTE" => "PAS",
        "SD" or "" => "SD",
        _ => throw new ClinicException("Tipo de documento no válido.", ClinicError.Invalid),
    };

    /// <summary>Solo letras y números ASCII, en mayúsculas.</summary>
    private static string NormDocNumber(string? n) => new string((n ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Splits only on ' ', so "  Ana   María " becomes "Ana María" while tabs stay; null gives "".
    /// </summary>
    private static string Spaces(string? s) => string.Join(' ', (s ?? "")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Blank or whitespace-only text becomes null; other text is trimmed.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Uses Peruvian Spanish casing: "mARÍA  josé" becomes "María José"; hyphenated words change
    /// only their first letter.
    /// </summary>
    internal static string Title(string s) => string.Join(' ', s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => w.Length == 0 ? w : char.ToUpper(w[0], CultureInfo.GetCultureInfo("es-PE")) + w[1..].ToLower(CultureInfo.GetCultureInfo("es-PE"))));

    // Se recorta a milisegundos: es la precisión con que se guarda.
    private DateTime Now() { var t = _clock.GetLocalNow().DateTime; return new DateTime(t.Ticks - t.Ticks % 10_000); }
    /// <summary>
    /// A prefix plus 32 hex digits, such as "p-" for patients.
    /// </summary>
    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}";
    /// <summary>
    /// Local time without offset; fixed width, so text order is time order.
    /// </summary>
    private static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
    /// <summary>
    /// Same day format the encounters' opened_day column holds.
    /// </summary>
    private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Exact parse: stored text must match the Iso format.
    /// </summary>
    private static DateTime ParseTime(string s) => DateTime.ParseExact(s, "yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// The command is disposed as soon as it has run.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] args) { using var c = Command(sql, args); c.ExecuteNonQuery(); }
    /// <summary>
    /// SQL NULL becomes null, so "is null" means either no row or a NULL value.
    /// </summary>
    private object? Scalar(string sql, params (string, object?)[] args) { using var c = Command(sql, args); var value = c.ExecuteScalar(); return value is DBNull ? null : value; }
    /// <summary>
    /// The command must outlive the returned reader, so it is tracked and disposed by
    /// ReleaseQueries.
    /// </summary>
    private SqliteDataReader Query(string sql, params (string, object?)[] args)
    {
        var command = Command(sql, args);
        _queries.Add(command);
        return command.ExecuteReader(CommandBehavior.Default);
    }
    /// <summary>
    /// Runs at the end of each locked call, of BackupAsync's locked part, and in Open.
    /// </summary>
    private void ReleaseQueries()
    {
        foreach (var c in _queries) c.Dispose();
        _queries.Clear();
    }
    /// <summary>
    /// null values are bound as SQL NULL.
    /// </summary>
    private SqliteCommand Command(string sql, (string, object?)[] args)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Waits on the gate, refuses a disposed store, and runs the synchronous work. Code 19 errors,
    /// from the triggers or unique indexes, become ClinicException with kind Closed. Commands from
    /// Query are freed and the gate released in every case.
    /// </summary>
    private async Task<T> Locked<T>(Func<T> work)
    {
        await _gate.WaitAsync();
        try
        {
            ThrowIfDisposed();
            return work();
        }
        catch (SqliteException e) when (e.SqliteErrorCode is 19)
        {
            // When the message has an apostrophe, the text after the first one, minus trailing
            // periods and apostrophes, becomes the message, as with 'Una adenda no se puede
            // borrar'; otherwise a generic text is used.
            throw new ClinicException(e.Message.Contains('\'') ? e.Message[(e.Message.IndexOf('\'') + 1)..].TrimEnd('.', '\'') : "No se pudo guardar.", ClinicError.Closed);
        }
        finally { ReleaseQueries(); _gate.Release(); }
    }

    /// <summary>
    /// Throws ObjectDisposedException once DisposeAsync has run.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Waits for any running call, then closes once; a second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_disposed) return;
            _disposed = true;
            ReleaseQueries();
            // Al cerrar no se deja un -wal pendiente.
            try { Exec("PRAGMA wal_checkpoint(TRUNCATE)"); }
            // Otro proceso aún abierto impide truncar el -wal: se integra al reabrir.
            catch (SqliteException) { }
            // No call can use the connection after this, as _disposed is already set.
            _db.Dispose();
            // Drops any cached handles on the database file.
            SqliteConnection.ClearAllPools();
        }
        finally { _gate.Release(); }
    }
}
