// Stand-in for the product's own server (not in the first commit), hosting Core's logic: the public
// verification register that VerificationRegistry calls, in the few Supabase addresses it uses
// (auth/v1/signup, auth/v1/token, rest/v1/documentos), kept in one file of the data folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaldaRix.Server;

/// <summary>
/// The register: the doctors' free accounts (e-mail and a PBKDF2 hash of the password), the
/// sessions they opened (kept as hashes of the token) and the signed documents, each with its
/// owner. Anyone holding the publishable key may look a code up; publishing and annulling need
/// the owner's session. No patient data is kept.
/// </summary>
public sealed class Register(string path)
{
    public const string Table = "documentos";
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();
    private RegisterFile? _file;

    /// <summary>A document as the register shows it (its owner is kept beside it, never sent).</summary>
    public sealed record Document
    {
        public string Id { get; init; } = "";
        public string Kind { get; init; } = "";
        public string SignerName { get; init; } = "";
        public string? SignerCmp { get; init; }
        public string? Establishment { get; init; }
        public DateTimeOffset IssuedAt { get; init; }
        public string Sha256 { get; init; } = "";
        public string? CertificateSerial { get; init; }
        public string Status { get; init; } = "vigente";
        public DateTimeOffset? StatusAt { get; init; }
    }

    sealed record StoredDocument(Document Row, string Owner);
    sealed record Account(string Email, string Salt, string Hash);
    sealed record RegisterFile(List<Account> Accounts, Dictionary<string, string> Sessions, List<StoredDocument> Documents);
    sealed record StatusChange(string? Status, DateTimeOffset? StatusAt);
    sealed record Credentials(string? Email, string? Password);

    /// <summary>The code in its form <c>XXXXX-XXXXX</c> (Crockford base 32), or null.</summary>
    public static string? NormalizeId(string? id)
    {
        var s = (id ?? "").Trim().ToUpperInvariant();
        return s.Length == 11 && s[5] == '-' && s.Remove(5, 1).All(Alphabet.Contains) ? s : null;
    }

    /// <summary>A new account and its session token; null when the e-mail already has one.</summary>
    public string? SignUp(string email, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        lock (_gate)
        {
            var file = Load();
            if (file.Accounts.Any(a => a.Email == email)) return null;
            file.Accounts.Add(new Account(email, Convert.ToBase64String(salt), Convert.ToBase64String(Derive(password, salt))));
            return OpenSession(file, email);
        }
    }

    /// <summary>A session token for the account, or null when the e-mail or password does not match.</summary>
    public string? SignIn(string email, string password)
    {
        lock (_gate)
        {
            var file = Load();
            var account = file.Accounts.FirstOrDefault(a => a.Email == email);
            var given = Derive(password, account is null ? new byte[16] : Convert.FromBase64String(account.Salt));
            var kept = account is null ? new byte[32] : Convert.FromBase64String(account.Hash);
            return CryptographicOperations.FixedTimeEquals(given, kept) && account is not null
                ? OpenSession(file, email) : null;
        }
    }

    /// <summary>The e-mail behind a session token, or null.</summary>
    public string? Owner(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (_gate) return Load().Sessions.GetValueOrDefault(HashOf(token));
    }

    /// <summary>The document with that code, or null.</summary>
    public Document? Find(string id)
    {
        lock (_gate) return Load().Documents.FirstOrDefault(d => d.Row.Id == id)?.Row;
    }

    /// <summary>Adds a document in force; false when the code is already taken.</summary>
    public bool Publish(Document row, string owner)
    {
        lock (_gate)
        {
            var file = Load();
            if (file.Documents.Any(d => d.Row.Id == row.Id)) return false;
            file.Documents.Add(new StoredDocument(row with { Status = "vigente", StatusAt = null }, owner));
            Save(file);
            return true;
        }
    }

    /// <summary>Changes the status of one of the owner's documents; false when it has none with that code.</summary>
    public bool SetStatus(string id, string status, DateTimeOffset at, string owner)
    {
        lock (_gate)
        {
            var file = Load();
            var index = file.Documents.FindIndex(d => d.Row.Id == id && d.Owner == owner);
            if (index < 0) return false;
            file.Documents[index] = file.Documents[index] with { Row = file.Documents[index].Row with { Status = status, StatusAt = at } };
            Save(file);
            return true;
        }
    }

    private string OpenSession(RegisterFile file, string email)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        file.Sessions[HashOf(token)] = email;
        Save(file);
        return token;
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string HashOf(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private RegisterFile Load()
    {
        if (_file is not null) return _file;
        _file = File.Exists(path) ? JsonSerializer.Deserialize<RegisterFile>(File.ReadAllText(path), Json) : null;
        return _file ??= new RegisterFile([], [], []);
    }

    private void Save(RegisterFile file) => ServerData.Write(path, JsonSerializer.Serialize(file, Json));

    // ─── Las direcciones de Supabase que usa VerificationRegistry ───────

    /// <summary>
    /// Maps the register. Every call carries the publishable key (<c>Registry:PublishableKey</c>) in
    /// <c>apikey</c>; without that setting the register answers 401 to everything.
    /// </summary>
    public static void Map(WebApplication app, Register register)
    {
        var key = app.Configuration["Registry:PublishableKey"];
        if (string.IsNullOrWhiteSpace(key))
            app.Logger.LogWarning("Sin Registry:PublishableKey el registro de verificación no atiende.");
        bool KeyOk(HttpRequest r) => !string.IsNullOrWhiteSpace(key)
            && CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(r.Headers["apikey"].ToString())),
                SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        static string? Bearer(HttpRequest r) =>
            r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? h["Bearer ".Length..].Trim() : null;
        static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
        static async Task<T?> Body<T>(HttpRequest r) where T : class
        {
            try { return await JsonSerializer.DeserializeAsync<T>(r.Body, Json); }
            catch (JsonException) { return null; }
        }
        static IResult Session(string? token, string email) => token is null
            ? Error(400, "Invalid login credentials")
            : Results.Json(new { access_token = token, token_type = "bearer", user = new { email } });

        app.MapPost("/auth/v1/signup", async (HttpRequest request) =>
        {
            if (!KeyOk(request)) return Error(401, "Invalid API key");
            if (await Body<Credentials>(request) is not { Email.Length: > 3 and <= 200, Password.Length: >= 6 } sent || !sent.Email.Contains('@'))
                return Error(400, "Email and a password of 6 characters or more are required");
            var email = sent.Email.Trim().ToLowerInvariant();
            return Session(register.SignUp(email, sent.Password), email);
        });

        app.MapPost("/auth/v1/token", async (HttpRequest request, string? grant_type) =>
        {
            if (!KeyOk(request)) return Error(401, "Invalid API key");
            if (grant_type != "password" || await Body<Credentials>(request) is not { Email: not null, Password: not null } sent)
                return Error(400, "Unsupported grant type");
            var email = sent.Email.Trim().ToLowerInvariant();
            return Session(register.SignIn(email, sent.Password), email);
        });

        // Solo «id=eq.{código}»: lo único que pide la verificación.
        app.MapGet("/rest/v1/" + Table, (HttpRequest request, string? id) =>
        {
            if (!KeyOk(request)) return Error(401, "Invalid API key");
            if (id is null || !id.StartsWith("eq.")) return Error(400, "Filter by id=eq.{code}");
            return Results.Json(register.Find(id[3..]) is { } row ? new[] { row } : [], Json);
        });

        app.MapPost("/rest/v1/" + Table, async (HttpRequest request) =>
        {
            if (!KeyOk(request)) return Error(401, "Invalid API key");
            if (register.Owner(Bearer(request)) is not { } owner) return Error(401, "JWT expired or invalid");
            if (await Body<Document>(request) is not { } row || NormalizeId(row.Id) != row.Id
                || row.Kind.Length is 0 or > 20 || row.Sha256.Length != 64 || !row.Sha256.All(char.IsAsciiHexDigit))
                return Error(400, "Invalid document");
            return register.Publish(row, owner) ? Results.StatusCode(201) : Error(409, "duplicate key value");
        });

        app.MapMethods("/rest/v1/" + Table, ["PATCH"], async (HttpRequest request, string? id) =>
        {
            if (!KeyOk(request)) return Error(401, "Invalid API key");
            if (register.Owner(Bearer(request)) is not { } owner) return Error(401, "JWT expired or invalid");
            if (id is null || !id.StartsWith("eq.") || await Body<StatusChange>(request) is not { Status: "vigente" or "anulado" } change)
                return Error(400, "Invalid status");
            return register.SetStatus(id[3..], change.Status, change.StatusAt ?? DateTimeOffset.UtcNow, owner)
                ? Results.NoContent() : Error(404, "Not found");
        });
    }
}
