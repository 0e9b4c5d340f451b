using System.Text.RegularExpressions;

namespace RaldaRix.Core.Knowledge;

/// <summary>
/// obnie przeczytanej robots.txt — reguły allow/disallow oraz crawl-delay,
/// najdłuższe dopasowanie zwycięża (zgodnie z RFC 9309).
/// </summary>
public sealed class RobotsRules
{
    private readonly List<(bool Allow, int Length, Regex Match)> _rules = [];

    /// <summary>
    /// Otwarta furtka — stan domyślny, gdy nie ma robots.txt albo nie odpowiada.
    /// </summary>
    public static RobotsRules AllowAll => new();

    public TimeSpan? CrawlDelay { get; internal set; }

    internal void Add(bool allow, string pattern)
    {
        if (pattern.Length == 0)
        {
            return;
        }

        // "$" na końcu wzorca kotwiczy go wprost; w pozostałych pozycjach
        // znaczy się dosłownie (RFC 9309).
        var anchored = pattern.EndsWith('$');
        var core = anchored ? pattern[..^1] : pattern;
        // Escape turns "*" into "\*", which becomes ".*"; "/a*b$" gives "^/a.*b$".
        var regex = "^" + Regex.Escape(core).Replace("\\*", ".*")
                    + (anchored ? "$" : "");
        // Length counts the raw pattern, including a trailing "$".
        _rules.Add((allow, pattern.Length,
            new Regex(regex, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))));
    }

    /// <summary>Czy da się pobrać daną ścieżkę — najdłuższe dopasowanie wygrywa,
    /// równorzędne rozstrzygane na korzyść kroczenia.</summary>
    public bool Allows(string pathAndQuery)
    {
        // Length -1 lets any matching rule win; with no match the path is allowed.
        var best = (Allow: true, Length: -1);
        foreach (var rule in _rules)
        {
            // Skip rules that cannot beat the current best: shorter ones, and disallows of equal
            // length, so a tie goes to allow.
            if (rule.Length < best.Length || (rule.Length == best.Length && !rule.Allow))
            {
                continue;
            }
            if (rule.Match.IsMatch(pathAndQuery))
            {
                best = (rule.Allow, rule.Length);
            }
        }
        return best.Allow;
    }
}
