/*
 * Resolves debugger access for a checkout through the conversation runner for an id. It gives null
 * when no runner is open and throws if cancellation was already requested.
 */
using MileVan.Hosting.Agents;
using SydeTor.Coding.TaskControl;

namespace MileVan.Hosting;

internal sealed class TaskDebuggerAgentHost : ITaskDebuggerAgentHost
{
    private IConversationRunnerSource _runners;

    public TaskDebuggerAgentHost(IConversationRunnerSource runners)
    {
        _runners = runners;
    }

    public Task<TaskDebuggerAccess?> ResolveAsync(string conversationId, string checkout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_runners.TryGetRunner(conversationId)?.ResolveDebugger(checkout));
    }
}
