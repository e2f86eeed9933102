namespace SydeTor.Coding.Agents;

/// <summary>
/// Git failed while moving the destination to the task's commit, so whether the destination moved is not
/// known; the interrupted integration is kept until a comparison settles it.
/// </summary>
public sealed class TaskWorktreeIntegrationException(string message, Exception? inner = null) : InvalidOperationException(message, inner);
