using System.Globalization;
using System.Text;

namespace RaldaRix.Shared.Services;

/// <summary>
///  La lógica del Historial, SIN <c>IO</c>: plataforma-neutral y determinista.
/// </summary>
public static class HistoryLogic
{
    /// <summary>Tope de eventos del rastro del equipo que se mantienen en memoria.</summary>
    public const int MaxDeviceEntries = 5000;

    /// <summary>Clase de evento que marca una anulación.</summary>
    public const string AnnulKind = "Anulación";

    /// <summary>Clase de evento de una teleconsulta.</summary>
    public const string TeleconsultKind = "Teleconsulta";

    /// <summary>Clase de evento de un consentimiento.</summary>
    public const string ConsentKind = "Consentimiento";

    /// <summary>Etiqueta del rango.</summary>
    public static string RangeLabel(HistoryRange r) => r switch
    {
        HistoryRange.Hoy => "Hoy",
        HistoryRange.Semana => "7 días",
        HistoryRange.Mes => "30 días",
        _ => "Todo",
    };

    /// <summary>El documento del paciente enmascarado ("••••1234"): el médico
    /// ubica al paciente pero la pantalla no muestra la identificación. Vacío ⇒
    /// null.</summary>
    public static string? MaskDoc(string? doc)
    {
        var d = doc?.Trim() ?? "";
        if (d.Length == 0) return null;
        // A document of four characters or fewer is hidden completely. "12345678" becomes
        // "••••5678".
        return d.Length <= 4 ? "••••" : "••••" + d[^4..];
    }

    /// <summary>
    ///  Los eventos del rastro → las tarjetas de la línea. Una anulación es una
    ///  línea más en el archivo; aquí se pliega sobre su emisión (por su
    ///  VerificationId) y queda como marca.
    /// </summary>
    public static List<HistoryItem> Fold(IReadOnlyList<ActivityEntry> entries)
    {
        // Annulments match their emission by `VerificationId`, ignoring case. An annulment without
        // an id marks nothing.
        var annulled = entries.Where(e => e.Kind == AnnulKind && e.VerificationId is not null)
            .Select(e => e.VerificationId!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = new List<HistoryItem>(entries.Count);
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (e.Kind == AnnulKind) continue; // se pliega; no es una línea aparte
            // The key mixes the position with the ticks so entries at the same instant stay
            // distinct. It depends on the order of `entries`.
            var item = HistoryItem.From(e, $"d{i}-{e.At.Ticks}");
            if (item.VerificationId is { } id && annulled.Contains(id))
                item = item with { Annulled = true };
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    ///  El reporte por BÚSQUEDA: rango → texto → más reciente arriba. «Todo»
    ///  parte de <see cref="DateTime.MinValue"/>.
    /// </summary>
    public static List<HistoryItem> Filter(IEnumerable<HistoryItem> items, HistoryRange range, string? query, DateTime now)
    {
        // Ranges count whole calendar days including today, so `Semana` is today plus the six days
        // before. Later items are never excluded.
        var from = range switch
        {
            HistoryRange.Hoy => now.Date,
            HistoryRange.Semana => now.Date.AddDays(-6),
            HistoryRange.Mes => now.Date.AddDays(-29),
            _ => DateTime.MinValue,
        };
        // An empty or blank query gives no words, and every item in range passes.
        var words = Normalize(query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return items.Where(i => i.At >= from && (words.Length == 0 || Matches(i, words)))
            .OrderByDescending(i => i.At).ToList();
    }

    /// <summary>La búsqueda aplicada a UN evento.</summary>
    public static bool Matches(HistoryItem i, string query)
        => Matches(i, Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static bool Matches(HistoryItem i, string[] words)
    {
        var hay = Haystack(i);
        foreach (var w in words)
        {
            // Every word must match, either as text or as a code. `Ordinal` is enough because both
            // sides are already normalized.
            if (hay.Contains(w, StringComparison.Ordinal)) continue;
            // Fallback por código: sin puntuación y con o↔0, i,l↔1 igualados,
            // coincide escriba como escriba. Menos de 3 caracteres no cuenta.
            var code = Crockford(Bare(w));
            // A word that is not found as text and leaves fewer than 3 code characters rejects the
            // item.
            if (code.Length < 3) return false;
            // Example: "RX-O1L" normalizes to "rx-o1l", strips to "rxo1l" and maps to "rx011". It
            // then matches any id that reduces the same way.
            if (!Codes(i).Any(id => Crockford(Bare(Normalize(id))).Contains(code, StringComparison.Ordinal))) return false;
        }
        return true;
    }

    /// <summary>Las claves públicas del evento: su código y los códigos que
    /// lleva en <c>Codes</c>.</summary>
    private static IEnumerable<string> Codes(HistoryItem i)
    {
        if (i.VerificationId is { } v) yield return v;
        if (!string.IsNullOrEmpty(i.Codes))
            foreach (var c in i.Codes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) yield return c;
    }

    /// <summary>El texto sobre el que se busca: todo lo que el médico reconoce
    /// del evento, normalizado.</summary>
    private static string Haystack(HistoryItem i)
    {
        var b = new StringBuilder();
        b.Append(i.Title).Append(' ').Append(i.KindLabel).Append(' ');
        // Plurals and synonyms of the kind are added so that searching by the kind's name finds
        // the item.
        b.Append(i.Kind switch { HistoryDocKind.Receta => "recetas prescripcion", HistoryDocKind.Descanso => "descansos dm citt certificado", HistoryDocKind.Teleconsulta => "teleconsultas videollamada telesalud carpeta", HistoryDocKind.Consentimiento => "consentimientos constancia teleconsulta telesalud", _ => "pdf documento" }).Append(' ');
        if (i.IsRecord) b.Append(i.Detail).Append(' ').Append(i.Codes).Append(' ');
        else b.Append(i.Signed ? "firmado firmada" : "sin firma a mano").Append(' ');
        b.Append(i.Annulled ? "anulado anulada " : "").Append(i.VerificationId).Append(' ')
            .Append(i.PatientDoc?.Replace("•", "")).Append(' ').Append(i.FileName);
        return Normalize(b.ToString());
    }

    /// <summary>Minúsculas sin tildes ni diéresis y espacios colapsados
    /// («Fiebre», «fiébre» y «FIEBRE» coinciden).</summary>
    public static string Normalize(string s)
    {
        // FormD splits accented letters into base letter plus combining marks, and the marks are
        // dropped. This way "ñ" also compares as "n".
        var formD = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var ch in formD)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        // A null separator splits on any whitespace, collapsing runs and trimming both ends.
        return string.Join(' ', sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Un código se compara sin guiones, espacios ni puntuación:
    /// sólo letras y dígitos.</summary>
    private static string Bare(string s)
        => new(s.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Los caracteres que se confunden al leer un código:
    /// o→0, i→1, l→1.</summary>
    private static string Crockford(string s)
        => s.Replace('o', '0').Replace('i', '1').Replace('l', '1');

    /// <summary>Los ítems → los días, del más nuevo al más antiguo; dentro de
    /// cada día, el más reciente arriba.</summary>
    public static List<HistoryDay> GroupByDay(IEnumerable<HistoryItem> items, DateTime now)
    {
        var today = DateOnly.FromDateTime(now);
        return items.GroupBy(i => DateOnly.FromDateTime(i.At))
            .OrderByDescending(g => g.Key)
            .Select(g => new HistoryDay(g.Key, DayLabel(g.Key, today),
                Summary(g.ToList()), g.OrderByDescending(i => i.At).ToList()))
            .ToList();
    }

    private static readonly CultureInfo Pe = CultureInfo.GetCultureInfo("es-PE");

    /// <summary>«Viernes 22 de mayo» · año pasado con el año · Hoy · Ayer.</summary>
    public static string DayLabel(DateOnly day, DateOnly today)
    {
        if (day == today) return "Hoy";
        if (day == today.AddDays(-1)) return "Ayer";
        var fmt = day.Year == today.Year ? "dddd d 'de' MMMM" : "dddd d 'de' MMMM 'de' yyyy";
        var s = day.ToString(fmt, Pe);
        // Spanish day names come out lowercase. The format never yields an empty string, so `s[0]`
        // exists.
        return char.ToUpper(s[0], Pe) + s[1..];
    }

    /// <summary>El cierre del día: «3 recetas, 1 descanso, 1 con error». Si no
    /// hay nada que contar, queda vacío.</summary>
    public static string Summary(IReadOnlyCollection<HistoryItem> items)
    {
        var parts = new List<string>();
        void Add(int n, string one, string many)
        { if (n > 0) parts.Add($"{n} {(n == 1 ? one : many)}"); }
        Add(items.Count(i => i.Ok && i.Kind == HistoryDocKind.Receta), "receta", "recetas");
        Add(items.Count(i => i.Ok && i.Kind == HistoryDocKind.Descanso), "descanso", "descansos");
        // Consent items and other unlisted kinds are not counted here unless they failed.
        Add(items.Count(i => i.Ok && i.Kind == HistoryDocKind.Pdf), "PDF", "PDF");
        Add(items.Count(i => i.Ok && i.Kind == HistoryDocKind.Teleconsulta), "teleconsulta", "teleconsultas");
        // Failures are counted whatever their kind.
        Add(items.Count(i => !i.Ok), "con error", "con error");
        return string.Join(", ", parts);
    }

    /// <summary>
    ///  El evento de UNA teleconsulta. <paramref name="savedPath"/> es la
    ///  carpeta de la teleconsulta; los códigos de lo emitido quedan en
    ///  <c>Codes</c> para la búsqueda.
    /// </summary>
    public static ActivityEntry Teleconsult(string patient, string patientDoc, string savedPath, string detail, IEnumerable<string> codes, DateTime at)
    {
        // Blank codes are dropped. `Codes` stays null rather than empty when none remain.
        var cs = string.Join(' ', codes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()));
        return new ActivityEntry(at, TeleconsultKind, patient.Trim(), null, savedPath, true, detail)
        { Doc = HistoryDocKind.Teleconsulta, Signed = false, PatientDoc = MaskDoc(patientDoc), Codes = cs.Length > 0 ? cs : null };
    }

    /// <summary>El evento del consentimiento: una constancia firmada a mano,
    /// guardada como PDF en <paramref name="pdfPath"/>.</summary>
    public static ActivityEntry Consent(string patient, string patientDoc, string pdfPath, string detail, DateTime at)
        => new(at, ConsentKind, patient.Trim(), null, pdfPath, true, detail)
        { Doc = HistoryDocKind.Consentimiento, Signed = false, PatientDoc = MaskDoc(patientDoc) };

    /// <summary>El detalle del evento de teleconsulta: «12 min · 2 recetas · 1
    /// descanso · 2 archivos del paciente · 3 archivos enviados · consentimiento».
    /// Sólo lo que pasó; la duración siempre entra.</summary>
    public static string TeleconsultDetail(int minutes, int prescriptions, int sickLeaves, int filesFromPatient, int filesSent, bool consent)
    {
        // The duration always leads. Zero or negative minutes read as "menos de 1 min".
        var parts = new List<string> { minutes <= 0 ? "menos de 1 min" : $"{minutes} min" };
        void Add(int n, string one, string many) { if (n > 0) parts.Add($"{n} {(n == 1 ? one : many)}"); }
        Add(prescriptions, "receta", "recetas");
        Add(sickLeaves, "descanso", "descansos");
        Add(filesFromPatient, "archivo del paciente", "archivos del paciente");
        Add(filesSent, "archivo enviado", "archivos enviados");
        if (consent) parts.Add("consentimiento");
        return string.Join(" · ", parts);
    }

    /// <summary>Lo más nuevo de una lista cronológica, hasta <paramref name="max"/>.</summary>
    public static List<T> Retain<T>(IReadOnlyList<T> chronological, int max)
        => chronological.Count > max
            ? chronological.Skip(chronological.Count - max).ToList()
            : chronological.ToList();

    /// <summary>Lo que sobra: del más nuevo al más viejo, sale todo lo que pasa de
    /// <paramref name="maxItems"/> o de <paramref name="maxBytes"/> (el más nuevo
    /// no sale por tamaño).</summary>
    public static List<string> Evict(IEnumerable<(string Path, DateTime At, long Bytes)> items, int maxItems, long maxBytes)
    {
        var newest = items.OrderByDescending(i => i.At).ToList();
        var evicted = new List<string>();
        long total = 0;
        for (var k = 0; k < newest.Count; k++)
        {
            total += newest[k].Bytes;
            // The running total includes evicted items too, so with non-negative sizes everything
            // older than the first overflow also goes. Example: maxBytes 100, newest-first sizes
            // 120, 30, 10 keeps only the first, because the newest never leaves by size.
            if (k >= maxItems || (total > maxBytes && k > 0)) evicted.Add(newest[k].Path);
        }
        return evicted;
    }

    /// <summary>El evento de una receta o un descanso emitido.</summary>
    public static ActivityEntry Emitted(HistoryDocKind kind, bool signed, string patient, string patientDoc, string verificationId, string savedPath, string design, DateTime at)
        => new(at, (kind == HistoryDocKind.Receta ? "Receta" : "Descanso") + (signed ? "" : " (sin firma)"),
            patient.Trim(), verificationId, savedPath, true, null)
        { Doc = kind, Signed = signed, PatientDoc = MaskDoc(patientDoc), Design = design };
}
