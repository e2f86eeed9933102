/*
 * Closes a task-control object owned by the runner and declares the runner's immutable records for
 * edits, continuation admissions and review bindings. CloseAsync changes shared state under the
 * runner's lock, then waits for pending work outside it.
 */
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Review;
using SydeTor.Coding.TaskControl;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    internal sealed partial class OwnedTaskControl : ILocalTaskControl, ILocalInlineCompletion, ILocalTaskDebugger
    {
        public async Task CloseAsync()
        {
            Task[] pending;
            // The pending tasks are copied inside the lock so the wait below runs after the lock
            // is released.
            lock (_runner._gate)
            {
                _closed = true;
                _debugger?.Close();
                // The runner's debugger owner is cleared only if it is this instance, so another
                // owner's claim stays.
                if (ReferenceEquals(_runner._debuggerOwner, this))
                    _runner._debuggerOwner = null;
                EditorSelections.TokenRetired -= RetireSelection;
                _editResult = null;
                if (_runner._running)
                    _runner.Cancel();
                pending = _pending.Values.ToArray();
            }
            // WhenAll rethrows a failure only after every task has finished.
            await Task.WhenAll([.. pending, Completions.CloseAsync()]).ConfigureAwait(false);
        }
    }

    private sealed record EditActivity(
        string Id,
        DateTime Started,
        IReadOnlyList<AgentModelRoute> Routes,
        string? ExecutionId = null,
        AgentModelRoute? Reported = null,
        long? ReportedTokens = null)
    {
        /// <summary>
        /// The last route counts as selected, and an empty list gives null.
        /// </summary>
        public AgentModelRoute? Selected => Routes.LastOrDefault();
    }

    private sealed record HostContinuationAdmission(
        string Token,
        Guid GoalId,
        long Version,
        string Intent,
        Func<CancellationToken, Task<bool>> IsStillAdmitted);

    private sealed record ReviewBinding(
        WorkspaceSessionCatalog Catalog,
        WorkspaceSessionInfo Session,
        CodingWorkspace Workspace,
        GitChangeReviewService Git,
        string RootIdentity,
        TaskStructuredReviewStore Store);
}
