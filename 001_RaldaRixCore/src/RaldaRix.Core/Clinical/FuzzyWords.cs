namespace RaldaRix.Core.Clinical;

/// <summary>
/// A word list searched for typos: the words within a few edits of a given word
/// (<see cref="SpanishText.Distance"/>), looked up among the words of nearby length only.
/// </summary>
public sealed class FuzzyWords
{
    private readonly Dictionary<int, string[]> _byLength;

    public FuzzyWords(IEnumerable<string> words) =>
        _byLength = words.Distinct(StringComparer.Ordinal).GroupBy(w => w.Length).ToDictionary(g => g.Key, g => g.ToArray());

    /// <summary>Every word within <paramref name="max"/> edits of <paramref name="w"/>, with its distance.</summary>
    public IEnumerable<(string Word, int Distance)> Near(string w, int max)
    {
        for (var len = w.Length - max; len <= w.Length + max; len++)
        {
            if (!_byLength.TryGetValue(len, out var list)) continue;
            foreach (var candidate in list)
            {
                var d = SpanishText.Distance(w, candidate, max);
                if (d <= max) yield return (candidate, d);
            }
        }
    }

    /// <summary>
    /// The nearest accepted word within <paramref name="max"/> edits; between equally near words,
    /// the more frequent one, then the first in ordinal order. Null when there is none.
    /// </summary>
    public string? Nearest(string w, int max, Func<string, bool>? accept, Func<string, int> frequency)
    {
        string? best = null;
        int bestD = int.MaxValue, bestF = 0;
        foreach (var (word, d) in Near(w, max))
        {
            if (accept is not null && !accept(word)) continue;
            if (d > bestD) continue;
            var f = frequency(word);
            if (d < bestD || f > bestF || f == bestF && string.CompareOrdinal(word, best) < 0)
            {
                best = word; bestD = d; bestF = f;
            }
        }
        return best;
    }
}
