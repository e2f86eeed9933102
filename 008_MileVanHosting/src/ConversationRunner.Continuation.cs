using System.Globalization;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Supervision;
using Microsoft.Extensions.DependencyInjection;

namespace MileVan.Hosting;

/// <summary>The goal continuations a host starts: after a runtime handoff, and under supervision.</summary>
public sealed partial class ConversationRunner
{
    /// <summary>
    /// Captures the running goal's turn for a runtime handoff: null unless this runner's running turn is
    /// <paramref name="goalId"/>'s and may hand off; otherwise a check that stays true while no newer turn
    /// started and the runner is open.
    /// </summary>
    public Func<bool>? CaptureRuntimeHandoff(Guid goalId)
    {
        lock (_gate)
        {
            if (_disposed || !_running || !_runningGoal || !_runtimeHandoffEligible || _goal?.Id != goalId)
                return null;
            var generation = _runtimeHandoffGeneration;
            return () =>
            {
                lock (_gate) return !_disposed && _runtimeHandoffGeneration == generation && _goal?.Id == goalId;
            };
        }
    }

    /// <summary>
    /// Continues a goal the host owns (after a runtime handoff) at <paramref name="version"/>: the turn runs
    /// only while <paramref name="isStillAdmitted"/> holds, and spends that one admission. False when the goal
    /// changed, ended or the runner is busy.
    /// </summary>
    public async Task<bool> TryContinueHostOwnedGoalAsync(
        Guid goalId,
        long version,
        Func<CancellationToken, Task<bool>> isStillAdmitted,
        CancellationToken ct,
        CodingPermissionMode permissionMode,
        bool? allowHandOff,
        string laneName,
        string? modelOverride)
    {
        var goal = await ReadGoalAsync(ct).ConfigureAwait(false);
        if (goal is null || goal.Id != goalId || goal.Version != version || GoalEnded(goal)) return false;
        var token = Guid.NewGuid().ToString("N");
        lock (_gate)
        {
            if (_disposed || _running || _planMode) return false;
            _goal = goal;
            _hostContinuation = new HostContinuationAdmission(token, goalId, version, GoalRepairLink.Intent(goal), isStillAdmitted);
            var sent = TrySendCore(goal.ObjectiveText, laneName, permissionMode, allowHandOff, modelOverride ?? goal.Model, true,
                CodingGoalPayload.Read(goal).Attachments,
                new TurnOrigin(goal.Authority.AuthorityId, goal.Authority.Unattended,
                    new Dictionary<string, string> { [HostContinuationMetadata] = token }),
                new CodingContinuationContext(goal.ObjectiveText, Array.Empty<string>()),
                false, goal.Id);
            if (!sent) _hostContinuation = null;
            return sent;
        }
    }

    /// <summary>
    /// Continues a supervised goal under supervision <paramref name="generation"/>; the turn re-proves the
    /// supervision before it spends a model turn. False when the goal changed, ended or the runner is busy.
    /// </summary>
    public async Task<bool> TryContinueUnderSupervisionAsync(SupervisedGoal binding, long generation, CancellationToken ct)
    {
        var goal = await ReadGoalAsync(ct).ConfigureAwait(false);
        if (goal is null || goal.Id != binding.Id || GoalEnded(goal)) return false;
        lock (_gate)
        {
            if (_disposed || _running || _planMode) return false;
            _goal = goal;
            return TrySendCore(goal.ObjectiveText, ActiveLane, default, null, ActiveModel ?? goal.Model, true,
                CodingGoalPayload.Read(goal).Attachments,
                new TurnOrigin(goal.Authority.AuthorityId, true, new Dictionary<string, string>
                {
                    ["milevan.supervisor-version"] = goal.Version.ToString(CultureInfo.InvariantCulture),
                    ["milevan.supervisor-generation"] = generation.ToString(CultureInfo.InvariantCulture),
                }),
                new CodingContinuationContext(goal.ObjectiveText, Array.Empty<string>()),
                false, goal.Id);
        }
    }

    private async Task<ContinualObjectiveSnapshot?> ReadGoalAsync(CancellationToken ct) =>
        _services.GetService<ICodingGoalStore>() is { } store
            ? await store.GetLatestForConversationAsync("lanverel-code", ConversationId, ct).ConfigureAwait(false)
            : null;
}
