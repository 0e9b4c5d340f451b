namespace RaldaRix.Core.Clinical;

/// <summary>What a token of dictated or typed text is.</summary>
public enum TokenKind
{
    Word,
    Number,
    Punct,
}

/// <summary>
/// One token of Spanish text: its kind, its comparison form (lower case, no diacritics; for a
/// number, the value written with a dot), the text as written and where it stands in it.
/// </summary>
public sealed record Token(TokenKind Kind, string Norm, string Orig, double Value, int Start, int End)
{
    /// <summary>True when the token is a word or number whose comparison form is one of these.</summary>
    public bool IsWord(params string[] words) => Kind != TokenKind.Punct && Array.IndexOf(words, Norm) >= 0;
}
