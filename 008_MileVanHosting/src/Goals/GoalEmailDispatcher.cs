/*
 * Starts the next goal turn after an email wake, using the goal's session and a workspace runner.
 * DispatchAsync rechecks readiness, requires the goal's repository root to exist and match the
 * session's, reuses a runner that is already open, and otherwise acquires a lease that is released
 * once the runner has no more work.
 */
using SydeTor.Agent.Continual;
using MileVan.Hosting.Scheduling;

namespace MileVan.Hosting.Goals;

public sealed class GoalEmailDispatcher(WorkspaceSessionCatalog sessions,
    IScheduledRunWorkspaces workspaces, string ownerProfileIdentity)
{
    public async Task<bool> DispatchAsync(ContinualObjectiveSnapshot goal, CancellationToken ct)
    {
        if (!GoalEmailCoordinator.CanDispatch(goal, ownerProfileIdentity)) return false;
        var session = await sessions.GetAsync(goal.ConversationId, ct).ConfigureAwait(false);
        if (session is null) return false;
        // The goal's recorded root is preferred; when it is absent the fallback is the session's
        // own root, so only the existence check can reject it.
        var envelopeRoot = SydeTor.Coding.Goals.CodingGoalPayload.Read(goal).RepositoryRoot
            ?? session.WorkingRoot ?? session.RepositoryRoot;
        if (!Directory.Exists(envelopeRoot) || !Same(envelopeRoot, session.WorkingRoot ?? session.RepositoryRoot))
            return false;
        // A true result means a turn is running or has just started.
        if (workspaces is ScheduledRunWorkspaces concrete && concrete.TryGetRunner(session.Id) is { } existing)
            return existing.IsGoalRunning || await existing.TryContinueAfterEmailAsync(ct).ConfigureAwait(false);
        var lease = await workspaces.AcquireAsync(session.RepositoryRoot, session.Id, ct).ConfigureAwait(false);
        var runner = lease.Runner;
        if (runner.IsGoalRunning)
        {
            await lease.ReleaseAsync().ConfigureAwait(false);
            return true;
        }
        // Declared before assignment so the handler can unsubscribe itself; it releases the lease
        // after the last turn, on a separate task via Task.Run.
        Action<TurnResult>? release = null;
        release = turn =>
        {
            if (!runner.HasActiveOrQueuedWork)
            {
                runner.TurnFinished -= release;
                _ = Task.Run(async () => await lease.ReleaseAsync().ConfigureAwait(false));
            }
        };
        runner.TurnFinished += release;
        try
        {
            if (await runner.TryContinueAfterEmailAsync(ct).ConfigureAwait(false))
                return true; // The lease follows the active turn and the completion callback above.
        }
        catch { runner.TurnFinished -= release; await lease.ReleaseAsync().ConfigureAwait(false); throw; }
        // The continuation was declined, so the handler is removed and the lease released here,
        // and false tells the caller nothing was dispatched.
        runner.TurnFinished -= release;
        await lease.ReleaseAsync().ConfigureAwait(false);
        return false;
    }
    /// <summary>
    /// Compares full paths without a trailing separator, ignoring case on Windows, so C:\Repo\ and
    /// c:\repo match there.
    /// </summary>
    private static bool Same(string left, string right)
        => string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
