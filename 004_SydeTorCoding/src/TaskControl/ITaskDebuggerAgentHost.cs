namespace SydeTor.Coding.TaskControl;

/// <summary>Finds the debugger an agent of a task may inspect.</summary>
public interface ITaskDebuggerAgentHost
{
    /// <summary>The live debugger of <paramref name="conversationId"/> for <paramref name="checkout"/>, or null.</summary>
    Task<TaskDebuggerAccess?> ResolveAsync(string conversationId, string checkout, CancellationToken ct);
}
