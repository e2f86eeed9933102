namespace SydeTor.Agent.Runtime;

/// <summary>One source of context that a message carries, and what was decided about it.</summary>
/// <param name="Kind">What kind of source it is, e.g. "file" or "editor".</param>
/// <param name="Decision">What was done with it, e.g. "Included" or "Truncated".</param>
/// <param name="Key">The key a sender can omit it by; null when it cannot be omitted.</param>
/// <param name="Label">The name shown for it, e.g. a relative path.</param>
/// <param name="Characters">How many characters it adds.</param>
/// <param name="StartLine">First line of the range it covers, when it covers a range.</param>
/// <param name="EndLine">Last line of the range.</param>
/// <param name="StartColumn">First column, when known.</param>
/// <param name="EndColumn">Last column, when known.</param>
public sealed record ContextSourceView(
    string Kind,
    string Decision,
    string? Key = null,
    string? Label = null,
    long Characters = 0,
    int? StartLine = null,
    int? EndLine = null,
    int? StartColumn = null,
    int? EndColumn = null);
