using System.Globalization;
using System.Text.Json;
using RaldaRix.Core.Professions;

namespace RaldaRix.Core.PublicDirectory;

public sealed class DirectoryBook
{
    public const int MaxProfiles = 2_000;
    public const int MaxRequestChars = 4_096;
    public const int MaxFileChars = 8_388_608;
    public const int MaxReviewChars = 256;

    private readonly List<DirectoryEntry> _entries = [];
    private readonly ProfessionCatalog _professions;

    public DirectoryBook(IEnumerable<DirectoryEntry>? entries = null, ProfessionCatalog? professions = null)
    {
        _professions = professions ?? ProfessionCatalog.Embedded;
        foreach (var entry in entries ?? [])
        {
            // Null entries, invalid slugs, removed entries and repeated slugs are dropped; the
            // first entry with a given slug wins. Every loaded or rebuilt book passes through
            // here.
            if (entry is null || entry.Profile is null) continue;
            if (!DirectorySlug.IsValid(entry.Slug) || entry.State == ProfileState.Removed) continue;
            if (Find(entry.Slug) is not null) continue;
            _entries.Add(entry);
        }
    }

    public IReadOnlyList<DirectoryEntry> Entries => _entries;
    public int Count => _entries.Count;

    public DirectoryEntry? Find(string slug) =>
        slug is null ? null : _entries.FirstOrDefault(e => e.Slug == slug);

    public DirectoryEntry? FindPublic(string slug)
    {
        var entry = Find(slug);
        return entry is not null && entry.IsPublic ? entry : null;
    }

    public IReadOnlyList<DirectoryListing> Public() =>
        _entries.Where(e => e.IsPublic)
            .OrderBy(e => e.Profile.City, ByText).ThenBy(e => e.Profile.Name, ByText).ThenBy(e => e.Slug, StringComparer.Ordinal)
            .Select(e => e.ToListing()).ToList();

    public IReadOnlyList<DirectoryListing> ForAdmin() =>
        _entries.OrderBy(e => e.State switch { ProfileState.Pending => 0, ProfileState.Published => 1, _ => 2 })
            .ThenBy(e => e.State == ProfileState.Pending ? e.UpdatedAt : DateTimeOffset.MinValue)
            .ThenBy(e => e.Profile.Name, ByText)
            .Select(e => e.ToListing()).ToList();

    /// Publish creates a new profile or updates the same user's profile. Ownership,
    /// not a guessed name, decides which one (two real people can share one).
    public DirectoryResult Publish(DirectoryRequest request, string ownerKey, DateTimeOffset now)
    {
        if (!OwnerKey.IsWellFormed(ownerKey))
            return DirectoryResult.Bad(DirectoryProblem.NotOwner, []);
        var hash = OwnerKey.Hash(ownerKey);
        // One profile per owner: a second publish with the same key becomes an update of the
        // existing slug, whatever name it carries.
        var existing = _entries.FirstOrDefault(e => e.OwnerHash == hash);
        if (existing is not null) return Update(existing.Slug, request, ownerKey, now);

        // Validation comes before the capacity check, so an invalid request gets its errors even
        // when the directory is full.
        var checkedRequest = Checked(request, out var profile);
        if (checkedRequest is not null) return checkedRequest;
        // The limit applies only to new entries; updates never count against it.
        if (_entries.Count >= MaxProfiles)
            return DirectoryResult.Bad(DirectoryProblem.Full, []);

        var entry = new DirectoryEntry
        {
            Slug = DirectorySlug.Unique(DirectorySlug.From(profile.Name), s => Find(s) is not null),
            Profile = profile, State = ProfileState.Pending, OwnerHash = hash,
            CreatedAt = now, UpdatedAt = now,
            ConsentAt = now, ConsentVersion = DirectoryTexts.ConsentVersion,
        };
        _entries.Add(entry);
        return DirectoryResult.Good(entry);
    }

    /// Changing the fields that identify a registration drops the verification and
    /// sends a published profile back to review.
    public DirectoryResult Update(string slug, DirectoryRequest request, string ownerKey, DateTimeOffset now)
    {
        var current = Owned(slug, ownerKey);
        if (current is null)
            return DirectoryResult.Bad(DirectoryProblem.NotFound, []);

        var checkedRequest = Checked(request, out var profile);
        if (checkedRequest is not null) return checkedRequest;

        var changedIdentity = !current.Profile.SameIdentityAs(profile);
        var updated = current with
        {
            Profile = profile, UpdatedAt = now,
            ConsentAt = now, ConsentVersion = DirectoryTexts.ConsentVersion,
            VerifiedAt = changedIdentity ? null : current.VerifiedAt,
            State = changedIdentity && current.State == ProfileState.Published
                ? ProfileState.Pending : current.State,
        };
        _entries[_entries.IndexOf(current)] = updated;
        return DirectoryResult.Good(updated);
    }

    /// What the person behind a link filled in.
    /// Available so they can update, not only withdraw, without reconstructing
    /// everything from what is shown beside their own name.
    public DirectoryResult Mine(string slug, string ownerKey)
    {
        var entry = Owned(slug, ownerKey);
        return entry is null ? DirectoryResult.Bad(DirectoryProblem.NotFound, []) : DirectoryResult.Good(entry);
    }

    /// What the profile on file is, without needing the link anymore. A link can
    /// be lost; the account it was issued to is what ties the profile to a person.
    public DirectoryResult MineByKey(string ownerKey)
    {
        if (!OwnerKey.IsWellFormed(ownerKey))
            return DirectoryResult.Bad(DirectoryProblem.NotFound, []);
        var hash = OwnerKey.Hash(ownerKey);
        var entry = _entries.FirstOrDefault(e => e.OwnerHash == hash);
        return entry is null ? DirectoryResult.Bad(DirectoryProblem.NotFound, []) : DirectoryResult.Good(entry);
    }

    public DirectoryResult Remove(string slug, string ownerKey)
    {
        var entry = Owned(slug, ownerKey);
        if (entry is null)
            return DirectoryResult.Bad(DirectoryProblem.NotFound, []);
        // The entry leaves the list. The Removed copy exists only for the reply, and the
        // constructor would drop it anyway.
        _entries.Remove(entry);
        return DirectoryResult.Good(entry with { State = ProfileState.Removed });
    }

    public DirectoryResult Moderate(string slug, DirectoryAction action, DateTimeOffset now,
        DateTimeOffset? seenUpdatedAt = null)
    {
        var current = Find(slug);
        if (current is null)
            return DirectoryResult.Bad(DirectoryProblem.NotFound, []);

        // Any action other than Hide or Remove publishes.
        switch (action)
        {
            case DirectoryAction.Hide:
                return Replace(current, current with { State = ProfileState.Hidden });
            case DirectoryAction.Remove:
                _entries.Remove(current);
                return DirectoryResult.Good(current with { State = ProfileState.Removed });
            default:
                // The professional may have edited the file while the reviewer was
                // comparing it with the SEP. Then the verification reached them could
                // already be out of date; from that point on, it verifies nothing.
                if (seenUpdatedAt != current.UpdatedAt)
                    return DirectoryResult.Bad(DirectoryProblem.Changed, []);
                // Two different slugs should not end up openly offering the same
                // registration: a one-profile block in a group could then be worked
                // around by publishing it under a second name.
                var twin = _entries.FirstOrDefault(e =>
                    e != current && e.IsPublic && SameRegistration(e.Profile, current.Profile));
                if (twin is not null)
                    return DirectoryResult.Bad(DirectoryProblem.Duplicate,
                        [$"Ya hay un perfil publicado con esa colegiatura ({twin.Slug}). Oculte o quite el otro primero."]);
                return Replace(current, current with { State = ProfileState.Published, VerifiedAt = now });
        }
    }

    /// Other profiles carrying the same registration as this one. Empty when the
    /// registration was not recognized, which is treated as no evidence of a twin.
    public IReadOnlyList<string> TwinsOf(string slug)
    {
        var entry = Find(slug);
        return entry is null ? [] : _entries
            .Where(o => o != entry && SameRegistration(o.Profile, entry.Profile))
            .Select(o => o.Slug).ToList();
    }

    private bool SameRegistration(PublicProfile a, PublicProfile b) =>
        DirectoryRules.SameRegistration(a, b, _professions);

    private DirectoryEntry? Owned(string slug, string ownerKey)
    {
        var entry = Find(slug);
        return entry is not null && OwnerKey.Matches(ownerKey, entry.OwnerHash) ? entry : null;
    }

    private DirectoryResult Replace(DirectoryEntry old, DirectoryEntry updated)
    {
        _entries[_entries.IndexOf(old)] = updated;
        return DirectoryResult.Good(updated);
    }

    private DirectoryResult? Checked(DirectoryRequest request, out PublicProfile profile)
    {
        profile = new PublicProfile();
        if (request is null || !request.Consent)
            return DirectoryResult.Bad(DirectoryProblem.NoConsent, []);
        var check = DirectoryRules.Check(request.Profile, _professions);
        if (!check.Ok)
            return new DirectoryResult(null, DirectoryProblem.Invalid, check.Errors);
        profile = check.Profile!;
        return null;
    }

    /// <summary>
    /// The version is written as 1; Parse does not read it.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new FileShape(1, _entries), Json);

    public static DirectoryBook? Parse(string json, ProfessionCatalog? professions = null)
    {
        // The size limits are checked before deserializing, so oversized input is never parsed.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxFileChars) return null;
        try
        {
            var shape = JsonSerializer.Deserialize<FileShape>(json);
            return shape is null ? null : new DirectoryBook(shape.Entries, professions);
        }
        catch (JsonException) { return null; }
    }

    /// The optional note refusing a submitted name says, without which a persisted
    /// rejection leaves the professional only the generic reasons. Null when the
    /// note is neither an object nor readable: it shortens that reply, nothing else.
    public static DirectoryReview? ParseReview(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxReviewChars) return null;
        try { return JsonSerializer.Deserialize<DirectoryReview>(json); }
        catch (JsonException) { return null; }
    }

    public static DirectoryRequest? ParseRequest(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxRequestChars) return null;
        try { return JsonSerializer.Deserialize<DirectoryRequest>(json); }
        catch (JsonException) { return null; }
    }

    private sealed record FileShape(
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("entries")] List<DirectoryEntry> Entries);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly StringComparer ByText =
        StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
}

public sealed class DirectoryFile
{
    /// How soon to try again after the file could not be read. Without it, reading
    /// is only decided by completing a write, so a file that becomes readable once
    /// more would stay unavailable until something else wrote.
    public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(10);
    private readonly string _path;
    private readonly TimeProvider _clock;
    private readonly Action<string> _report;
    private readonly ProfessionCatalog? _professions;
    private readonly object _gate = new();

    private DirectoryBook _book;
    private bool _unreadable;
    private DateTimeOffset _triedAt;

    public DirectoryFile(string path, TimeProvider? clock = null, Action<string>? report = null,
        ProfessionCatalog? professions = null)
    {
        _path = path;
        _clock = clock ?? TimeProvider.System;
        _report = report ?? (_ => { });
        _professions = professions;
        _book = Empty();
        Load();
    }

    public bool Available { get { lock (_gate) return Ready(); } }

    public IReadOnlyList<DirectoryListing> Public()
    {
        lock (_gate) return Ready() ? _book.Public() : [];
    }

    public DirectoryListing? FindPublic(string slug)
    {
        lock (_gate) return Ready() ? _book.FindPublic(slug)?.ToListing() : null;
    }

    public IReadOnlyList<DirectoryListing>? ForAdmin()
    {
        lock (_gate) return Ready() ? _book.ForAdmin() : null;
    }

    public DirectoryResult Mine(string slug, string ownerKey)
    {
        lock (_gate) return Ready() ? _book.Mine(slug, ownerKey) : Unavailable;
    }

    public DirectoryResult MineByKey(string ownerKey)
    {
        lock (_gate) return Ready() ? _book.MineByKey(ownerKey) : Unavailable;
    }

    public DirectoryResult Publish(DirectoryRequest request, string ownerKey) =>
        Change(b => b.Publish(request, ownerKey, _clock.GetUtcNow()));

    public DirectoryResult Update(string slug, DirectoryRequest request, string ownerKey) =>
        Change(b => b.Update(slug, request, ownerKey, _clock.GetUtcNow()));

    public DirectoryResult Remove(string slug, string ownerKey) =>
        Change(b => b.Remove(slug, ownerKey));

    public DirectoryResult Moderate(string slug, DirectoryAction action, DateTimeOffset? seenUpdatedAt) =>
        Change(b => b.Moderate(slug, action, _clock.GetUtcNow(), seenUpdatedAt));

    /// Nothing is shown while the file cannot be read: serving an empty directory as if
    /// it were known would hide real profiles, and guessing by name would mix people up.
    private static DirectoryResult Unavailable =>
        DirectoryResult.Bad(DirectoryProblem.Unavailable, []);

    /// No DI here on purpose. DirectoryBook validates state in its own constructor,
    /// so a recovered entry set does not need a second pass to be normalized.
    private DirectoryBook Empty() => new(professions: _professions);

    /// Changes are persisted before they are shown anywhere; on the rare chance the file
    /// cannot be written, the in-memory state is rolled back and nothing is reported as done.
    private DirectoryResult Change(Func<DirectoryBook, DirectoryResult> change)
    {
        lock (_gate)
        {
            if (!Ready()) return Unavailable;
            // The snapshot is taken before the change runs because the book is changed in place; a
            // failed write rolls back by parsing this text again.
            var before = _book.ToJson();
            var result = change(_book);
            // A refused change is returned without writing. Every refusal in the book happens
            // before it touches the entries, so there is nothing to persist or roll back.
            if (!result.Ok) return result;
            try
            {
                var folder = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                var tmp = _path + ".tmp";
                // Writing to a side file and then moving it over the real one means a failed or
                // interrupted write leaves the previous file whole, not half written.
                File.WriteAllText(tmp, _book.ToJson());
                File.Move(tmp, _path, overwrite: true);
                return result;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Falls back to an empty book only if the snapshot cannot be parsed back.
                _book = DirectoryBook.Parse(before, _professions) ?? Empty();
                _report($"Directorio: no se pudo guardar {Path.GetFileName(_path)} ({e.GetType().Name}); el cambio no se aplicó.");
                return DirectoryResult.Bad(DirectoryProblem.Invalid,
                    ["El servidor no pudo guardar el cambio. Inténtelo de nuevo en unos minutos."]);
            }
        }
    }

    /// Retries the load when the last attempt failed and the pause is over. This makes
    /// the fault self-healing without writing on every read.
    private bool Ready()
    {
        // The disk is not touched again within the pause. For example, after a failure at t, a
        // read at t+5s reports unavailable and a read at t+10s tries to load.
        if (_unreadable && _clock.GetUtcNow() - _triedAt >= RetryEvery) Load();
        return !_unreadable;
    }

    private void Load()
    {
        var name = Path.GetFileName(_path);
        // Captured before the attempt so that recovery and failure are each reported only on the
        // transition, not on every retry.
        var wasUnreadable = _unreadable;
        // Set before the attempt so that a failed load also starts the pause.
        _triedAt = _clock.GetUtcNow();
        try
        {
            // A missing file is a normal empty directory, not a fault.
            if (!File.Exists(_path))
            {
                _book = Empty();
            }
            else if (DirectoryBook.Parse(File.ReadAllText(_path), _professions) is { } book)
            {
                _book = book;
            }
            else
            {
                // The unparsable file is kept under a time-stamped name so the next write cannot
                // overwrite it, and the directory becomes available again, empty. If that name
                // already exists within the same second, the move throws and the file is treated
                // as unreadable instead.
                var kept = $"{_path}.ilegible-{_triedAt:yyyyMMddHHmmss}";
                File.Move(_path, kept);
                _book = Empty();
                _report($"Directorio: {name} no se pudo leer; quedó apartado como {Path.GetFileName(kept)} y el directorio empieza vacío.");
            }
            _unreadable = false;
            if (wasUnreadable)
                _report($"Directorio: {name} ya se pudo leer; el directorio vuelve a estar disponible.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed read says nothing about the file's content, so unlike an
            // unparsable file it is left where it is for the operator to repair.
            _unreadable = true;
            // Cleared while unreadable, though Ready keeps every caller away from it until a load
            // succeeds.
            _book = Empty();
            if (!wasUnreadable)
                _report($"Directorio: no se pudo abrir {name} ({e.GetType().Name}). El directorio queda no disponible y no acepta cambios hasta poder leerlo; el archivo no se toca.");
        }
    }
}
