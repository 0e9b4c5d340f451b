/*
 * A three-level issue right, read and written as JSON through IssueRightConverter.
 */
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Professions;

[JsonConverter(typeof(IssueRightConverter))]
public enum IssueRight { No, WithinField, Yes }
