/*
 * Turns a dictated prescription into an RxDraft by tokenizing the text, marking patient-name words
 * so they cannot match as drugs, and scanning the remaining tokens for drug mentions through the
 * lexicon, the brand index and one typo-correction retry. Tokens before the first mention go to
 * ParseHeader for name, sex, age, document number, CIE-10 code and diagnosis. Each mention owns
 * the tokens up to the next mention, and ParseItem reads them as clauses rewritten into a tagged
 * canonical string that a chain of regexes turns into concentration, form, frequency, dose,
 * duration, route and quantity. Clauses that are not dosing text go into one shared notes list,
 * which header and items fill in dictation order and which becomes Instructions.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RaldaRix.Core.Clinical;

/// <summary>
/// Turns spoken Spanish into a structured prescription draft, fully offline.
///
/// Pipeline: tokenize (accent/number-aware) → separate the patient's name, age,
/// CIE-10 and diagnosis text → find each drug by longest-match against the catalog
/// (brands welcome, with typo correction) → cut the dictation at drug
/// boundaries → give each drug its clause's dose, frequency and duration.
///
/// Every decision is made on diacritic-free tokens; nothing calls a model or the network.
/// </summary>
public sealed partial class DictationParser
{
    public DictationParser(DrugLexicon drugs, DiagnosisLexicon diagnoses)
    {
        Drugs = drugs;
        Diagnoses = diagnoses;
    }

    public DrugLexicon Drugs { get; }
    public DiagnosisLexicon Diagnoses { get; }

    /// <summary>
    /// Builds a parser over the seed drug and diagnosis lexicons.
    /// </summary>
    public static DictationParser CreateDefault() => new(DrugLexicon.CreateSeed(), DiagnosisLexicon.CreateSeed());

    // ---- Vocabulary -----------------------------------------------------------

    static readonly Dictionary<string, string> UnitWords = new()
    {
        ["mg"] = "mg", ["mgs"] = "mg", ["miligramo"] = "mg", ["miligramos"] = "mg",
        ["g"] = "g", ["gr"] = "g", ["grs"] = "g", ["gramo"] = "g", ["gramos"] = "g",
        ["mcg"] = "mcg", ["ug"] = "mcg", ["microgramo"] = "mcg", ["microgramos"] = "mcg",
        ["ml"] = "ml", ["cc"] = "ml", ["mililitro"] = "ml", ["mililitros"] = "ml",
        ["ui"] = "ui", ["%"] = "%",
    };

    /// <summary>
    /// Maps spoken form words, singular and plural, to the display form; Canonical writes a key as
    /// "#" plus the spoken word (e.g. "#pastillas"), and FormFromTag maps that tag back to
    /// "Tableta".
    /// </summary>
    static readonly Dictionary<string, string> FormWords = new()
    {
        ["tableta"] = "Tableta", ["tabletas"] = "Tableta", ["tab"] = "Tableta", ["tabs"] = "Tableta",
        ["comprimido"] = "Tableta", ["comprimidos"] = "Tableta", ["pastilla"] = "Tableta",
        ["pastillas"] = "Tableta", ["grageas"] = "Tableta", ["gragea"] = "Tableta",
        ["capsula"] = "Cápsula", ["capsulas"] = "Cápsula",
        ["jarabe"] = "Jarabe", ["suspension"] = "Suspensión", ["gotas"] = "Gotas",
        ["crema"] = "Crema", ["unguento"] = "Ungüento", ["pomada"] = "Ungüento", ["gel"] = "Gel",
        ["locion"] = "Loción", ["solucion"] = "Solución",
        ["ampolla"] = "Ampolla", ["ampollas"] = "Ampolla", ["ampolleta"] = "Ampolla", ["ampolletas"] = "Ampolla",
        ["inyectable"] = "Inyectable", ["inyeccion"] = "Inyectable", ["inyecciones"] = "Inyectable",
        ["ovulo"] = "Óvulo", ["ovulos"] = "Óvulo",
        ["supositorio"] = "Supositorio", ["supositorios"] = "Supositorio",
        ["inhalador"] = "Inhalador", ["sobre"] = "Sobre", ["sobres"] = "Sobre",
        ["parche"] = "Parche", ["parches"] = "Parche", ["spray"] = "Spray", ["aerosol"] = "Spray",
        ["colirio"] = "Colirio",
        ["jabon"] = "Jabón", ["jabones"] = "Jabón",
        ["champu"] = "Champú", ["shampoo"] = "Champú",
        ["espuma"] = "Espuma", ["polvo"] = "Polvo", ["polvos"] = "Polvo",
        ["infusion"] = "Infusión", ["infusiones"] = "Infusión",
        ["filtrante"] = "Infusión", ["filtrantes"] = "Infusión",
        ["cremas"] = "Crema", ["geles"] = "Gel", ["lociones"] = "Loción", ["unguentos"] = "Ungüento",
        ["pomadas"] = "Ungüento", ["jarabes"] = "Jarabe", ["suspensiones"] = "Suspensión",
        ["soluciones"] = "Solución", ["inhaladores"] = "Inhalador", ["dispositivo"] = "Dispositivo",
    };

    static readonly Dictionary<string, string> DoseWords = new()
    {
        ["cucharadita"] = "cucharadita", ["cucharaditas"] = "cucharadita",
        ["cucharada"] = "cucharada", ["cucharadas"] = "cucharada",
        ["gota"] = "gota", ["puff"] = "inhalación", ["puffs"] = "inhalación",
        ["inhalacion"] = "inhalación", ["inhalaciones"] = "inhalación", ["aplicacion"] = "aplicación",
        ["aplicaciones"] = "aplicación", ["unidad"] = "unidad", ["unidades"] = "unidad",
        ["taza"] = "taza", ["tazas"] = "taza",
    };

    /// <summary>
    /// Tried in this order against the item's canonical dosing text and the first pattern that
    /// matches sets the route, so a clause saying both "oral" and "sublingual" yields "Vía oral".
    /// Patterns are accent-free because they run on normalized tokens; with no match the route
    /// falls back to the form's default.
    /// </summary>
    static readonly (Regex Rx, string Description)[] Routes =
    {
        (new Regex(@"\b(via oral|oral|por boca|vo)\b"), "Vía oral"),
        (new Regex(@"\b(sublingual|debajo de la lengua)\b"), "Vía sublingual"),
        (new Regex(@"\b(intramuscular|im)\b"), "Vía intramuscular"),
        (new Regex(@"\b(endovenos[oa]|intravenos[oa]|ev|iv)\b"), "Vía endovenosa"),
        (new Regex(@"\b(subcutane[oa]|sc)\b"), "Vía subcutánea"),
        (new Regex(@"\b(inhalatoria|inhalad[oa])\b"), "Vía inhalatoria"),
        (new Regex(@"\b(oftalmic[oa]|en (el|los|cada) ojos?)\b"), "Vía oftálmica"),
        (new Regex(@"\b(otic[oa]|en (el|los|cada) oidos?)\b"), "Vía ótica"),
        (new Regex(@"\b(nasal|en (la|cada) (nariz|fosa nasal))\b"), "Vía nasal"),
        (new Regex(@"\b(vaginal)\b"), "Vía vaginal"),
        (new Regex(@"\b(rectal)\b"), "Vía rectal"),
        (new Regex(@"\b(topic[oa]|en la piel|en la zona)\b"), "Vía tópica"),
    };

    /// <summary>
    /// A clause that begins with one of these words becomes a note instead of dosing text, with an
    /// exception for "tomar" followed by a dose; IsVocabulary also keeps these words from being
    /// matched or corrected as drugs.
    /// </summary>
    static readonly HashSet<string> InstructionStarters = new()
    {
        "indicaciones", "indicacion", "recomendaciones", "recomendacion", "control", "controlar",
        "regresar", "volver", "reevaluar", "cita", "dieta", "reposo", "abundante", "abundantes",
        "evitar", "no", "acudir", "beber", "tomar", "hidratacion", "observaciones",
    };

    /// <summary>
    /// Words that end a patient-name run in both PatientNameTokens and ParseHeader; they also count
    /// as parser vocabulary for drug matching.
    /// </summary>
    static readonly HashSet<string> NameStop = new()
    {
        "con", "edad", "dni", "documento", "anos", "ano", "diagnostico", "dx",
        "sexo", "masculino", "femenino", "varon", "mujer", "tiene", "que", "presenta",
        "cie", "historia", "por", "sin", "y",
    };

    /// <summary>
    /// Body sites matched by SiteRx's "site" group, each paired with its article so TopicalDose can
    /// write "Lavar el rostro" or "Capa fina en la piel".
    /// </summary>
    static readonly Dictionary<string, string> Sites = new()
    {
        ["rostro"] = "el rostro", ["cara"] = "la cara", ["piel"] = "la piel",
        ["zona afectada"] = "la zona afectada", ["zonas afectadas"] = "las zonas afectadas",
        ["zona expuesta"] = "la zona expuesta", ["zonas expuestas"] = "las zonas expuestas",
        ["lesiones"] = "las lesiones", ["lesion"] = "la lesión",
        ["cuero cabelludo"] = "el cuero cabelludo", ["cabello"] = "el cabello", ["cuerpo"] = "el cuerpo",
        ["axilas"] = "las axilas", ["pies"] = "los pies", ["manos"] = "las manos", ["labios"] = "los labios",
        ["unas"] = "las uñas", ["espalda"] = "la espalda", ["pecho"] = "el pecho", ["cuello"] = "el cuello",
        ["zona"] = "la zona",
    };

    // ---- Parse ----------------------------------------------------------------

    private sealed record Mention(int Start, int Len, DrugEntry Entry, BrandMention? Brand);

    /// <summary>
    /// Null text is treated as empty; empty input returns a draft with no items and no warnings.
    /// Mentions are collected in token order and never overlap, so items keep the order in which
    /// drugs were dictated.
    /// </summary>
    public RxDraft Parse(string text)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var draft = new RxDraft();
        var tokens = SpanishText.Tokenize(text ?? "");

        // 1. The patient's name ("paciente es juan carlos perez") must never match as a drug.
        var patientNameTokens = PatientNameTokens(tokens);

        // 2. Find every drug mention.
        var mentions = new List<Mention>();
        for (var i = 0; i < tokens.Count; i++)
        {
            // Once at least one drug is found, a closing word such as "indicaciones" ends the
            // scan: later drug names become part of the last segment and end up in notes. Before
            // any drug the word is ignored here and left to the header.
            if (tokens[i].IsWord("indicaciones", "recomendaciones", "observaciones") && mentions.Count > 0)
            {
                break;
            }
            // Tokens taken as the patient's name are never tried as drug starts.
            if (patientNameTokens[i]) continue;

            var match = FindMention(tokens, i);
            if (match is not null)
            {
                // A lone form word right after the previous drug, with no punctuation between, belongs to that drug.
                if (match.Brand is null && match.Len == 1 && FormWords.ContainsKey(tokens[i].Norm)
                    && mentions.Count > 0 && !PunctBetween(tokens, mentions[^1].Start + mentions[^1].Len, i)) match = null;
            }
            // Skips the tokens the mention consumed; a two-token match at i = 3 makes the loop
            // resume at i = 5.
            if (match is not null)
            {
                mentions.Add(match);
                i += match.Len - 1;
            }
        }

        // With no drug, the whole dictation is header, so name, age and diagnosis still get filled
        // and the rest becomes notes.
        var headerEnd = mentions.Count > 0 ? mentions[0].Start : tokens.Count;
        var notes = new List<string>();
        // The header adds its notes first and the items append theirs afterwards, so Instructions
        // follow the order of the dictation.
        ParseHeader(text ?? "", tokens.GetRange(0, headerEnd), draft, notes);

        // 3. Cut the segments: each drug owns the words until the next drug.
        for (var m = 0; m < mentions.Count; m++)
        {
            var mention = mentions[m];
            var start = mention.Start;
            var len = mention.Len;
            // A segment excludes the drug's own tokens: a one-token mention at 4 with the next at
            // 10 gives tokens 5 to 9 (10 − 4 − 1 = 5 tokens).
            var end = m + 1 < mentions.Count ? mentions[m + 1].Start : tokens.Count;
            var seg = tokens.GetRange(start + len, end - start - len);
            // The drug's spoken words are passed for brand warnings, and only the last item sends
            // its trailing non-dosing clauses to the notes without a drug prefix.
            var item = ParseItem(text ?? "", mention, Slice(text ?? "", tokens.GetRange(start, len)), seg, notes, m == mentions.Count - 1);
            // SourceText spans the drug name and its segment in the original spelling.
            item.SourceText = Slice(text ?? "", tokens.GetRange(start, end - start));
            draft.Items.Add(item);
        }

        // Each note is trimmed, stripped of trailing dots and commas, capitalized, and joined with
        // ". "; notes ["reposo,", "volver en 3 dias"] become "Reposo. Volver en 3 dias." once the
        // final period is added.
        draft.Instructions = string.Join(". ", notes.Select(n => SpanishText.Capitalize(n.Trim().TrimEnd('.', ','))).Where(n => n.Length > 0));
        if (draft.Instructions.Length > 0) draft.Instructions += ".";

        // 4. Cross-item sanity: duplicates are usually two items the speaker meant as one.
        foreach (var group in draft.Items.GroupBy(i => i.Dci).Where(g => g.Count() > 1))
            draft.Warnings.Add($"{group.Key} aparece {group.Count()} veces.");
        // Only dictation that produced tokens but no item gets this hint.
        if (draft.Items.Count == 0 && tokens.Count > 0)
            draft.Warnings.Add("No reconocí ningún medicamento. Dígalo por su nombre genérico (DCI) o su marca, por ejemplo \"paracetamol\" o \"Panadol\".");

        // TimeSpan ticks are 100-nanosecond units, so dividing by 10 gives microseconds.
        draft.ElapsedMicroseconds = clock.Elapsed.Ticks / 10;
        return draft;
    }

    /// <summary>
    /// The lexicon match and the brand match both start at token i. requireConcentration is passed
    /// true when the lexicon found nothing or only a fuzzy match, and false when it found an exact
    /// one. If neither matches, one corrected spelling of the word is tried.
    /// </summary>
    private Mention? FindMention(List<Token> tokens, int i, bool allowCorrection = true)
    {
        var lexical = Drugs.MatchDetailed(tokens, i);
        var brand = Drugs.Index?.MatchBrand(tokens, i, IsPlainWord, requireConcentration: lexical is not { Fuzzy: false });

        // A brand wins over a lexicon match unless the lexicon match is longer, or as long and a generic name (DCI).
        if (brand is not null && (lexical is null || brand.Length > lexical.Value.Length
                                  || brand.Length == lexical.Value.Length && !lexical.Value.IsDci))
        {
            // The brand's first candidate supplies the DCI; when the lexicon has no entry for it,
            // an entry is built from the brand info with "mg" as default unit and no flags.
            var info = brand.Candidates[0];
            var lexicalEntry = Drugs.Get(info.Dci) ?? new DrugEntry(info.Dci, info.Form, "mg", Array.Empty<string>(), DrugFlags.None, null, null, info.Category);
            return new Mention(i, brand.Length, lexicalEntry, brand);
        }

        if (lexical is { } m) return new Mention(i, m.Length, m.Entry, null);
        // Correction is attempted only on the first call, only for word tokens, and never for
        // parser vocabulary or diagnosis words, so "control" or "faringitis" are not bent into
        // drug names.
        if (!allowCorrection || Drugs.Index is null || tokens[i].Kind != TokenKind.Word || IsPlainWord(tokens[i].Norm)) return null;
        var fixedWord = Drugs.Index.Correct(tokens[i].Norm, IsPlainWord);
        // Retries on a copy of the token list with only token i's Norm replaced; indices are
        // unchanged, so the returned Start and Len fit the original list, and allowCorrection
        // false limits the retry to one level.
        return fixedWord is null ? null : FindMention([.. tokens.Select((t, n) => n == i ? t with { Norm = fixedWord } : t)], i, false);
    }

    /// <summary>Words of the parser's own vocabulary: never a drug, and never corrected as a typo.</summary>
    static bool IsVocabulary(string w) => UnitWords.ContainsKey(w) || FormWords.ContainsKey(w)
        || DoseWords.ContainsKey(w) || InstructionStarters.Contains(w) || NameStop.Contains(w)
        || DrugIndex.FormOfWord(w) is not null;

    /// <summary>
    /// Used as the filter for brand matching and typo correction: parser vocabulary plus any word
    /// the diagnosis lexicon knows.
    /// </summary>
    private bool IsPlainWord(string w) => IsVocabulary(w) || Diagnoses.ContainsWord(w);

    /// <summary>
    /// Checks the half-open range [from, to), bounded by the list length; Parse calls it from the
    /// end of the previous mention up to the current token.
    /// </summary>
    private static bool PunctBetween(List<Token> tokens, int from, int to)
    {
        for (var p = from; p < to && p < tokens.Count; p++) if (tokens[p].Kind == TokenKind.Punct) return true;
        return false;
    }

    /// <summary>
    /// Marks up to six words after each title word such as "paciente" or "señora", after skipping
    /// filler like "es" or "se llama". A run stops at a NameStop word, a non-word token, or "de"
    /// followed by a number: in "paciente es juan perez de 5 años" only "juan" and "perez" are
    /// marked. Unlike ParseHeader, every title word is followed, not just the first.
    /// </summary>
    static bool[] PatientNameTokens(List<Token> h)
    {
        var isName = new bool[h.Count];
        for (var i = 0; i < h.Count; i++)
        {
            if (!h[i].IsWord("paciente", "nombre", "senor", "senora", "senorita", "nino", "nina", "sr", "sra", "srta")) continue;
            var k = i + 1; var taken = 0;
            while (k < h.Count && h[k].IsWord("el", "la", "es", "se", "llama")) k++;
            while (k < h.Count && taken < 6 && h[k].Kind == TokenKind.Word && !NameStop.Contains(h[k].Norm)
                   && !(h[k].Norm == "de" && k + 1 < h.Count && h[k + 1].Kind == TokenKind.Number))
            { isName[k] = true; k++; taken++; }
        }

        return isName;
    }

    /// <summary>
    /// Walks the header tokens, flagging every token it recognizes in claimed; Clauses then cuts
    /// the unclaimed rest at punctuation and at claimed tokens, and those pieces become the
    /// diagnosis text or notes.
    /// </summary>
    private void ParseHeader(string text, List<Token> h, RxDraft d, List<string> notes)
    {
        var claimed = new bool[h.Count];
        for (var i = 0; i < h.Count; i++)
        {
            var t = h[i];

            // "paciente es juan carlos perez"
            if (t.IsWord("paciente", "nombre", "senor", "senora", "senorita", "nino", "nina", "sr", "sra", "srta") && d.PatientName.Length == 0)
            {
                // A title word sets the sex even when no name follows it.
                if (t.IsWord("senor", "sr", "nino")) d.Sex = "M";
                if (t.IsWord("senora", "sra", "senorita", "srta", "nina")) d.Sex = "F";
                claimed[i] = true;
                var k = i + 1;
                while (k < h.Count && h[k].IsWord("el", "la", "es", "se", "llama")) claimed[k++] = true;

                var name = new List<Token>();
                while (k < h.Count && name.Count < 6 && h[k].Kind == TokenKind.Word && !NameStop.Contains(h[k].Norm)
                       && !(h[k].Norm == "de" && k + 1 < h.Count && h[k + 1].Kind == TokenKind.Number))
                {
                    name.Add(h[k]); claimed[k] = true; k++;
                }
                // Only the first title word that yields at least one name word fills PatientName;
                // a later title word is ignored once it is set.
                if (name.Count > 0) d.PatientName = SpanishText.TitleCase(Slice(text, name));
                // Resumes the loop at the first token after the name.
                i = k - 1;
                continue;
            }

            // "5 años" / "de 2 años"
            if (t.Kind == TokenKind.Number && i + 1 < h.Count && h[i + 1].IsWord("anos", "ano", "meses", "mes"))
            {
                // Ages in months are stored as 0 with the months kept as a note, so "8 meses"
                // gives Age 0 and "Edad: 8 meses"; casting to int drops any fraction of a year.
                d.Age = h[i + 1].Norm.StartsWith("mes") ? 0 : (int)t.Value;
                if (h[i + 1].Norm.StartsWith("mes")) notes.Add($"Edad: {SpanishText.FormatNumber(t.Value)} meses");
                claimed[i] = claimed[i + 1] = true;
                // Claims the lead-in words too, so "edad de 5 años" leaves no stray "edad de" to
                // be read as diagnosis text.
                if (i > 0 && h[i - 1].IsWord("de", "edad")) claimed[i - 1] = true;
                if (i > 1 && h[i - 1].IsWord("de") && h[i - 2].IsWord("edad")) claimed[i - 2] = true;
                i++;
                continue;
            }

            // "edad 5"
            if (t.IsWord("edad") && i + 1 < h.Count && h[i + 1].Kind == TokenKind.Number)
            {
                // Handles "edad 5"; here the number is taken as years.
                d.Age = (int)h[i + 1].Value;
                claimed[i] = claimed[i + 1] = true;
                i++;
                continue;
            }

            // "DNI X", "documento X" — keep the number as typed
            if (t.IsWord("dni", "documento", "carnet", "ce"))
            {
                claimed[i] = true;
                var k = i + 1;
                // At most one filler word such as "numero" is skipped before the digits.
                if (k < h.Count && h[k].IsWord("numero", "de", "identidad", "nacional")) claimed[k++] = true;
                var digits = "";
                // Consecutive number tokens are concatenated, keeping only the digit characters of
                // each token's original text, until at least 12 digits have been collected.
                while (k < h.Count && h[k].Kind == TokenKind.Number && digits.Length < 12)
                {
                    digits += h[k].Orig.Where(char.IsDigit).Aggregate("", (a, c) => a + c);
                    claimed[k++] = true;
                }
                // Fewer than 8 digits are not stored, but the tokens stay claimed and are not read
                // as diagnosis text.
                if (digits.Length >= 8) d.DocumentNumber = digits;
                i = k - 1;
                continue;
            }

            if (t.IsWord("masculino", "varon", "hombre")) { d.Sex = "M"; claimed[i] = true; continue; }
            if (t.IsWord("femenino", "mujer", "gestante")) { d.Sex = "F"; claimed[i] = true; continue; }
            if (t.IsWord("sexo")) { claimed[i] = true; continue; }

            // "F81.0" → tokenized as letter + number; the decimal part may be spoken as its own number.
            if (t.Kind == TokenKind.Word && t.Norm.Length == 1 && char.IsLetter(t.Norm[0])
                && i + 1 < h.Count && h[i + 1].Kind == TokenKind.Number && h[i + 1].Orig.Length >= 2 && char.IsDigit(h[i + 1].Orig[1]))
            {
                // A decimal comma is rewritten as a dot so "F81,0" and "F81.0" look up the same
                // code.
                var code = t.Norm + h[i + 1].Orig.Replace(',', '.');
                var decimals = i + 2;
                // A one-digit number spoken after a code without decimals becomes its decimal: "F
                // 81 0" gives "F81.0".
                if (!code.Contains('.') && decimals < h.Count && h[decimals].Kind == TokenKind.Number && h[decimals].Orig.Length == 1)
                    code += "." + h[decimals++].Orig;
                var dx = Diagnoses.ByCode(code);
                // A code unknown to the catalog is still kept, uppercased.
                d.Cie10 = dx?.Code ?? code.ToUpperInvariant();
                if (dx is not null && d.DiagnosisText.Length == 0) d.DiagnosisText = dx.Description;
                for (var k = i; k < decimals; k++) claimed[k] = true;
                if (i > 0 && h[i - 1].IsWord("cie", "codigo")) claimed[i - 1] = true;
                // The loop continues after the last token used for the code.
                i = decimals - 1;
            }
        }

        // Any spoken description that is not a code is the presumptive diagnosis.
        foreach (var clause in Clauses(h, claimed))
        {
            // Clauses made only of numbers or punctuation are skipped.
            if (clause.Where(t => t.Kind == TokenKind.Word).ToList() is not { Count: > 0 }) continue;
            var lead = 0;
            while (lead < clause.Count && clause[lead].IsWord("diagnostico", "dx", "con", "de", "por", "diagnosticado", "presenta", "tiene", "cuadro", "10", "cie")) lead++;
            var body = clause.Skip(lead).ToList();
            if (body.Count == 0) continue;
            var text2 = Slice(text, body);

            // Keep the presumptive diagnosis; use the catalog to fill the code when one exists.
            if (d.DiagnosisText.Length == 0 || (d.Cie10.Length == 0 && Diagnoses.Find(text2) is not null))
            {
                var match = Diagnoses.Find(text2);
                d.DiagnosisText = SpanishText.Capitalize(text2.Trim());
                if (match is not null && d.Cie10.Length == 0) d.Cie10 = match.Code;
            }
            else notes.Add(text2);
        }
    }

    /// <summary>
    /// Two-part strengths in canonical text, where "/" is its own token: "875 / 125 mg" becomes
    /// "875/125 mg".
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+)?) / (\d+(?:\.\d+)?) (mg|g|mcg)\b")]
    private static partial Regex ComboRx();
    /// <summary>
    /// Number plus unit, optionally per volume: "250 mg / 5 ml" becomes "250 mg/5 ml" and "5 mg /
    /// ml" becomes "5 mg/ml".
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+)?) (mg|g|mcg|ui|%)(?: / (?:(\d+(?:\.\d+)?) )?ml)?")]
    private static partial Regex ConcRx();
    /// <summary>
    /// A unitless number only at the very start of the dosing text, optionally after "de", "en" or
    /// "a", and not followed by a frequency or duration word.
    /// </summary>
    [GeneratedRegex(@"^(?:de |en |a )?(\d+(?:\.\d+)?)\b(?! (?:veces|vez|horas?|h|dias?|semanas?|meses?)\b)")]
    private static partial Regex BareConcRx();
    /// <summary>
    /// "cada 8 horas" or a bare "cada 8" count as hours; the lookahead leaves "cada 2 dias" to
    /// EveryDaysRx.
    /// </summary>
    [GeneratedRegex(@"cada (\d+(?:\.\d+)?)\b(?: (horas?|h|hrs|hs)\b)?(?! (?:dias?|semanas?|mes|meses))")]
    private static partial Regex EveryHoursRx();
    /// <summary>
    /// "3 veces al dia" or "2 veces diarias"; the count lands in group 1 or group 2 depending on
    /// the wording.
    /// </summary>
    [GeneratedRegex(@"(\d+) (?:veces|vez) (?:al|por|cada|en el) dia|(\d+) (?:veces|vez) diari")]
    private static partial Regex TimesPerDayRx();
    /// <summary>
    /// An interval in days, e.g. "cada 2 dias".
    /// </summary>
    [GeneratedRegex(@"cada (\d+) dias?")]
    private static partial Regex EveryDaysRx();
    /// <summary>
    /// A number after a dosing verb, not followed by "veces", with an optional form tag, dose tag
    /// or "ml" as its unit.
    /// </summary>
    [GeneratedRegex(@"(?:tomar|tome|dar|darle|aplicar|aplique|administrar|colocar|inhalar|dosis(?: de)?) (\d+(?:\.\d+)?)(?! (?:veces|vez)\b)(?: (#\w+|@\w+|ml))?")]
    private static partial Regex DoseVerbRx();
    /// <summary>
    /// A number directly before a frequency or timing cue, for dictations without a verb such as "1
    /// #tableta cada 8 horas".
    /// </summary>
    [GeneratedRegex(@"(?:^| )(\d+(?:\.\d+)?)\b(?: (#\w+|@\w+|ml))?(?= cada | \d+ (?:veces|vez)| al dia| diari| en la noche| por la (?:noche|manana)| en ayunas| antes| despues| condicional| si )")]
    private static partial Regex DoseBeforeFreqRx();
    /// <summary>
    /// A count of days, weeks or months that is not an interval ("cada 3 dias") and does not start
    /// inside a number like "2.5".
    /// </summary>
    [GeneratedRegex(@"(?<!cada )(?<![\d.])(\d+(?:\.\d+)?) (dias?|semanas?|mes|meses)\b")]
    private static partial Regex DurationRx();
    /// <summary>
    /// An explicit quantity to dispense, e.g. "cantidad 20 #tabletas" or "total 2 frascos"; without
    /// a unit the form's unit is used.
    /// </summary>
    [GeneratedRegex(@"(?:cantidad|total|numero|entregar|dispensar|despachar|#)(?: de)? (\d+)(?: (#\w+|frascos?|cajas?|tubos?|blisters?|potes?|pomos?|latas?|barras?|envases?))?")]
    private static partial Regex QuantityRx();
    /// <summary>
    /// A container count said without a quantity word, e.g. "2 frascos".
    /// </summary>
    [GeneratedRegex(@"(\d+) (frascos?|cajas?|tubos?|blisters?|potes?|pomos?|latas?|barras?|envases?)\b")]
    private static partial Regex ContainerRx();
    /// <summary>
    /// A count of "unidad" dose words, used only for forms measured in units.
    /// </summary>
    [GeneratedRegex(@"(\d+) @unidad\b")]
    private static partial Regex UnitsRx();
    /// <summary>
    /// Sun protection factor, with "+" kept: "fps 50 +" becomes "FPS 50+".
    /// </summary>
    [GeneratedRegex(@"\b(?:fps|spf|factor(?: de proteccion(?: solar)?)?) (\d+)( \+)?")]
    private static partial Regex FpsRx();
    [GeneratedRegex(@"\b(?:en|lavar|lave|lavarse|sobre) (?:(?<all>todo |toda )?(?:el |la |los |las ))?(?<site>rostro|cara|piel|zonas? afectadas?|zonas? expuestas?|lesiones|lesion|cuero cabelludo|cabello|cuerpo|axilas|pies|manos|labios|unas|espalda|pecho|cuello|zona)\b")]
    private static partial Regex SiteRx();

    /// <summary>
    /// Splits the segment at punctuation, separates dosing clauses from notes, and joins the dosing
    /// clauses' canonical text into one string that every later rule reads. Concentration, form and
    /// catalog data come first, then frequency, dose, duration, route and quantity, each using
    /// earlier results. Warnings come from brand ambiguity, conditional totals and drug flags.
    /// </summary>
    private RxDraftItem ParseItem(string text, Mention mention, string spoken, List<Token> seg, List<string> notes, bool isLast)
    {
        var entry = mention.Entry;
        var item = new RxDraftItem
        {
            Drug = entry,
            Dci = entry.Dci,
            Category = entry.Category,
        };
        var clauses = new List<List<Token>>();

        string? conditional = null;
        var stopped = false;
        foreach (var clause in Clauses(seg, null))
        {
            var canon = Canonical(clause);
            // "tomar" both starts instructions and doses: "tomar 1 #tableta" stays dosing text
            // because DoseVerbRx matches it, while "tomar abundante agua" becomes a note.
            var isInstruction = clause.Count > 0 && InstructionStarters.Contains(clause[0].Norm)
                                && !(clause[0].Norm == "tomar" && DoseVerbRx().IsMatch(canon));
            // A clause counts as dosing text if its canonical form has a digit, a form or dose
            // tag, or a dosing cue word such as "cada", "via" or "aplicar".
            var usesIt = Usable(canon);

            if (stopped || isInstruction || !usesIt)
            {
                // Clauses without dosing words become notes; after the last drug, everything that follows is.
                var noteText = Slice(text, clause);
                if (noteText.Length > 0)
                {
                    notes.Add(isLast ? noteText : $"{entry.Dci}: {noteText}");
                    // For the last drug the first note ends dosing, so "controlar en 3 dias" after
                    // an instruction is not read as a duration.
                    if (isLast) stopped = true;
                }
                continue;
            }

            clauses.Add(clause);

            // "si dolor", "en caso de fiebre" — the condition stays with this drug's frequency.
            var sayAt = clause.FindIndex(t => t.IsWord("si", "condicional", "prn") || (t.IsWord("caso") && clause.IndexOf(t) > 0 && clause[clause.IndexOf(t) - 1].IsWord("en")));
            // "si", "condicional", "prn" or "en caso" starts a condition, which runs until "cada",
            // "durante", "via" or a number, minus trailing connectors. "en caso de fiebre por 3
            // dias" stops at "3", drops "por" and gives "en caso de fiebre"; "si dolor cada 8
            // horas" gives "si dolor". A later clause's condition replaces an earlier one.
            if (sayAt >= 0)
            {
                if (clause[sayAt].IsWord("caso")) sayAt--;
                var cutAt = sayAt + 1;
                while (cutAt < clause.Count && !clause[cutAt].IsWord("cada", "durante", "via") && clause[cutAt].Kind != TokenKind.Number) cutAt++;
                while (cutAt > sayAt + 1 && clause[cutAt - 1].IsWord("por", "durante", "x", "y", "hasta")) cutAt--;
                conditional = Slice(text, clause.GetRange(sayAt, cutAt - sayAt)).Trim();
            }
        }

        // The joined canonical text of the dosing clauses only; notes never reach the regexes
        // below.
        var all = string.Join(" ", clauses.Select(Canonical));

        // A sun protection factor replaces the concentration and is taken out before the other rules run.
        var fps = FpsRx().Match(all);
        // Removing the FPS text keeps "50" from being read again as a concentration or a dose.
        if (fps.Success)
        {
            item.Concentration = "FPS " + fps.Groups[1].Value + (fps.Groups[2].Success ? "+" : "");
            all = all.Remove(fps.Index, fps.Length);
        }
        var allCanonical = all;
        var combo = ComboRx().Match(all);
        var conc = ConcRx().Match(all);
        // Priority is two-part strength, then number with unit, then a bare leading number; an FPS
        // skips all three.
        if (!fps.Success)
        {
            if (combo.Success) item.Concentration = $"{combo.Groups[1].Value}/{combo.Groups[2].Value} {combo.Groups[3].Value}";
            else if (conc.Success)
            {
                var unitConc = conc.Groups[2].Value == "ui" ? "UI" : conc.Groups[2].Value;
                // "ui" is shown uppercase; the per-volume part is added only when the match
                // includes "ml".
                item.Concentration = conc.Groups[1].Value + " " + unitConc + (conc.Groups[0].Value.Contains("ml")
                    ? "/" + (conc.Groups[3].Success ? conc.Groups[3].Value + " " : "") + "ml" : "");
            }
            else
            {
                // A bare number right after the name ("paracetamol 500 tableta") takes the drug's default unit, unless it reads as a dose.
                var bare = BareConcRx().Match(all);
                if (bare is { Success: true })
                {
                    var bareVal = double.Parse(bare.Groups[1].Value, CultureInfo.InvariantCulture);
                    var after = all[(bare.Index + bare.Length)..].TrimStart();
                    // A bare number reads as a dose when a form tag follows and it is under 100,
                    // or when "cada" follows and it is under 20, and values under 5 are never a
                    // concentration. "500 #tableta" gives "500" plus the default unit; "1
                    // #tableta" gives nothing.
                    var doseLike = after.StartsWith('#') && bareVal < 100 || (after.StartsWith("cada") && bareVal < 20);
                    if (!doseLike && bareVal >= 5) item.Concentration = bare.Groups[1].Value + " " + entry.DefaultUnit;
                }
            }
        }

        // The first form tag in the dosing text decides the form.
        var tag = Regex.Match(all, @"#(\w+)");
        // A device keeps its own form whatever form word was said.
        if (SpanishText.Normalize(entry.DefaultForm) == "dispositivo") tag = Match.Empty;
        item.Form = tag.Success ? FormFromTag(tag.Groups[1].Value) : entry.DefaultForm;

        // A brand mention narrows to its catalog products; a generic name only fills gaps from the
        // catalog.
        if (mention.Brand is { } brand) ApplyBrand(item, brand, spoken, tag.Success);
        else FillFromCatalog(item);

        // The form's unit word and whether the form is counted in loose units.
        var (formUnit, oneLooseUnit) = FormUnit(item.Form);

        // Frequency -----------------------------------------------------------
        double? hoursBetween = null;
        var frequency = "";
        // The branches form one chain and the first match wins. "3 veces al dia" gives 8 hours,
        // "Cada 8 horas"; once per day gives "Cada 24 horas"; a count of 0 matches but leaves both
        // unset.
        if (TimesPerDayRx().Match(all) is { Success: true } perDay)
        {
            var times = int.Parse(perDay.Groups[1].Success ? perDay.Groups[1].Value : perDay.Groups[2].Value, CultureInfo.InvariantCulture);
            if (times > 0) { hoursBetween = 24.0 / times; frequency = times == 1 ? "Cada 24 horas" : "Cada " + SpanishText.FormatNumber(24.0 / times) + " horas"; }
        }
        else if (EveryHoursRx().Match(all) is { Success: true } eh)
        {
            // Fractional intervals are kept, e.g. "cada 1.5 horas".
            hoursBetween = double.Parse(eh.Groups[1].Value, CultureInfo.InvariantCulture);
            frequency = "Cada " + SpanishText.FormatNumber(hoursBetween.Value) + " horas";
        }
        else if (EveryDaysRx().Match(all) is { Success: true } ed)
        {
            var days = int.Parse(ed.Groups[1].Value, CultureInfo.InvariantCulture);
            // "cada 2 dias" gives 48 hours and "Cada 2 días".
            hoursBetween = 24.0 * days;
            frequency = days == 1 ? "Cada 24 horas" : $"Cada {days} días";
        }
        else if (Regex.IsMatch(all, @"\b(cada dia|diari[oa]s?|diariamente|una vez al dia|al dia|por dia)\b")) { hoursBetween = 24; frequency = "Cada 24 horas"; }
        else if (Regex.IsMatch(all, @"\b(cada noche|en la noche|por la noche|por las noches|antes de dormir|al acostarse)\b")) { hoursBetween = 24; frequency = "Cada noche"; }
        else if (Regex.IsMatch(all, @"\b(en ayunas)\b")) { hoursBetween = 24; frequency = "Cada 24 horas, en ayunas"; }
        else if (Regex.IsMatch(all, @"\b(cada manana|por la manana|en la manana)\b")) { hoursBetween = 24; frequency = "Cada mañana"; }
        // N times a week
        else if (Regex.Match(all, @"\b(\d+) (?:veces|vez) (?:por|a la|cada|en la|x) semana\b") is { Success: true } weekly)
        {
            // "2 veces por semana" gives 168 / 2 = 84 hours between doses.
            var times = int.Parse(weekly.Groups[1].Value, CultureInfo.InvariantCulture);
            if (times > 0)
            {
                hoursBetween = 168.0 / times;
                frequency = times == 1 ? "Cada semana" : $"{times} veces por semana";
            }
        }
        else if (Regex.IsMatch(all, @"\b(cada semana|semanal|semanalmente)\b")) { hoursBetween = 168; frequency = "Cada semana"; }
        else if (Regex.Match(all, @"\b(despues|antes) de (?:cada comida|las comidas|las tres comidas)\b") is { Success: true } withMeals)
        {
            // Dosing with meals counts as three times a day for quantity totals.
            hoursBetween = 8;
            frequency = withMeals.Groups[1].Value == "antes" ? "Antes de cada comida" : "Después de cada comida";
        }
        else if (Regex.IsMatch(all, @"\b(antes de (salir|exponerse|la exposicion)|al salir)\b"))
            frequency = "Antes de exponerse al sol";

        // A condition is appended to a frequency, "Cada 8 horas, si dolor", or stands alone as
        // "Condicional: si dolor".
        if (conditional != null) frequency = frequency.Length > 0 ? frequency + ", " + conditional : "Condicional: " + conditional;
        item.Frequency = frequency;

        // Dose ----------------------------------------------------------------
        var doseMatch = DoseVerbRx().Match(allCanonical) is { Success: true } verb ? verb : DoseBeforeFreqRx().Match(allCanonical);
        // The dose comes from a verb pattern first, else from a number before a frequency cue; its
        // unit defaults to the form's unit.
        double? doseNumber = null;
        var doseUnit = formUnit;
        // A dose match on the same number as the concentration is discarded, so "500 mg cada 8
        // horas" is not read as a dose of 500.
        if (doseMatch.Success && !(conc.Success && doseMatch.Groups[1].Index == conc.Index))
        {
            doseNumber = double.Parse(doseMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            if (doseMatch.Groups[2].Success)
            {
                var u = doseMatch.Groups[2].Value;
                // "ml" is kept, a dose tag loses its "@", and a form tag becomes that form's unit.
                doseUnit = u == "ml" ? "ml" : u.StartsWith('@') ? u[1..] : FormUnit(FormFromTag(u[1..])).Unit;
            }
            // More than 20 of a countable unit is not a dose.
            if (doseNumber > 20 && doseUnit is not ("ml" or "gota" or "unidad")) doseNumber = null;
        }
        // With a known concentration, a countable form and an interval, a dose that was not said
        // defaults to 1 of the form's unit.
        if (doseNumber is null && item.Concentration.Length > 0 && oneLooseUnit && hoursBetween != null) doseNumber = 1;

        // Topical forms dictated without a number get a where-and-how line instead of a dose.
        if (doseNumber is { } dn) item.Dose = SpanishText.FormatNumber(dn) + " " + Plural(doseUnit, dn);
        else if (PharmaForms.IsTopical(item.Form)) item.Dose = TopicalDose(item.Form, all, hoursBetween != null || frequency.Length > 0);

        // Duration ------------------------------------------------------------
        double? durationDays = null;
        // A single dose sets 0 days, which the quantity rules read as "dispense one dose".
        if (Regex.IsMatch(all, @"\b(dosis unica|unica dosis|una sola dosis|1 sola dosis|1 dosis|stat)\b")) { item.Duration = "Dosis única"; durationDays = 0; }
        else if (Regex.IsMatch(all, @"\b(uso continuo|permanente|indefinid[oa]|de por vida|tratamiento cronico)\b")) item.Duration = "Uso continuo";
        else if (DurationRx().Match(all) is { Success: true } dur)
        {
            var n = double.Parse(dur.Groups[1].Value, CultureInfo.InvariantCulture);
            var unit = dur.Groups[2].Value;
            // Weeks count 7 days and months 30: "2 semanas" gives 14 days, shown as "2 semanas".
            durationDays = unit.StartsWith("semana") ? n * 7 : unit.StartsWith("mes") ? n * 30 : n;
            var unitPlural = unit.StartsWith("semana") ? (n == 1 ? "semana" : "semanas")
                           : unit.StartsWith("mes") ? (n == 1 ? "mes" : "meses") : (n == 1 ? "día" : "días");
            item.Duration = SpanishText.FormatNumber(n) + " " + unitPlural;
        }

        // Route, quantity, warnings -------------------------------------------
        item.Route = Routes.FirstOrDefault(r => r.Rx.IsMatch(all)).Item2 ?? DefaultRoute(item.Form);

        // Quantity sources in order: explicit quantity words, container count, unit count for unit
        // forms, a single dose, then dose × takes per day × days.
        if (QuantityRx().Match(all) is { Success: true } q)
        {
            var qty = int.Parse(q.Groups[1].Value, CultureInfo.InvariantCulture);
            // A form tag maps to the form's unit and a container word loses its trailing "s", so
            // "frascos" is stored as "frasco" and pluralized again by count.
            var qUnit = q.Groups[2].Success ? (q.Groups[2].Value.StartsWith('#') ? FormUnit(FormFromTag(q.Groups[2].Value[1..])).Unit : q.Groups[2].Value.TrimEnd('s')) : formUnit;
            item.Quantity = $"{qty} {Plural(qUnit, qty)}";
        }
        else if (ContainerRx().Match(all) is { Success: true } cr)
        {
            var qty = int.Parse(cr.Groups[1].Value, CultureInfo.InvariantCulture);
            item.Quantity = $"{qty} {Plural(cr.Groups[2].Value.TrimEnd('s'), qty)}";
        }
        else if (formUnit == "unidad" && UnitsRx().Match(all) is { Success: true } ub)
        {
            var qty = int.Parse(ub.Groups[1].Value, CultureInfo.InvariantCulture);
            item.Quantity = $"{qty} {Plural("unidad", qty)}";
        }
        else if (doseNumber is { } dn2 && durationDays == 0) { item.Quantity = SpanishText.FormatNumber(Math.Ceiling(dn2)) + " " + Plural(doseUnit, Math.Ceiling(dn2)); item.QuantityComputed = true; }
        else if (doseNumber is { } dn3 && hoursBetween is { } hb && durationDays is { } days && days > 0 && hb > 0)
        {
            // Takes per day, e.g. 24 / 8 = 3.
            var times = 24 / hb;
            // total units = dose per take × takes per day × days of treatment
            if ((oneLooseUnit || doseUnit == "ml") && doseUnit == (oneLooseUnit ? formUnit : "ml"))
            {
                // Counted only when the dose is in the form's own unit for a countable form, or in
                // ml otherwise: 1 per take × 3 a day × 7 days = 21, and 5 ml × 2 × 5 days = 50 ml.
                var qty = Math.Ceiling(dn3 * times * days);
                item.Quantity = SpanishText.FormatNumber(qty) + " " + Plural(doseUnit, qty);
                item.QuantityComputed = true;
                // A conditional regimen may use fewer takes than the computed total.
                if (conditional != null) item.Warnings.Add("Cantidad calculada para el máximo de tomas; es condicional, revísela.");
            }
        }

        // A form sold by the container gets one suggested when no quantity was said.
        if (item.Quantity.Length == 0 && !oneLooseUnit && PharmaForms.Container(item.Form) is { } fill)
        {
            // Marked as suggested so it can be shown apart from a dictated quantity.
            item.Quantity = fill;
            item.QuantitySuggested = true;
        }

        // ApplyBrand may have replaced Drug with the brand's dominant DCI, so the flags follow the
        // final drug.
        var flags = item.Drug?.Flags ?? entry.Flags;
        if (flags.HasFlag(DrugFlags.Controlled))
            item.Warnings.Add("Puede requerir receta especial (estupefacientes/psicotrópicos). Verifique antes de emitir.");
        if (flags.HasFlag(DrugFlags.Antibiotic) && item.Duration.Length == 0)
            item.Warnings.Add("Antibiótico sin duración indicada.");

        return item;
    }

    /// <summary>The dose line of a topical form dictated without a number: where and how to apply it.</summary>
    private static string TopicalDose(string form, string all, bool hasFrequency)
    {
        string? where = null;
        if (SiteRx().Match(all) is { Success: true } m && Sites.TryGetValue(m.Groups["site"].Value, out var site))
            where = m.Groups["all"].Success ? (site.StartsWith("la ") ? "toda " : "todo ") + site : site;

        // Washing applies when a wash verb was said, or for soap and shampoo forms whose unit is
        // "aplicación".
        var wash = Regex.IsMatch(all, @"\b(lavar|lave|lavarse|lavado|lavados)\b") || (PharmaForms.Unit(form) == "aplicación" && SpanishText.Normalize(form) is "jabon" or "champu");
        // With a site, "Lavar el rostro"; without one, "1 aplicación" only if a wash verb or a
        // frequency was said, else empty.
        if (wash) return where is null ? (Regex.IsMatch(all, @"\b(lavar|lave|lavarse|lavado|lavados)\b") || hasFrequency ? "1 aplicación" : "") : "Lavar " + where;

        var thinLayer = Regex.IsMatch(all, @"\bcapa (fina|delgada)\b");
        var applied = Regex.IsMatch(all, @"\b(aplicar|aplique|aplicarse|untar|colocar|coloque|frotar|usar|use)\b|@aplicaci");
        // Nothing about amount, site, manner or frequency leaves the dose line empty.
        if (!thinLayer && !applied && where is null && !hasFrequency) return "";
        // E.g. "Capa fina en la piel" or "1 aplicación en el cuero cabelludo".
        return (thinLayer ? "Capa fina" : "1 aplicación") + (where is null ? "" : " en " + where);
    }

    // ---- Catalog resolution ---------------------------------------------------

    private void ApplyBrand(RxDraftItem item, BrandMention said, string spoken, bool formSaid)
    {
        // Flattens every candidate brand into (brand, product) pairs so form and concentration
        // filters act on products.
        var products = said.Candidates.SelectMany(b => b.Products.Select(p => (Info: b, P: p))).ToList();

        // The form and concentration the speaker said narrow the brand's products.
        if (formSaid) { var byForm = products.Where(x => SameForm(x.P.Form, item.Form)).ToList(); if (byForm.Count > 0) products = byForm; }
        // Concentration narrows the same way: a filter that would leave nothing is dropped, and a
        // catalog "500 mg/5 ml" counts as matching a spoken "500 mg".
        if (item.Concentration.Length > 0) { var byConc = products.Where(x => SameConcentration(x.P.Concentration, item.Concentration)).ToList(); if (byConc.Count > 0) products = byConc; }

        // The brand with the most surviving products is chosen; its products supply DCI, category,
        // form and concentration.
        var groups = products.GroupBy(x => x.Info).OrderByDescending(g => g.Count()).ToList();
        var chosen = groups[0].Key;
        var reference = groups[0].Select(x => x.P).ToList();

        item.Brand = chosen.Name;
        item.Dci = BrandInfo.Dominant(reference.Select(p => p.Dci));
        item.Drug = Drugs.Get(item.Dci) ?? item.Drug;
        item.Category = BrandInfo.Dominant(reference.Select(p => p.Category));
        var form = BrandInfo.Dominant(reference.Select(p => p.Form));
        // The catalog form applies only when the speaker named no form.
        if (!formSaid && form is { Length: > 0 }) item.Form = form;
        // A concentration is filled only when the chosen brand's products in this form share
        // exactly one.
        if (item.Concentration.Length == 0)
            item.Concentration = OnlyConcentration(reference.Where(p => SameForm(p.Form, item.Form))) ?? "";

        // Up to three brand names are listed when several fit; otherwise a typo-corrected brand
        // gets its own warning.
        if (groups.Count > 1)
            item.Warnings.Add($"«{spoken.Trim()}» puede ser {string.Join(" o ", groups.Take(3).Select(g => g.Key.Name))}. Revise la marca.");
        else if (said.Corrected)
            item.Warnings.Add($"Entendí «{chosen.Name}» por «{spoken.Trim()}». Revise la marca.");
    }

    /// <summary>
    /// Fills category and a unique concentration from the generic's catalog products; with no index
    /// or no products the item is left as dictated.
    /// </summary>
    private void FillFromCatalog(RxDraftItem item)
    {
        if (Drugs.Index is not { } i) return;
        var products = i.OfDci(item.Dci);
        if (products.Count == 0) return;
        if (item.Category.Length == 0) item.Category = BrandInfo.Dominant(products.Select(p => p.Category));
        if (item.Concentration.Length == 0)
            item.Concentration = OnlyConcentration(products.Where(p => SameForm(p.Form, item.Form))) ?? "";
    }

    /// <summary>The one concentration the products share, or null when there are several or none.</summary>
    private static string? OnlyConcentration(IEnumerable<DrugProduct> products)
    {
        // Concentrations are compared after SpanishText.Normalize with spaces removed; two
        // distinct values are enough to return null.
        var distinct = products.Select(p => p.Concentration.Trim()).Where(c => c.Length > 0)
                               .DistinctBy(c => SpanishText.Normalize(c).Replace(" ", "")).Take(2).ToList();
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>
    /// Forms compared after trimming and SpanishText.Normalize.
    /// </summary>
    private static bool SameForm(string a, string b) => SpanishText.Normalize(a.Trim()) == SpanishText.Normalize(b.Trim());

    /// <summary>
    /// Equal, or the catalog value starts with the spoken one, so "500mg/5ml" matches a spoken
    /// "500mg".
    /// </summary>
    private static bool SameConcentration(string a, string b) =>
        SpanishText.Normalize(a).Replace(" ", "") == SpanishText.Normalize(b).Replace(" ", "")
        || SpanishText.Normalize(a).Replace(" ", "").StartsWith(SpanishText.Normalize(b).Replace(" ", ""), StringComparison.Ordinal);

    // ---- Helpers ----------------------------------------------------------------

    private static bool Usable(string s) => Regex.IsMatch(s, @"\d|#\w|@\w|\b(cada|diari|noche|ayunas|manana|semanal|dosis|via|oral|topic|intramuscular|endoven|subcutane|sublingual|si|condicional|continuo|permanente|stat|unica|aplicar|aplique|aplicarse|untar|lavar|lave|capa|fps|spf|usar)\b");

    /// <summary>
    /// An unknown tag becomes its capitalized spoken word.
    /// </summary>
    private static string FormFromTag(string tag) => FormWords.TryGetValue(tag, out var w) ? w : SpanishText.Capitalize(tag);

    /// <summary>
    /// Counts of 1 or less and metric units stay singular; others take the listed plural or an
    /// added "s": 3 "gota" becomes "gotas".
    /// </summary>
    private static string Plural(string unit, double n)
    {
        if (n <= 1 || unit is "ml" or "mg" or "g") return unit;
        return unit switch
        {
            "aplicación" => "aplicaciones",
            "inhalación" => "inhalaciones",
            "unidad" => "unidades",
            _ => unit.EndsWith('s') ? unit : unit + "s",
        };
    }

    /// <summary>The "c / 8 h" shorthand for an interval in hours.</summary>
    [GeneratedRegex(@"\bc / (\d+(?:\.\d+)?)\b(?: (?:h|hrs|hs|horas?)\b)?")]
    private static partial Regex ShorthandRx();

    private static string Canonical(List<Token> clause)
    {
        var s = string.Join(" ", clause.Select(t => t.Kind == TokenKind.Number ? t.Value.ToString(CultureInfo.InvariantCulture)
            : UnitWords.TryGetValue(t.Norm, out var u) ? u : FormWords.ContainsKey(t.Norm) ? "#" + t.Norm
            : DoseWords.TryGetValue(t.Norm, out var d) ? "@" + d : t.Norm)).Replace("por ciento", "%");
            // The "c / 8 h" shorthand becomes "cada 8 horas" so EveryHoursRx reads it.
            return ShorthandRx().Replace(s, m => "cada " + m.Groups[1].Value + " horas");
    }

    /// <summary>
    /// Cuts at comma, period, semicolon and colon, and at tokens flagged in used; other punctuation
    /// stays inside a clause, and empty runs are never yielded.
    /// </summary>
    private static IEnumerable<List<Token>> Clauses(List<Token> tokens, bool[]? used)
    {
        var current = new List<Token>();
        for (var i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            var stop = t.Kind == TokenKind.Punct && t.Norm is "," or "." or ";" or ":";
            if (stop || (used is not null && used[i]))
            {
                if (current.Count > 0) yield return current;
                current = [];
                continue;
            }
            current.Add(t);
        }
        if (current.Count > 0) yield return current;
    }

    /// <summary>
    /// Takes the original text from the first token's start to the last token's end, so accents and
    /// casing survive; an empty list gives "".
    /// </summary>
    private static string Slice(string text, IReadOnlyList<Token> tokens)
        => tokens.Count == 0 ? "" : text[tokens[0].Start..tokens[^1].End];

    /// <summary>
    /// The unit and countability come from PharmaForms for the given form.
    /// </summary>
    private static (string Unit, bool OneLoose) FormUnit(string form) => (PharmaForms.Unit(form), PharmaForms.Countable(form));

    private static string? DefaultRoute(string form) => PharmaForms.DefaultRoute(form);
}
