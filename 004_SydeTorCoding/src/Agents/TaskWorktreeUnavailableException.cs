namespace SydeTor.Coding.Agents;

/// <summary>A task's checkout is gone, changed, or held by other work, so the task cannot use it now.</summary>
public sealed class TaskWorktreeUnavailableException(string message) : InvalidOperationException(message);
