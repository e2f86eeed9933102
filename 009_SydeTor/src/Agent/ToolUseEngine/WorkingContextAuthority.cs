namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// The instructions a working context was built under; a checkpoint made under another digest or
/// steering revision no longer speaks for the conversation.
/// </summary>
public sealed record WorkingContextAuthority(string Digest, long SteeringRevision)
{
    /// <summary>An authority set by name, at steering revision 0 until one is given.</summary>
    public WorkingContextAuthority() : this("", 0) { }

    /// <summary>What the conversation is working towards under these instructions.</summary>
    public string Objective { get; init; } = "";
}
