/*
 * Keeps knowledge sources, their documents and their text passages in one SQLite file with an FTS5
 * index, and finds passages that fit a question. Open makes the directory, the connection and the
 * schema. Replace rewrites one source's rows in a single transaction, cutting each document into
 * chunks and indexing each chunk with its title, other names and stems. Search first takes the
 * opening passages of documents whose names cover the question, then fills up with full-text
 * ranked passages within count, per-document and character limits. Public instance members do
 * their database work under one lock around the single shared connection.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace RaldaRix.Core.Knowledge;

public sealed class KnowledgeLibrary : IDisposable
{
    public const string FileName = "biblioteca-doki.db";
    /// <summary>
    /// Written with INSERT OR IGNORE, so a file that already exists keeps the value it has stored.
    /// </summary>
    public const int SchemaVersion = 1;

    // Oddziela tytuł pozycji od jej innych nazw w kolumnie `title` indeksu; tokenizer traktuje
    // go jak odstęp.
    private const string NamesMark = " ‖ ";

    private readonly SqliteConnection _db;
    /// <summary>
    /// Every database access takes this lock, and Dispose takes it too, so disposal waits for a
    /// running query to finish.
    /// </summary>
    private readonly object _gate = new();

    private KnowledgeLibrary(SqliteConnection db) => _db = db;

    /// <summary>
    /// With Pooling off, disposing the connection closes the file instead of returning the
    /// connection to a pool.
    /// </summary>
    public static KnowledgeLibrary Open(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name gives an empty directory, so the file is created in the current
        // directory and no folder is made.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var db = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }
                .ToString());
        db.Open();
        var library = new KnowledgeLibrary(db);
        // Every statement uses IF NOT EXISTS, so reopening an existing file changes nothing.
        // Replace keeps passage_fts rowid equal to passage.id, and Search and DeleteSource join on
        // that. The unicode61 tokenizer with remove_diacritics 2 matches accented and plain
        // letters alike.
        library.Run(
            """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS source(id TEXT PRIMARY KEY, name TEXT NOT NULL, credit TEXT NOT NULL,
                license TEXT NOT NULL, url TEXT, own INTEGER NOT NULL, updated_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS doc(id INTEGER PRIMARY KEY, source_id TEXT NOT NULL, title TEXT NOT NULL, url TEXT);
            CREATE INDEX IF NOT EXISTS doc_source ON doc(source_id);
            CREATE TABLE IF NOT EXISTS passage(id INTEGER PRIMARY KEY, doc_id INTEGER NOT NULL, page INTEGER, text TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS passage_doc ON passage(doc_id);
            CREATE VIRTUAL TABLE IF NOT EXISTS passage_fts USING fts5(title, text, stems, tokenize = 'unicode61 remove_diacritics 2');
            """);
        library.Run("INSERT OR IGNORE INTO meta(key, value) VALUES ('schema', $v)", ("$v", SchemaVersion.ToString()));
        return library;
    }

    public IReadOnlyList<KnowledgeSource> Sources()
    {
        lock (_gate)
        {
            // Sources with own = 0 sort before own ones. The correlated counts give 0 for a source
            // with no documents.
            using var cmd = Command(
                """
                SELECT s.id, s.name, s.credit, s.license, s.url, s.own, s.updated_at,
                       (SELECT COUNT(*) FROM doc d WHERE d.source_id = s.id),
                       (SELECT COUNT(*) FROM passage p JOIN doc d ON d.id = p.doc_id WHERE d.source_id = s.id)
                FROM source s ORDER BY s.own, s.name
                """);
            using var read = cmd.ExecuteReader();
            var list = new List<KnowledgeSource>();
            while (read.Read())
                list.Add(new KnowledgeSource(read.GetString(0), read.GetString(1), read.GetString(2), read.GetString(3),
                    read.IsDBNull(4) ? null : read.GetString(4), read.GetInt32(5) != 0)
                {
                    UpdatedAt = DateTime.Parse(read.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Documents = read.GetInt32(7),
                    Passages = read.GetInt32(8),
                });
            return list;
        }
    }

    public bool IsEmpty
    {
        get
        {
            lock (_gate)
            {
                using var cmd = Command("SELECT NOT EXISTS(SELECT 1 FROM passage)");
                // NOT EXISTS yields 1 when the passage table has no rows; SQLite returns an
                // integer as long, hence the conversion.
                return Convert.ToInt64(cmd.ExecuteScalar()) != 0;
            }
        }
    }

    /// <summary>
    /// Deletes everything stored under source.Id and then inserts the new rows, all in one
    /// transaction, so cancellation or an exception before Commit leaves the old rows in place.
    /// Returns the number of passages stored, not documents.
    /// </summary>
    public int Replace(KnowledgeSource source, IEnumerable<KnowledgeDocument> documents, DateTime now, CancellationToken ct = default)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            DeleteSource(source.Id, tx);
            Run(tx, "INSERT INTO source(id, name, credit, license, url, own, updated_at) VALUES ($id, $n, $c, $l, $u, $o, $t)",
                ("$id", source.Id), ("$n", source.Name), ("$c", source.Credit), ("$l", source.License),
                ("$u", source.Url ?? (object)DBNull.Value), ("$o", source.Own ? 1 : 0), ("$t", now.ToString("O", CultureInfo.InvariantCulture)));

            var stored = 0;

            foreach (var doc in documents)
            {
                ct.ThrowIfCancellationRequested();
                // When Sections is set it takes the place of Text, and each chunk keeps its own
                // section's page. Otherwise every chunk gets doc.Page.
                var chunks = doc.Sections is { } sections
                    ? sections.SelectMany(s => KnowledgeText.Chunk(s.Text).Select(c => (Page: (int?)s.Page, Text: c))).ToList()
                    : KnowledgeText.Chunk(doc.Text).Select(c => (doc.Page, Text: c)).ToList();
                // A document with no chunks or a blank title is skipped whole, and no doc row is
                // written for it.
                if (chunks.Count == 0 || string.IsNullOrWhiteSpace(doc.Title)) continue;

                var docId = Insert(tx, "INSERT INTO doc(source_id, title, url) VALUES ($s, $t, $u)",
                    ("$s", source.Id), ("$t", doc.Title.Trim()), ("$u", doc.Url ?? (object)DBNull.Value));
                // For example Title "Ax" with AlsoCalled "Bx, Cx" gives "Ax ‖ Bx, Cx". Search
                // later splits the part after the mark on ", " to get the aliases.
                var names = string.IsNullOrWhiteSpace(doc.AlsoCalled)
                    ? doc.Title.Trim()
                    : doc.Title.Trim() + NamesMark + doc.AlsoCalled;
                foreach (var (page, text) in chunks)
                {
                    ct.ThrowIfCancellationRequested();
                    var passageId = Insert(tx, "INSERT INTO passage(doc_id, page, text) VALUES ($d, $p, $x)",
                        ("$d", docId), ("$p", page ?? (object)DBNull.Value), ("$x", text));
                    // The stems column indexes the stems of the names and the text together. The
                    // rowid is set to the passage id so both rows share a key.
                    Run(tx, "INSERT INTO passage_fts(rowid, title, text, stems) VALUES ($id, $t, $x, $s)",
                        ("$id", passageId), ("$t", names), ("$x", text), ("$s", KnowledgeText.Stems(names + " " + text)));
                    stored++;
                }
            }

            tx.Commit();
            return stored;
        }
    }

    public void Remove(string sourceId)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            DeleteSource(sourceId, tx);
            tx.Commit();
        }
    }

    public IReadOnlyList<Passage> Search(string question, int max = 4, int perDocument = 2, int maxChars = 6000)
    {
        var match = KnowledgeText.FtsQuery(question, maxTerms: 14);
        // Returns empty without touching the database when no query can be built or max is not
        // positive.
        if (match is null || max <= 0) return [];

        lock (_gate)
        {
            var list = new List<Passage>();
            var taken = new HashSet<long>();
            var perDoc = new Dictionary<long, int>();
            var chars = 0;

            if (KnowledgeText.TitleQuery(question, maxTerms: 14) is { } subjects)
            {
                var defs = new List<(long Id, double Coverage, int Token, bool Senior, int Length)>();
                // Only the first passage (lowest id) of each document from non-own sources is
                // taken. It is ranked by bm25 on the title column alone, since text and stems get
                // weight 0, and at most 80 rows are returned.
                using (var cmd = Command(
                    """
                    SELECT p.id, d.title, f.title FROM passage_fts f
                    JOIN passage p ON p.id = f.rowid
                    JOIN doc d ON d.id = p.doc_id
                    JOIN source s ON s.id = d.source_id
                    WHERE passage_fts MATCH $q AND s.own = 0
                      AND p.id = (SELECT MIN(p2.id) FROM passage p2 WHERE p2.doc_id = p.doc_id)
                    ORDER BY bm25(passage_fts, 10.0, 0.0, 0.0) LIMIT 80
                    """, ("$q", subjects)))
                {
                    using var read = cmd.ExecuteReader();
                    while (read.Read())
                    {
                        var heading = read.GetString(1);
                        var pool = read.GetString(2);
                        var mark = pool.IndexOf(NamesMark, StringComparison.Ordinal);
                        var aliases = mark < 0
                            ? []
                            : pool[(mark + NamesMark.Length)..].Split(", ", StringSplitOptions.RemoveEmptyEntries);

                        // Coverage by the heading alone. Senior below is true when the aliases add
                        // nothing beyond the heading.
                        var residual = KnowledgeText.NameCoverage(question, [heading]);

                        var coverage = KnowledgeText.NameCoverage(question, [heading, .. aliases], out var tokenHits);
                        if (coverage >= 0.5)
                            defs.Add((read.GetInt64(0), coverage, tokenHits, residual >= coverage, heading.Length));
                    }
                }

                // Half of max, at least 1: max 4 gives 2, max 1 gives 1.
                var tieCut = Math.Max(1, max / 2);
                var senior = defs
                    .OrderByDescending(c => c.Coverage)
                    .ThenByDescending(c => c.Token)
                    .ThenByDescending(c => c.Senior)
                    .ThenBy(c => c.Length)
                    .Take(tieCut)
                    .ToList();

                foreach (var candidate in senior)
                {
                    // Only the top-ranked candidate with near-full coverage counts as exact. It
                    // may give up to perDocument opening passages of its document, while each
                    // other candidate gives one.
                    var exact = candidate.Coverage >= 0.99 && candidate.Id == senior[0].Id;
                    using var cmd = Command(
                        """
                        SELECT p.id, s.id, s.name, s.credit, d.title, d.url, p.page, p.text, s.own, d.id FROM passage p
                        JOIN doc d ON d.id = p.doc_id
                        JOIN source s ON s.id = d.source_id
                        WHERE p.doc_id = (SELECT doc_id FROM passage WHERE id = $id)
                        ORDER BY p.id LIMIT $n
                        """, ("$id", candidate.Id), ("$n", exact ? perDocument : 1));
                    // Exact: e.g. max 4, empty list, perDocument 2 gives upTo 2. Other candidates
                    // add a passage only while the list holds fewer than tieCut entries.
                    AddPassagesFromReader(cmd, exact ? Math.Min(max, list.Count + perDocument) : tieCut + (list.Count > tieCut ? 1 : 0), onePerDocument: false);
                }
            }

            // The second pass ranks across all sources, weighting title, text and stems 6:2:1. It
            // fetches max*8 rows because many are filtered out. taken, perDoc and chars carry over
            // from the first pass, so chosen passages are skipped and the limits keep counting.
            var rest = Command(
                """
                SELECT p.id, s.id, s.name, s.credit, d.title, d.url, p.page, p.text, s.own, d.id FROM passage_fts f
                JOIN passage p ON p.id = f.rowid
                JOIN doc d ON d.id = p.doc_id
                JOIN source s ON s.id = d.source_id
                WHERE passage_fts MATCH $q
                ORDER BY bm25(passage_fts, 6.0, 2.0, 1.0) LIMIT $n
                """,
                ("$q", match), ("$n", max * 8));
            using (rest) AddPassagesFromReader(rest, max, onePerDocument: false, byText: true);
            return list;

            // Appends rows in reader order until the list reaches upTo. It skips passage ids
            // already taken and documents already at their limit. With byText, it also needs
            // enough word overlap between the question and the title plus text.
            void AddPassagesFromReader(SqliteCommand cmd, int upTo, bool onePerDocument, bool byText = false)
            {
                using (var read = cmd.ExecuteReader())
                    while (read.Read() && list.Count < upTo)
                    {
                        var id = read.GetInt64(0);
                        var doc = read.GetInt64(9);
                        perDoc.TryGetValue(doc, out var alreadyInDocument);
                        if (taken.Contains(id) || alreadyInDocument >= (onePerDocument ? 1 : perDocument)) continue;
                        var text = read.GetString(7);

                        if (byText)
                        {
                            var (shared, asked) = KnowledgeText.Overlap(question, read.GetString(4) + " " + text);
                            if (!KnowledgeText.Enough(shared, asked)) continue;
                        }

                        // The first passage is always accepted even when longer than maxChars.
                        // Later ones that would overflow are skipped rather than ending the loop,
                        // so shorter rows can still fit: with chars 5000 and maxChars 6000, a
                        // 1500-char passage is skipped but a following 800-char one is added.
                        if (list.Count > 0 && chars + text.Length > maxChars) continue;
                        taken.Add(id);
                        perDoc[doc] = alreadyInDocument + 1;
                        chars += text.Length;
                        list.Add(new Passage(id, read.GetString(1), read.GetString(2), read.GetString(3), read.GetString(4),
                            read.IsDBNull(5) ? null : read.GetString(5), read.IsDBNull(6) ? null : read.GetInt32(6), text, read.GetInt32(8) != 0));
                    }
            }
        }
    }

    private void DeleteSource(string id, SqliteTransaction tx)
    {
        // FTS rows go first because they are found through the passage and doc join; deleting
        // passages first would leave them unreachable. An unknown id deletes nothing.
        Run(tx, "DELETE FROM passage_fts WHERE rowid IN (SELECT p.id FROM passage p JOIN doc d ON d.id = p.doc_id WHERE d.source_id = $s)", ("$s", id));
        Run(tx, "DELETE FROM passage WHERE doc_id IN (SELECT id FROM doc WHERE source_id = $s)", ("$s", id));
        Run(tx, "DELETE FROM doc WHERE source_id = $s", ("$s", id));
        Run(tx, "DELETE FROM source WHERE id = $s", ("$s", id));
    }

    /// <summary>
    /// The caller owns and must dispose the returned command; no transaction is attached here.
    /// </summary>
    private SqliteCommand Command(string sql, params (string Name, object Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <summary>
    /// Used by Open for the schema and meta rows, outside any transaction.
    /// </summary>
    private void Run(string sql, params (string Name, object Value)[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    private void Run(SqliteTransaction tx, string sql, params (string Name, object Value)[] args)
    {
        using var cmd = Command(sql, args);
        cmd.Transaction = tx;
        cmd.ExecuteNonQuery();
    }

    private long Insert(SqliteTransaction tx, string sql, params (string Name, object Value)[] args)
    {
        // The appended SELECT runs in the same command, so ExecuteScalar returns the row id of the
        // insert just made, used as the doc and passage keys.
        using var cmd = Command(sql + "; SELECT last_insert_rowid();", args);
        cmd.Transaction = tx;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void Dispose()
    {
        lock (_gate) _db.Dispose();
    }
}
