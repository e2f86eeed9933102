/*
 * Forwards checkout preparation reads and runs to the conversation runner that owns the given
 * task. The runner is looked up again on every call, so a task closed between calls fails with
 * InvalidOperationException rather than using a stale runner.
 */
using SydeTor.Coding.Projects;
using MileVan.Hosting.Agents;

namespace MileVan.Hosting;

internal sealed class CheckoutPreparationAgentHost : ICheckoutPreparationAgent
{
    private IConversationRunnerSource _source;

    public CheckoutPreparationAgentHost(IConversationRunnerSource source)
    {
        _source = source;
    }

    /// <summary>
    /// A null lookup result becomes an InvalidOperationException.
    /// </summary>
    private ConversationRunner Owner(string task)
    {
        return _source.TryGetRunner(task) ?? throw new InvalidOperationException("The task is no longer open.");
    }

    public Task<CheckoutPreparationAgentView> ReadAsync(string task, string checkout, string directory, Func<bool>? grant, CancellationToken ct)
    {
        return Owner(task).ReadAgentPreparationAsync(checkout, directory, grant, ct);
    }

    public Task<CheckoutPreparationResult> RunAsync(string task, string checkout, string directory, long version, IReadOnlyList<string> commands, Func<bool>? grant, CancellationToken ct)
    {
        return Owner(task).RunAgentPreparationAsync(checkout, directory, version, commands, grant, ct);
    }
}
