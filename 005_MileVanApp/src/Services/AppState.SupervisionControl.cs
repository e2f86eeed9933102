/*
 * Changes supervision for a set of saved goals through the Supervision store and then refreshes
 * the app's supervision state. Off stops supervision and uninstalls the watchdog for the
 * generation that the stop returns. Other modes first check each requested goal, falling back to
 * the goals already supervised when none are given. Non-External modes apply the change directly.
 * External pins the current artifact, records Observe with the goals, installs a watchdog, and
 * polls for up to 20 seconds for its acknowledgment before switching to External under the same
 * generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MileVan.Hosting.Agents;
using MileVan.Hosting.Supervision;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Supervision;

namespace MileVan.App.Services;

public sealed partial class AppState : IAsyncDisposable, IConversationRunnerSource, ISelfImprovementActivitySource,
    ICodingGoalRuntimeHandoff
{
    /// <summary>Routes only explicit, existing saved goals to the supervisor.</summary>
    public async Task ControlSupervisionAsync(
        SupervisionMode mode, long generation, IReadOnlyList<Guid>? goalIds, string? handoffDigest,
        string? externalOwner, CancellationToken ct)
    {
        if (mode == SupervisionMode.Off)
        {
            SupervisionState stopped = await Supervision.ControlAsync(
                generation, mode, null, null, null, ct).ConfigureAwait(false);
            await WatchdogRegistration.UninstallAsync(Paths.RootDirectory, stopped.Generation, ct).ConfigureAwait(false);
            await RefreshSupervisionAsync(ct).ConfigureAwait(false);
            return;
        }
        SupervisionState state = await Supervision.ReadAsync(ct).ConfigureAwait(false);
        // A new external takeover is refused while an earlier external owner still holds
        // supervision and has not released it.
        if (mode == SupervisionMode.External && state.ExternalOwner is not null && !state.ExternalOwnerReleased)
            throw new InvalidOperationException("The previous controller has not released supervision.");
        var supervisedGoals = new List<SupervisedGoal>();
        IReadOnlyList<Guid> ids = goalIds ?? state.Goals.Select(g => g.Id).ToArray();
        // Taking 65 distinct ids, one more than the limit, lets the count check below detect an
        // oversized request without loading every goal.
        foreach (Guid id in ids.Distinct().Take(65))
        {
            ContinualObjectiveSnapshot goal = await Goals.GetAsync(id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("An adopted goal was removed.");
            // A goal with a Mission is rejected. Otherwise it must still be the latest goal for
            // its conversation, so an older goal replaced by a newer one in the same conversation
            // is refused.
            bool rejected = goal.Mission is not null;
            if (!rejected)
            {
                var latest = await Goals.GetLatestForConversationAsync(
                    goal.PartitionKey, goal.ConversationId, ct).ConfigureAwait(false);
                rejected = latest?.Id != id;
            }
            if (rejected)
                throw new InvalidOperationException("Only a current saved Code goal can be adopted.");
            supervisedGoals.Add(new SupervisedGoal(id, goal.ConversationId, SupervisionPolicy.Intent(goal)));
        }
        // An empty goal list is allowed only for non-External modes.
        if (supervisedGoals.Count > 64 ||
            (mode == SupervisionMode.External && supervisedGoals.Count == 0))
            throw new InvalidOperationException("Choose between one and 64 existing goals.");
        if (mode == SupervisionMode.External)
        {
            if (!OperatingSystem.IsMacOS())
                throw new PlatformNotSupportedException("External watchdog activation is currently verified on macOS.");
            await SupervisorRuntime.PinCurrentArtifactAsync(ct).ConfigureAwait(false);
        }
        if (mode != SupervisionMode.External)
        {
            await Supervision.ControlAsync(generation, mode, supervisedGoals, handoffDigest, externalOwner, ct).ConfigureAwait(false);
            await RefreshSupervisionAsync(ct).ConfigureAwait(false);
            return;
        }
        // Observe is written first, so supervision stays in observation if no watchdog ever
        // answers.
        SupervisionState before = await Supervision.ControlAsync(
            generation, SupervisionMode.Observe, supervisedGoals, handoffDigest, externalOwner, ct).ConfigureAwait(false);
        // This timestamp is taken before the install, so acknowledgments written before this
        // takeover cannot satisfy the check below.
        DateTimeOffset started = DateTimeOffset.UtcNow;
        await WatchdogRegistration.InstallAsync(Environment.ProcessPath!, Paths.RootDirectory, ct).ConfigureAwait(false);
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (DateTimeOffset.UtcNow < deadline)
        {
            SupervisionState current = await Supervision.ReadAsync(ct).ConfigureAwait(false);
            // Any change in generation means another control call has intervened, so this takeover
            // is abandoned.
            if (current.Generation != before.Generation)
                throw new InvalidOperationException("A newer control superseded takeover.");
            // The acknowledgment must be newer than the install, tied to this generation, and name
            // the host's executable, and the process check must pass.
            if (current.WatchdogAt >= started && current.WatchdogGeneration == before.Generation &&
                current.WatchdogHost is { } watchdog && current.WatchdogExecutable == watchdog.Executable &&
                SupervisorWatchdog.ExactProcess(watchdog))
            {
                await Supervision.ControlAsync(before.Generation, SupervisionMode.External, null, null, null, ct).ConfigureAwait(false);
                await RefreshSupervisionAsync(ct).ConfigureAwait(false);
                return;
            }
            // Polling every 250 ms gives about 80 reads before the deadline.
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        throw new InvalidOperationException("No fresh watchdog acknowledgment arrived; supervision remains in observation mode.");
    }
}
