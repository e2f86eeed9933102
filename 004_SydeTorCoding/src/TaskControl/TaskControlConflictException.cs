namespace SydeTor.Coding.TaskControl;

/// <summary>A task control request that no longer fits the task, its checkout or its owner; the client refreshes or attaches again.</summary>
public sealed class TaskControlConflictException(string message) : InvalidOperationException(message);
