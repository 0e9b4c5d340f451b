using RaldaRix.Core.Clinical;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Suggestion logic for the prescription cards: options per medicine form, quantity derivation, and
/// DCI-keyed grouping of catalogue products.
/// </summary>
public static class RxChoices
{
    /// <summary>The calculator's medicine placeholder; parsing "medicamento + form + dose + frequency + duration"
    /// routes the real inputs through the exact same <see cref="DictationParser"/> a dictated prescription
    /// uses, keeping the three editing surfaces from drifting apart.</summary>
    private const string Placeholder = "medicamento";

    /// <summary>The form selector: only the forms patients recognise.</summary>
    public static readonly string[] Forms = PharmaForms.All;

    /// <summary>
    /// These entries reach ComputeQuantity as the frequency text, so a wording the calculator
    /// parser does not read produces no derived quantity.
    /// </summary>
    public static readonly string[] Frequencies =
        ["Cada 4 horas", "Cada 6 horas", "Cada 8 horas", "Cada 12 horas", "Cada 24 horas", "Cada noche", "Condicional a dolor", "Condicional a fiebre"];

    /// <summary>
    /// Entries that start with a digit get "por " prepended in ComputeQuantity; "Dosis única" and
    /// "Uso continuo" are passed through unchanged.
    /// </summary>
    public static readonly string[] Durations =
        ["1 día", "3 días", "5 días", "7 días", "10 días", "14 días", "30 días", "Dosis única", "Uso continuo"];

    public static readonly string[] Routes =
        ["Vía oral", "Vía sublingual", "Vía tópica", "Vía intramuscular", "Vía endovenosa", "Vía subcutánea", "Vía inhalatoria", "Vía oftálmica", "Vía ótica", "Vía nasal", "Vía rectal", "Vía vaginal"];

    /// <summary>A parser whose lexicon knows only the placeholder medicine, used to derive quantities.</summary>
    private static readonly Lazy<DictationParser> Calculator = new(() =>
    {
        // The lexicon holds only the placeholder, so every calculator parse resolves to that one
        // entry whatever real medicine the line names.
        var lexicon = new DrugLexicon();
        lexicon.Add(new DrugEntry(Placeholder, "Tableta", "mg", [], DrugFlags.None, null, null, ""), false);
        return new DictationParser(lexicon, new DiagnosisLexicon());
    });

    /// <summary>Query words that say nothing about the medicine's name.</summary>
    private static readonly HashSet<string> QueryNoise =
    [
        "mg", "g", "gr", "mcg", "ug", "ml", "ui", "%", "x", "de", "en", "tableta", "tabletas", "capsula", "capsulas",
        "jarabe", "suspension", "solucion", "ampolla", "inyectable", "crema", "gotas",
    ];

    /// <summary>The form's unit ("tableta", "inhalación", "aplicación"), for hints and derived quantities.</summary>
    public static string Unit(string form) => PharmaForms.Unit(form);

    /// <summary>
    /// Plausible doses for the form (counted forms by unit; topicals, drops and liquids by their own).
    /// Topicals end with "Según indicación" rather than an absurd numeric one. Never empty.
    /// </summary>
    public static IReadOnlyList<string> DoseOptions(string form)
    {
        // Topical forms match first on their own vocabulary; every other form falls through to its
        // unit. An unlisted unit still yields two options, e.g. "sobre" gives "1 sobre" and "2
        // sobres".
        return Normal(form) switch
        {
            "jabon" => new List<string> { "Lavar el rostro", "Lavar el cuerpo", "Lavar la zona afectada", "1 aplicación" },
            "champu" => new List<string> { "Lavar el cabello", "Lavar el cuero cabelludo", "1 aplicación" },
            "protector solar" => new List<string> { "1 aplicación", "1 aplicación en el rostro", "1 aplicación en las zonas expuestas" },
            "crema" or "locion" or "espuma" or "gel" or "unguento" => new List<string>
            {
                "1 aplicación", "Capa fina", "Capa fina en las lesiones", "1 aplicación en la zona afectada",
            },
            "dispositivo" => new List<string> { "Según indicación" },
            _ => Unit(form) switch
            {
                "tableta" => new List<string> { "1/2 tableta", "1 tableta", "2 tabletas", "3 tabletas" },
                "cápsula" => new List<string> { "1 cápsula", "2 cápsulas", "3 cápsulas" },
                "ml" => new List<string> { "2.5 ml", "5 ml", "7.5 ml", "10 ml", "15 ml" },
                "gota" => new List<string> { "1 gota", "2 gotas", "3 gotas", "5 gotas", "10 gotas", "15 gotas", "20 gotas" },
                "inhalación" => new List<string> { "1 inhalación", "2 inhalaciones" },
                "aplicación" => new List<string> { "1 aplicación", "2 aplicaciones", "Capa fina" },
                "taza" => new List<string> { "1 taza", "2 tazas" },
                var unit => new List<string> { "1 " + unit, "2 " + Plural(unit) },
            },
        };
    }

    /// <summary>
    /// The route a patient reads as the natural one for the form ("Vía oral" for a tablet, "Vía tópica"
    /// for a cream, "Vía inhalatoria" for an inhaler); the same default the dictation path applies.
    /// </summary>
    public static string DefaultRoute(string form) => PharmaForms.DefaultRoute(form);

    /// <summary>
    /// The form's parsed options, followed by the current value when it is off-list (a dictated "comprimido
    /// soluble" on a form whose vocabulary never listed it must neither render dead nor be rewritten back to
    /// "Tableta" by merely opening the selector).
    /// </summary>
    public static IReadOnlyList<string> WithCurrent(IReadOnlyList<string> options, string? current)
    {
        // A null or blank current value returns the options unchanged. The case-insensitive match
        // keeps "tableta" from being appended beside "Tableta".
        var c = (current ?? "").Trim();
        return c.Length == 0 || options.Any(o => string.Equals(o, c, StringComparison.OrdinalIgnoreCase))
            ? options
            : [.. options, c];
    }

    /// <summary>
    /// Every problem a medicine line still has — empty list when ready to issue. A topical (pomada,
    /// crema, gel, champú, jabón) is complete without a dose or quantity, which are categorically wrong
    /// for it; everything else needs the full set.
    /// </summary>
    public static IReadOnlyList<string> Missing(RxItem it) =>
        DrugCategory.Missing(it.Category, it.Dci, it.Concentration, it.Form, it.Dose, it.Frequency, it.Duration, it.Route, it.Quantity);

    /// <summary>
    /// Changing the medicine form, the way every prescribing tool works: the dose and the route move to
    /// the new form's natural ones (a topical never keeps a "Capa fina" dose, nor an "IM" route), while a
    /// route the doctor set deliberately — one that is no longer the old form's default — is kept. The
    /// <paramref name="sameDci"/> products are the same molecule; when the item names none of them (e.g.
    /// dictated "amoxicilina" then switched to sirup) the new form's strengths take over automatically.
    /// </summary>
    /// <summary>
    /// The brand catalog for the new form: a brand line stays only when that brand exists in the form
    /// (Alegra keeps presentations as separate records — a sachet is not a "Ampolla"), otherwise it
    /// becomes a generic line the doctor completes.
    /// </summary>
    /// <summary>
    /// The concentration catalog for the new form: a concentration that the new form does not carry
    /// clears itself when no other value fits (dictated "dipirona sirup" then switched to tablet shows
    /// format and empty dose, not a stale "1 g"); a single-strength branch keeps its strength.
    /// </summary>
    public static void ChangeForm(RxItem it, string form, IReadOnlyList<DrugProduct>? sameDci = null,
        IReadOnlyList<DrugProduct>? brandProducts = null)
    {
        form = (form ?? "").Trim();
        // Re-selecting the same form is a no-op, so opening and closing the selector never clears
        // the dose or resets the route.
        if (string.Equals(form, it.Form, StringComparison.Ordinal)) return;
        var oldForm = it.Form;
        // The dose is cleared only when the unit changes. Two forms counted in the same unit keep
        // a dose like "1 tableta".
        if (it.Dose.Length > 0 && Unit(oldForm) != Unit(form)) it.Dose = ""; // never "1 tableta" on a sirup line
        var oldRoute = it.Route ?? "";
        // The route is replaced only when it was empty, the old form was blank, or it still
        // equalled the old form's default. Any other route counts as the doctor's choice and is
        // kept.
        if (oldRoute.Length == 0 || oldForm.Length == 0 || oldRoute == DefaultRoute(oldForm))
            it.Route = DefaultRoute(form);
        // The form must be assigned before KeepBrandIfItHas, which reads it.Form.
        it.Form = form;
        if (sameDci is { Count: > 0 } && it.Concentration.Length > 0)
        {
            // No fallback to other forms here: their strengths would wrongly count as fitting.
            // When the new form lists no strength at all, the current concentration is left alone.
            var opts = ConcentrationOptions(sameDci, form, false);
            if (opts.Count > 0 && !opts.Any(o => SameConcentration(o, it.Concentration)))
                it.Concentration = opts.Count == 1 ? opts[0] : "";
        }
        else if (sameDci is { Count: > 0 })
        {
            var opts = ConcentrationOptions(sameDci, form, false);
            // A blank concentration is filled only when the new form has exactly one strength.
            if (opts is { Count: 1 }) it.Concentration = opts[0];
        }
        KeepBrandIfItHas(it, brandProducts);
        // Runs after every change above, so the quantity reflects the new form, dose and
        // concentration.
        Recalc(it);
    }

    /// <summary>
    /// After choosing a concentration the brand must follow the strength: a Médigen Solución 15 mg line
    /// is not the Médigen 30 mg line (dictated "diamecrina 30 mg" kept the 15 mg brand on the same card
    /// through the old back-link). A concentration with no matching catalog branch makes it a generic row
    /// the doctor completes.
    /// </summary>
    public static void SetConcentration(RxItem it, string concentration, IReadOnlyList<DrugProduct>? brandProducts = null)
    {
        it.Concentration = (concentration ?? "").Trim();
        KeepBrandIfItHas(it, brandProducts);
    }

    private static void KeepBrandIfItHas(RxItem it, IReadOnlyList<DrugProduct>? brandProducts)
    {
        // With no brand or no catalogue to check against, the brand is kept.
        if (it.Brand.Length == 0 || brandProducts is not { Count: > 0 }) return;
        // A blank concentration on either side counts as a match, so only a real strength mismatch
        // drops the brand.
        var exists = brandProducts.Any(p => Normal(p.Form) == Normal(it.Form)
            && (it.Concentration.Length == 0 || p.Concentration.Length == 0 || SameConcentration(p.Concentration, it.Concentration)));
        if (!exists) it.Brand = ""; // generic line: the requested form, the doctor's completions
    }

    /// <summary>
    /// Keep the quantity in step with the dose × frequency × duration — the same rule whether the doctor
    /// picks values from the field menus or a parse produced the line. A quantity the doctor typed by
    /// hand is never overwritten.
    /// </summary>
    public static void Recalc(RxItem it)
    {
        // A blank quantity is always recomputed, even when QuantityAuto is false. A non-blank one
        // is touched only if it was derived.
        if (it.Quantity.Trim().Length > 0 && !it.QuantityAuto) return;
        // Forms that are not countable fall back to their container. A countable form with dose,
        // frequency or duration still missing ends blank, with QuantityAuto false.
        var derived = ComputeQuantity(it.Form, it.Dose, it.Frequency, it.Duration) ?? SuggestContainer(it.Form);
        it.Quantity = derived ?? "";
        it.QuantityAuto = derived is not null;
    }

    /// <summary>
    /// The container quantity a topical is sold by ("1 frasco", "1 tubo") — the suggested quantity for
    /// forms that are never measured in doses. <c>null</c> for countable forms.
    /// </summary>
    public static string? SuggestContainer(string form) => PharmaForms.Countable(form) ? null : PharmaForms.Container(form);

    /// <summary>
    /// Where a line's quantity came from — for the review sheet's labels: "Calculada" when dose ×
    /// frequency × duration derive it, "Sugerida" otherwise.
    /// </summary>
    public static string? QuantityNote(RxItem it)
    {
        // Returns "Calculada" whenever the recomputed value equals the current one, even if the
        // doctor typed it. Every other case, including a blank quantity, is "Sugerida", so this
        // never returns null.
        if (ComputeQuantity(it.Form, it.Dose, it.Frequency, it.Duration) == it.Quantity.Trim()) return "Calculada";
        return "Sugerida";
    }

    /// <summary>
    /// Total units for dose × doses-per-day × days, or <c>null</c> when it cannot be derived. Built on
    /// the calculator parser: dose and duration become numbers, frequency means doses per day.
    /// </summary>
    public static string? ComputeQuantity(string form, string dose, string frequency, string duration)
    {
        dose = (dose ?? "").Trim();
        frequency = (frequency ?? "").Trim();
        duration = (duration ?? "").Trim();
        // All three parts are required; any blank one means no quantity.
        if (dose.Length == 0 || frequency.Length == 0 || duration.Length == 0) return null;
        // e.g. "1/2 tableta" becomes "media tableta".
        dose = dose.Replace("1/2", "media");                                // the dose words the lexicon knows
        // e.g. "7 días" becomes "por 7 días"; "Dosis única" starts with a letter and is left as it
        // is.
        if (char.IsDigit(duration[0])) duration = "por " + duration;         // but both need the marker the lexicon knows
        // e.g. "medicamento Tableta 1 tableta Cada 8 horas por 7 días".
        var result = Calculator.Value.Parse($"{Placeholder} {form} {dose} {frequency} {duration}");
        var item = result.Items.FirstOrDefault();
        // Only a quantity the parser computed is returned, never one it merely suggested.
        return item is { QuantityComputed: true, Quantity.Length: > 0 } ? item.Quantity : null;
    }

    /// <summary>
    /// Catalogue products to dropdown choices, one choice per DCI ⊕ concentration ⊕ form, the most-stocked
    /// groups first and otherwise in catalogue order. Blank-DCI rows are non-medicinal and never become
    /// choices. At most <paramref name="max"/> choices.
    /// </summary>
    public static IReadOnlyList<DrugChoice> Group(IEnumerable<DrugProduct> products, int max = 12)
    {
        var groups = new List<(string Key, List<DrugProduct> Hits)>();
        // The list keeps groups in first-seen catalogue order; the dictionary maps each key to its
        // list position.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var product in products)
        {
            if (Blank(product.Dci)) continue;
            var key = GroupKey(product.Dci, product.Concentration, product.Form);
            if (index.TryGetValue(key, out var i)) groups[i].Hits.Add(product);
            else
            {
                index[key] = groups.Count;
                groups.Add((key, [product]));
            }
        }
        // Sorting is stable: larger groups come first, and ties keep catalogue order. Take runs
        // after the sort, so max keeps the most-stocked groups rather than the first ones met.
        return groups
            .Select((g, order) => (g, order))
            .OrderByDescending(x => x.g.Hits.Count)
            .ThenBy(x => x.order)
            .Take(max)
            .Select(x =>
            {
                // The first product in the group supplies the displayed DCI, strength and form,
                // trimmed.
                var first = x.g.Hits[0];
                // At most three brand names, deduplicated case-insensitively, with generics
                // excluded.
                var brands = x.g.Hits.Where(p => p.Kind != "GENERICO" && !Blank(p.Brand))
                    .Select(p => SpanishText.TitleCase(p.Brand)).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
                return new DrugChoice(first.Dci.Trim(), first.Concentration.Trim(), first.Form.Trim(), x.g.Hits.Count,
                    x.g.Hits.Any(p => p.Kind == "GENERICO"), brands, Dominant(x.g.Hits.Select(p => p.Category)));
            })
            .ToList();
    }

    /// <summary>
    /// Brand-only matches as trade-name lines, catalogue order, deduped by brand+DCI+form — a second
    /// shape alongside the DCI-level <see cref="Group"/> dropdown, for chips, typeahead and recents.
    /// </summary>
    public static IReadOnlyList<BrandChoice> BrandLines(IEnumerable<DrugHit> hits, int max = 8)
    {
        var groups = new List<(string Key, List<DrugProduct> Hits)>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var hit in hits)
        {
            // Only brand-name matches count, and only for branded products that have a DCI.
            if (!hit.BrandMatch || hit.Product.Kind == "GENERICO" || Blank(hit.Product.Dci)) continue;
            var p = hit.Product;
            // Brand words plus the DCI, strength and form key, so one brand sold in two strengths
            // gives two lines.
            var key = BrandKey(p.Brand) + "|" + GroupKey(p.Dci, p.Concentration, p.Form);
            // The max limit is checked only when a new group would be created. Later hits still
            // join groups that already exist, and order stays first-seen.
            if (index.TryGetValue(key, out var i)) groups[i].Hits.Add(p);
            else if (groups.Count < max)
            {
                index[key] = groups.Count;
                groups.Add((key, [p]));
            }
        }
        return groups.Select(g =>
        {
            var p = g.Hits[0];
            return new BrandChoice(SpanishText.TitleCase(p.Brand), p.Dci.Trim(), p.Concentration.Trim(), p.Form.Trim(), g.Hits.Count,
                Dominant(g.Hits.Select(x => x.Category)));
        }).ToList();
    }

    /// <summary>
    /// A pasted strength ("… 500 mg") prefers the matching branches, first per DCI: "amoxicilina 250 mg"
    /// with both presentations shown must land on the 250 mg one instead of the doctor hunting for it.
    /// Without the token the order is untouched.
    /// </summary>
    /// <summary>Split a dictated query into its name words and its first strength (for prefer + bolt).</summary>
    public static (string Words, string? Strength) SplitQuery(string query)
    {
        // Drops every token that contains a digit and every noise word, e.g. "amoxicilina 500 mg
        // tabletas" leaves "amoxicilina".
        var words = (query ?? "").Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.Any(char.IsDigit) && !QueryNoise.Contains(Normal(w))).ToList();
        // Takes the first token containing a digit, reads from its first digit through digits,
        // commas and dots, and turns commas into dots, e.g. "x1,5g" gives "1.5". Returns null when
        // no token has a digit.
        var strength = (query ?? "").Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.SkipWhile(c => !char.IsDigit(c)).TakeWhile(c => char.IsDigit(c) || c == ',' || c == '.').ToArray()).Replace(',', '.'))
            .FirstOrDefault(n => n.Length > 0 && char.IsDigit(n[0]));
        return (string.Join(' ', words), strength);
    }

    public static IReadOnlyList<DrugChoice> PreferStrength(IReadOnlyList<DrugChoice> choices, string? strength)
    {
        if (string.IsNullOrEmpty(strength)) return choices;
        // "500" matches "500 mg" and "500", but not "5000 mg". A concentration written "500mg" has
        // no space and does not match.
        bool Matches(DrugChoice c) => c.Concentration.Replace(',', '.').StartsWith(strength + " ", StringComparison.Ordinal)
            || c.Concentration.Replace(',', '.').Equals(strength, StringComparison.Ordinal);
        var preferred = new List<DrugChoice>();
        // A stable partition: matches move to the front, and both halves keep their original
        // order.
        preferred.AddRange(choices.Where(Matches));
        preferred.AddRange(choices.Where(c => !Matches(c)));
        return preferred;
    }

    /// <summary>The same move for forms: a pasted "comprimido" line lands on tablets, not the whole catalogue.</summary>
    public static IReadOnlyList<DrugChoice> PreferForm(IReadOnlyList<DrugChoice> choices, string? form)
    {
        if (string.IsNullOrEmpty(form)) return choices;
        // The comparison is on normalized text, so accents and case do not split a match.
        bool Matches(DrugChoice c) => Normal(c.Form) == Normal(form);
        var preferred = new List<DrugChoice>();
        preferred.AddRange(choices.Where(Matches));
        preferred.AddRange(choices.Where(c => !Matches(c)));
        return preferred;
    }

    /// <summary>
    /// A catalogue choice as a prescription line: name parts filled in; the dose, frequency and duration
    /// stay blank for the doctor to finish with the field menus. The route is the form's natural one —
    /// dictated lines carry the same default, so a hand-picked tablet no longer submits without a route.
    /// </summary>
    public static RxItem FromChoice(DrugChoice c) => new()
    {
        Dci = c.Dci, Concentration = c.Concentration, Form = FormOrDevice(c.Form, c.Category), Route = DefaultRoute(c.Form), Category = c.Category,
    };

    /// <summary>
    /// A brand pick: the trade name comes with the product's own DCI, strength and form — the lab never
    /// rides along as decoration on the doctor's order.
    /// </summary>
    public static RxItem FromBrand(BrandChoice b) => new()
    {
        Dci = b.Dci, Brand = b.Brand, Concentration = b.Concentration, Form = FormOrDevice(b.Form, b.Category), Route = DefaultRoute(b.Form), Category = b.Category,
    };

    /// <summary>A catalogue medical device carries its own implied form — without one the card shows a raw usage brand.</summary>
    private static string FormOrDevice(string form, string category) =>
        Blank(form) && Normal(category) == "dispositivo" ? "Dispositivo" : form;

    /// <summary>A dictated line, parsed by the same engine the dictation editor uses; free text stays a line with only its name typed.</summary>
    public static RxItem FromText(string text, DictationParser parser)
    {
        text = (text ?? "").Trim();
        // Only the first parsed item is used. If nothing parses, the whole text becomes the DCI,
        // capitalized.
        var parsed = parser.Parse(text).Items.FirstOrDefault();
        return parsed is not null ? new RxItem
        {
            Dci = parsed.Dci, Brand = parsed.Brand, Category = parsed.Category,
            Concentration = parsed.Concentration, Form = parsed.Form, Dose = parsed.Dose,
            Frequency = parsed.Frequency, Duration = parsed.Duration, Quantity = parsed.Quantity,
            QuantityAuto = parsed.QuantityComputed || parsed.QuantitySuggested,
            Route = parsed.Route.Length > 0 ? parsed.Route : DefaultRoute(parsed.Form),
        } : new RxItem { Dci = SpanishText.Capitalize(text) };
    }

    /// <summary>
    /// "Medicamento no vigente" rows for a typed query, from the catalogue's DCI-only list — the old maps
    /// listed these too, labelled.
    /// </summary>
    public static IReadOnlyList<DrugChoice> NonMedicines(DrugLexicon lexicon, string query, int max = 4)
    {
        var q = DrugLexicon.Key(query ?? "");
        // Queries under three key characters return nothing, so a one-letter query never lists
        // every non-medicine.
        if (q.Length < 3) return [];
        return lexicon.NonMedicines
            .Where(e => DrugLexicon.Key(e.Dci).StartsWith(q, StringComparison.Ordinal)
                || e.Aliases.Any(a => DrugLexicon.Key(a).StartsWith(q, StringComparison.Ordinal)))
            .Take(max)
            .Select(e => new DrugChoice(e.Dci, "", e.DefaultForm, 0, false, [], e.Category))
            .ToList();
    }

    /// <summary>Same molecule, same strength, same form — the group a dropdown pick resolves to.</summary>
    public static bool SameDrug(RxItem it, DrugChoice c) =>
        GroupKey(it.Dci, it.Concentration, it.Form) == GroupKey(c.Dci, c.Concentration, c.Form);

    /// <summary>
    /// True when the line already carries this exact catalogue presentation: the named branch (brand +
    /// same DCI, strength and form). Plain medicines keep reporting <see cref="SameDrug"/> semantics so
    /// existing callers are unaffected.
    /// </summary>
    public static bool SameBrand(RxItem it, BrandChoice b) =>
        BrandKey(it.Brand) == BrandKey(b.Brand)
        && GroupKey(it.Dci, it.Concentration, it.Form) == GroupKey(b.Dci, b.Concentration, b.Form);

    /// <summary>Grouping key: accent-free molecule ⊕ strength ⊕ form.</summary>
    public static string GroupKey(string dci, string concentration, string form) =>
        $"{DrugLexicon.Key(dci ?? "")}|{Normal(concentration).Replace(" ", "")}|{Normal(form)}";

    /// <summary>
    /// Brands are compared by their search words, not by raw text.
    /// </summary>
    private static string BrandKey(string? brand) => string.Join(' ', SpanishText.SearchWords(brand ?? ""));

    /// <summary>Keeps a refreshed group honest about its "has generic" flag without disabling it.</summary>
    public static DrugChoice WithGenericFrom(DrugChoice c, IEnumerable<DrugProduct> sameDci) =>
        c.HasGeneric || c.Products == 0
            ? c
            : c with { HasGeneric = sameDci.Any(p => p.Kind == "GENERICO" && GroupKey(p.Dci, p.Concentration, p.Form) == GroupKey(c.Dci, c.Concentration, c.Form)) };

    /// <summary>
    /// Concentrations the catalogue has for this DCI, optionally restricted to those sold in the chosen
    /// form — the menu a doctor picks values from instead of remembering what stock carries. When a form
    /// is chosen but the catalogue lists no strength for it, the menu falls back to all the molecule's
    /// strengths.
    /// </summary>
    public static IReadOnlyList<string> ConcentrationOptions(IEnumerable<DrugProduct> sameDci, string form,
        bool fallbackToAllForms = true)
    {
        // Products with a blank concentration never offer a strength.
        var all = sameDci.Where(p => !Blank(p.Concentration)).ToList();
        var matching = Blank(form) ? all : all.Where(p => Normal(p.Form) == Normal(form)).ToList();
        // The fallback is skipped when the flag is false, as ChangeForm passes; the result can
        // then be empty.
        if (matching.Count == 0 && fallbackToAllForms) matching = all;
        // Spellings such as "500 mg" and "500mg" form one group, shown by their most frequent raw
        // spelling. Single strengths come before combinations ("+"), then the order is by numeric
        // strength, then stock count, then text. e.g. "1 g", "250 mg", "500 mg" sort as 250 mg,
        // 500 mg, 1 g.
        return matching.GroupBy(p => Normal(p.Concentration).Replace(" ", ""))
            .Select(g => (value: g.GroupBy(p => p.Concentration.Trim()).OrderByDescending(x => x.Count()).First().Key, n: g.Count()))
            .OrderBy(x => x.value.Contains('+') ? 1 : 0).ThenBy(x => StrengthValue(x.value)).ThenByDescending(x => x.n)
            .ThenBy(x => x.value, StringComparer.Ordinal).Select(x => x.value).ToList();
    }

    /// <summary>The forms the catalogue has for this DCI, most-stocked first, then the remaining standard forms.</summary>
    public static IReadOnlyList<string> FormOptions(IEnumerable<DrugProduct> sameDci, string? current)
    {
        // Catalogue forms are grouped by their trimmed raw text, so case variants count as
        // separate forms.
        var fromCatalog = sameDci.Where(p => !Blank(p.Form)).GroupBy(p => p.Form.Trim())
            .OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
        // Catalog forms first (most-stocked), then any standard form the catalog lacks,
        // so a dictated off-menu form stays selectable and the fallback never shortens the menu.
        return WithCurrent(
            [.. fromCatalog, .. Forms.Where(f => !fromCatalog.Any(c => Normal(c) == Normal(f)))],
            current);
    }

    /// <summary>
    /// Numeric value of the first strength number, in a comparable unit (g → mg, mcg → mg): "100 mg/5 mL" ≈ 100.
    /// </summary>
    public static double StrengthValue(string concentration)
    {
        var words = SpanishText.SearchWords(concentration ?? "");
        for (var i = 0; i < words.Count; i++)
        {
            if (char.IsDigit(words[i][0]) && double.TryParse(words[i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                var unit = i + 1 < words.Count ? words[i + 1] : "";
                // The unit is the next search word: "1 g" gives 1000, and "250 mcg" gives 0.25.
                return unit is "g" ? n * 1000 : unit is "mcg" or "ug" ? n / 1000 : n;
            }
        }
        // A strength with no number sorts after every numeric one.
        return double.MaxValue;
    }

    /// <summary>
    /// Comparison ignores normalization differences and spaces, so "500 mg" equals "500mg".
    /// </summary>
    public static bool SameConcentration(string a, string b) =>
        Normal(a).Replace(" ", "") == Normal(b).Replace(" ", "");

    /// <summary>
    /// Blank values are ignored. Ties go to the value seen first, because the sort is stable.
    /// Returns "" when nothing is left.
    /// </summary>
    private static string Dominant(IEnumerable<string> values) =>
        values.Where(v => !Blank(v)).GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";

    private static string Plural(string unit) => unit.EndsWith('s') ? unit : unit + "s";
    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);
    private static string Normal(string? s) => SpanishText.Normalize((s ?? "").Trim());
}
