using System.Security.Cryptography;
using System.Text;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Supervision;

/// <summary>The rules that bind a supervisor to the goals it watches.</summary>
public static class SupervisionPolicy
{
    /// <summary>
    /// The goal's work intent, hashed: its id, partition, conversation and objective. A supervisor bound
    /// to one intent does not follow a goal whose user changed the work; status, lease and payload are
    /// left out, so pausing or resuming keeps the intent.
    /// </summary>
    public static string Intent(ContinualObjectiveSnapshot goal)
    {
        ArgumentNullException.ThrowIfNull(goal);
        var text = goal.Id.ToString("N") + "\n" + goal.PartitionKey + "\n" + goal.ConversationId + "\n" + goal.ObjectiveText;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>How many recorded events a state keeps.</summary>
    public const int MaximumEvents = 50;

    /// <summary>How long a restarted app must run before its restarts stop counting against it.</summary>
    public static readonly TimeSpan SustainedHealth = TimeSpan.FromMinutes(10);

    /// <summary>Records <paramref name="text"/> as the state's status and latest event.</summary>
    public static SupervisionState Event(SupervisionState state, string text, DateTimeOffset now) => state with
    {
        Status = text,
        Events = [.. state.Events.TakeLast(MaximumEvents - 1), $"{now.UtcDateTime:yyyy-MM-dd HH:mm:ss}Z {text}"]
    };

    /// <summary>
    /// Records the app's pulse. A host that has run for <see cref="SustainedHealth"/> clears the
    /// restart count and backoff.
    /// </summary>
    public static SupervisionState RecordPulse(SupervisionState state, SupervisorHost host, bool first)
    {
        var healthy = !first && state.Restarts > 0
            && host.PulseAt - new DateTimeOffset(host.StartTimeUtcTicks, TimeSpan.Zero) >= SustainedHealth;
        return state with
        {
            Host = host,
            Restarts = healthy ? 0 : state.Restarts,
            NextRestartAt = healthy ? null : state.NextRestartAt
        };
    }

    /// <summary>
    /// True when the supervised <paramref name="goal"/> may be continued now: the snapshot is the
    /// same goal with the same work intent, is in a working state, no worker holds a live lease and
    /// any retry time has come.
    /// </summary>
    public static bool CanContinue(SupervisedGoal goal, ContinualObjectiveSnapshot snapshot, DateTimeOffset now) =>
        snapshot.Id == goal.Id && snapshot.ConversationId == goal.ConversationId && snapshot.Mission is null
        && Intent(snapshot) == goal.WorkIntentDigest
        && snapshot.Status is ContinualObjectiveStatus.Queued or ContinualObjectiveStatus.Running
            or ContinualObjectiveStatus.Continuing or ContinualObjectiveStatus.RetryScheduled or ContinualObjectiveStatus.Interrupted
        && (snapshot.LeaseExpiresAtUtc is not { } lease || lease <= now)
        && (snapshot.NextAttemptAtUtc is not { } due || due <= now);
}
