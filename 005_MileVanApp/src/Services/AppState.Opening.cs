/*
 * Opens conversation runners per session and switches the app between repository workspaces.
 * OpenRunnerCoreAsync first prefers runners held by the editor or by scheduled runs. Otherwise it
 * creates and caches a runner under _gate and publishes a loading task in _loading, so concurrent
 * callers for the same session wait for the first opener instead of loading twice.
 * OpenWorkspaceCoreAsync clears goal handoffs, detaches the old agent host and closes runners,
 * then opens the new repository and resets drafts. It reports failure through LastError and a
 * false result, except on cancellation, which propagates.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MileVan.Hosting;
using MileVan.Hosting.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.App.Services;

public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    /// <summary>
    /// Returns the conversation runner for one session, opening and loading it on first use.
    /// </summary>
    private async Task<ConversationRunner?> OpenRunnerCoreAsync(string sessionId, CancellationToken ct)
    {
        // The scope is disposed only when the method returns, so it covers every await below,
        // including history loading and hooks.
        using var runtimeWork = await _runtimeWork.EnterAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        // Editor-owned and scheduled runners take precedence and are returned without touching
        // _runners or _loading.
        if (EditorOwners.Find(sessionId) is { } editorRunner) return editorRunner;
        if (ScheduledRuns.TryGetRunner(sessionId) is { } scheduledRunner) return scheduledRunner;
        // With no open workspace there is nowhere to open a session, so callers get null.
        if (Workspace is not { } ws) return null;
        Task? loading = null;
        TaskCompletionSource? opening = null;
        ConversationRunner runner;
        // Lookup and insertion happen together under _gate so two callers for one session cannot
        // both open it; only the caller that inserts gets a non-null opening and performs the
        // load.
        lock (_gate)
        {
            if (!_runners.TryGetValue(sessionId, out runner!))
            {
                runner = ws.OpenSession(sessionId);
                _runners[sessionId] = runner;
                opening = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _loading[sessionId] = opening.Task;
            }
            else
            {
                // A missing _loading entry means loading already finished, because the finally
                // removes it, so loading stays null and the cached runner is returned at once.
                _loading.TryGetValue(sessionId, out loading);
            }
        }
        if (opening is null)
        {
            // ct cancels only this caller's wait; the first opener's load continues, and if it
            // failed the same exception rethrows here.
            if (loading is not null) await loading.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            return runner;
        }
        try
        {
            runner.Changed += () =>
            {
                Changed?.Invoke();
                ApplyPendingSettings();
            };

            // Observe before loading so a task that finished while the session was
            // closed is replayed and turned into the notification.
            var agentHost = ws.Services.GetService<MileVanAgentHost>();
            agentHost?.Observe(runner);
            try
            {
                // CancellationToken.None keeps a load that other waiters depend on from being
                // abandoned by one caller's cancellation.
                await runner.LoadHistoryAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch
            {
                // A failed history read must not strand a runner nobody holds any more.
                lock (_gate) _runners.Remove(sessionId);
                agentHost?.Forget(runner);
                await runner.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
                throw;
            }
            // Hooks receive "new" when the loaded history has no entries and "resume" otherwise.
            await runner.RunSessionStartHooksAsync(runner.Entries.Count == 0 ? "new" : "resume").ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                // Only IO, access and invalid-operation failures are logged and swallowed, so the
                // session still opens without editor control; other exceptions fail the whole
                // open.
                await runner.PublishDesktopControlAsync(default, _editorDiscoveryDirectory).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                ws.Services.GetService<ILogger<AppState>>()?.LogWarning(ex, "Editor control is unavailable for {SessionId}.", sessionId);
            }
            // Waiters are released only after hooks and control publishing have run.
            opening.SetResult();
            agentHost = null;
        }
        catch (Exception ex)
        {
            // Any failure, including from hooks, faults the shared task so waiting callers see the
            // same exception.
            opening.SetException(ex);
            throw;
        }
        finally
        {
            // Removing the entry in every outcome sends later callers down the cached-runner path
            // without waiting.
            lock (_gate) _loading.Remove(sessionId);
        }
        return runner;
    }

    /// <summary>Switches to the sessions of another repository.</summary>
    /// <remarks>
    /// Every running conversation stops and its session closes, and the old workspace's
    /// agent host is detached.
    /// </remarks>
    private async Task<bool> OpenWorkspaceCoreAsync(string repositoryRoot, CancellationToken ct)
    {
        ReportUserActivity();
        // Runtime goal handoffs belong to the outgoing workspace and are dropped first.
        lock (_gate) _runtimeGoalHandoffs.Clear();
        // The opening state is raised and announced before the first await; the finally always
        // resets and announces it again.
        IsOpeningWorkspace = true;
        LastError = null;
        Changed?.Invoke();
        try
        {
            if (_vaultBroker is not null) await _vaultBroker.StartAsync(ct).ConfigureAwait(continueOnCapturedContext: false);

            if (Workspace?.Services.GetService<MileVanAgentHost>() is { } agentHost)
            {
                // The outgoing workspace's agent host is detached before its runners are closed.
                Agents.DetachHost(agentHost, true);
            }

            await CloseRunnersAsync(null).ConfigureAwait(continueOnCapturedContext: false);
            _ = await Workspaces.OpenAsync(repositoryRoot, ct).ConfigureAwait(continueOnCapturedContext: false);
            ComposerDrafts.Store.Clear();
            ClearWebChatDrafts(null);
            await Sessions.RememberRepositoryAsync(repositoryRoot, ct).ConfigureAwait(continueOnCapturedContext: false);
            // The stored root comes from Workspaces.Current after opening, not from the argument
            // as passed.
            Preferences.Update(p => p.LastRepositoryRoot = Workspaces.Current.RepositoryRoot);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation end as false, with the message kept in LastError
            // for display.
            LastError = ex.Message;
            DesktopHost.LogToFile($"Open workspace failed: {ex}");
            return false;
        }
        finally
        {
            IsOpeningWorkspace = false;
            Changed?.Invoke();
        }
    }
}
