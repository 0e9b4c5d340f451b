/*
 * Holds a lookup table of medicine and non-medicine product names, keyed by a normalized form of
 * each DCI name and alias, and finds those names inside tokenized Spanish text. Key reduces any
 * name to the space-joined Norm values of its tokens, minus punctuation and connector words.
 * Storage, lookup and prefix search all go through Key, so text and seed names meet on the same
 * form. CreateSeed builds the default instance from two embedded pipe-delimited tables, and Add
 * and Merge grow it. Merge re-points existing keys so that every key of a merged entry reaches one
 * combined record. MatchDetailed finds the longest stored name starting at a given token, and
 * otherwise falls back to a one-word approximate match against a separate list of long single-word
 * keys.
 */
using System.Globalization;

namespace RaldaRix.Core.Clinical;

public sealed class DrugLexicon
{
    /// <summary>
    /// Normalized key to entry; the first entry to claim a key keeps it.
    /// </summary>
    private readonly Dictionary<string, DrugEntry> _byKey = new();
    /// <summary>
    /// Single-word keys of at least six characters, scanned linearly by the fuzzy fallback in
    /// MatchDetailed.
    /// </summary>
    private readonly List<(string Key, DrugEntry Entry)> _fuzzy = new();

    /// <summary>
    /// Counts keys, not entries: Paracetamol and its five aliases add six keys when none were
    /// already taken.
    /// </summary>
    public int Count => _byKey.Count;
    /// <summary>
    /// Largest word count of any stored key; it caps how many name words MatchDetailed gathers. It
    /// starts at 1, so an empty lexicon still tries one word.
    /// </summary>
    public int MaxWords { get; private set; } = 1;
    public DrugIndex? Index { get; set; }
    /// <summary>Distinct DCI names, sorted for es-PE.</summary>
    public IEnumerable<string> DciNames =>
        _byKey.Values.Select(e => e.Dci).Distinct().Order(StringComparer.Create(new CultureInfo("es-PE"), true));

    public void Add(DrugEntry e) => Add(e, fuzzy: true);

    /// <summary>
    /// The DCI and each alias become separate keys that all point at the same entry instance.
    /// </summary>
    public void Add(DrugEntry e, bool fuzzy)
    {
        foreach (var name in new[] { e.Dci }.Concat(e.Aliases))
        {
            var key = Key(name);
            // Names whose key has fewer than three characters are never stored, so Get and Match
            // can't reach them through that name.
            if (key.Length < 3) continue;
            // An already-taken key is silently skipped, and neither MaxWords nor the fuzzy list is
            // touched for it.
            if (_byKey.TryAdd(key, e))
            {
                // Key joins words with single spaces, so spaces plus one gives the word count.
                MaxWords = Math.Max(MaxWords, key.Count(c => c == ' ') + 1);
                // The six-character floor mirrors the fuzzy fallback, which only tries text words
                // of six or more characters.
                if (fuzzy && key.Length >= 6 && !key.Contains(' '))
                    _fuzzy.Add((key, e));
            }
        }
    }

    public void Merge(DrugEntry e)
    {
        // Looks up by the incoming DCI's key; with no entry there, the incoming entry is added
        // without fuzzy registration.
        if (!_byKey.TryGetValue(Key(e.Dci), out var old)) { Add(e, fuzzy: false); return; }
        // Aliases are united by exact string equality, flags are OR-ed, and the old registro
        // sanitario wins unless it is null.
        var merged = old with { Aliases = old.Aliases.Concat(e.Aliases).Distinct().ToArray(), Flags = old.Flags | e.Flags,
                                RegistroSanitario = old.RegistroSanitario ?? e.RegistroSanitario };
        // ToList snapshots the keys before any write to the dictionary being queried. Reference
        // equality picks exactly the keys the old instance owned, aliases included.
        foreach (var key in _byKey.Where(kv => ReferenceEquals(kv.Value, old)).Select(kv => kv.Key).ToList())
            _byKey[key] = merged;                                   // re-point merged keys in place
        // Fuzzy slots are re-pointed too, so approximate matches also return the merged record.
        for (int n = 0; n < _fuzzy.Count; n++) if (ReferenceEquals(_fuzzy[n].Entry, old)) _fuzzy[n] = (_fuzzy[n].Key, merged);
        // Registers aliases from the incoming entry that weren't keys yet; keys already present
        // are skipped by TryAdd. New aliases get no fuzzy slot.
        Add(merged, fuzzy: false);
    }
    /// <summary>
    /// Normalizes with Key, so "amoxicilina con clavulanico" and "amoxicilina clavulanico" reach
    /// the same key.
    /// </summary>
    public DrugEntry? Get(string name) => _byKey.GetValueOrDefault(Key(name));

    public static string Key(string name) =>
        string.Join(' ', SpanishText.Tokenize(name).Where(t => t.Kind != TokenKind.Punct && !Connectors.Contains(t.Norm)).Select(t => t.Norm));
    /// <summary>norm-key words that can sit between a name and its strength ("motrin y tempra de 500")</summary>
    private static readonly HashSet<string> Connectors = ["con", "y", "mas", "+", "/", "de"];

    /// <summary>Longest-match name start at tokens[i]. Connectors are skipped inside the name.
    /// Returns null when i can't start a name.</summary>
    public (DrugEntry Entry, int Length)? Match(IReadOnlyList<Token> tokens, int i)
    {
        var m = MatchDetailed(tokens, i);
        // Same search as MatchDetailed, without the matched key or the fuzzy flag.
        return m is { } d ? (d.Entry, d.Length) : null;
    }

    public LexiconMatch? MatchDetailed(IReadOnlyList<Token> tokens, int i)
    {
        // A name never starts on punctuation, a number or a connector such as "de" or "y".
        if (tokens[i].Kind != TokenKind.Word || Connectors.Contains(tokens[i].Norm)) return null;

        // the name span: letter words + connectors, stopping at a number or any other punctuation
        var words = new List<string>();
        var widx = new List<int>();
        // The cap counts only name words; skipped connectors don't use it up.
        for (int j = i; j < tokens.Count && words.Count < MaxWords; j++)
        {
            var t = tokens[j];
            // "+" and "/" pass through like connectors, so "amoxicilina + clavulanico" stays one
            // span; any other punctuation ends the name.
            if (t.Kind == TokenKind.Punct && t.Norm is not ("+" or "/")) break;
            // A number ends the name, since the strength follows; other non-word token kinds are
            // skipped.
            if (t.Kind != TokenKind.Word) { if (t.Kind == TokenKind.Number) break; continue; }
            if (Connectors.Contains(t.Norm)) continue;  // connectors don't count toward the name
            words.Add(t.Norm);
            // Token positions are kept so a match's length also covers connectors skipped inside
            // it.
            widx.Add(j);
        }

        // longest-first: exact keys, then drop trailing words
        for (int len = words.Count; len >= 1; len--)
        {
            // Trace for "amoxicilina con clavulanico 500" at i = 0: words are [amoxicilina,
            // clavulanico] with positions [0, 2], and len 2 tries "amoxicilina clavulanico" first.
            var key = string.Join(' ', words.Take(len));
            // Length runs from i through the last matched word: 2 − 0 + 1 = 3 tokens in the trace,
            // so "con" is consumed.
            if (_byKey.TryGetValue(key, out var hit))
                return new LexiconMatch(hit, widx[len - 1] - i + 1, key, IsFuzzy: false);
        }

        // no exact — fuzzy on the first word of the name
        var first = tokens[i].Norm;
        // Words shorter than six characters never get an approximate match.
        if (first.Length < 6) return null;
        // Words of six to nine characters allow a distance of 1; ten or more allow 2.
        int dmax = first.Length >= 10 ? 2 : 1;
        // Starting bestD at dmax + 1 means only a distance of at most dmax can replace it.
        DrugEntry? best = null; string bestKey = ""; int bestD = dmax + 1;
        foreach (var (key, entry) in _fuzzy)
        {
            // This cheap prefilter drops keys whose length differs by more than dmax or whose
            // first letter differs, before the distance call.
            if (Math.Abs(key.Length - first.Length) > dmax || key[0] != first[0]) continue;
            var d = SpanishText.Distance(first, key, dmax);
            // The strict comparison keeps the earliest-added key on ties.
            if (d < bestD) { bestD = d; best = entry; bestKey = key; }
        }
        // A fuzzy hit always covers only the first token, even when more name words follow.
        return best is null ? null : new LexiconMatch(best, 1, bestKey, IsFuzzy: true);
    }

    /// <summary>Prefix search over all keys, brand aliases included.</summary>
    public IEnumerable<DrugEntry> Search(string prefix, int max = 12)
    {
        // The prefix is normalized like stored keys; below two characters nothing is returned.
        var p = Key(prefix);
        if (p.Length < 2) return [];
        // Brand and alias keys match too; Distinct collapses an entry reached through several
        // keys. Results follow dictionary enumeration, not relevance.
        return _byKey.Where(kv => kv.Key.StartsWith(p, StringComparison.Ordinal))
                     .Select(kv => kv.Value).Distinct().Take(max);
    }

    /// <summary>DCI|form|unit|aliases ';'-separated, optional C/A flag after a further pipe.</summary>
    private const string Seed = """
        Paracetamol|Tableta|mg|acetaminofen;acetaminofeno;panadol;tempra;umbral
        Ibuprofeno|Tableta|mg|motrin;advil
        Naproxeno|Tableta|mg|naproxeno sodico;apronax
        Diclofenaco|Tableta|mg|diclofenaco sodico;diclofenaco potasico;voltaren;cataflam
        Ketorolaco|Tableta|mg|ketorolaco trometamol;dolten
        Metamizol|Tableta|mg|dipirona;metamizol sodico;antalgina
        Ácido acetilsalicílico|Tableta|mg|aspirina;acido acetil salicilico
        Celecoxib|Cápsula|mg|celebrex
        Meloxicam|Tableta|mg|
        Orfenadrina|Tableta|mg|orfenadrina citrato
        Tramadol|Tableta|mg|tramal||C
        Morfina|Inyectable|mg|||C
        Codeína|Tableta|mg|||C
        Amoxicilina|Cápsula|mg|amoxil||A
        Amoxicilina + ácido clavulánico|Tableta|mg|amoxicilina clavulanico;amoxicilina con clavulanico;augmentin||A
        Ampicilina|Cápsula|mg|||A
        Dicloxacilina|Cápsula|mg|||A
        Bencilpenicilina benzatínica|Inyectable|UI|penicilina benzatinica;benzetacil||A
        Cefalexina|Cápsula|mg|||A
        Cefadroxilo|Cápsula|mg|cefadroxil||A
        Cefuroxima|Tableta|mg|||A
        Ceftriaxona|Inyectable|g|||A
        Azitromicina|Tableta|mg|zitromax||A
        Claritromicina|Tableta|mg|||A
        Eritromicina|Tableta|mg|||A
        Ciprofloxacino|Tableta|mg|ciprofloxacina;cipro||A
        Levofloxacino|Tableta|mg|levofloxacina||A
        Sulfametoxazol + trimetoprima|Tableta|mg|cotrimoxazol;bactrim;sulfametoxazol trimetoprim||A
        Nitrofurantoína|Cápsula|mg|nitrofurantoina||A
        Clindamicina|Cápsula|mg|||A
        Doxiciclina|Tableta|mg|||A
        Metronidazol|Tableta|mg|flagyl||A
        Gentamicina|Inyectable|mg|||A
        Fosfomicina|Sobre|g|||A
        Fluconazol|Cápsula|mg|
        Clotrimazol|Crema|%|
        Nistatina|Suspensión|UI|
        Ketoconazol|Crema|%|
        Terbinafina|Tableta|mg|
        Albendazol|Tableta|mg|zentel
        Mebendazol|Tableta|mg|
        Nitazoxanida|Tableta|mg|
        Ivermectina|Tableta|mg|
        Permetrina|Loción|%|
        Aciclovir|Tableta|mg|
        Oseltamivir|Cápsula|mg|tamiflu
        Omeprazol|Cápsula|mg|
        Esomeprazol|Tableta|mg|nexium
        Pantoprazol|Tableta|mg|
        Ranitidina|Tableta|mg|
        Hidróxido de aluminio + hidróxido de magnesio|Suspensión|mg|hidroxido de aluminio;milanta;mylanta
        Metoclopramida|Tableta|mg|plasil
        Domperidona|Tableta|mg|
        Dimenhidrinato|Tableta|mg|gravol;dramamine
        Ondansetrón|Tableta|mg|ondansetron
        Butilbromuro de hioscina|Tableta|mg|hioscina;buscapina;butilhioscina
        Simeticona|Tableta|mg|dimeticona
        Loperamida|Tableta|mg|
        Sales de rehidratación oral|Sobre|g|suero oral;sales de rehidratacion;rehidratantes
        Lactulosa|Jarabe|g|
        Bisacodilo|Tableta|mg|
        Loratadina|Tableta|mg|claritin
        Cetirizina|Tableta|mg|
        Desloratadina|Tableta|mg|
        Clorfenamina|Tableta|mg|clorfenamina maleato;clorfeniramina
        Fexofenadina|Tableta|mg|allegra
        Dexametasona|Tableta|mg|
        Prednisona|Tableta|mg|
        Hidrocortisona|Crema|%|
        Betametasona|Crema|%|
        Salbutamol|Inhalador|mcg|ventolin
        Beclometasona|Inhalador|mcg|
        Budesonida|Inhalador|mcg|
        Bromuro de ipratropio|Inhalador|mcg|ipratropio
        Montelukast|Tableta|mg|
        Ambroxol|Jarabe|mg|
        Acetilcisteína|Sobre|mg|acetilcisteina
        Dextrometorfano|Jarabe|mg|
        Enalapril|Tableta|mg|
        Losartán|Tableta|mg|losartan
        Valsartán|Tableta|mg|valsartan
        Amlodipino|Tableta|mg|amlodipina
        Nifedipino|Tableta|mg|nifedipina
        Captopril|Tableta|mg|
        Hidroclorotiazida|Tableta|mg|
        Furosemida|Tableta|mg|
        Espironolactona|Tableta|mg|
        Atenolol|Tableta|mg|
        Carvedilol|Tableta|mg|
        Bisoprolol|Tableta|mg|
        Metformina|Tableta|mg|glucophage
        Glibenclamida|Tableta|mg|
        Insulina NPH|Inyectable|UI|insulina humana nph
        Insulina glargina|Inyectable|UI|lantus
        Atorvastatina|Tableta|mg|lipitor
        Simvastatina|Tableta|mg|
        Rosuvastatina|Tableta|mg|
        Clopidogrel|Tableta|mg|
        Warfarina|Tableta|mg|
        Levotiroxina|Tableta|mcg|levotiroxina sodica;eutirox
        Sulfato ferroso|Tableta|mg|fierro;hierro;sulfato ferroso
        Ácido fólico|Tableta|mg|acido folico
        Complejo B|Tableta|mg|vitamina b;complejo b
        Calcio + vitamina D|Tableta|mg|carbonato de calcio;calcio
        Vitamina C|Tableta|mg|acido ascorbico
        Zinc|Jarabe|mg|sulfato de zinc
        Diazepam|Tableta|mg|valium||C
        Alprazolam|Tableta|mg|||C
        Clonazepam|Tableta|mg|rivotril||C
        Lorazepam|Tableta|mg|||C
        Midazolam|Inyectable|mg|||C
        Fenobarbital|Tableta|mg|||C
        Metilfenidato|Tableta|mg|ritalin||C
        Sertralina|Tableta|mg|
        Fluoxetina|Cápsula|mg|
        Escitalopram|Tableta|mg|
        Amitriptilina|Tableta|mg|
        Quetiapina|Tableta|mg|
        Risperidona|Tableta|mg|
        Carbamazepina|Tableta|mg|
        Ácido valproico|Tableta|mg|valproato;acido valproico
        Fenitoína|Tableta|mg|fenitoina
        Levetiracetam|Tableta|mg|
        Gabapentina|Cápsula|mg|
        Pregabalina|Cápsula|mg|
        Tamsulosina|Cápsula|mg|
        Sildenafilo|Tableta|mg|sildenafil
        Misoprostol|Tableta|mcg|
        Levonorgestrel|Tableta|mg|
        Medroxiprogesterona|Inyectable|mg|
        Clotrimazol vaginal|Óvulo|mg|
        Metronidazol vaginal|Óvulo|mg|
        Tobramicina|Colirio|%|||A
        Tobramicina + dexametasona|Colirio|%|tobradex||A
        Lágrimas artificiales|Colirio|%|lagrimas artificiales;hipromelosa
        Mupirocina|Ungüento|%|bactroban||A
        Ácido fusídico|Crema|%|acido fusidico||A
        Sulfadiazina de plata|Crema|%|
        Lidocaína|Inyectable|%|lidocaina
        Oxitocina|Inyectable|UI|
        Epinefrina|Inyectable|mg|adrenalina
        Cloruro de sodio|Inyectable|%|suero fisiologico;cloruro de sodio
        Dextrosa|Inyectable|%|
        Colchicina|Tableta|mg|
        Alopurinol|Tableta|mg|
        Glucosamina|Sobre|mg|
        Hioscina + metamizol|Tableta|mg|buscapina compuesta
        """;

    /// <summary>Non-medicine items (cosmetics, devices, natural and nutritional products): name|form|unit|aliases|category.</summary>
    private const string NonMedicineSeed = """
        Protector solar|Protector solar|FPS|bloqueador solar;bloqueador;bloqueador facial;protector solar facial;fotoprotector;filtro solar;bloqueador corporal|dermocosmetico
        Jabón dermatológico|Jabón||jabon;jabon neutro;jabon syndet;syndet;barra syndet;jabon liquido;jabon de glicerina;barra limpiadora|dermocosmetico
        Gel limpiador|Gel||gel limpiador facial;limpiador facial;espuma limpiadora|dermocosmetico
        Crema hidratante|Crema||crema humectante;hidratante;humectante;crema emoliente;emoliente;crema hidratante corporal|dermocosmetico
        Champú|Champú||champu;shampoo;champu anticaspa;shampoo anticaspa|dermocosmetico
        Agua micelar|Solución||agua micelar|dermocosmetico
        Repelente de insectos|Loción||repelente|sanitario
        Aerocámara|Dispositivo||aerocamara;espaciador;camara espaciadora|dispositivo
        Nebulizador|Dispositivo||nebulizador|dispositivo
        Glucómetro|Dispositivo||glucometro|dispositivo
        Tiras reactivas de glucosa|Dispositivo||tiras reactivas;tiras de glucosa|dispositivo
        Lancetas|Dispositivo||lanceta|dispositivo
        Termómetro digital|Dispositivo||termometro;termometro digital|dispositivo
        Tensiómetro|Dispositivo||tensiometro;esfigmomanometro|dispositivo
        Jeringa descartable|Dispositivo||jeringa;jeringas;jeringa descartable|dispositivo
        Gasa estéril|Dispositivo||gasa;gasas;gasa esteril|dispositivo
        Venda elástica|Dispositivo||venda;vendas;venda elastica|dispositivo
        Uña de gato|Cápsula|mg|una de gato|natural
        Maca|Cápsula|mg||natural
        Sangre de grado|Solución||sangre de drago;sangre grado|natural
        Valeriana|Cápsula|mg||natural
        Manzanilla|Infusión||manzanilla|natural
        Kion|Infusión||jengibre|natural
        Propóleo|Gotas||propoleo;propoleos|natural
        Moringa|Cápsula|mg||natural
        Camu camu|Cápsula|mg||natural
        Sábila|Gel||sabila;aloe vera;aloe|natural
        Chancapiedra|Infusión||chanca piedra|natural
        Multivitamínico|Tableta|mg|multivitaminico;multivitaminas|nutricional
        Omega 3|Cápsula|mg|omega tres;omega|nutricional
        """;

    /// <summary>
    /// Loads Seed, then NonMedicineSeed. Both go through the default Add, so both get fuzzy slots,
    /// and a key already taken by an earlier line is kept by that line's entry.
    /// </summary>
    public static DrugLexicon CreateSeed()
    {
        var lex = new DrugLexicon();
        // TrimEntries also strips a trailing '\r' from CRLF line endings, and RemoveEmptyEntries
        // drops blank lines.
        foreach (var line in Seed.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = line.Split('|');
            // A flag is read only past four fields. "Tramadol|Tableta|mg|tramal||C" splits into
            // six fields ending in "C", giving Controlled. "Meloxicam|Tableta|mg|" has four
            // fields, so it gets None and an empty alias list. Any other last value also gives
            // None.
            var flags = p.Length > 4 ? p[^1] switch { "C" => DrugFlags.Controlled, "A" => DrugFlags.Antibiotic, _ => DrugFlags.None } : DrugFlags.None;
            lex.Add(new DrugEntry(p[0], p[1], p[2], p.Length > 3 && p[3].Length > 0 ? p[3].Split(';') : [], flags));
        }
        foreach (var line in NonMedicineSeed.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = line.Split('|');
            // Each line needs all five fields; the fifth becomes the category.
            // "Maca|Cápsula|mg||natural" has an empty alias field, so only its name is keyed.
            lex.Add(new DrugEntry(p[0], p[1], p[2], p[3].Length > 0 ? p[3].Split(';') : [], Category: p[4]));
        }
        return lex;
    }

    /// <summary>Every entry flagged as not-a-medicine.</summary>
    public IEnumerable<DrugEntry> NonMedicines =>
        _byKey.Values.Where(e => !DrugCategory.IsMedicine(e.Category)).Distinct();
}
