namespace SydeTor.Coding.Goals;

/// <summary>The kinds of <see cref="CodingBlocker"/>.</summary>
public static class CodingBlockerKind
{
    /// <summary>A harness tool fails the same way each time it is called.</summary>
    public const string HarnessDefect = "HarnessDefect";

    /// <summary>The goal needs a tool or capability the harness does not offer.</summary>
    public const string HarnessFeature = "HarnessFeature";
}
