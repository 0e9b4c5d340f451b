namespace RaldaRix.Core.Legal;

/// <summary>A single third-party component shipped with RaldaRix and the obligation it carries.</summary>
public sealed record ThirdPartyNotice(
    string Name,         // Human-readable component name.
    string Version,      // Version distributed (empty when unknown/floating).
    string License,      // SPDX-style short id, e.g. "MIT", "LGPL-2.1", "OFL-1.1".
    string Holder,       // Copyright holder named in the notice text.
    string Url,          // Project/source home page.
    NoticeKind Kind,
    string? Note = null)
{
    /// <summary>
    /// These optional extras sit outside the positional constructor, so they are set with an object
    /// initializer and stay null when omitted.
    /// </summary>
    public string? Use { get; init; }            // Why RaldaRix distributes it.
    public string? LicenseUrl { get; init; }     // Canonical license-text location.
    public string? Attribution { get; init; }    // Copyright-notice / attribution string presented.
    /// <summary>
    /// Defaults to false, so an entry counts as confirmed unless its initializer sets this.
    /// </summary>
    public bool Unconfirmed { get; init; }
}

/// <summary>A licence-text entry displayed from the dedicated License-text panel.</summary>
public sealed record LicenseText(string Id, string Title, string? Url, string Text);
