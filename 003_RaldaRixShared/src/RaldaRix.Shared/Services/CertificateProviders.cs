using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaRix.Shared.Services;

/// <summary>
/// The plain-words rules of certificate selection: who issued a
/// certificate, what it is FOR, and how to read it in one line. Pure functions of the
/// certificate and a <see cref="ProviderDirectory"/>.
/// </summary>
public static class CertificateProviders
{
    /// <summary>Ids of the RENIEC provider and of the fallback for unrecognised issuers.</summary>
    public const string ReniecId = "reniec";
    public const string OtherId = "otro";

    public static readonly CertProvider Reniec = new(ReniecId, "RENIEC", "R");
    public static readonly CertProvider Other = new(OtherId, "Otro", "?");

    /// <summary>
    /// Issuers recognised by a token in their name, checked in this order.
    /// </summary>
    private static readonly (CertProvider Provider, string[] Tokens)[] Known =
    [
        (Reniec, ["RENIEC", "REGISTRO NACIONAL DE IDENTIFICACION", "REGISTRO NACIONAL DE IDENTIDAD"]),
        (new CertProvider("girasol", "Girasol", "G"), ["GIRASOL", "FIRMEASY"]),
        (new CertProvider("llamape", "Llama.pe", "L"), ["LLAMA.PE"]),
        (new CertProvider("camerfirma", "Camerfirma", "C"), ["CAMERFIRMA", "CHAMBERSIGN"]),
        (new CertProvider("onpe", "ONPE", "O"), ["ECEP-ONPE", "OFICINA NACIONAL DE PROCESOS ELECTORALES"]),
    ];

    /// <summary>
    /// The DNIe appends the card's own tokens to the name (FIR/AUT/FAU, optionally a
    /// number of 8+ digits and hard/soft), which are noise beside the person.
    /// </summary>
    private static readonly Regex DnieTokens = new(@"\s+(FIR|AUT|FAU)(\s+\d{8,})?(\s+(hard|soft))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Connectors that stay lowercase when a name is title-cased.</summary>
    private static readonly HashSet<string> Particles = new(StringComparer.OrdinalIgnoreCase) { "de", "del", "la", "las", "los", "y", "e", "en" };

    /// <summary>
    /// A trailing corporate form is noise in a certificate's legal name — it carries
    /// nothing the doctor needs to recognise the entity by.
    /// </summary>
    private static readonly Regex LegalSuffix = new(
        @"\b(S\.?\s?A\.?\s?C\.?|S\.?\s?C\.?\s?R\.?\s?L\.?|S\.?\s?R\.?\s?L\.?|S\.?\s?A\.?|S\.?\s?L\.?|SUCURSAL DEL PER[UÚ])\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The first Known provider whose token occurs in the folded text wins. trustedProvider is
    /// scanned before issuerDn, so a match in it beats any match in the issuer name. Known's order
    /// decides when one text holds tokens of two providers.
    /// </summary>
    public static CertProvider Identify(string issuerDn, string? trustedProvider = null)
    {
        // The trust list's provider name is checked first, then the issuer's name.
        foreach (var text in new[] { trustedProvider, issuerDn })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Accents are folded and the text upper-cased, so "Identificación" matches the token
            // "IDENTIFICACION".
            var upper = Normalize(text);
            foreach (var (provider, tokens) in Known)
                if (tokens.Any(upper.Contains)) return provider;
        }

        // A company on the list that the app has no family for is named by the company
        // itself — never 'Otro', which is a category, not a branding.
        if (!string.IsNullOrWhiteSpace(trustedProvider))
        {
            var named = PrettyCompany(trustedProvider!);
            // The id is "tsl-" plus the letters and digits of the prettified name. A two-word name
            // gets two initials.
            if (named.Length > 0) return new CertProvider($"tsl-{Slug(named)}", named, InitialsOf(named));
        }

        // Reached when no token matches and either there is no trust-list name or it reduces to
        // nothing once suffixes are stripped.
        return Other;
    }

    /// <summary>Read one certificate into the line a doctor chooses by.</summary>
    public static CertificateInfo Describe(X509Certificate2 cert, ProviderDirectory? tsl = null, string? id = null)
    {
        // A certificate with no KeyUsage extension counts as a signing one. With the extension,
        // only NonRepudiation does, and anything else is shown as Exchange.
        var usage = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages;
        var isSignature = usage == null || usage.Value.HasFlag(X509KeyUsageFlags.NonRepudiation);
        // Without a directory the provider is null, and Identify goes by the issuer name alone.
        var provider = tsl?.ProviderOf(cert.IssuerName);

        return new CertificateInfo(
            id ?? cert.Thumbprint,
            HolderName(cert.SubjectName),
            isSignature ? UseOf(cert.SubjectName) : CertUse.Exchange,
            isSignature,
            cert.NotBefore,
            cert.NotAfter,
            Identify(cert.Issuer, provider),
            provider,
            cert.Issuer,
            cert.Subject,
            cert.SerialNumber,
            cert.Thumbprint);
    }

    /// <summary>
    /// RENIEC first, then the other providers by name, Otro last; within a provider,
    /// usable certificates first, then the latest expiry, then the holder's name.
    /// </summary>
    public static IReadOnlyList<ProviderGroup> Group(IEnumerable<CertificateInfo> certs, DateTime now)
        => certs
            .GroupBy(c => c.Provider.Id)
            .Select(g => new ProviderGroup(
                g.First().Provider,
                g.OrderByDescending(c => c.IsUsable(now)).ThenByDescending(c => c.NotAfter)
                    .ThenBy(c => c.Holder, StringComparer.CurrentCultureIgnoreCase).ToList()))
            .OrderBy(g => g.Provider.IsReniec ? 0 : g.Provider.IsOther ? 2 : 1)
            .ThenBy(g => g.Provider.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The certificate to have selected when the screen opens: the only usable one, or
    /// failing that the last choice if it is still usable. Several usable certificates
    /// and no such memory means the doctor chooses.
    /// </summary>
    public static CertificateInfo? Preselect(IReadOnlyList<CertificateInfo> certs, DateTime now, string? lastUsedId = null)
    {
        // A single usable certificate wins even when lastUsedId names another. A last choice that
        // is no longer usable yields null.
        var usable = certs.Where(c => c.IsUsable(now)).ToList();
        if (usable.Count == 1) return usable[0];
        return lastUsedId == null
            ? null
            : usable.FirstOrDefault(c => string.Equals(c.Id, lastUsedId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The certificate holder's own name: given name + surname when both are present,
    /// otherwise the common name, the organisation or the whole subject. Trailing DNIe
    /// card tokens are dropped and a name in capitals is title-cased.
    /// </summary>
    public static string HolderName(X500DistinguishedName subject)
    {
        var name = Rdn(subject, "2.5.4.42") is { Length: > 0 } given && Rdn(subject, "2.5.4.4") is { Length: > 0 } surname
            ? $"{given} {surname}"
            : Rdn(subject, "2.5.4.3") ?? Rdn(subject, "2.5.4.10") ?? subject.Name;
        // For example, a name ending in " FIR 12345678 hard" loses that whole tail. A number
        // shorter than 8 digits is not matched, and the tokens then stay.
        name = DnieTokens.Replace(name, "");
        name = Regex.Replace(name, @"\s+", " ").Trim();
        // Collapsing the spaces first keeps Split(' ') in TitleCaseIfShouting free of empty words.
        return name.Length == 0 ? "Sin nombre" : TitleCaseIfShouting(name);
    }

    /// <summary>
    /// Person vs company from the SUBJECT: an organisation with no person's name and no
    /// title is an Organization; an organisation or a title next to a person is
    /// Professional; a person alone is Signature.
    /// </summary>
    public static CertUse UseOf(X500DistinguishedName subject)
    {
        var person = Rdn(subject, "2.5.4.42") != null || Rdn(subject, "2.5.4.4") != null;
        var company = Rdn(subject, "2.5.4.10") != null || Rdn(subject, "2.5.4.97") != null;
        var professional = Rdn(subject, "2.5.4.12") != null;
        if (company && !person && !professional) return CertUse.Organization;
        return (company || professional) ? CertUse.Professional : CertUse.Signature;
    }

    /// <summary>The first non-empty single-valued attribute of this type, trimmed.</summary>
    private static string? Rdn(X500DistinguishedName name, string oid)
    {
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames())
        {
            // Multi-valued RDNs are skipped even when they contain the wanted type, and an empty
            // value lets a later RDN of the same type answer.
            if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
            {
                var value = rdn.GetSingleElementValue();
                if (!string.IsNullOrEmpty(value)) return value.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// A name written entirely in capitals is title-cased, connectors after the first
    /// word staying small; a name already carrying lowercase is left as issued.
    /// </summary>
    private static string TitleCaseIfShouting(string s)
    {
        // A single lowercase letter anywhere leaves the whole name exactly as issued.
        if (s.Any(char.IsLower)) return s;
        // es-PE casing is used for the lowering and for the capital letters.
        var words = s.ToLower(CultureInfo.GetCultureInfo("es-PE")).Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            if (w.Length == 0) continue;
            // The first word is capitalised even when it is a connector. For example, "DE LA CRUZ"
            // gives "De la Cruz".
            if (i > 0 && Particles.Contains(w)) continue;
            words[i] = char.ToUpper(w[0], CultureInfo.GetCultureInfo("es-PE")) + w[1..];
        }
        return string.Join(' ', words);
    }

    /// <summary>
    /// The issuer's own name for the screen: trailing corporate suffixes are removed, and
    /// each word in capitals is title-cased unless it is a connector (made small) or a
    /// letters-only word of up to three letters (kept as an initialism). Words carrying
    /// lowercase stay as written.
    /// </summary>
    public static string PrettyCompany(string name)
    {
        // Trailing dots and commas are removed first so the end anchor of LegalSuffix can reach
        // the suffix.
        var s = Regex.Replace(name, @"\s+", " ").Trim().TrimEnd('.', ',', ' ');
        // A stacked suffix is stripped until nothing is left to strip.
        var before = "";
        // Each pass strips only the last suffix. For example, "X S.A. SUCURSAL DEL PERÚ" loses
        // "SUCURSAL DEL PERÚ" and then "S.A." on the next pass. The loop ends on the first pass
        // that changes nothing.
        while (before != s)
        {
            before = s;
            s = LegalSuffix.Replace(s, "").Trim().TrimEnd('.', ',', ' ');
        }

        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            if (w.Any(char.IsLower)) continue;
            if (i > 0 && Particles.Contains(w)) { words[i] = w.ToLowerInvariant(); continue; }
            // Short all-letter words keep their capitals. For example, "ABC" stays as it is while
            // "ABCD" becomes "Abcd". A word holding a digit or punctuation is title-cased.
            if (w.Length <= 3 && w.All(char.IsLetter)) continue;
            words[i] = char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant();
        }
        return string.Join(' ', words);
    }

    /// <summary>Up to two initials of a name, connectors skipped; "?" when there are none.</summary>
    public static string InitialsOf(string name)
    {
        // Words starting with punctuation are skipped as well as connectors, so a name made only
        // of those gives "?".
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !Particles.Contains(w) && char.IsLetterOrDigit(w[0])).ToList();
        return words.Count switch
        {
            0 => "?",
            1 => char.ToUpperInvariant(words[0][0]).ToString(),
            _ => new string(words.Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray()),
        };
    }

    /// <summary>
    /// Spaces, punctuation and accents disappear, so names differing only in those give the same
    /// slug.
    /// </summary>
    private static string Slug(string s) => new(Normalize(s).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static string Normalize(string s)
    {
        // accent-folded, for matching against known issuer names
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(c));
        // Whitespace runs are collapsed so multi-word tokens still match when the source has
        // doubled spaces or line breaks.
        return Regex.Replace(sb.ToString(), @"\s+", " ");
    }
}

/// <summary>
/// Issuer resolution by name: the trust list's provider for each of its certificates,
/// keyed by the certificate's subject, so an issuer is looked up without re-reading the list.
/// </summary>
public sealed class ProviderDirectory
{
    /// <summary>
    /// Keys are the hex of the raw DER subject compared ordinally. An issuer matches only when its
    /// encoded name is byte-identical, not merely equal as text.
    /// </summary>
    private readonly Dictionary<string, string> _bySubject = new(StringComparer.Ordinal);

    public ProviderDirectory(Core.Verification.TrustList list)
    {
        foreach (var cert in list.Certificates)
        {
            var provider = list.ProviderOf(cert);
            // TryAdd keeps the first provider when a subject appears twice on the list.
            // Certificates with no provider are left out, so their issuers go by name.
            if (provider != null) _bySubject.TryAdd(Convert.ToHexString(cert.SubjectName.RawData), provider);
        }
    }

    /// <summary>The company on the list behind this issuer, or null to let the name decide.</summary>
    public string? ProviderOf(X500DistinguishedName issuer)
        => _bySubject.TryGetValue(Convert.ToHexString(issuer.RawData), out var name) ? name : null;
}
