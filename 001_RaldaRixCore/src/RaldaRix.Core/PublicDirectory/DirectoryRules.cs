namespace RaldaRix.Core.PublicDirectory;

using RaldaRix.Core.Professions;

/// <summary>
/// The data rules of <see cref="PublicProfile"/>: words, lengths and formats.
/// Pure code: given the same text, every device gives the same answer.
/// </summary>
public static class DirectoryRules
{
    /// <summary>Shortest full name we accept.</summary>
    public const int NameMin = 5;

    /// <summary>Longest full name we accept.</summary>
    public const int NameMax = 80;

    /// <summary>Longest specialty we accept.</summary>
    public const int SpecialtyMax = 60;

    /// <summary>Longest registration number we accept.</summary>
    public const int RegistrationMax = 10;

    /// <summary>Longest regional council or college we accept.</summary>
    public const int RegionMax = 60;

    /// <summary>Shortest city we accept.</summary>
    public const int CityMin = 2;

    /// <summary>Longest city we accept.</summary>
    public const int CityMax = 60;

    /// <summary>Shortest days and hours text we accept.</summary>
    public const int HoursMin = 3;

    /// <summary>Longest days and hours text we accept.</summary>
    public const int HoursMax = 120;

    /// <summary>Fewest digits of a RENIPRESS code.</summary>
    public const int RenipressMin = 4;

    /// <summary>Most digits of a RENIPRESS code.</summary>
    public const int RenipressMax = 10;

    /// <summary>The highest fee we accept, in whole soles.</summary>
    public const decimal FeeMax = 9999;

    // The offer words a public profile must not use, compared as whole words and
    // without accents. The forms are written out: there is no stemming.
    private static readonly HashSet<string> OfferWords = new(StringComparer.Ordinal)
    {
        "oferta", "ofertas", "ofertazo", "descuento", "descuentos",
        "promo", "promos", "promocion", "promociones", "promocional", "promocionales",
        "gratis", "gratuito", "gratuita", "gratuitos", "gratuitas",
        "barato", "barata", "baratos", "baratas",
        "rebaja", "rebajas", "rebajado", "rebajada", "rebajados", "rebajadas",
        "ganga", "gangas", "cupon", "cupones", "sorteo", "sorteos",
    };

    // The words that put a price in the "días y horarios" box: the honorario
    // has its own field.
    private static readonly HashSet<string> PriceWords = new(StringComparer.Ordinal)
    {
        "precio", "precios", "costo", "costos", "tarifa", "tarifas",
        "economico", "economica", "economicos", "economicas", "soles",
    };

    // A domain or a URL. The longer branch requires two characters before the dot
    // and no letter after the ending, so "p. m." and "2.5" never match.
    private static readonly System.Text.RegularExpressions.Regex Domain = new(
        @"(?:[a-z0-9]{2,}\.(?:pe|com|net|org|me|ly|io|gl|app|link|site|info|online|lat|store|shop)(?![a-z])|[a-z0-9]\.(?:pe|com|net|org|me|ly|io|gl)/)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // Digits written as "2 7-10-30 41" are still a phone number.
    private static readonly System.Text.RegularExpressions.Regex DigitGroups = new(
        @"[0-9]+(?:[ .\-][0-9]+)*", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // A date such as 12-05-2025 is not a phone number.
    private static readonly System.Text.RegularExpressions.Regex DateShape = new(
        @"^[0-9]{1,2}[.\-][0-9]{1,2}[.\-][0-9]{4}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // An amount in soles: "S/ 100", "s/.50".
    private static readonly System.Text.RegularExpressions.Regex SolesAmount = new(
        @"(?<![a-z0-9])s/\.?\s*[0-9]", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>A mobile line from Peru as 9 digits starting with 9, without the +51 prefix,
    /// or null when <paramref name="typed"/> is not one.</summary>
    public static string NormalizeMobile(string typed)
    {
        // A null input gives null, the same answer as any other unusable number.
        if (typed == null) return null;
        // Spaces, brackets, dashes and dots are dropped first, so "(+51) 987-654-321" becomes
        // "+51987654321" before the prefix checks.
        string text = new(typed.Where(c => !char.IsWhiteSpace(c) && c is not ('(' or ')' or '-' or '.')).ToArray());
        if (text.StartsWith("+51", StringComparison.Ordinal))
        {
            text = text[3..];
        }
        else if (text.Length == 11 && text.StartsWith("51", StringComparison.Ordinal))
        {
            text = text[2..];
        }
        // Only ASCII digits pass, so a leftover "+" or a non-Latin digit makes the number
        // unusable.
        if (text.Length != 9 || text[0] != '9' || !text.All(char.IsAsciiDigit)) return null;
        return text;
    }

    /// <summary>The word of the offer family that <paramref name="text"/> uses, or null when it uses none.</summary>
    public static string OfferWordIn(string text, bool healthPromotion = false)
    {
        // && binds before ||: with healthPromotion only the exact word "promocion" is let through,
        // while "promo", "promociones" and multi-buys like "2x1" are still refused.
        return WordIn(text, w => OfferWords.Contains(w) && (!healthPromotion || w != "promocion") || IsMultiBuy(w));
    }

    /// <summary>The word of the price family that <paramref name="text"/> uses, or null.</summary>
    /// <remarks>An amount written with "S/" and the words "por ciento" count too.</remarks>
    public static string PriceWordIn(string text)
    {
        // The word list is checked first; only then an "S/" amount and then "por ciento". The
        // amount case returns the marker "S/", not the matched text.
        string word = WordIn(text, PriceWords.Contains);
        if (word != null) return word;
        string folded = PlainText.Fold(text ?? "");
        if (SolesAmount.IsMatch(folded)) return "S/";
        // This is a plain substring test, not a whole-word one.
        if (folded.Contains("por ciento", StringComparison.Ordinal)) return "por ciento";
        return null;
    }

    // A multi-buy offer such as "2x1" or "3x2".
    private static bool IsMultiBuy(string word)
    {
        // The first 'x' splits the word, so "2x1" and "10x10" match, while "x2", "2x" and "2x1x"
        // do not.
        int x = word.IndexOf('x');
        return x > 0 && x < word.Length - 1
            && word.AsSpan(0, x).IndexOfAnyExceptInRange('0', '9') < 0
            && word.AsSpan(x + 1).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    /// <summary>Whether <paramref name="text"/> is a link: a scheme, a www. or a domain.</summary>
    public static bool LooksLikeLink(string text)
    {
        string folded = PlainText.Fold(text ?? "");
        // "http" counts anywhere in the text, even inside a longer word.
        return folded.Contains("://", StringComparison.Ordinal)
            || folded.Contains("www.", StringComparison.Ordinal)
            || folded.Contains("http", StringComparison.Ordinal)
            || Domain.IsMatch(folded);
    }

    /// <summary>
    /// Counts only unbroken runs of ASCII digits: any other character, a space included, starts the
    /// count again. With 6, "123456" is caught but "123 456" is not.
    /// </summary>
    private static bool HasLongNumber(string s, int digits)
    {
        int run = 0;
        foreach (char c in s)
        {
            run = char.IsAsciiDigit(c) ? run + 1 : 0;
            if (run >= digits) return true;
        }
        return false;
    }

    /// <summary>Whether <paramref name="text"/> gives a phone number: groups of digits with
    /// 8 digits or more in all, one group at least 3 long, that are not a date.</summary>
    public static bool LooksLikePhone(string text)
    {
        // Colons end a match, so "16:00-20:00" gives runs of 4 digits at most and is never a
        // phone. "987 654 321" gives 9 digits with groups of 3, so it is one.
        foreach (System.Text.RegularExpressions.Match m in DigitGroups.Matches(text ?? ""))
        {
            string[] groups = m.Value.Split(' ', '.', '-');
            if (groups.Sum(g => g.Length) < 8) continue;
            if (!groups.Any(g => g.Length >= 3)) continue;
            // "12-05-2025" has 8 digits and a 4-digit group, and only this date test lets it
            // through.
            if (DateShape.IsMatch(m.Value)) continue;
            return true;
        }
        return false;
    }

    // Splits the text into its words and hands each one to the word test, so that
    // "gratis." is caught and an offer word inside a longer word is not.
    private static string WordIn(string text, Func<string, bool> refused)
    {
        var word = new System.Text.StringBuilder();
        // The trailing space ends the last word, so it is tested inside the loop too.
        string folded = PlainText.Fold(text ?? "") + " ";
        for (int i = 0; i < folded.Length; i++)
        {
            char c = folded[i];
            if (char.IsLetterOrDigit(c))
            {
                word.Append(c);
                continue;
            }
            // The first refused word in reading order is the one returned.
            if (word.Length > 0 && refused(word.ToString())) return word.ToString();
            word.Clear();
        }
        return null;
    }

    /// <summary>Validates and cleans a profile. Errors are in Spanish, for the professional.</summary>
    public static ProfileCheck Check(PublicProfile profile, ProfessionCatalog catalog = null)
    {
        // Without a profile there is one message and no cleaned profile.
        if (profile == null) return new ProfileCheck(null, new[] { "Faltan los datos del perfil." });
        catalog ??= ProfessionCatalog.Embedded;
        // Every field is checked and all messages are collected; each else-if chain gives at most
        // one message per field.
        var issues = new List<string>();

        string name = PlainText.Clean(profile.Name);
        // Length is checked first, then characters, then links and offer words, so a too-short
        // name never gets the later messages.
        if (name.Length is < NameMin or > NameMax)
        {
            issues.Add($"Escriba su nombre completo (de {NameMin} a {NameMax} letras).");
        }
        else if (!PlainText.Only(name, false, ".-'’"))
        {
            issues.Add("El nombre solo puede llevar letras, espacios, puntos y guiones.");
        }
        else if (LooksLikeLink(name) || OfferWordIn(name) != null)
        {
            issues.Add("Escriba solo su nombre, sin enlaces ni palabras de oferta.");
        }

        // When issues is empty, profession is not null, so profession.Id below is reached only
        // with a known profession.
        Profession profession = catalog.Find(profile.ProfessionId);
        if (profession == null) issues.Add("Elija su profesión.");

        // Specialty is optional: an empty one passes the length test and is stored as null.
        string specialty = PlainText.Clean(profile.Specialty);
        if (specialty.Length > SpecialtyMax)
        {
            issues.Add($"La especialidad es muy larga (máximo {SpecialtyMax} letras).");
        }
        else if (!PlainText.Only(specialty, false, ".,-()/"))
        {
            issues.Add("La especialidad solo puede llevar letras, espacios, comas, puntos y guiones.");
        }
        else if (LooksLikeLink(specialty))
        {
            issues.Add("En la especialidad escriba solo la especialidad, sin enlaces.");
        }
        else
        {
            string offer = OfferWordIn(specialty, healthPromotion: true);
            if (offer != null) issues.Add("Quite «" + offer + "» de la especialidad: el perfil informa, no hace ofertas.");
        }

        // Spaces are removed and letters upper-cased before the checks, so "cop 12345" is kept as
        // "COP12345". It must be 1 to 10 characters long and hold at least one digit.
        string registration = PlainText.Clean(profile.Registration).Replace(" ", "").ToUpperInvariant();
        if (registration.Length is > RegistrationMax or 0
            || !registration.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
            || !registration.Any(char.IsAsciiDigit))
        {
            issues.Add($"Escriba su número de colegiatura (hasta {RegistrationMax} letras o números, sin espacios).");
        }

        string college = PlainText.Clean(profile.CollegeRegion);
        // A run of 6 digits or a phone-like number gets the same message as a bad character.
        if (college.Length > RegionMax || !PlainText.Only(college, true, ".,-()")
            || HasLongNumber(college, 6) || LooksLikePhone(college))
        {
            issues.Add($"El consejo o colegio regional solo puede llevar letras y números (máximo {RegionMax}).");
        }
        else if (LooksLikeLink(college) || OfferWordIn(college) != null)
        {
            issues.Add("En el consejo o colegio regional escriba solo su nombre, sin enlaces ni palabras de oferta.");
        }

        string renipress = PlainText.Clean(profile.Renipress).Replace(" ", "");
        // RENIPRESS is optional: only a non-empty value must be 4 to 10 digits.
        if (renipress.Length > 0
            && (renipress.Length is < RenipressMin or > RenipressMax || !renipress.All(char.IsAsciiDigit)))
        {
            issues.Add($"El código RENIPRESS lleva solo números (de {RenipressMin} a {RenipressMax}). Si no lo tiene, déjelo vacío.");
        }

        string city = PlainText.Clean(profile.City);
        // A city of digits and signs alone fails here, even at a valid length.
        if (city.Length is < CityMin or > CityMax || !city.Any(char.IsLetter))
        {
            issues.Add("Escriba la ciudad donde atiende.");
        }
        else if (!PlainText.Only(city, digits: false, signs: ".-'’"))
        {
            issues.Add("La ciudad solo puede llevar letras, espacios, puntos y guiones.");
        }
        else if (LooksLikeLink(city) || OfferWordIn(city) != null)
        {
            issues.Add("En la ciudad escriba solo el nombre de la ciudad, sin enlaces ni palabras de oferta.");
        }

        // What Find returns is stored, not the typed text.
        string department = PeruDepartments.Find(profile.Department);
        if (department == null) issues.Add("Elija el departamento.");

        if (!profile.Video && !profile.Audio) issues.Add("Marque al menos una forma de atención: video o solo audio.");

        string hours = PlainText.Clean(profile.Hours);
        // Hours are checked in order: length, characters and numbers, offer words, then price
        // words. Only the first failure is reported.
        if (hours.Length is < HoursMin or > HoursMax)
        {
            issues.Add($"Escriba los días y horarios en que atiende (hasta {HoursMax} letras). Ejemplo: Lunes a viernes, de 4 a 8 p. m.");
        }
        else if (!PlainText.Only(hours, digits: true, signs: ".,:;-()/")
            || HasLongNumber(hours, 6) || LooksLikePhone(hours) || LooksLikeLink(hours))
        {
            issues.Add("En días y horarios use solo letras, números y signos simples (sin teléfonos, enlaces ni símbolos). Escriba las horas así: de 4 a 8 p. m. o 16:00-20:00.");
        }
        else
        {
            string offer = OfferWordIn(hours);
            if (offer != null)
            {
                issues.Add("Quite «" + offer + "» de los días y horarios: el perfil informa, no hace ofertas.");
            }
            else
            {
                string price = PriceWordIn(hours);
                if (price != null)
                    issues.Add("Quite «" + price + "» de los días y horarios: el honorario se escribe en su propio campo "
                        + "y el perfil informa, no hace ofertas.");
            }
        }

        // The fee is rounded before the checks: 0.004 becomes 0.00 and is refused, and 9999.005
        // becomes 9999.01 and is over the limit. A null fee passes both checks and stays optional.
        decimal? fee = profile.Fee is { } typed ? Math.Round(typed, 2, MidpointRounding.AwayFromZero) : null;
        if (fee is <= 0) issues.Add("El honorario debe ser un monto en soles mayor que cero. Si prefiere no mostrarlo, déjelo vacío.");
        else if (fee > FeeMax) issues.Add($"El honorario no puede pasar de S/ {FeeMax:0}. Revise si escribió un cero de más. Si prefiere no mostrarlo, déjelo vacío.");

        string whatsApp = NormalizeMobile(profile.WhatsApp);
        if (whatsApp == null) issues.Add("El WhatsApp de trabajo debe ser un celular del Perú: 9 dígitos y empieza con 9.");

        // Any issue means no cleaned profile is returned.
        if (issues.Count > 0) return new ProfileCheck(null, issues);

        // Only the fields listed here are carried over, all in their cleaned form.
        return new ProfileCheck(new PublicProfile
        {
            Name = name,
            ProfessionId = profession.Id,
            Specialty = specialty.Length == 0 ? null : specialty,
            Registration = registration,
            CollegeRegion = college.Length == 0 ? null : college,
            Renipress = renipress.Length == 0 ? null : renipress,
            City = city,
            Department = department,
            Video = profile.Video,
            Audio = profile.Audio,
            Hours = hours,
            Fee = fee,
            WhatsApp = whatsApp,
        }, Array.Empty<string>());
    }

    /// <summary>The same profession and the same registration number: one professional inscribed twice.</summary>
    public static bool SameRegistration(PublicProfile a, PublicProfile b, ProfessionCatalog catalog = null)
    {
        // Registrations of different professions never count as the same.
        if (a.ProfessionId != b.ProfessionId) return false;
        // The profession comes from a; when it is unknown, no acronym is removed.
        Profession profession = (catalog ?? ProfessionCatalog.Embedded).Find(a.ProfessionId);
        string key = RegistrationKey(a.Registration, profession);
        // An empty key never matches, so two registrations without letters or digits are not
        // duplicates.
        return key.Length > 0 && key == RegistrationKey(b.Registration, profession);
    }

    // The bare collegiate number: letters and digits in upper case, without the
    // profession's college acronym in front (only when the profession is known)
    // and without leading zeros, so "COP 00123" and "123" give the same key.
    /// <summary>The number a registration is keyed by: acronym and padding left out.</summary>
    public static string RegistrationKey(string registration, Profession profession = null)
    {
        // Dashes, spaces and other signs are dropped, so "123-A" and "123 a" give the same key.
        string key = new((registration ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (key.Length == 0) return "";
        string acronym = profession?.CollegeAcronym.ToUpperInvariant();
        // The acronym is removed only when something follows it, so "COP" alone stays "COP".
        if (acronym is { Length: > 0 } && key.Length > acronym.Length && key.StartsWith(acronym, StringComparison.Ordinal))
            key = key[acronym.Length..];
        key = key.TrimStart('0');
        // An all-zero number keeps the key "0", so "000" and "0" match and a registration with
        // digits never gets an empty key.
        return key.Length == 0 ? "0" : key;
    }
}
