namespace SydeTor.Agent.Catalog;

/// <summary>A tool output that tells whether the work it started really ran to its own end.</summary>
public interface IToolExecutionEvidence
{
    /// <summary>The call succeeded by its own measure.</summary>
    bool Succeeded { get; }

    /// <summary>The local process was started and waited for to its own final result.</summary>
    bool LocalProcessCompleted { get; }
}
