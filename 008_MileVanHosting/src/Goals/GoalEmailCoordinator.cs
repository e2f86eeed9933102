/*
 * Polls the mailbox for armed email waits on coding goals, records matched or expired results on
 * the goals, and then hands each goal that is ready to the dispatch callback. RunAsync calls
 * PollAsync every ten seconds, and the _cycle semaphore lets only one poll run at a time. Mailbox
 * replies arrive as text, which Decode unwraps into the JSON object that PollAsync and
 * AdmitExistingScopeAsync read for profile, status and messages.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

public sealed class GoalEmailCoordinator
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly SemaphoreSlim _cycle = new(1, 1);
    private readonly FileCodingGoalStore goals;
    private readonly Func<string, JsonObject, CancellationToken, Task<string>> readMailbox;
    private readonly Func<ContinualObjectiveSnapshot, CancellationToken, Task<bool>>? dispatch;
    public GoalEmailCoordinator(FileCodingGoalStore goals, Func<string, JsonObject, CancellationToken, Task<string>> readMailbox,
        Func<ContinualObjectiveSnapshot, CancellationToken, Task<bool>>? dispatch = null)
        => (this.goals, this.readMailbox, this.dispatch) = (goals, readMailbox, dispatch);
    /// <summary>
    /// Builds the mailbox read arguments from the wait criteria; times are written in round-trip O
    /// format and waitSeconds is always 0.
    /// </summary>
    public static JsonObject Input(ExternalMessageWaitCriteria criteria, string? profile = null)
        => new()
        {
            ["accountId"] = criteria.AccountId.ToString(), ["sender"] = criteria.Sender,
            ["sinceUtc"] = criteria.SinceUtc.ToString("O"), ["deadlineUtc"] = criteria.DeadlineUtc.ToString("O"),
            ["subjectContains"] = criteria.SubjectContains, ["threadKey"] = criteria.ThreadKey,
            ["waitSeconds"] = 0, ["expectedProfileIdentity"] = profile };
    public static JsonObject Decode(string raw)
    {
        var node = JsonNode.Parse(raw);
        // Peels at most five layers: a JSON string holding JSON text is parsed again, an object
        // with a result key is an envelope whose result replaces it, and isError true throws.
        // Example: a string containing {"result":{"status":"matched"}} becomes that object, then
        // {"status":"matched"}, which has no result key and ends the loop.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (node is JsonValue value && value.TryGetValue<string>(out var wrapped))
                node = JsonNode.Parse(wrapped)!;
            else if (node is not JsonObject envelope || !envelope.ContainsKey("result")) break;
            else if (envelope["isError"]?.GetValue<bool>() == true) throw new InvalidOperationException("Mailbox read was refused.");
            else node = envelope["result"]!;
        }
        // A reply that ends as an array, a plain value or null throws here.
        return node as JsonObject ?? throw new InvalidDataException("The mailbox returned no structured result.");
    }
    public static async Task<bool> AdmitExistingScopeAsync(CodingGoalEmailWait wait,
        Func<string, JsonObject, CancellationToken, Task<string>> readMailbox, CancellationToken ct)
    {
        // Returns true only when the mailbox reports the wait's own profile, criteria equal to the
        // wait's, and one of the four listed statuses; any failure, including a malformed reply,
        // yields false, and cancellation is rethrown only when ct asked for it.
        try
        {
            var snapshot = Decode(await readMailbox(wait.App, Input(wait.Criteria, wait.ProfileIdentity), ct).ConfigureAwait(false));
            var criteria = snapshot["criteria"] is { } node ? JsonSerializer.Deserialize<ExternalMessageWaitCriteria>(node, Json) : null;
            return snapshot["profileIdentity"]?.GetValue<string>() == wait.ProfileIdentity && criteria == wait.Criteria
                && snapshot["status"]?.GetValue<string>() is "waiting" or "matched" or "expired" or "incomplete";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }
    public async Task PollAsync(CancellationToken ct = default)
    {
        // A zero timeout makes an overlapping caller skip this cycle at once instead of queueing
        // behind the running poll.
        if (!await _cycle.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            var active = await goals.WithGoalsAsync(static rows => Task.FromResult(rows.ToArray()), ct).ConfigureAwait(false);
            foreach (var goal in active)
            {
                // Runs for every goal before the skip checks below, so terminal, waiting and
                // paused goals still have foreign waits disarmed.
                await goals.DisarmForeignEmailWaitsAsync(goal.Id, ct).ConfigureAwait(false);
                if (ContinualObjectiveStateMachine.IsTerminal(goal.Status) || goal.Status == ContinualObjectiveStatus.Waiting
                    || goal.Mission is not null) continue;
                if (goal.PausedByParentId is not null) continue;
                // Only waits armed for this store's owner profile and for the goal's current
                // intent are read.
                foreach (var wait in CodingGoalPayload.Read(goal).EmailWaits.Where(w => w.State == "Armed" &&
                    w.OwnerProfileIdentity == goals.EmailOwnerProfileIdentity && w.Intent == CodingGoalEmailWait.IntentFor(goal)))
                {
                    // Errors on one wait are swallowed so the remaining waits and goals are still
                    // polled in this cycle.
                    try
                    {
                        var raw = await readMailbox(wait.App, Input(wait.Criteria, wait.ProfileIdentity), ct).ConfigureAwait(false);
                        var snapshot = Decode(raw);
                        // A reply for another profile is ignored and the wait stays armed for the
                        // next poll; expired counts only when complete is true, and any other
                        // status changes nothing.
                        if (snapshot["profileIdentity"]?.GetValue<string>() != wait.ProfileIdentity) continue;
                        var status = snapshot["status"]?.GetValue<string>();
                        if (status == "matched")
                            await goals.ObserveEmailAsync(goal.Id, wait, "Matched",
                                snapshot["messages"] is { } messages
                                    ? JsonSerializer.Deserialize<ExternalMessageEvidence[]>(messages, Json) ?? []
                                    : [], ct).ConfigureAwait(false);
                        else if (status == "expired" && snapshot["complete"]?.GetValue<bool>() == true)
                        {
                            await goals.ObserveEmailAsync(goal.Id, wait, "Expired", [], ct).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception) { continue; }
                }
                // The goal is reread after recovery because observing a wait may have changed it,
                // and dispatch decides on that current state.
                await goals.RecoverEmailWaitAsync(goal.Id, ct).ConfigureAwait(false);
                var current = await goals.GetAsync(goal.Id, ct).ConfigureAwait(false);
                if (current is not null && CanDispatch(current, goals.EmailOwnerProfileIdentity) && dispatch is not null)
                    await dispatch(current, ct).ConfigureAwait(false);
            }
        }
        finally { _cycle.Release(); }
    }
    /// <summary>
    /// True only for an active, unleased, unblocked goal with a pending email wake and at least one
    /// Matched or Expired wait owned by the given profile and matching the goal's intent; a null
    /// profile never dispatches.
    /// </summary>
    public static bool CanDispatch(ContinualObjectiveSnapshot goal, string? ownerProfileIdentity = null)
        => ownerProfileIdentity is not null && goal.Status == ContinualObjectiveStatus.Active && goal.LeaseToken is null
        && goal.PausedByParentId is null && goal.ExternalDependency is null && goal.TargetClarification is null
        && goal.ConstraintConflict is null && goal.IntegrationConflict is null
        && CodingGoalPayload.Read(goal).EmailWakePending
        && CodingGoalPayload.Read(goal).EmailWaits.Any(w => w.OwnerProfileIdentity == ownerProfileIdentity
            && w.State is "Matched" or "Expired"
            && w.Intent == CodingGoalEmailWait.IntentFor(goal));
    /// <summary>
    /// Errors from a poll are dropped and the loop retries after the delay; only cancellation of ct
    /// ends it.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PollAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception) { }
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
}
