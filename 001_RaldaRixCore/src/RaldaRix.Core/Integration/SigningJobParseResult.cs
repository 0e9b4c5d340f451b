using System.Collections.Generic;
using System.Text.Json;

namespace RaldaRix.Core.Integration;

/// <summary>
/// Ok requires both a job and an empty error list.
/// </summary>
public sealed record SigningJobParseResult(SigningJob? Job, IReadOnlyList<string> Errors)
{
    /// Válido si hay un trabajo y ningún error.
    public bool Ok => Job != null && Errors.Count == 0;
}
