/*
 * Exercises the file-backed goal store across a goal's life: create or join, lease claim, receipt
 * upsert, status transitions, user controls and conversation deletion. It also covers how the goal
 * mailbox interacts with the store. Each test uses a throwaway profile directory, and a second
 * store opened on the same paths shows that state is persisted. Controls and claims must carry the
 * goal's current version, while receipts and transitions must carry the active lease token. A
 * stale value returns false or null rather than throwing.
 */
using System.Text.Json;
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Goals;

public sealed class FileCodingGoalStoreTests
{
    /// <summary>
    /// Starts share the default key "start-1". The same conversation and key join the existing
    /// goal, while a different key in a conversation with a live goal throws.
    /// </summary>
    private static ContinualObjectiveStart Start(string conversation, string key = "start-1") =>
        new("lanverel-code", conversation, key, "coding.goal.v1", "Ship the release notes");

    /// <summary>
    /// Stamps the receipt with the snapshot's attempt count so it belongs to the currently leased
    /// attempt.
    /// </summary>
    private static ContinualToolReceipt Receipt(ContinualObjectiveSnapshot goal, string result) =>
        new(goal.Id, goal.AttemptCount, 1, "call-1", "files.write", ContinualToolReceiptState.Completed,
            ContinualSideEffectClass.LocalWrite, "{}", result, false, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);

    [Fact]
    public async Task A_goal_is_created_worked_and_paused_on_disk_and_a_new_store_reads_it_back()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var now = DateTimeOffset.UtcNow;
        var goal = await store.CreateOrJoinAsync(Start("c1"), now);
        // Repeating the identical start joins the goal instead of creating a second one.
        Assert.Equal(goal.Id, (await store.CreateOrJoinAsync(Start("c1"), now)).Id);

        // The claim passes the version just read and gets back a lease token plus the leased
        // snapshot.
        var lease = await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5));
        Assert.NotNull(lease);
        // A 5000-character result, long enough that the assertions below find it kept out of the
        // journal file.
        var longResult = new string('r', 5000);
        Assert.True(await store.UpsertReceiptAsync(goal.Id, lease.LeaseToken, Receipt(lease.Snapshot, longResult)));
        // Moving to RetryScheduled releases the lease: the reread snapshot has no lease token.
        Assert.True(await store.ApplyTransitionAsync(goal.Id, lease.LeaseToken,
            new ContinualObjectiveTransition(ContinualObjectiveStatus.RetryScheduled, now) { LastOutput = "step one done" }));

        // The long result lives in the goal's body log, not in the journal, and reads back whole.
        var journal = await File.ReadAllTextAsync(Path.Combine(profile.Paths.RootDirectory, "goals", "objectives.json"));
        Assert.DoesNotContain(longResult, journal);
        // A fresh store on the same profile proves the status, lease and full receipt text were
        // written to disk.
        var reread = (await new FileCodingGoalStore(profile.Paths).GetAsync(goal.Id))!;
        Assert.Equal(ContinualObjectiveStatus.RetryScheduled, reread.Status);
        Assert.Null(reread.LeaseToken);
        Assert.Equal(longResult, Assert.Single(reread.Receipts).Result);

        // Pause must use the reread version, because the transition above moved the version on.
        Assert.True(await store.ControlAsync(goal.Id, reread.Version, CodingGoalControl.Pause, now));
        var paused = (await store.GetAsync(goal.Id))!;
        Assert.Equal(ContinualObjectiveStatus.Paused, paused.Status);
        // The payload records which user control was applied last.
        Assert.Equal(CodingGoalControl.Pause, CodingGoalPayload.Read(paused).LastUserControl!.Control);
        // A paused goal is not due even an hour later and cannot be claimed.
        Assert.Empty(await store.GetDueAsync(now.AddHours(1), 10));
        Assert.Null(await store.TryClaimAsync(goal.Id, paused.Version, "worker", now, now.AddMinutes(5)));
    }

    [Fact]
    public async Task Writes_need_the_current_version_or_lease_and_a_conversation_holds_one_live_goal()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var now = DateTimeOffset.UtcNow;
        var goal = await store.CreateOrJoinAsync(Start("c2"), now);

        // A second start key for "c2" throws because that conversation already holds a live goal.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CreateOrJoinAsync(Start("c2", "start-2"), now));
        // A version one ahead of the current one is refused with false.
        Assert.False(await store.ControlAsync(goal.Id, goal.Version + 1, CodingGoalControl.Pause, now));
        // A wrong lease token makes the transition return false instead of throwing.
        Assert.False(await store.ApplyTransitionAsync(goal.Id, "not-the-lease",
            new ContinualObjectiveTransition(ContinualObjectiveStatus.Completed)));
        var lease = (await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5)))!;
        // While the goal is leased, a second claim is refused even with the current snapshot
        // version.
        Assert.Null(await store.TryClaimAsync(goal.Id, lease.Snapshot.Version, "other", now, now.AddMinutes(5)));
        // Resume is also refused while a worker holds the lease.
        Assert.False(await store.ControlAsync(goal.Id, lease.Snapshot.Version, CodingGoalControl.Resume, now));

        // Deleting the conversation removes the goal. A later start in "c2" still throws, as
        // asserted below.
        await store.DeleteConversationAsync("c2");
        Assert.Null(await store.GetAsync(goal.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CreateOrJoinAsync(Start("c2", "start-3"), now));
    }

    [Fact]
    public async Task Unread_goal_messages_requeue_a_goal_that_would_wait_until_its_worker_replies()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var mailbox = new FileGoalMailbox(profile.Paths, store);
        var now = DateTimeOffset.UtcNow;
        var goal = await store.CreateOrJoinAsync(Start("c3"), now);
        // Sending the same message id "m1" twice returns the same sequence, so a repeated send
        // does not add a second message.
        var sent = await mailbox.SendAsync(goal.Id, new GoalMessageCommand("m1", "Also update the changelog",
            GoalMessageKind.Instruction, new GoalMessageOrigin("chat", "u1", "owner")));
        Assert.Equal(sent.Sequence, (await mailbox.SendAsync(goal.Id, new GoalMessageCommand("m1", "Also update the changelog",
            GoalMessageKind.Instruction, new GoalMessageOrigin("chat", "u1", "owner")))).Sequence);

        var lease = (await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5)))!;
        // Settling into Waiting is refused while "m1" is unread. The store requeues the goal
        // instead and clears its lease, as the next assertions show.
        Assert.False(await store.ApplyTransitionAsync(goal.Id, lease.LeaseToken,
            new ContinualObjectiveTransition(ContinualObjectiveStatus.Waiting) { LastOutput = "done" }));
        var requeued = (await store.GetAsync(goal.Id))!;
        Assert.Equal(ContinualObjectiveStatus.Queued, requeued.Status);
        Assert.Null(requeued.LeaseToken);

        lease = (await store.TryClaimAsync(goal.Id, requeued.Version, "worker", now, now.AddMinutes(5)))!;
        // A reply that leaves the message Pending is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => mailbox.ReplyAsync(goal.Id, "c3", "m1", "m1", "ok", GoalDeliveryState.Pending));
        // An Incorporated reply marks the message as taken into the work, which then lets the goal
        // wait.
        var reply = await mailbox.ReplyAsync(goal.Id, "c3", "m1", "m1", "Changelog is in the plan.", GoalDeliveryState.Incorporated);
        var thread = await mailbox.ReadAsync(goal.Id, 0, 10);
        Assert.Equal(GoalDeliveryState.Incorporated, Assert.Single(thread.Messages).State);
        Assert.Equal(reply.Id, Assert.Single(thread.Replies).Id);
        Assert.True(await store.ApplyTransitionAsync(goal.Id, lease.LeaseToken,
            new ContinualObjectiveTransition(ContinualObjectiveStatus.Waiting) { LastOutput = "done" }));
        Assert.Equal(ContinualObjectiveStatus.Waiting, (await store.GetAsync(goal.Id))!.Status);
        // After incorporation the instruction snapshot lists two sources.
        Assert.Equal(2, (await mailbox.GetInstructionSnapshotAsync(goal.Id)).Sources.Count);
    }
}
