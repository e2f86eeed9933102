namespace SydeTor.Coding.Actions;

/// <summary>How an action runs: a list of commands, a C# script, a sub-agent prompt, or a handler built into the host.</summary>
public enum CodingActionKind
{
    CommandSequence,
    CSharpScript,
    SubAgent,
    BuiltIn
}
