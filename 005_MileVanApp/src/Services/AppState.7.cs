/*
 * Three private AppState steps keep goal supervision, self-improvement and the goal mailbox
 * running. EnsureSelfImprovementRuntimeAsync passes supervised goals to a newly built coordinator
 * and then tries a goal repair, doing nothing while a rebuild is in progress.
 * EnsureSupervisionAsync prunes runners, may move an untouched stopped state to observing, ticks
 * the supervisor, refreshes, and runs goal maintenance when this process owns the profile.
 * StartGoalMailboxAsync starts the mailbox server on the thread pool and records any start
 * failure.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using MileVan.Hosting.Agents;
using MileVan.Hosting;
using MileVan.Hosting.Computer;
using MileVan.Hosting.Coding;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Inference;
using MileVan.Hosting.Journal;
using MileVan.Hosting.Learning;
using MileVan.Hosting.Projects;
using MileVan.Hosting.ComputerUse;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Newsletters;
using MileVan.Hosting.Personal;
using MileVan.Hosting.Plugins;
using MileVan.Hosting.Preview;
using MileVan.Hosting.Skills;
using MileVan.Hosting.DevelopmentLoop;
using MileVan.Hosting.Runtime;
using MileVan.Hosting.Supervision;
using MileVan.Hosting.RemoteControl;
using MileVan.Hosting.Scheduling;
using MileVan.Hosting.Secrets;
using MileVan.Hosting.Settings;
using MileVan.Hosting.TelegramBridge;
using MileVan.Hosting.Tools;
using MileVan.Hosting.Workflows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Artifacts;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Evaluation;
using SydeTor.Coding.ImprovementLoop;
using SydeTor.Coding.Controlled;
using SydeTor.Coding.Journal;
using SydeTor.Coding.Lifecycle;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Planning;
using SydeTor.Agent.Abstractions.Runtime;
using SydeTor.Coding.DevelopmentLoop;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Runtime;
using SydeTor.Coding.Supervision;
using SydeTor.Coding.Scheduling;
using SydeTor.LlmRouting;
using SydeTor.PersonalMemory;
using SydeTor.RemoteControl;
using SydeTor.RemoteControl.Agent;
using SydeTor.Skills;
using SydeTor.Plugins;
using SydeTor.Plugins.Persistence;
using SydeTor.RemoteControl.Abstractions;
using SydeTor.Mcp;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Models;
using SydeTor.Services.Catalog;
using SydeTor.Services.SelfImprovement;
using SydeTor.Secrets;

namespace MileVan.App.Services;

public sealed partial class AppState : IAsyncDisposable,
    IConversationRunnerSource,
    ISelfImprovementActivitySource,
    ICodingGoalRuntimeHandoff
{
    private async Task EnsureSelfImprovementRuntimeAsync(CancellationToken ct)
    {
        var rebuild = SelfImprovementRebuild?.ReadStatus();
        // While a rebuild is in progress the method returns here, so neither observation nor
        // TryApplyGoalRepair runs.
        if (rebuild is not null && rebuild.InProgress)
        {
            return;
        }

        var reporter = SelfImprovementReporter;
        if (reporter is not null && AutomaticGoalRepairEnabled())
        {
            // A new coordinator is built on each call from the reporter, the goal store and a
            // verifier built on Paths, so nothing is carried over between calls.
            var coordinator = new GoalSelfImprovementCoordinator(
                reporter,
                Goals,
                new RelaunchInstalledFixVerifier(Paths),
                null,
                IsSelfImprovementPaused,
                null,
                null);
            var supervision = await Supervision.ReadAsync(ct).ConfigureAwait(false);
            foreach (var target in supervision.Goals)
            {
                var goal = await Goals.GetAsync(target.Id, ct).ConfigureAwait(false);
                // Only goals that still exist and whose current intent equals the digest stored in
                // the supervision state are observed. A deleted goal, or one whose intent has
                // changed since, is skipped.
                if (goal is not null && SupervisionPolicy.Intent(goal) == target.WorkIntentDigest)
                {
                    await coordinator.ObserveAsync(goal, ct).ConfigureAwait(false);
                }
            }
        }
        // This runs even when there is no reporter or automatic repair is disabled.
        TryApplyGoalRepair();
    }

    private async Task EnsureSupervisionAsync(CancellationToken ct)
    {
        await PruneSupervisedRunnersAsync().ConfigureAwait(false);
        var first = await Supervision.ReadAsync(ct).ConfigureAwait(false);
        // The automatic start applies only to an untouched state: Stopped, Generation 0 and no
        // external owner. The update delegate repeats the test because the state can change
        // between the read and the update; if the test fails there, it returns null instead of an
        // event. For example, Stopped with Generation 0 becomes Observing with Generation 1.
        if (observeGoalsByDefault && first is not null && first.Mode == SupervisionMode.Stopped && first.Generation == 0 && first.ExternalOwner is null)
        {
            first = await Supervision.UpdateAsync(
                state => state is not null && state.Mode == SupervisionMode.Stopped && state.Generation == 0 && state.ExternalOwner is null
                    ? SupervisionPolicy.Event(state with { Mode = SupervisionMode.Observing, Generation = 1 }, "Supervision is observing goal progress.", DateTimeOffset.UtcNow)
                    : null, ct).ConfigureAwait(false);
        }
        if (first.Mode == SupervisionMode.Maintaining && !SupervisorArtifact.Matches(first))
        {
            // The delegate returns null when the status is already set, so repeated calls add no
            // duplicate event.
            await Supervision.UpdateAsync(
                s => s.Status == "Installed app verification is required." ? null : SupervisionPolicy.Event(s, "Installed app verification is required.", DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
            await supervisor.TickAsync(ct, false, reason: "The installed app could not be verified. Automatic continuation is held; saved actions and results are kept.").ConfigureAwait(false);
        }
        else if (SelfImprovementRebuild?.ReadStatus() is not { InProgress: true })
        {
            await supervisor.TickAsync(ct).ConfigureAwait(false);
        }

        await RefreshSupervisionAsync(ct).ConfigureAwait(false);
        // Maintenance uses the mode from the first read, not the refreshed state.
        if (first.Mode != SupervisionMode.Stopped && SupervisorRuntime.OwnsProfile
            && SelfImprovementRebuild?.ReadStatus() is not { InProgress: true } && _goalMaintenance is not null)
        {
            await _goalMaintenance.CheckAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Task.Run runs the startup off the caller's thread. Failures are caught inside, so the
    /// returned task completes even when the start fails. In that case the message is kept in
    /// GoalMailboxConnectionError, logged, and Changed is raised so listeners can show it.
    /// </summary>
    private static Task StartGoalMailboxAsync(AppState self) => Task.Run(async () =>
    {
        try
        {
            await self._goalMailboxServer.StartAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            self.GoalMailboxConnectionError = exception.Message;
            self._loggerFactory.CreateLogger<GoalMailboxServer>().LogError(exception, "Goal conversation connection could not start");
            self.Changed?.Invoke();
        }
    });
}
