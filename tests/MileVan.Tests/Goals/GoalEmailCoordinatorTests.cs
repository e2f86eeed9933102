/*
 * Follows a goal through an email wait. The worker registers a wait under its lease, and ending
 * the turn Blocked parks the goal. The coordinator wakes it when a poll reports a matching
 * message, and the next worker acknowledges the notice. The coordinator is built from the store
 * and two delegates: a poller returning a JSON answer, and a dispatcher that receives each woken
 * snapshot.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Goals;

public sealed class GoalEmailCoordinatorTests
{
    [Fact]
    public async Task A_goal_parked_on_an_email_wait_wakes_and_is_dispatched_once_the_mailbox_reports_the_reply()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var now = DateTimeOffset.UtcNow;
        var goal = await store.CreateOrJoinAsync(new ContinualObjectiveStart("lanverel-code", "c1", "k1", "coding.goal.v1", "Sign up for the beta"), now);
        var lease = (await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5)))!;
        var account = Guid.NewGuid();
        // The mailbox profile identity registered with the wait; the poll answer must report the
        // same value.
        var mailboxProfile = new string('a', 64);
        // Waits for mail from the given address, from a minute ago until a day ahead.
        var criteria = new ExternalMessageWaitCriteria(account, "beta@example.com", now.AddMinutes(-1), now.AddDays(1));
        // A stale lease token is rejected with UnauthorizedAccessException, not a false result.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.RegisterEmailWaitAsync(goal.Id, "stale", "w1", "lanverel",
            mailboxProfile, criteria, "Enter the verification code", suspend: true));
        var wait = await store.RegisterEmailWaitAsync(goal.Id, lease.LeaseToken, "w1", "lanverel", mailboxProfile, criteria,
            "Enter the verification code", suspend: true);

        // Ending the turn blocked on the email parks the goal instead: no lease, no next attempt, nothing due.
        Assert.True(await store.ApplyTransitionAsync(goal.Id, lease.LeaseToken, new ContinualObjectiveTransition(ContinualObjectiveStatus.Blocked)));
        var parked = (await store.GetAsync(goal.Id))!;
        Assert.Equal(ContinualObjectiveStatus.WaitingForDependency, parked.Status);
        Assert.True(CodingGoalPayload.Read(parked).EmailWaitParked);
        Assert.Empty(await store.GetDueAsync(now.AddHours(1), 10));

        // The poll answer reports "matched" for the registered profile identity, with one message
        // whose subject is "code".
        var answer = new JsonObject
        {
            ["status"] = "matched",
            ["profileIdentity"] = mailboxProfile,
            ["messages"] = JsonSerializer.SerializeToNode(new[] { new ExternalMessageEvidence(account, "msg-1", "beta@example.com", now, Subject: "code") }),
        }.ToJsonString();
        var dispatched = new List<ContinualObjectiveSnapshot>();
        // The poller ignores its arguments; the dispatcher records each woken snapshot and reports
        // success.
        var coordinator = new GoalEmailCoordinator(store, (_, _, _) => Task.FromResult(answer),
            (woken, _) => { dispatched.Add(woken); return Task.FromResult(true); });
        await coordinator.PollAsync();

        var woken = Assert.Single(dispatched);
        // The woken goal is Running but unleased, so a worker can claim it.
        Assert.Equal(ContinualObjectiveStatus.Running, woken.Status);
        Assert.Null(woken.LeaseToken);
        var matched = Assert.Single(CodingGoalPayload.Read(woken).EmailWaits);
        Assert.Equal("Matched", matched.State);
        // The stored match evidence has no subject even though the reported message had one.
        Assert.Null(Assert.Single(matched.Messages!).Subject);
        // Once woken, the goal is due again.
        Assert.Equal(goal.Id, Assert.Single(await store.GetDueAsync(DateTimeOffset.UtcNow.AddSeconds(1), 10)).Id);

        // The worker that takes the notice acknowledges it; a stale baseline can no longer be observed.
        var next = (await store.TryClaimAsync(goal.Id, woken.Version, "worker", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5)))!;
        Assert.True(await store.AcknowledgeEmailAsync(goal.Id, next.LeaseToken, "w1"));
        // After acknowledgement, observing with the original wait baseline returns false.
        Assert.False(await store.ObserveEmailAsync(goal.Id, wait, "Matched", []));
    }
}
