namespace SydeTor.Agent;

/// <summary>A tool output that tells whether its call was refused before anything physically ran.</summary>
public interface IToolDispatchEvidence
{
    /// <summary>True only when the call was refused before it acted.</summary>
    bool NoPhysicalAction { get; }
}
