using System.Security.Cryptography;
using System.Text;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>Ties a harness repair to the goal it should resume: the goal, the version it was parked at and its work intent.</summary>
/// <param name="GoalId">The parked goal.</param>
/// <param name="GoalVersion">The version it was parked at.</param>
/// <param name="IntentDigest">Its work intent then (<see cref="Intent"/>).</param>
/// <param name="ParkedFailure">The failure that parked it.</param>
/// <param name="LinkedAtUtc">When the link was made.</param>
public sealed record GoalRepairLink(Guid GoalId, long GoalVersion, string IntentDigest, string? ParkedFailure, DateTimeOffset LinkedAtUtc)
{
    /// <summary>The self-improvement item that carries the repair, once one was filed.</summary>
    public string? ItemId { get; init; }

    /// <summary>The link for <paramref name="goal"/> as it stands.</summary>
    public static GoalRepairLink From(ContinualObjectiveSnapshot goal, DateTimeOffset now) =>
        new(goal.Id, goal.Version, Intent(goal), Failure(goal), now);

    /// <summary>
    /// The goal's work intent, hashed: its id, conversation and objective, and whether an execution
    /// was active. Statuses, leases and versions are left out, so the intent holds across attempts
    /// until the user changes the work.
    /// </summary>
    public static string Intent(ContinualObjectiveSnapshot goal, bool executionActive = false)
    {
        ArgumentNullException.ThrowIfNull(goal);
        var text = goal.Id.ToString("N") + "\n" + goal.ConversationId + "\n" + goal.ObjectiveText + "\n" +
            (executionActive ? "active" : "idle");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>The failure that the goal reports.</summary>
    public static string? Failure(ContinualObjectiveSnapshot goal) => goal.LastFailure;

    /// <summary>
    /// Whether the repair may resume <paramref name="goal"/>: the same goal at the linked version and
    /// intent, still parked (failed or paused, no lease, not finished) and linked no later than now.
    /// </summary>
    public bool CanResume(ContinualObjectiveSnapshot goal, DateTimeOffset now) =>
        goal.Id == GoalId && goal.Version == GoalVersion && Intent(goal) == IntentDigest &&
        goal.Status is ContinualObjectiveStatus.Failed or ContinualObjectiveStatus.Paused &&
        goal.LeaseToken is null && goal.Mission is null && LinkedAtUtc <= now;
}
