using System.Collections.Generic;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Result of <see cref="SecretIntake"/>: the text to pass on, the vault names
/// that were stored, and an optional message for the user. Never holds a raw value
/// other than in text that was passed through unchanged.
/// </summary>
public sealed record SecretIntakeOutcome(
    string? Text,
    IReadOnlyList<string> StoredNames,
    bool HandledAsCommand,
    string? Message,
    string? PromptForValueName = null,
    string? PromptForValueSite = null)
{
    /// <summary>The text is not a command and holds no credential: send it on unchanged.</summary>
    public static SecretIntakeOutcome PassThrough(string? text) =>
        new(text, Array.Empty<string>(), false, null, null);
}
