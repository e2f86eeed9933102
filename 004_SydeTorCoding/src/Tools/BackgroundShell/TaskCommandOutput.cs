namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>A window of a command's retained output.</summary>
/// <param name="Output">The text in the window; empty when nothing was written or nothing matched.</param>
/// <param name="MatchCount">How many times the search text occurs in the retained output (0 without a search).</param>
/// <param name="OmittedCharacters">Retained characters that lie outside the window.</param>
/// <param name="RetentionOmittedCharacters">Characters discarded by the output limit.</param>
public sealed record TaskCommandOutput(
    string? Output,
    int MatchCount,
    long OmittedCharacters,
    long RetentionOmittedCharacters);
