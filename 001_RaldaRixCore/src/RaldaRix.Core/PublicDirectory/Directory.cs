/*
 * Public directory enums: profile states and actions, both serialized as JSON strings, plus
 * problem codes.
 */
using System.Text.Json.Serialization;

namespace RaldaRix.Core.PublicDirectory;

[JsonConverter(typeof(JsonStringEnumConverter<ProfileState>))]
public enum ProfileState { Pending, Published, Hidden, Removed }

[JsonConverter(typeof(JsonStringEnumConverter<DirectoryAction>))]
public enum DirectoryAction { Verify, Hide, Remove }

/// <summary>
/// None is the first member, so a default DirectoryProblem value means no problem.
/// </summary>
public enum DirectoryProblem
{
    None,
    Invalid,
    NoConsent,
    NotOwner,
    NotFound,
    Full,
    Duplicate,
    Changed,
    Unavailable,
}
