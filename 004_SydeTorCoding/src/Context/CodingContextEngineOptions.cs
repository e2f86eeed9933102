namespace SydeTor.Coding.Context;

/// <summary>
/// Settings of the shared context engine (configuration section <c>Coding:ContextEngine</c>).
/// </summary>
public sealed class CodingContextEngineOptions
{
    /// <summary>Whether the engine may serve searches at all; the app preference and per-turn
    /// overrides can only narrow it further.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Markdown files larger than this are neither searched nor revalidated.</summary>
    public long MaxMarkdownFileBytes { get; set; } = 256 * 1024;
}
