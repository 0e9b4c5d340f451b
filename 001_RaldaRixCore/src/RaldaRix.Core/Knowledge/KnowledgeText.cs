using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using RaldaRix.Core.Clinical;

namespace RaldaRix.Core.Knowledge;

/// <summary>Texto para el corpus de conocimiento: fragmentación, búsqueda con raíces y limpieza de HTML.</summary>
public static partial class KnowledgeText
{
    // Sin palabras vacías, búsquedas como “a o su” dan coincidencias sin sentido que el
    // recuperador tomaba por fragmentos útiles.
    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal)
    {
        "a", "al", "algo", "ante", "bajo", "cada", "como", "con", "contra", "cual", "cuales", "cuando", "de",
        "del", "desde", "donde", "dos", "el", "ella", "ellas", "ellos", "en", "entre", "era", "es", "esa", "ese",
        "eso", "esta", "estan", "estas", "este", "esto", "estos", "fue", "ha", "hace", "hacer", "han", "hasta",
        "hay", "la", "las", "le", "les", "lo", "los", "mas", "me", "mi", "muy", "ni", "no", "nos", "o", "otra",
        "otro", "para", "pero", "por", "porque", "puede", "pueden", "que", "quien", "se", "ser", "si", "sin",
        "sobre", "son", "su", "sus", "tal", "tambien", "tiene", "tienen", "todo", "todos", "un", "una", "unas",
        "uno", "unos", "y", "ya",
        // formas frecuentes de preguntar que disparan fragmentos sin relación (“debo”,
        // “debe” sacó la página de prednisona para “A qué edad debo empezar…”)
        "debo", "debe", "deben", "explica", "explicar", "dime", "cuales", "sirve", "tipo", "tipos",
        "paciente", "pacientes", "caso", "afecta", "afectan", "dana", "danan", "organo", "organos",
        "cuerpo", "parte", "partes", "enfermedad", "enfermedades", "informacion", "detalle",
        "detalladamente", "produce", "producen", "ocurre", "significa", "ayuda", "ayudan", "bajar",
        "subir", "reducir", "aumentar", "mejorar", "tratamiento", "tratamientos", "tratar", "manejo",
        "seguir", "sigue", "dan", "da",
    };

    public const int ChunkChars = 1_400;
    public const int OverlapChars = 150;

    /// <summary>Tokens de búsqueda: sin acentos, en minúsculas y sin palabras vacías ni números sueltos.</summary>
    public static List<string> Terms(string text) =>
        SpanishText.SearchWords(text ?? "")
            .Where(w => w.Length >= 3 && !Stop.Contains(w) && !w.All(char.IsDigit))
            .ToList();

    /// <summary>
    /// Raíz aproximada de un término: en singular, sin la terminación “-ico/-ica” de las
    /// palabras largas y sin hasta dos vocales finales. Sirve para que formas cercanas de
    /// una misma palabra casen entre sí: empezar = empieza.
    /// </summary>
    public static string Stem(string word)
    {
        // The suffix and vowel checks below compare plain "ico", "ica" and "aeiou", so they only
        // catch words already normalized here.
        string w = SpanishText.Singular(SpanishText.Normalize(word));
        // Adjetivos en “-ico” / “-ica”: hepático = hepática
        if (w.Length > 6 && (w.EndsWith("ico", StringComparison.Ordinal) || w.EndsWith("ica", StringComparison.Ordinal)))
        {
            // Requiring more than six letters leaves at least four after the cut. "hepatico"
            // becomes "hepat"; a six-letter word keeps its ending.
            w = w[..^3];
        }
        // Se quitan hasta dos vocales finales mientras la raíz siga teniendo más de cuatro letras.
        for (int i = 0; i < 2 && w.Length > 4 && "aeiou".Contains(w[^1]); i++)
        {
            // A vowel comes off only while the word has more than four letters, so this loop never
            // leaves fewer than four. "anemia" ends as "anem"; a four-letter word keeps its last
            // vowel.
            w = w[..^1];
        }
        return w;
    }

    /// <summary>Raíces de todos los términos de un texto, para buscar raíz con raíz.</summary>
    public static string Stems(string text) =>
        string.Join(' ', Terms(text).Select(Stem));

    /// <summary>
    /// Consulta FTS5 para la pregunta: cualquiera de los términos (OR) en el título o el cuerpo,
    /// o cualquiera de sus raíces en la columna de raíces. La FTS distingue acentos, así que los
    /// términos van sin tildes (que es como se indexaron).
    /// </summary>
    public static string? FtsQuery(string question, int maxTerms = 14)
    {
        // Distinct runs before Take, so repeated words do not use up the cap. The first 14
        // distinct terms, in order of appearance, are kept.
        var terms = Terms(question).Distinct().Take(maxTerms).ToList();
        if (terms.Count == 0)
        {
            // Null means there is no term to search for. Callers get no expression to run.
            return null;
        }
        // Each term is quoted so FTS5 reads its characters as a string, not as query syntax.
        string body = string.Join(" OR ", terms.Select(t => $"\"{t}\""));
        // Several terms can share one stem, hence the second Distinct.
        string stems = string.Join(" OR ", terms.Select(Stem).Distinct().Select(t => $"\"{t}\""));
        return $"{{title text}} : ({body}) OR stems : ({stems})";
    }

    /// <summary>
    /// Búsqueda SOLO en los títulos —los de los medicamentos empiezan por el principio
    /// activo—: el cuerpo está lleno de palabras ajenas al concepto. Cualquiera de los
    /// términos (OR) basta, tal cual o como prefijo de su raíz.
    /// </summary>
    public static string? TitleQuery(string question, int maxTerms = 14)
    {
        var terms = Terms(question).Distinct().Take(maxTerms).ToList();
        if (terms.Count == 0)
        {
            return null;
        }
        // Palabra exacta O el inicio de una palabra: el prefijo deja pasar las formas
        // de la raíz.
        IEnumerable<string> words = terms.Select(t => $"\"{t}\"")
                .Concat(terms.Select(Stem).Distinct().Select(t => $"\"{t}\"*"));
        return "title : (" + string.Join(" OR ", words) + ")";
    }

    /// <summary>
    /// Concepto pedido y los términos de la pregunta presentes en el fragmento, por raíz. El
    /// concepto deja fuera las palabras vacías y las formas de preguntar: solo eso separa un
    /// fragmento que contesta de uno que casualmente repite algún término.
    /// </summary>
    public static (int Shared, int Asked) Overlap(string question, string passage)
    {
        // Sets count each stem once, so a word repeated in the question raises neither Asked nor
        // Shared.
        var concept = Terms(question).Select(Stem).ToHashSet(StringComparer.Ordinal);
        if (concept.Count == 0)
        {
            return (0, 0);
        }
        var found = Terms(passage).Select(Stem).ToHashSet(StringComparer.Ordinal);
        return (concept.Count(found.Contains), concept.Count);
    }

    /// <summary>
    /// ¿Comparte el mensaje con el fragmento lo bastante como para servir de base? Con uno
    /// o dos conceptos basta uno; con más hay que llegar a un tercio de ellos.
    /// </summary>
    public static bool Enough(int shared, int asked) => asked > 0 && shared >= (asked <= 2 ? 1 : (int)Math.Ceiling(asked * 0.34));

    /// <summary>
    /// Qué parte del nombre mejor cubierto por la pregunta aparece en ella, por raíz.
    /// </summary>
    public static double NameCoverage(string question, IEnumerable<string> names) =>
        NameCoverage(question, names, out _);

    public static double NameCoverage(string question, IEnumerable<string> names, out int matched)
    {
        matched = 0;
        var asked = Terms(question).Select(Stem).ToHashSet(StringComparer.Ordinal);
        if (asked.Count == 0)
        {
            return 0;
        }
        double best = 0;
        foreach (string name in names)
        {
            var tokens = Terms(name).Select(Stem).Distinct().ToList();
            if (tokens.Count == 0)
            {
                continue;
            }
            int hit = tokens.Count(asked.Contains);
            // El nombre más cubierto manda, y entre empatados el de más palabras en
            // juego.
            double cov = (double)hit / tokens.Count;
            // Ties go to the name with more hits. A name with 2 of 2 stems asked beats one with 1
            // of 1, though both give exactly 1.0.
            if (cov > best || (cov == best && hit > matched))
            {
                best = cov;
                matched = hit;
            }
        }
        return best;
    }

    /// <summary>
    /// Corta un texto por párrafos y finales de frase y no por una cuenta de caracteres: si la
    /// ventana cae a mitad de una explicación, esa explicación deja de encontrarse.
    /// </summary>
    public static List<string> Chunk(string text, int size = ChunkChars, int overlap = OverlapChars)
    {
        // CRLF becomes LF before runs of blank lines collapse, so paragraphs end up separated by
        // exactly "\n\n", which the split below relies on.
        string clean = BlankLines().Replace((text ?? "").Replace("\r\n", "\n").Trim(), "\n\n");
        var pieces = new List<string>();
        if (clean.Length == 0)
        {
            return pieces;
        }
        if (clean.Length <= size)
        {
            pieces.Add(clean);
            return pieces;
        }

        // Unidad mínima: el párrafo; y dentro de un párrafo largo, la frase.
        var units = new List<string>();
        foreach (string paragraph in clean.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (paragraph.Length <= size)
            {
                units.Add(paragraph);
                continue;
            }
            // The split consumes only whitespace, so the punctuation stays with its sentence. A
            // sentence still longer than size is sliced into size-character pieces, even mid-word.
            foreach (string sentence in SentenceEnd().Split(paragraph))
            {
                string s = sentence.Trim();
                for (int pos = 0; pos < s.Length; pos += size)
                {
                    units.Add(s.Substring(pos, Math.Min(size, s.Length - pos)));
                }
            }
        }

        var current = new StringBuilder();
        foreach (string unit in units)
        {
            // The +1 counts the newline appended after each unit. After a flush, the carried tail
            // goes in before the next unit without a new size check. A piece can therefore exceed
            // size by up to the overlap: with the defaults, about 150 plus a 1,400-character unit.
            if (current.Length > 0 && current.Length + unit.Length + 1 > size)
            {
                string done = current.ToString().Trim();
                pieces.Add(done);
                current.Clear();
                // A piece no longer than the overlap carries nothing forward. Otherwise its last
                // 150 characters (by default) open the next piece.
                if (overlap > 0 && done.Length > overlap)
                {
                    // El solape arranca en palabra entera, no a mitad de una.
                    string tail = done[^overlap..];
                    // If the tail has no space, it is kept whole, cut word included.
                    int space = tail.IndexOf(' ');
                    current.Append(space >= 0 ? tail[(space + 1)..] : tail).Append('\n');
                }
            }
            current.Append(unit).Append('\n');
        }
        string last = current.ToString().Trim();
        if (last.Length > 0)
        {
            pieces.Add(last);
        }

        return pieces;
    }

    /// <summary>
    /// A texto limpio: los medicamentos vienen como HTML. Los elementos de lista pasan a
    /// viñetas, los cierres de bloque (p, div, li, ul, ol, h1–h6, tr) y los br a saltos de
    /// línea, el resto de etiquetas se quita y las entidades se descodifican. Con tildes, ñ
    /// y comillas tal cual: la búsqueda normaliza después.
    /// </summary>
    public static string HtmlToText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }
        string t = html.Replace("\r", "");
        // Items become bullets before Tag strips every other tag. Entities are decoded only
        // afterwards, so "&lt;b&gt;" survives as literal text instead of being removed as a tag.
        t = ListItem().Replace(t, "\n• ");
        t = BlockEnd().Replace(t, "\n");
        t = Tag().Replace(t, "");
        t = WebUtility.HtmlDecode(t);
        IEnumerable<string> lines = t.Split('\n')
            .Select(l => Spaces().Replace(l, " ").Trim())
            .Where(l => l.Length > 0 && l != "•");
        return string.Join('\n', lines);
    }

    /// <summary>
    /// El texto sin las frases que traen cantidades de administración. Quitar los números
    /// sueltos echaba a perder las frases enteras, que es lo que el recuperador necesita
    /// leer; por eso se saca frase a frase y la frase sin dosis no se toca.
    /// </summary>
    public static string WithoutDoses(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        var lines = new List<string>();
        foreach (string line in text.Split('\n'))
        {
            var kept = new List<string>();
            // A split happens only before a capital, digit, ¿, ¡ or •. So "5 mg. tome agua" stays
            // one sentence and is dropped whole.
            foreach (string sentence in SentenceEnd().Split(line))
            {
                if (!Dose().IsMatch(sentence))
                {
                    string s = sentence.Trim();
                    if (s.Length > 0)
                    {
                        kept.Add(s);
                    }
                }
            }
            if (kept.Count > 0)
            {
                // Kept sentences are rejoined with one space. A line whose sentences all carry
                // doses disappears.
                lines.Add(string.Join(' ', kept));
            }
        }
        return string.Join('\n', lines).Trim();
    }

    /// <summary>Si el texto trae cantidades de administración.</summary>
    public static bool HasDose(string text) => !string.IsNullOrEmpty(text) && Dose().IsMatch(text);

    [GeneratedRegex(@"\n\s*\n+")] private static partial Regex BlankLines();
    [GeneratedRegex(@"(?<=[.!?])\s+(?=[A-ZÁÉÍÓÚÑ¿¡•0-9])")] private static partial Regex SentenceEnd();
    [GeneratedRegex(@"<li[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex ListItem();
    [GeneratedRegex(@"</(p|div|li|ul|ol|h[1-6]|tr)>|<br\s*/?>", RegexOptions.IgnoreCase)] private static partial Regex BlockEnd();
    [GeneratedRegex(@"<[^>]+>")] private static partial Regex Tag();
    /// <summary>
    /// U+00A0 is included because &amp;nbsp; decodes to it.
    /// </summary>
    [GeneratedRegex(@"[ \t\u00A0]+")] private static partial Regex Spaces();
    // Tramos de administración —lo que el asistente nunca puede invitar a hacer—: cantidades
    // con unidad, intervalos (“cada 8 horas”, “c/8 h”) y “mg/kg”.
    [GeneratedRegex(@"\b\d+(?:[.,]\d+)?\s*(?:mg|mcg|µg|ug|g|gr|ml|cc|ui|u\.i\.|meq|gotas?|tabletas?|comprimidos?|c[aá]psulas?|ampollas?)(?!\w)(?:\s*/\s*(?:kg|d[ií]a|dosis|ml|h))*|\bcada\s+\d+\s*(?:h|hs|horas?)\b|\b[cq]\s*/\s*\d+\s*h\b|\bmg\s*/\s*kg\b", RegexOptions.IgnoreCase)]
    private static partial Regex Dose();
}
