namespace RaldaRix.Core.Clinical;

/// <summary>A CIE-10 code with its description and the other ways a doctor says it.</summary>
public sealed record Diagnosis(string Code, string Description, string[] Synonyms);

/// <summary>A diagnosis found in the catalog: a CIE-10 code, or an Orphanet rare disease with the CIE-10 codes it maps to.</summary>
public sealed record DiagnosisHit(
    string Code,
    string Description,
    string Source,
    bool Active,
    int? OrphaCode,
    IReadOnlyList<string>? Cie10Codes = null,
    string? Synonyms = null)
{
    public bool IsRareDisease => OrphaCode is not null;
}

/// <summary>
/// The CIE-10 codes the dictation recognizes: a seed of the diagnoses most often written in
/// Peruvian primary care, plus whatever the medical catalog adds.
/// </summary>
public sealed class DiagnosisLexicon
{
    private readonly Dictionary<string, Diagnosis> _byCode = new(StringComparer.Ordinal);
    private readonly List<(Diagnosis Dx, string[][] Names)> _entries = [];
    private readonly HashSet<string> _seedWords = new(StringComparer.Ordinal);

    public int Count => _byCode.Count;

    /// <summary>Code|description|synonyms separated by ';'.</summary>
    private const string Seed = """
        J00|Rinofaringitis aguda (resfriado común)|resfriado comun;resfrio;rinofaringitis;catarro;gripe comun
        J02.9|Faringitis aguda, no especificada|faringitis;faringitis aguda;dolor de garganta
        J03.9|Amigdalitis aguda, no especificada|amigdalitis;amigdalitis aguda;anginas
        J01.9|Sinusitis aguda, no especificada|sinusitis;sinusitis aguda
        J06.9|Infección aguda de las vías respiratorias superiores, no especificada|infeccion respiratoria aguda;ira;ira alta;infeccion respiratoria alta
        J11.1|Influenza con otras manifestaciones respiratorias, virus no identificado|influenza;gripe
        J18.9|Neumonía, no especificada|neumonia
        J20.9|Bronquitis aguda, no especificada|bronquitis;bronquitis aguda
        J21.9|Bronquiolitis aguda, no especificada|bronquiolitis
        J30.4|Rinitis alérgica, no especificada|rinitis alergica;rinitis
        J45.9|Asma, no especificada|asma;asma bronquial;crisis asmatica;sindrome obstructivo bronquial
        H10.9|Conjuntivitis, no especificada|conjuntivitis
        H66.9|Otitis media, no especificada|otitis media;otitis
        A09|Diarrea y gastroenteritis de presunto origen infeccioso|diarrea;gastroenteritis;diarrea aguda;enfermedad diarreica aguda;eda;gastroenterocolitis
        K29.7|Gastritis, no especificada|gastritis
        K30|Dispepsia|dispepsia;indigestion
        K21.9|Enfermedad del reflujo gastroesofágico sin esofagitis|reflujo gastroesofagico;reflujo;erge
        K59.0|Constipación|estrenimiento;constipacion
        B82.9|Parasitosis intestinal, sin otra especificación|parasitosis intestinal;parasitosis;parasitos
        N39.0|Infección de vías urinarias, sitio no especificado|infeccion urinaria;infeccion de vias urinarias;itu;ivu
        N30.0|Cistitis aguda|cistitis
        N76.0|Vaginitis aguda|vaginitis;vaginosis
        I10|Hipertensión esencial (primaria)|hipertension arterial;hipertension;hta;presion alta
        E11.9|Diabetes mellitus tipo 2 sin mención de complicación|diabetes;diabetes mellitus;diabetes tipo 2;diabetes mellitus tipo 2
        E78.5|Hiperlipidemia, no especificada|dislipidemia;hiperlipidemia;colesterol alto
        E66.9|Obesidad, no especificada|obesidad
        D50.9|Anemia por deficiencia de hierro sin otra especificación|anemia;anemia ferropenica
        M54.5|Lumbago no especificado|lumbago;lumbalgia;dolor lumbar
        M25.5|Dolor en articulación|artralgia;dolor articular
        M79.1|Mialgia|mialgia;dolor muscular
        R50.9|Fiebre, no especificada|fiebre
        R51|Cefalea|cefalea;dolor de cabeza
        R10.4|Otros dolores abdominales y los no especificados|dolor abdominal
        G43.9|Migraña, no especificada|migrana;jaqueca
        L20.9|Dermatitis atópica, no especificada|dermatitis atopica
        L30.9|Dermatitis, no especificada|dermatitis;eccema
        L50.9|Urticaria, no especificada|urticaria
        L70.0|Acné vulgar|acne;acne vulgar
        B35.4|Tiña del cuerpo|tina corporal;tina del cuerpo;tinea corporis
        B36.0|Pitiriasis versicolor|pitiriasis versicolor
        B86|Escabiosis|escabiosis;sarna
        T78.4|Alergia no especificada|alergia;reaccion alergica
        A90|Fiebre del dengue (dengue clásico)|dengue
        B01.9|Varicela sin complicaciones|varicela
        F41.1|Trastorno de ansiedad generalizada|ansiedad;trastorno de ansiedad
        F32.9|Episodio depresivo, no especificado|depresion;episodio depresivo
        F51.0|Insomnio no orgánico|insomnio
        F81.0|Trastorno específico de la lectura|dislexia
        K02.9|Caries dental, no especificada|caries;caries dental
        K05.1|Gingivitis crónica|gingivitis
        O21.0|Hiperemesis gravídica leve|hiperemesis gravidica
        Z00.0|Examen médico general|control;chequeo;examen medico general
        """;

    public static DiagnosisLexicon CreateSeed()
    {
        var lex = new DiagnosisLexicon();
        foreach (var line in Seed.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = line.Split('|');
            var dx = new Diagnosis(p[0], p[1], p[2].Split(';', StringSplitOptions.RemoveEmptyEntries));
            lex.Add(dx);
            foreach (var name in dx.Synonyms.Prepend(dx.Description))
                foreach (var w in SpanishText.SearchWords(name))
                    if (w.Length >= 4 && !char.IsDigit(w[0])) lex._seedWords.Add(w);
        }
        return lex;
    }

    /// <summary>Adds a code of the catalog; a code already known keeps its seed entry.</summary>
    public void AddCatalog(Diagnosis dx)
    {
        if (!_byCode.ContainsKey(CodeKey(dx.Code))) Add(dx);
    }

    private void Add(Diagnosis dx)
    {
        _byCode[CodeKey(dx.Code)] = dx;
        _entries.Add((dx, [.. dx.Synonyms.Prepend(dx.Description).Select(n => SpanishText.SearchWords(n).ToArray()).Where(n => n.Length > 0)]));
    }

    /// <summary>True when the word belongs to the name of a seed diagnosis: such a word is never read as a drug.</summary>
    public bool ContainsWord(string normalizedWord) => _seedWords.Contains(normalizedWord);

    /// <summary>The diagnosis with exactly this code (case and dot aside), or null.</summary>
    public Diagnosis? Get(string code) => _byCode.GetValueOrDefault(CodeKey(code));

    /// <summary>The diagnosis of a spoken or typed code ("j06.9", "J069", "j 06 9"), or null.</summary>
    public Diagnosis? ByCode(string code)
    {
        var key = CodeKey(code);
        if (key.Length < 3) return null;
        return _byCode.GetValueOrDefault(key)
               // A trailing zero said or left out: "K30" is stored as "K30", "A09" as "A09".
               ?? (key.EndsWith('0') ? _byCode.GetValueOrDefault(key[..^1]) : null);
    }

    /// <summary>
    /// The diagnosis a text names: the entry with the longest name (description or synonym)
    /// whose words all appear in the text, in order. Null when none does.
    /// </summary>
    public Diagnosis? Find(string text)
    {
        var words = SpanishText.SearchWords(text ?? "");
        if (words.Count == 0) return null;
        Diagnosis? best = null;
        var bestLength = 0;
        foreach (var (dx, names) in _entries)
            foreach (var name in names)
                if (name.Length > bestLength && InOrder(words, name)) { best = dx; bestLength = name.Length; }
        return best;
    }

    /// <summary>Diagnoses for a search box: by code prefix, or by every word of the query starting a word of a name.</summary>
    public IReadOnlyList<Diagnosis> Search(string query, int max = 12)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return [];
        var code = CodeKey(q);
        if (code.Length >= 2 && char.IsLetter(code[0]) && code.Skip(1).All(char.IsDigit))
        {
            var byCode = _entries.Where(e => CodeKey(e.Dx.Code).StartsWith(code, StringComparison.Ordinal))
                                 .Select(e => e.Dx).OrderBy(d => d.Code, StringComparer.Ordinal).Take(max).ToList();
            if (byCode.Count > 0) return byCode;
        }
        var words = SpanishText.SearchWords(q);
        if (words.Count == 0) return [];
        return _entries
            .Select(e => (e.Dx, Rank: e.Names.Select(n => Rank(words, n)).Min()))
            .Where(x => x.Rank < int.MaxValue)
            .OrderBy(x => x.Rank).ThenBy(x => x.Dx.Description.Length)
            .Select(x => x.Dx).Take(max).ToList();
    }

    /// <summary>0 when the name starts with the query's first word, 1 when it only holds every query word, else no match.</summary>
    private static int Rank(List<string> query, string[] name)
    {
        foreach (var w in query)
            if (!name.Any(n => n.StartsWith(w, StringComparison.Ordinal))) return int.MaxValue;
        return name[0].StartsWith(query[0], StringComparison.Ordinal) ? 0 : 1;
    }

    private static bool InOrder(List<string> words, string[] name)
    {
        var at = 0;
        foreach (var w in name)
        {
            at = words.IndexOf(w, at);
            if (at < 0) return false;
            at++;
        }
        return true;
    }

    /// <summary>The comparison form of a code: upper case, letters and digits only ("j06.9" → "J069").</summary>
    private static string CodeKey(string code) =>
        new((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
