using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>A goal's durable wait for one email, saved in its payload.</summary>
/// <param name="Id">The wait's idempotency key.</param>
/// <param name="App">The connected app that reads the mailbox.</param>
/// <param name="ProfileIdentity">The app profile that reads it.</param>
/// <param name="Criteria">Which message it waits for.</param>
/// <param name="PendingStep">What the goal does once it arrives.</param>
/// <param name="SuspendWhenIdle">Whether the goal parks while it waits.</param>
/// <param name="Intent">The goal intent it belongs to (<see cref="IntentFor"/>).</param>
/// <param name="State">Armed, Matched, Expired, Cancelled or ProfileChanged.</param>
/// <param name="Messages">The messages that matched it.</param>
/// <param name="Acknowledged">Whether the worker took in its notice.</param>
public sealed record CodingGoalEmailWait(
    string Id,
    string App,
    string ProfileIdentity,
    ExternalMessageWaitCriteria Criteria,
    string PendingStep,
    bool SuspendWhenIdle,
    string Intent,
    string State,
    IReadOnlyList<ExternalMessageEvidence>? Messages,
    bool Acknowledged)
{
    /// <summary>The runtime that owns the wait (<c>FileCodingGoalStore.EmailOwnerProfileIdentity</c>).</summary>
    public string? OwnerProfileIdentity { get; init; }

    /// <summary>
    /// The goal's current intent: its id, objective and last user control, hashed. Editing the objective
    /// or pausing, resuming or cancelling it gives a new intent, so older waits stop matching.
    /// </summary>
    public static string IntentFor(ContinualObjectiveSnapshot goal)
    {
        ArgumentNullException.ThrowIfNull(goal);
        var control = CodingGoalPayload.Read(goal).LastUserControl;
        var text = goal.Id.ToString("N") + "\n" + goal.ObjectiveText + "\n" +
            (control is null ? "" : JsonSerializer.Serialize(control));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Whether the wait carries a notice that the worker has not acknowledged: a match or an expiry.</summary>
    public static bool HasNotice(CodingGoalEmailWait wait) =>
        !wait.Acknowledged && wait.State is "Matched" or "Expired";
}
