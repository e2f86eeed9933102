using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Apps;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Supervision;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.App.Services;

/// <summary>The background work the constructor starts: email watches, scheduled runs, repairs and the worker's state.</summary>
public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource, ICodingGoalRuntimeHandoff
{
    /// <summary>Raised when the session catalog changes, so previews of sessions refresh.</summary>
    public event Action? PreviewChanged;

    /// <summary>
    /// Closes the open project (or chat folder): its runners and workspace close, and the next start opens none.
    /// Waits for an open or settings reload in progress, so the two cannot interleave.
    /// </summary>
    public async Task CloseProjectAsync(CancellationToken ct = default)
    {
        await _workspaceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ResetWorkspaceStateAfterDeleteAsync().ConfigureAwait(false);
        }
        finally
        {
            _workspaceGate.Release();
        }
    }

    /// <summary>A new backlog report: an automatic one (not a person's /bug) wakes the worker, any one refreshes the UI.</summary>
    private void OnReported(SelfImprovementItem item, bool created)
    {
        if (item.Source != "user-bug") SelfImprovement?.Wake();
        Changed?.Invoke();
    }

    /// <summary>Keeps the worker's latest status beside the backlog, so the next start shows where it stopped.</summary>
    private async Task SaveSelfImprovementStatusAsync()
    {
        if (SelfImprovement is not { } worker) return;
        try
        {
            Directory.CreateDirectory(Paths.SelfImprovementDirectory);
            var state = new JsonObject { ["status"] = worker.Status, ["activeSessionId"] = worker.ActiveSessionId, ["savedUtc"] = DateTime.UtcNow };
            await File.WriteAllTextAsync(Path.Combine(Paths.SelfImprovementDirectory, "worker.json"), state.ToJsonString(),
                _learningLifetime.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            DesktopHost.LogToFile($"Could not save the self-improvement status: {ex.Message}");
        }
    }

    /// <summary>
    /// At a safe point, re-reads which goals have a harness repair on the backlog, so
    /// <see cref="GoalRepairProgress"/> reports each goal's latest repair. One pass runs at a time.
    /// </summary>
    private void TryApplyGoalRepair()
    {
        if (_disposing || SelfImprovementBacklog is not { } backlog || Interlocked.Exchange(ref _applyingGoalRepair, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var items = await backlog.ListAsync(_learningLifetime.Token).ConfigureAwait(false);
                var repairs = items.Where(item => item.GoalRepair is not null)
                    .GroupBy(item => item.GoalRepair!.GoalId)
                    .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.LastSeenUtc).First());
                lock (_gate) _goalRepairs = repairs;
                Changed?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                DesktopHost.LogToFile($"Could not read the goal repairs: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _applyingGoalRepair, 0);
            }
        });
    }

    /// <summary>The hidden chat folder that conversations without a project (and what they learn) work in.</summary>
    private Task EnsureSelfLearningWorkspaceAsync()
    {
        Directory.CreateDirectory(Paths.ChatWorkspaceDirectory);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Watches the mailboxes that waiting goals depend on, through the open workspace's connected apps, and
    /// continues a goal once its email arrives. A mailbox that cannot be read is shown as the notification error.
    /// </summary>
    private async Task EmailWatchLoop()
    {
        var dispatcher = new GoalEmailDispatcher(Sessions, ScheduledRuns, Goals.EmailOwnerProfileIdentity);
        var coordinator = new GoalEmailCoordinator(Goals, ReadMailboxAsync, dispatcher.DispatchAsync);
        try
        {
            await coordinator.RunAsync(_learningLifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The email watches of the open tasks' goals, as the chat screen shows them.</summary>
    public EmailWatchers Watchers => new(this);

    /// <summary>Shows which emails a task's goal waits for, from its open runner (no file or mailbox read).</summary>
    public sealed class EmailWatchers(AppState state)
    {
        /// <summary>A line for each armed, unacknowledged wait of the task's goal, and the mailbox error if one stands; null when it waits for none.</summary>
        public RenderFragment? WatchersTaskPrompt(string sessionId)
        {
            if (state.TryGetRunner(sessionId)?.Goal is not { } goal) return null;
            var waits = CodingGoalPayload.Read(goal).EmailWaits.Where(w => w.State == "Armed" && !w.Acknowledged).ToArray();
            if (waits.Length == 0) return null;
            var error = state.EmailNotificationError;
            return builder =>
            {
                foreach (var wait in waits)
                {
                    builder.OpenElement(0, "div");
                    builder.AddAttribute(1, "class", "sess-job-status");
                    builder.AddAttribute(2, "role", "status");
                    builder.AddContent(3, $"Waiting for an email from {wait.Criteria.Sender} until {wait.Criteria.DeadlineUtc.LocalDateTime:g}, then: {wait.PendingStep}");
                    builder.CloseElement();
                }
                if (error.Length > 0)
                {
                    builder.OpenElement(4, "div");
                    builder.AddAttribute(5, "class", "sess-job-status");
                    builder.AddAttribute(6, "role", "alert");
                    builder.AddContent(7, error);
                    builder.CloseElement();
                }
            };
        }
    }

    private async Task<string> ReadMailboxAsync(string app, JsonObject input, CancellationToken ct)
    {
        try
        {
            var apps = Workspace?.Services.GetService<ConnectedApps>()
                ?? throw new InvalidOperationException("Open a project or chat to read goal email.");
            var result = await apps.CallToolAsync(app, "message_watch.wait", input,
                "Read the mailbox for a waiting goal's authorized email dependency.", null, ct).ConfigureAwait(false);
            if (EmailNotificationError.Length > 0) { EmailNotificationError = string.Empty; Changed?.Invoke(); }
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EmailNotificationError = "Goal email could not be read: " + ex.Message;
            Changed?.Invoke();
            throw;
        }
    }

    /// <summary>
    /// The supervisor's periodic checkpoint: releases idle supervised runners, runs one supervision pass,
    /// refreshes the shown state and, while this process owns the profile, checks goal maintenance.
    /// </summary>
    private async Task SupervisionCheckpointAsync(GoalSupervisor supervisor, CancellationToken ct)
    {
        if (_disposing) return;
        await PruneSupervisedRunnersAsync().ConfigureAwait(false);
        await supervisor.TickAsync(ct).ConfigureAwait(false);
        await RefreshSupervisionAsync(ct).ConfigureAwait(false);
        if (SupervisorRuntime?.OwnsProfile == true && _goalMaintenance is not null)
            await _goalMaintenance.CheckAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Starts the schedules' timers once the app is composed, so runs due while it was closed fire now.</summary>
    private Task RecoverOwnedScheduledRunsAsync()
    {
        if (!_disposing) Schedules.Start();
        return Task.CompletedTask;
    }
}
