namespace RaldaRix.Core.PublicDirectory;

/// <summary>
/// The address of a directory profile, <c>/ana-ramos</c>, built from the name.
/// </summary>
public static class DirectorySlug
{
    /// <summary>Longest address we build from a name.</summary>
    public const int MaxLength = 50;

    /// <summary>Used when a name has nothing left once its letters and digits are kept.</summary>
    public const string Fallback = "profesional";

    /// <summary>Reserved so a profile never lands on an address of the app: "/mio" is the
    /// professional's own page.</summary>
    public const string OwnWord = "mio";

    /// <summary>The address for a name: lower case, without accents, dashes between words.</summary>
    public static string From(string name)
    {
        var slug = new System.Text.StringBuilder();
        // The name is cleaned and folded first, so accents do not break the words apart.
        string folded = PlainText.Fold(PlainText.Clean(name));
        foreach (char c in folded)
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                slug.Append(c);
            }
            else if (slug.Length > 0 && slug[^1] != '-')
            {
                slug.Append('-');
            }
            // The cut at 50 can leave a trailing dash, which the Trim below removes.
            if (slug.Length >= MaxLength) break;
        }
        string built = slug.ToString().Trim('-');
        // A result under 3 characters, or "mio" itself, falls back to Fallback.
        return built.Length >= 3 && built != OwnWord ? built : Fallback;
    }

    /// <summary>Whether <paramref name="slug"/> is a well-formed address.</summary>
    public static bool IsValid(string slug)
    {
        // Up to 60 is accepted, so a 50-character slug with a suffix such as "-123" (54) is still
        // valid.
        if (slug == null || slug.Length is < 3 or > 60) return false;
        if (slug[0] == '-' || slug[^1] == '-' || slug.Contains("--", StringComparison.Ordinal)) return false;
        return slug.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-');
    }

    /// <summary>The address for <paramref name="wanted"/> that nobody has: itself, or itself with a number at the end.</summary>
    public static string Unique(string wanted, Func<string, bool> taken)
    {
        if (!taken(wanted)) return wanted;
        // Numbering starts at 2: "ana-ramos" is followed by "ana-ramos-2", then "ana-ramos-3".
        for (int n = 2; ; n++)
        {
            string candidate = wanted + "-" + n;
            if (!taken(candidate)) return candidate;
        }
    }
}
