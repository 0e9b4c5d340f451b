using System;
using System.Collections.Generic;
using System.Net.Http;

namespace RaldaRix.Core.Knowledge;

/// <summary>One source's downloaded documents, plus what could not be read.</summary>
public sealed record SourceDownload(IReadOnlyList<KnowledgeDocument> Documents, int Listed, int Failed);

/// <summary>A download that was refused by its source.</summary>
/// <remarks>Kept apart from transport failures to separate an inadmissible source from a broken connection.</remarks>
internal sealed class SourceBlockedException( string message ) : Exception(message);
