using SydeTor.Skills.Models;

namespace SydeTor.Abstractions.Tools;

/// <summary>The permission a tool call needs before it runs, and how the request is shown to the person.</summary>
public sealed record ToolApproval
{
    public required SkillPermission Permission { get; init; }

    /// <summary>The short name the approval prompt shows.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Turns a call's input into the one line the prompt shows; null when it has nothing to say.</summary>
    public Func<object?, string?>? Summarize { get; init; }
}
