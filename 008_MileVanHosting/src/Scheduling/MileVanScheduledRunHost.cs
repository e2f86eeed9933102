/*
 * Starts one scheduled prompt as a temporary session and reports how its single turn ended.
 * StartRunAsync checks the repository folder and takes lane and model from the request or from
 * saved preferences. It then creates the session, marks it temporary, leases a runner from the
 * workspaces and sends the prompt. The returned handle's task is completed from the runner's
 * TurnFinished event through Outcome. If setup or sending fails, the new session is deleted (and
 * any lease released) before the exception propagates.
 */
using Microsoft.Extensions.Logging;
using MileVan.Hosting.Agents;
using SydeTor.Coding;
using SydeTor.Coding.Scheduling;

namespace MileVan.Hosting.Scheduling;

public sealed class MileVanScheduledRunHost(
    WorkspaceSessionCatalog sessions,
    AppPreferencesStore preferences,
    IScheduledRunWorkspaces workspaces,
    TimeProvider? time = null,
    ILogger<MileVanScheduledRunHost>? logger = null) : IScheduledRunHost
{
    /// <summary>
    /// firedUtc is re-tagged as UTC, so Unspecified or Local values are read as UTC. For example,
    /// title "Nightly" fired at 14:05 UTC in a UTC+2 zone gives a title ending in ", 16:05".
    /// </summary>
    public static string SessionTitle(string title, DateTime firedUtc, TimeZoneInfo? zone = null)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(firedUtc, DateTimeKind.Utc),
            zone ?? TimeZoneInfo.Local);
        return $"⏱ {title} — {local:MMM d, HH:mm}";
    }

    public async Task<ScheduledRunHandle> StartRunAsync(
        ScheduledRunRequest request,
        CancellationToken ct)
    {
        if (!Directory.Exists(request.RepositoryRoot))
            throw new DirectoryNotFoundException("The repository folder does not exist: " +
                                                 request.RepositoryRoot);

        var prefs = preferences.Current;
        var lane = request.Lane ?? prefs.DefaultLane;
        // A request model always wins. Otherwise the default model is used only when the lane
        // itself came from preferences. If the request names a lane but no model, model stays
        // null, so the default model is never paired with another lane.
        var model = request.Model ?? (request.Lane is null && prefs.DefaultLane is not null
            ? prefs.DefaultModel
            : null);
        // An unset FiredUtc means "now", read from the injected TimeProvider or else the system
        // clock.
        var fired = request.FiredUtc == default
            ? (time ?? TimeProvider.System).GetUtcNow().UtcDateTime
            : request.FiredUtc;
        var session = await sessions.CreateAsync(
            request.RepositoryRoot, SessionTitle(request.Title, fired),
            lane, ct, model).ConfigureAwait(false);
        ScheduledRunnerLease lease;
        // Both steps sit inside the try, so a failure in either deletes the session created above.
        try
        {
            await sessions.SetTemporaryAsync(session.Id, true, ct).ConfigureAwait(false);
            lease = await workspaces.AcquireAsync(
                request.RepositoryRoot, session.Id, ct).ConfigureAwait(false);
        }
        catch
        {
            await DeleteUnstartedSessionAsync(session.Id).ConfigureAwait(false);
            throw;
        }
        var runner = lease.Runner;
        // Asynchronous continuations keep awaiters of the handle's task from running inline inside
        // the runner's event.
        var completion = new TaskCompletionSource<ScheduledRunResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFinished(TurnResult result)
        {
            // The first finished turn decides the result, and later calls are ignored. The handler
            // stays subscribed while the runner is busy or has unpaused queued messages, so the
            // lease is released on a later idle finish.
            completion.TrySetResult(Outcome(result));
            // One schedule run is one turn: once the runner is idle, stop listening
            // and release it in the background.
            if (runner.IsRunning || (runner.QueuedMessages.Count > 0 && !runner.QueuePaused))
                return;

            runner.TurnFinished -= OnFinished;
            // Release runs in the background so the event raiser is not blocked, and its failures
            // are only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await lease.ReleaseAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Releasing scheduled session {Session}'s runner failed.", session.Id);
                }
            });
        }
        runner.TurnFinished += OnFinished;
        // If the turn cannot start, the handler is removed, the lease released and the session
        // deleted before throwing.
        if (!runner.TrySend(
                request.Prompt, lane, prefs.Mode, prefs.HandOffOnRefusal,
                model, origin: TurnOrigin.Scheduled(request.ScheduleId,
                    request.AllowNativeLanes)))
        {
            runner.TurnFinished -= OnFinished;
            await lease.ReleaseAsync().ConfigureAwait(false);
            await DeleteUnstartedSessionAsync(session.Id).ConfigureAwait(false);
            throw new InvalidOperationException("The scheduled session could not start its turn.");
        }
        return new ScheduledRunHandle(session.Id, completion.Task);
    }

    /// <summary>
    /// Errors here are logged and swallowed, so the exception that caused the cleanup is the one
    /// the caller sees.
    /// </summary>
    async Task DeleteUnstartedSessionAsync(string sessionId)
    {
        try
        {
            // cleanup must finish even if the caller's token is canceled
            await sessions.DeleteAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex,
                "Could not remove scheduled session {Session} after its run failed to start.",
                sessionId);
        }
    }

    /// <summary>
    /// Cancellation takes precedence over an error, and an error over an incomplete run. Errors
    /// longer than 300 characters are cut to 297 plus "...", so a 500-character error becomes
    /// exactly 300.
    /// </summary>
    internal static ScheduledRunResult Outcome(TurnResult result)
    {
        if (result.Cancelled)
            return new ScheduledRunResult(ScheduleRunOutcome.Canceled, "Stopped before it finished.");
        if (result.Error is { } error)
            return new ScheduledRunResult(ScheduleRunOutcome.Failed,
                error.Length <= 300 ? error : error[..297] + "...");
        if (!result.Completed)
            return new ScheduledRunResult(ScheduleRunOutcome.Failed,
                "The run ended without completing.");
        return new ScheduledRunResult(ScheduleRunOutcome.Completed);
    }
}
