/*
 * Tests one compaction pass over two goals that both hold a 10,000-character receipt: one
 * completed, one still leased. A clock set 60 days ahead makes the finished goal old enough to
 * compact. The pass shrinks the finished goal's receipt text, deletes its body log and writes a
 * journal entry. It holds the running goal and skips any goal the runtime state marks as entered.
 */
using MileVan.Hosting;
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Goals;

public sealed class GoalReceiptCompactionTests
{
    /// <summary>
    /// A fixed clock, so the pass sees exactly the time the test chooses.
    /// </summary>
    private sealed class At(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    [Fact]
    public async Task A_pass_compacts_an_old_finished_goals_texts_and_releases_its_body_log_but_holds_a_running_goal()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var now = DateTimeOffset.UtcNow;
        // Creates a goal in its own conversation, leases it, stores one long receipt, and
        // completes it only when asked.
        async Task<Guid> Goal(string conversation, bool finish)
        {
            var goal = await store.CreateOrJoinAsync(new ContinualObjectiveStart("lanverel-code", conversation, "k", "coding.goal.v1", "Build it"), now);
            var lease = (await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5)))!;
            await store.UpsertReceiptAsync(goal.Id, lease.LeaseToken, new ContinualToolReceipt(goal.Id, lease.Attempt, 1, "call-1", "shell.run",
                ContinualToolReceiptState.Completed, ContinualSideEffectClass.LocalWrite, "{}", new string('x', 10000), false, now, now));
            if (finish) await store.ApplyTransitionAsync(goal.Id, lease.LeaseToken, new ContinualObjectiveTransition(ContinualObjectiveStatus.Completed));
            return goal.Id;
        }
        var finished = await Goal("c1", finish: true);
        var running = await Goal("c2", finish: false);
        // Each goal's body log is named by its id in "N" format.
        var log = Path.Combine(profile.Paths.RootDirectory, "goals", "receipt-bodies", finished.ToString("N") + ".log");
        Assert.True(File.Exists(log));

        var runtime = new CodingGoalRuntimeState();
        var compaction = new GoalReceiptCompaction(store, new AppPreferencesStore(profile.Paths), new GoalReceiptCompactionOptions(),
            runtime, time: new At(now.AddDays(60)));
        var report = (await compaction.RunOnceAsync(manual: true))!;

        Assert.Null(report.Error);
        Assert.Equal(1, report.ReceiptsCompacted);
        // The still-leased goal is reported as held because it is active, and its receipt keeps
        // its full text.
        Assert.Equal(ContinualReceiptRetentionHold.GoalActive, report.Goals.Single(g => g.GoalId == running).GoalHold);
        Assert.False(File.Exists(log));
        var receipt = Assert.Single((await store.GetAsync(finished))!.Receipts);
        // The stored result is cut to 1024 characters. The compacted record keeps the original
        // length of 10,000.
        Assert.Equal(1024, receipt.Result!.Length);
        Assert.Equal(10000, receipt.CompactedResult!.ByteLength);
        Assert.Equal(10000, Assert.Single((await store.GetAsync(running))!.Receipts).Result!.Length);
        Assert.Single(await store.GetCompactionJournalAsync());

        // While the runtime marks the finished goal as entered, the pass leaves it out of its
        // report.
        using (runtime.Enter(finished))
            Assert.DoesNotContain((await compaction.RunOnceAsync(manual: true))!.Goals, g => g.GoalId == finished);
    }
}
