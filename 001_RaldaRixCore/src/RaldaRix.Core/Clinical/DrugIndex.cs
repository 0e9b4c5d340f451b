using System;
using System.Collections.Generic;
using System.Linq;

namespace RaldaRix.Core.Clinical;

/// <summary>
/// The compiled drug catalog. It lives entirely in memory — queries are answered
/// by walking integer arrays, without a database and without reallocating the
/// catalog between searches.
/// <para>
/// Tokenizing and normalizing the catalog is paid once, when the index is built:
/// each distinct word is interned into a dense id, each word keeps the ascending
/// list of products that contain it, and each word keeps the union of the roles
/// it plays (brand name, Dci, keyword) in one kind bitmask. A query becomes ids,
/// lookups and sums.
/// </para>
/// </summary>
public sealed class DrugIndex
{
    public int Count => _products.Length;
    public IReadOnlyList<DrugProduct> Products => _products;
    public int BrandCount => _brands.Length;
    public TimeSpan BuildTime { get; private set; }

    private readonly DrugProduct[] _products;
    private readonly int[] _brandOf;        // product → brand
    private int[] _brandRank = Array.Empty<int>(); // brand → position in key order
    private int[][] _brandWordIds;          // brand → its distinct word ids
    private int[][] _aliasWordIds;          // brand → ids of its attached aliases
    private readonly int[][] _dciWordIds;          // product → ids of its Dci's words
    private readonly string[][] _concNumbers;      // product → numbers in its concentration
    private readonly string[] _formKey;            // product → its form, normalized
    private readonly float[] _catPenalty;          // product → category penalty

    private BrandInfo[] _brands;
    private readonly Dictionary<string, int> _brandByKey;
    private readonly Dictionary<string, int[]> _byDci;

    // ── Vocabulary ──────────────────────────────────────────────────
    private readonly Dictionary<string, int> _wordId;
    private string[] _words;
    private int[][] _postings;
    private byte[] _wordKind;
    private string[] _sorted;
    private FuzzyWords _fuzzy;

    // ── Brand names (to find which brand a clause mentions) ─────────
    private readonly Dictionary<string, List<(string[] Words, int Brand)>> _namesByFirst;
    private FuzzyWords _firstWords;

    private const int MinStrictResults = 5;
    private const int MaxPrefixWords = 600;

    private DrugIndex(DrugProduct[] products)
    {
        _products = products;
        _brandOf = new int[products.Length];
        _dciWordIds = new int[products.Length][];
        _concNumbers = new string[products.Length][];
        _formKey = new string[products.Length];
        _catPenalty = new float[products.Length];
        // An empty or "medicamento" category has no penalty, "dispositivo" costs 0.2, and any
        // other category costs 0.05. The penalty is subtracted from the final score.
        for (int p = 0; p < products.Length; p++)
            _catPenalty[p] = products[p].Category switch
            {
                "" or "medicamento" => 0f,
                // Clinical input, dressings and surgical materials rank after
                // a medicine at equal score.
                "dispositivo" => 0.2f,
                _ => 0.05f,
            };
        _wordId = new Dictionary<string, int>(StringComparer.Ordinal);
        _brandByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        _byDci = new Dictionary<string, int[]>(StringComparer.Ordinal);
        _namesByFirst = new Dictionary<string, List<(string[] Words, int Brand)>>(StringComparer.Ordinal);
        _brands = Array.Empty<BrandInfo>();
        _brandWordIds = _aliasWordIds = Array.Empty<int[]>();
        _words = _sorted = Array.Empty<string>();
        _postings = Array.Empty<int[]>();
        _wordKind = Array.Empty<byte>();
        // Both correctors share one empty instance until Finish replaces them.
        _fuzzy = _firstWords = new FuzzyWords(Array.Empty<string>());
    }

    // ── Build ───────────────────────────────────────────────────────

    public static DrugIndex Build(IEnumerable<DrugProduct> products,
        IEnumerable<(string alias, string brandName)> aliases = null)
    {
        var chrono = System.Diagnostics.Stopwatch.StartNew();

        // Owned materialization: the input is read once, its text is trimmed
        // and normalized, and repeated metadata strings are interned.
        var pool = new Dictionary<string, string>(StringComparer.Ordinal);
        // Null and empty text both become "", so these fields are never null after Build.
        string Intern(string s) => string.IsNullOrEmpty(s) ? "" :
            (pool.TryGetValue(s, out string c) ? c : pool[s] = s);
        var all = products.Select(p => p with
        {
            Brand = p.Brand ?? "",
            Dci = Intern(p.Dci?.Trim()),
            Concentration = Intern(p.Concentration?.Trim()),
            Form = Intern(p.Form?.Trim()),
            FormDetail = Intern(p.FormDetail),
            Kind = Intern(p.Kind),
            Holder = Intern(p.Holder),
            Country = Intern(p.Country),
            Category = Intern(SpanishText.Normalize((p.Category ?? "").Trim())),
            Source = Intern(p.Source),
        }).ToArray();
        var ix = new DrugIndex(all);
        var b = new Builder(ix);

        for (int p = 0; p < all.Length; p++) b.AddProduct(p);
        // Aliases are added after all products so every brand and its full product list already
        // exist. An alias naming an unknown brand is dropped.
        foreach (var (alias, name) in aliases ?? Array.Empty<(string, string)>()) b.AddAlias(alias, name);
        b.Finish();
        ix.BuildTime = chrono.Elapsed;
        return ix;
    }

    private sealed class Builder
    {
        private DrugIndex ix;
        private readonly List<List<int>> _post = new();           // per word: products, ascending
        private readonly List<byte> _kind = new();                   // per word: bit flags
        private readonly List<string> _words = new();                // per word: itself
        private readonly List<int[]> _brandWords = new();            // brand → distinct word ids
        private readonly List<List<int>> _aliasWords = new();        // brand → ids of attached aliases
        private readonly List<string> _brandNames = new();           // brand → original text
        private readonly List<string> _brandKeys = new();            // brand → normalized text
        private readonly List<List<int>> _brandProducts = new();     // brand → its products
        private readonly Dictionary<string, int[]> _dciWords = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string[]> _concNumbers = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byDci = new(StringComparer.Ordinal);
        private readonly List<(string Alias, int Brand)> _aliasNames = new();
        private readonly Dictionary<string, string> _rawBrandKey = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _rawDciKey = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _formKeys = new(StringComparer.Ordinal);

        public Builder(DrugIndex ix) => this.ix = ix;

        private int Word(string w, byte kind)
        {
            if (!ix._wordId.TryGetValue(w, out int id))
            {
                id = _words.Count;
                ix._wordId[w] = id;
                _words.Add(w);
                _post.Add(new List<int>());
                _kind.Add(0);
            }
            _kind[id] |= kind;
            return id;
        }

        private static void Post(List<int> list, int p)
        {
            // Only the last entry is checked. That is enough while products arrive in ascending
            // order, because a product posting the same word twice (brand, Dci and keyword words)
            // does so consecutively.
            if (list.Count == 0 || list[^1] != p) list.Add(p);
        }

        public void AddProduct(int p)
        {
            var pr = ix._products[p];
            // Raw text → its normalized key, its distinct words and the like.
            // The catalog repeats the same strings across many rows, so each
            // computation is remembered per raw text instead of being redone
            // for every product.
            List<string> words = null;
            if (!_rawBrandKey.TryGetValue(pr.Brand, out string bk))
            {
                words = SpanishText.SearchWords(pr.Brand);
                _rawBrandKey[pr.Brand] = bk = string.Join(' ', words);
            }
            // Different raw spellings with the same normalized key share one brand. That brand
            // keeps the trimmed text of the first spelling seen as its name.
            if (!ix._brandByKey.TryGetValue(bk, out int brand))
            {
                brand = _brandNames.Count;
                ix._brandByKey[bk] = brand;
                _brandNames.Add(pr.Brand.Trim());
                _brandKeys.Add(bk);
                _brandProducts.Add(new List<int>());
                // Distinct keeps the first occurrence first, so wordIds[0] stays the brand's first
                // word, which Score's first-word bonus compares against.
                _brandWords.Add((words ?? SpanishText.SearchWords(pr.Brand)).Distinct().Select(w => Word(w, 1)).ToArray());
                _aliasWords.Add(new List<int>());
            }
            ix._brandOf[p] = brand;
            _brandProducts[brand].Add(p);
            foreach (int w in _brandWords[brand]) Post(_post[w], p);

            if (!_dciWords.TryGetValue(pr.Dci, out int[] dcw))
                _dciWords[pr.Dci] = dcw = SpanishText.SearchWords(pr.Dci).Distinct().Select(w => Word(w, 2)).Order().ToArray();
            ix._dciWordIds[p] = dcw;
            foreach (int w in dcw) Post(_post[w], p);

            if (pr.Keywords.Length > 0)
                foreach (string w in SpanishText.SearchWords(pr.Keywords).Distinct()) Post(_post[Word(w, 4)], p);

            if (!_rawDciKey.TryGetValue(pr.Dci, out string dk)) _rawDciKey[pr.Dci] = dk = DrugLexicon.Key(pr.Dci);
            if (!_byDci.TryGetValue(dk, out var list)) _byDci[dk] = list = new List<int>();
            list.Add(p);
            if (!_concNumbers.TryGetValue(pr.Concentration, out string[] cn))
                _concNumbers[pr.Concentration] = cn = SpanishText.SearchWords(pr.Concentration)
                                                        .Where(x => char.IsDigit(x[0])).Select(TrimNumber).ToArray();
            ix._concNumbers[p] = cn;
            if (!_formKeys.TryGetValue(pr.Form, out string fk)) _formKeys[pr.Form] = fk = SpanishText.Normalize(pr.Form);
            ix._formKey[p] = fk;
        }

        /// <summary>
        /// An alias is an extra way of saying a brand name, attached to it. It goes
        /// in the same way a second way of writing a name appears in the catalog:
        /// the search uses it, but the catalog still offers the original name.
        /// </summary>
        public void AddAlias(string alias, string brandName)
        {
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(brandName)) return;
            if (!ix._brandByKey.TryGetValue(
                    string.Join(' ', SpanishText.SearchWords(brandName)), out int brand)) return;
            // Every word of the alias posts every product of the brand it names.
            var parts = SpanishText.SearchWords(alias).Distinct().ToList();
            // An alias with no searchable words is neither posted nor registered as a name.
            if (parts.Count == 0) return;
            foreach (string w0 in parts)
            {
                int w = Word(w0, 1);
                _aliasWords[brand].Add(w);
                // Alias postings are appended without Post. The brand's products may already be in
                // the list and may be out of order here, so Finish sorts and de-duplicates every
                // posting list.
                foreach (int p in _brandProducts[brand]) _post[w].Add(p);
            }
            _aliasNames.Add((alias, brand));
        }

        public void Finish()
        {
            var built = new BrandInfo[_brandNames.Count];
            for (int i = 0; i < built.Length; i++)
                built[i] = new BrandInfo(_brandNames[i], _brandKeys[i], _brandProducts[i].ConvertAll(p => ix._products[p]));
            ix._brands = built;

            // Brands in key order, so that a tie between equal scores resolves
            // by the brand's key.
            var order = Enumerable.Range(0, built.Length).ToArray();
            Array.Sort(order, (a, b) => string.CompareOrdinal(_brandKeys[a], _brandKeys[b]));
            ix._brandRank = new int[built.Length];
            for (int i = 0; i < order.Length; i++) ix._brandRank[order[i]] = i;

            ix._brandWordIds = _brandWords.ToArray();
            ix._aliasWordIds = _aliasWords.Select(a => a.Distinct().ToArray()).ToArray();
            // Sorting and Distinct are needed because alias postings break the ascending order
            // that Post relies on. After this step, every posting list is ascending and has no
            // repeats.
            ix._postings = _post.Select(l => { var a = l.Distinct().ToArray(); Array.Sort(a); return a; }).ToArray();
            ix._words = _words.ToArray();
            ix._wordKind = _kind.ToArray();
            ix._sorted = (string[])ix._words.Clone();
            Array.Sort(ix._sorted, StringComparer.Ordinal);
            // Only words of at least four characters that start with a letter can be
            // fuzzy-matched.
            ix._fuzzy = new FuzzyWords(ix._words.Where(
                // Number-only words match any number within one edit, which
                // would join unrelated strengths to every product.
                w => w.Length >= 4 && char.IsLetter(w[0])));

            // Brand names to recognize inside a clause, as word sequences.
            void AddName(string text, int brand)
            {
                string[] words = SpanishText.Tokenize(text).Where(t => t.Kind != TokenKind.Punct)
                                            .Select(t => t.Norm).ToArray();
                // Names whose first word is shorter than 2 or starts with a digit are never
                // registered. This matches MatchAt's rejection of such first tokens.
                if (words.Length == 0 || words[0].Length < 2 || char.IsDigit(words[0][0])) return;
                if (!ix._namesByFirst.TryGetValue(words[0], out var list))
                    ix._namesByFirst[words[0]] = list = new List<(string[], int)>();
                // This skips an alias that spells exactly the same words as its brand's name.
                if (!list.Any(e => e.Brand == brand && e.Words.SequenceEqual(words)))
                    list.Add((words, brand));
            }

            foreach (var (d, list) in _byDci) ix._byDci[d] = list.ToArray();

            // Generic brands are not recognized as names inside a clause.
            for (int b = 0; b < built.Length; b++)
                if (!built[b].IsGeneric) AddName(_brandNames[b], b);
            foreach (var (alias, brand) in _aliasNames) AddName(alias, brand);
            // The corrector has to know every possible first word of a brand
            // name, so that a misspelled first word can still find its brand.
            ix._firstWords = new FuzzyWords(ix._namesByFirst.Keys.Where(k => k.Length >= 4));
        }
    }

    // ── Querying ────────────────────────────────────────────────────

    /// <summary>
    /// The products whose Dci has this key, in catalog order.
    /// </summary>
    public IReadOnlyList<DrugProduct> OfDci(string dci) =>
        _byDci.TryGetValue(DrugLexicon.Key(dci ?? ""), out int[] ids)
            ? ids.Select(i => _products[i]).ToList()
            : new List<DrugProduct>();

    public BrandInfo Brand(string name) =>
        _brandByKey.TryGetValue(
            string.Join(' ', SpanishText.SearchWords(name ?? "")), out int b)
            ? _brands[b]
            : null;

    public bool IsKnownWord(string normalizedWord) => _wordId.ContainsKey(normalizedWord);

    /// <summary>
    /// Whether a word is one of the catalog's <em>Dci</em> words — a word part
    /// of an active ingredient's own name — as opposed to a word the catalog
    /// only uses in a brand name or as a keyword.
    /// </summary>
    public bool IsDciWord(string normalizedWord) =>
        _wordId.TryGetValue(normalizedWord, out int id) && (_wordKind[id] & 2) != 0;

    /// <summary>
    /// Replaces a mistyped word with the catalog's nearest word that is a Dci
    /// word or the first word of a brand name, within the word's typo allowance.
    /// Returns <c>null</c> for a word that is already known, is a common word, or
    /// is too short to correct.
    /// </summary>
    public string Correct(string normalizedWord, Func<string, bool> isCommon = null)
    {
        string w = normalizedWord;
        // Word allowance, not search allowance: a short word may not be
        // corrected, though it may still match by its prefix.
        int max = SpanishText.MaxTypos(w.Length);
        // A result of null means the word is left as it is. MaxTypos returning 0 means it is too
        // short to correct.
        if (max == 0 || _wordId.ContainsKey(w) || SpanishText.CommonWords.Contains(w)
            || isCommon != null && isCommon(w)) return null;
        return _fuzzy.Nearest(w, max,
            candidate => (_wordKind[_wordId[candidate]] & 2) != 0 || _namesByFirst.ContainsKey(candidate),
            Frequency);
    }

    /// <summary>
    /// This is the number of products posting the word, or 0 when the word is unknown. It is used
    /// to break equal-distance ties.
    /// </summary>
    private int Frequency(string word) =>
        _wordId.TryGetValue(word, out int id) ? _postings[id].Length : 0;

    /// <summary>
    /// Words that name the form a product comes in, mapped to the catalog's
    /// form names. A form in a query is only an ordering preference: products
    /// of that form rank higher, no product is left out for another form.
    /// </summary>
    private static readonly Dictionary<string, string> QueryForms = new(StringComparer.Ordinal)
    {
        ["tableta"] = "Tableta", ["tab"] = "Tableta", ["comprimido"] = "Tableta",
        ["pastilla"] = "Tableta", ["gragea"] = "Tableta",
        ["capsula"] = "Cápsula", ["jarabe"] = "Jarabe", ["suspension"] = "Suspensión",
        ["solucion"] = "Solución", ["gota"] = "Gotas", ["gotas"] = "Gotas",
        ["colirio"] = "Colirio", ["crema"] = "Crema", ["unguento"] = "Ungüento",
        ["pomada"] = "Ungüento", ["gel"] = "Gel", ["locion"] = "Loción",
        ["jabon"] = "Jabón", ["champu"] = "Champú", ["shampoo"] = "Champú",
        ["ovulo"] = "Óvulo", ["supositorio"] = "Supositorio", ["inhalador"] = "Inhalador",
        ["spray"] = "Spray", ["aerosol"] = "Spray", ["sobre"] = "Sobre", ["parche"] = "Parche",
        ["inyectable"] = "Inyectable", ["ampolla"] = "Inyectable", ["ampolleta"] = "Inyectable",
        ["espuma"] = "Espuma", ["polvo"] = "Polvo",
        ["infusion"] = "Infusión", ["filtrante"] = "Infusión",
    };

    /// <returns>The form a word names, or <c>null</c> when it names none.</returns>
    public static string FormOfWord(string normalizedWord) =>
        QueryForms.TryGetValue(normalizedWord, out string f)
        || QueryForms.TryGetValue(SpanishText.Singular(normalizedWord), out f) ? f : null;

    public DrugSearch Search(string query, int max = 60)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var words = new List<string>();
        string number = null, form = null;
        var formWords = new List<string>();   // words that name the product's form
        var noise = new List<string>();
        foreach (string w in SpanishText.SearchWords(query ?? ""))
        {
            // Only the first number is kept. It is trimmed so that "500.0" matches a catalog
            // "500".
            if (char.IsDigit(w[0]))          { number ??= TrimNumber(w); continue; }
            if (QueryNoise.Contains(w))      { noise.Add(w); continue; }
            string f = FormOfWord(w);
            // A form word is a result preference, not a constraint: it leaves
            // the bag and only raises the products of that form.
            if (f is not null) { form ??= f; formWords.Add(w); continue; }
            words.Add(w);
        }
        bool tolerant = false;             // the spelling pass added results
        // When nothing else remains, form words are searched as ordinary words first. Units and
        // connecting words are searched only as a last resort.
        if (words.Count == 0)
        {
            words.AddRange(formWords);
            // The form words are the whole query, so they are searched as words.
            if (words.Count > 0) form = null;
        }
        if (words.Count == 0) words.AddRange(noise);
        if (words.Count == 0 || _products.Length == 0)
            return new DrugSearch(Array.Empty<DrugHit>(), number, form, false, sw.Elapsed);
        // At most 8 query words are kept, so Count never exceeds 8 and fits its byte. This also
        // bounds Stamp values to 1..8.
        if (words.Count > 8) words.RemoveRange(8, words.Count - 8);

        // 1. Exact words.
        var s = _scratch ??= new Scratch();
        s.Ensure(_products.Length);
        var tokens = words.Select(w => Expand(w, fuzzy: false)).ToArray();
        // The strict pass requires every query word to match, since need equals the word count.
        var hits = Score(s, tokens, words.Count, number, form, max, out int got);

        // 2. Little came back. Variants of the words themselves, then spelling.
        //    Spelling is where accent and character rules become unreliable, so
        //    it runs only when the exact passes found too little.
        if (got < MinStrictResults)
        {
            var tokens2 = words.Select(w => Expand(w, fuzzy: true)).ToArray();
            // Reference equality is used because DrugProduct is a record. Two distinct catalog
            // rows with equal values must not hide each other.
            var seen = hits.Select(h => h.Product).ToHashSet(ReferenceEqualityComparer.Instance);
            // The spelling pass needs at least half of the words, rounded up.
            int fuzzyNeed = Math.Max(1, (words.Count + 1) / 2);
            // The same scratch is reused safely because the previous Score call reset everything
            // it touched. Its hits are appended after the strict hits, so strict results always
            // come first.
            List<DrugHit> extra = Score(s, tokens2, fuzzyNeed, number, form, max, out _);
            var fresh = extra.Where(h => !seen.Contains(h.Product)).ToList();
            tolerant = fresh.Count > 0;
            hits.AddRange(fresh);
        }
        return new DrugSearch(hits.Take(max).ToList(), number, form, tolerant, sw.Elapsed);
    }

    /// <summary>
    /// A strength to match against a catalog number: "1000" is the same
    /// concentration as "1000.0".
    /// </summary>
    private static string TrimNumber(string n) =>
        n.Contains('.') ? n.TrimEnd('0').TrimEnd('.') : n;

    /// <summary>
    /// Every catalog word a query word may stand for, with its weight: itself,
    /// its singular, its plurals, the longer words it is a prefix of, and — with
    /// fuzzy — the words within its typo allowance.
    /// </summary>
    private List<(int WordId, float Q)> Expand(string w, bool fuzzy)
    {
        var list = new List<(int WordId, float Q)>();
        // Weights run from 1 for the word itself, 0.95 for singular and plural forms, and 0.85 for
        // a longer word with this prefix, to 0.75 for one fuzzy edit and 0.5 for two. Better keeps
        // the highest weight per word.
        if (_wordId.TryGetValue(w, out int id)) Better(id, 1f);
        string sg = SpanishText.Singular(w);
        if (sg != w && _wordId.TryGetValue(sg, out id)) Better(id, 0.95f);
        if (_wordId.TryGetValue(w + "s", out id)) Better(id, 0.95f);
        if (_wordId.TryGetValue(w + "es", out id)) Better(id, 0.95f);
        if (w.Length >= 3) // a bare prefix is nearly the whole catalog
        {
            int lb = LowerBound(_sorted, w), n = 0;
            // _sorted is in ordinal order, so all words with this prefix follow LowerBound
            // contiguously. At most 600 are taken.
            for (int i = lb; i < _sorted.Length && n < MaxPrefixWords && _sorted[i].StartsWith(w, StringComparison.Ordinal); i++, n++)
                if (_sorted[i].Length > w.Length) Better(_wordId[_sorted[i]], 0.85f);
        }
        if (fuzzy)
        {
            int d = SpanishText.MaxTypos(w.Length);
            if (d > 0)
                foreach (var (v, dd) in _fuzzy.Near(w, d))
                    if (v != w) Better(_wordId[v], dd == 1 ? 0.75f : 0.5f);
        }
        return list;

        void Better(int id, float q)
        {
            for (int k = 0; k < list.Count; k++)
                if (list[k].WordId == id) { if (list[k].Q < q) list[k] = (id, q); return; }
            list.Add((id, q));
        }
    }

    private static int LowerBound(string[] a, string key)
    {
        int lo = 0, hi = a.Length;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (string.CompareOrdinal(a[mid], key) < 0) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>
    /// Scores the touched products directly.
    /// <para>
    /// Each touched product is kept in a small integer list, and its per-word
    /// sum and count are read off the scratch arrays afterwards, so a query
    /// allocates and hashes as little as possible.
    /// </para>
    /// </summary>
    private List<DrugHit> Score(Scratch s, List<(int WordId, float Q)>[] tokens,
        int need, string strength, string form, int keep, out int count)
    {
        var touched = s.Touched;
        touched.Clear();
        var qOf = new Dictionary<int, float>(); // word id → the best weight any query word gave it
        // The reset in finally runs even when scoring throws. Stamp must be back to 0 before the
        // next query, because every query numbers its words from 1 again. Without the reset, a
        // product left stamped with 1 would be taken as already seen.
        try
        {
            // ── Pass 1: accumulate, counting each word once per product ──
            for (int i = 0; i < tokens.Length; i++)
            {
                int token = i + 1;
                var local = s.Local; local.Clear();
                foreach (var (p, q) in tokens[i])
                {
                    // qOf keeps, for each catalog word, the best weight any query word gave it.
                    // The brand-named test and lambda0 read it.
                    if (!qOf.TryGetValue(p, out float old) || old < q) qOf[p] = q;
                    foreach (int prod in _postings[p])
                    {
                        // Stamp holds the current query word as i + 1, so 0 always means
                        // untouched. A product reached through several variants of the same query
                        // word is added to Local once, and TokQ keeps only its best variant's
                        // weight.
                        if (s.Stamp[prod] != token) { s.Stamp[prod] = token; s.TokQ[prod] = q; local.Add(prod); }
                        else if (q > s.TokQ[prod]) s.TokQ[prod] = q;
                    }
                }
                // A product gains only the best variant of each query word.
                foreach (int prod in local)
                {
                    // A count of 0 means this is the product's first match in this query, so each
                    // product enters Touched exactly once. Touched is also the list the finally
                    // block resets.
                    if (s.Count[prod] == 0) touched.Add(prod);
                    s.Total[prod] += s.TokQ[prod];
                    s.Count[prod]++;
                }
            }

            // ── Pass 2: score the touched products, rank, keep what is shown ──
            string wantedForm = form is null ? null : SpanishText.Normalize(form);
            // The first query word, when it matched exactly, and the best weight
            // any Dci word reached.
            int w0 = (tokens.Length > 0 && tokens[0].Count > 0 && tokens[0][0].Q >= 1f) ? tokens[0][0].WordId : -1;
            float lambda0 = 0f;
            foreach (var (p, q) in qOf)
                if ((_wordKind[p] & 2) != 0 && q > lambda0) lambda0 = q;
            var cands = s.Cands; cands.Clear();
            foreach (int p in touched)
            {
                if (s.Count[p] < need) continue;
                int b = _brandOf[p];
                int[] wordIds = _brandWordIds[b];
                // A brand is named when a word of its name or of an alias matched
                // at least as well as the best Dci word, and that word is not part
                // of the product's own Dci.
                float lambda = 0f; bool brandNamed = false;
                foreach (int w in wordIds)
                    if (qOf.TryGetValue(w, out float q))
                    {
                        lambda += q;
                        // The 1e-4 tolerance absorbs float rounding between equal weights. A brand
                        // word that is also part of this product's Dci does not count, so a brand
                        // whose name repeats its ingredient is not treated as named by that word.
                        if (q >= lambda0 - 1e-4f && !Contains(_dciWordIds[p], w)) brandNamed = true;
                    }
                if (!brandNamed)
                    foreach (int w in _aliasWordIds[b])
                        if (qOf.TryGetValue(w, out float q) && q >= lambda0 - 1e-4f && !Contains(_dciWordIds[p], w))
                        { brandNamed = true; break; }

                // Brand coverage bonus. For example, a two-word brand with one word matched at 1.0
                // gains 0.6 * 1 / 2 = 0.3.
                double score = s.Total[p] + (wordIds.Length > 0 ? 0.6 * lambda / wordIds.Length : 0);
                if (w0 >= 0 && wordIds.Length > 0 && wordIds[0] == w0) score += 0.3;  // starts with the first word
                // A matching form only raises a product by 0.4. Products of other forms stay in
                // the results.
                if (wantedForm != null && _formKey[p] == wantedForm) score += 0.4;
                if (strength != null && Array.IndexOf(_concNumbers[p], strength) >= 0) score += 0.6;
                if (brandNamed) score += 0.05;  // nudges a brand above a Dci at equal score
                // Non-medicines rank after medicines at equal score.
                score -= _catPenalty[p];
                // The score is narrowed to float before sorting, so equal scores compare exactly
                // in the tie-break.
                cands.Add(new Cand(p, (float)score, _brandRank[b], brandNamed));
            }
            count = cands.Count;
            // Highest score first, then brand key order, then catalog order.
            cands.Sort((a, b) =>
                a.Score == b.Score ? (a.Rank == b.Rank ? a.P.CompareTo(b.P) : a.Rank.CompareTo(b.Rank))
                                   : b.Score.CompareTo(a.Score));
            var list = new List<DrugHit>(Math.Min(keep, cands.Count));
            for (int i = 0; i < cands.Count && i < keep; i++)
                list.Add(new DrugHit(_products[cands[i].P], cands[i].Score, s.Count[cands[i].P], cands[i].Brand));
            return list;
        }
        finally
        {
            // Reset only what this call touched, so the next query starts clean.
            foreach (int p in touched) { s.Stamp[p] = 0; s.Total[p] = 0; s.Count[p] = 0; s.TokQ[p] = 0; }
            // Clearing after the reset leaves Touched empty for the next call.
            touched.Clear();
        }
    }

    /// <summary>
    /// Binary search, so the array must be ascending. Only _dciWordIds is passed here, and it is
    /// sorted when built.
    /// </summary>
    private static bool Contains(int[] sorted, int value) => Array.BinarySearch(sorted, value) >= 0;

    // ── Brand recognition (clauses) ─────────────────────────────────

    /// <summary>
    /// The longest brand name starting at this word, matched forward, or
    /// <c>null</c>. With <paramref name="requireConcentration"/>, the name must be followed by
    /// (or end with) a number, its strength.
    /// </summary>
    public BrandMention MatchBrand(IReadOnlyList<Token> tokens, int i,
        Func<string, bool> isCommon = null, bool allowCorrection = true, bool requireConcentration = false)
    {
        if (requireConcentration)
        {
            var m = MatchBrand(tokens, i, isCommon, allowCorrection);
            int after = m is null ? -1 : i + m.Length;
            // after - 1 is the mention's own last token, so either a number follows the name or
            // the name ends with one.
            return m is not null && (after < tokens.Count && tokens[after].Kind == TokenKind.Number
                                     || tokens[after - 1].Kind == TokenKind.Number) ? m : null;
        }
        bool common(string w) => SpanishText.CommonWords.Contains(w) || (isCommon is not null && isCommon(w));
        BrandMention here = MatchAt(tokens, i, common, allowCorrection);
        // A complete name at i is returned without trying to absorb a stray leading word.
        if (here is { Complete: true }) return here;

        // A stray word in front of a complete brand name is taken as part of
        // the mention. Only a word that is not common, not a Dci word, at least
        // three letters long, and either unknown to the catalog or itself the
        // start of a brand name qualifies.
        if (i + 1 < tokens.Count && tokens[i].Kind == TokenKind.Word && tokens[i + 1].Kind == TokenKind.Word)
        {
            string w = tokens[i].Norm;
            if (!common(w) && !IsDciWord(w) && w.Length >= 3 && (_namesByFirst.ContainsKey(w) || !_wordId.ContainsKey(w)))
            {
                BrandMention glued = MatchAt(tokens, i + 1, common, allowCorrection);
                // The glued reading is used only when it is longer than here's mention or when
                // here's mention is incomplete.
                if (glued is { Complete: true }
                    && (here is null || glued.Length + 1 > here.Length || !here.Complete))
                    return glued with { Length = glued.Length + 1 };
            }
        }
        return here;
    }

    private BrandMention MatchAt(IReadOnlyList<Token> tokens, int i,
        Func<string, bool> common, bool allowCorrection)
    {
            var first = tokens[i];
            if (first.Kind != TokenKind.Word || first.Norm.Length < 2) return null;
            string norm = first.Norm;
            bool corrected = false;
            if (!_namesByFirst.TryGetValue(norm, out var starting))
            {
                // Only a word that is neither a catalog word nor a common word
                // is worth correcting into the first word of a brand name.
                if (!allowCorrection || _wordId.ContainsKey(norm) || common(norm)) return null;
                int mw = SpanishText.MaxTypos(norm.Length);
                // Frequency as the tiebreaker: when two readings fit equally,
                // the word that names more products is preferred.
                string cand = _firstWords.Nearest(norm, mw, null, Frequency);
                if (cand == null || !_namesByFirst.TryGetValue(cand, out starting)) return null;
                // A Dci word at least as close as the brand's word wins: the
                // word is then read as a misspelled ingredient, not a brand.
                string alt = _fuzzy.Nearest(norm, mw, IsDciWord, Frequency);
                // On equal distance the Dci reading wins, and no brand is returned.
                if (alt != null && SpanishText.Distance(norm, alt, mw) <= SpanishText.Distance(norm, cand, mw)) return null;
                corrected = true;
            }

            int bestWords = 0;
            double bestSpecificity = -1;
            var best = new List<(int Brand, int Size)>();
            foreach (var (words, brand) in starting)
            {
                if (_brands[brand].IsGeneric) continue;
                int ti = 1; // words[0] was matched through the map
                int j = i + 1, matched = 1;
                while (j < tokens.Count && tokens[j].Kind != TokenKind.Punct)
                {
                    // Name words are matched in order but may be skipped. Query tokens may not be
                    // skipped: the first token that is not a later name word ends the match.
                    int k = Array.IndexOf(words, tokens[j].Norm, ti);
                    if (k < 0) break;
                    // A number only continues a name when it is the name's
                    // last word.
                    if (tokens[j].Kind == TokenKind.Number && matched + 1 < words.Length) break;
                    matched++;
                    ti = k + 1;
                    j++;
                }
                int length = j - i;
                double specificity = (double)matched / words.Length;
                // The longest token span wins. Among equal spans, the name with the larger share
                // of its words matched wins, and exact ties keep every brand.
                if (length > bestWords || length == bestWords && specificity > bestSpecificity + 1e-9)
                {
                    bestWords = length;
                    bestSpecificity = specificity;
                    best.Clear();
                }
                if (length == bestWords && Math.Abs(specificity - bestSpecificity) < 1e-9
                    && !best.Exists(x => x.Brand == brand))
                    best.Add((brand, _brands[brand].Products.Count));
            }
            if (best.Count == 0) return null;
            // Complete means every word of the name was matched.
            bool complete = bestSpecificity >= 1 - 1e-9;
            // When the word was corrected, the checks below apply to the
            // brand's own first word.
            string word0 = corrected ? _brands[best[0].Brand].Key.Split(' ')[0] : norm;
            // A one-word mention must not be a common word or a Dci word, and a
            // short one must be a complete name. A longer mention that is not a
            // complete name must not start with a common word.
            if (bestWords == 1)
            {
                if (common(word0) || IsDciWord(word0)) return null;
                if (!complete && word0.Length < 4) return null;
            }
            else if (!complete && common(word0)) return null;
            // Brands with more products come first.
            var names = best.OrderByDescending(x => x.Size).Select(x => _brands[x.Brand]).ToList();
            return new BrandMention(bestWords, names, complete, corrected);
    }

    // ── Scratch state ───────────────────────────────────────────────
    // One reusable set of buffers per thread. A query writes only the products
    // it touches, and Score resets them before it returns.
    private sealed class Scratch
    {
        public int[]   Stamp = Array.Empty<int>();     // per product: which token last touched it
        public float[] Total = Array.Empty<float>();   // per product: Σ best-variant score
        public float[] TokQ  = Array.Empty<float>();   // per product: that token's best variant
        /// <summary>
        /// Holds at most 8, the query word cap.
        /// </summary>
        public byte[]  Count = Array.Empty<byte>();    // per product: distinct words matched
        public readonly List<int> Touched = new();     // products with Count > 0
        public readonly List<int> Local = new();       // one term's distinct products
        public readonly List<Cand> Cands = new();
        public void Ensure(int n)
        {
            // Arrays large enough are reused as they are. Their entries are zero because Score
            // resets every product it touches.
            if (Stamp.Length >= n) return;
            Stamp = new int[n]; Total = new float[n]; TokQ = new float[n]; Count = new byte[n];
        }
    }
    [ThreadStatic]
    private static Scratch _scratch;

    private readonly record struct Cand(int P, float Score, int Rank, bool Brand);

    // ── Shared tables ───────────────────────────────────────────────

    /// <summary>
    /// Units and connecting words, searched only when a query holds nothing else.
    /// </summary>
    private static readonly HashSet<string> QueryNoise = new(StringComparer.Ordinal)
    {
        "mg", "mgs", "g", "gr", "grs", "gramo", "gramos", "miligramo", "miligramos",
        "mcg", "ug", "microgramos",
        "ml", "cc", "mililitros", "ui",
        "de", "del", "con", "y", "para", "el", "la", "los", "las", "en", "x",
        "por", "mas", "a", "al", "o", "u",
    };
}
