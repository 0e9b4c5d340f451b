namespace RaldaRix.Core.Knowledge;

/// <summary>
/// A PubMed search failed in a way worth telling the user about: the request did not
/// reach NCBI, or it did but the response was not something the client could
/// use. Kept distinct from "the search ran and found nothing" — those are different
/// facts, and the product's whole stance is never to blur one into the other.
/// </summary>
public sealed class PubMedException : Exception
{
    /// <summary>
    /// The inner exception is optional, so an unusable response can be reported even when no
    /// lower-level exception caused it.
    /// </summary>
    public PubMedException(string message, Exception? inner = null) : base(message, inner) { }
}
