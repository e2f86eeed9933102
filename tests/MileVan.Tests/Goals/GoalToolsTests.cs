/*
 * Tests the goal tools that a working goal uses through the capability catalog to record results
 * and reports and to read and answer messages. It also covers the ledger, which lists a goal's
 * steps from its receipts. The tools check the current turn's goal id and lease token. A stale
 * token throws UnauthorizedAccessException, while bad input returns ok false.
 */
using System.Text.Json.Nodes;
using MileVan.Hosting.Goals;
using MileVan.Tests.Hosting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Goals;

public sealed class GoalToolsTests
{
    [Fact]
    public async Task A_working_goal_records_and_reads_back_its_results_reports_and_messages_through_its_tools()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var mailbox = new FileGoalMailbox(profile.Paths, store);
        var catalog = new CapabilityCatalog();
        await new GoalReplyToolRegistration(catalog, mailbox, store, new FileGoalResults(profile.Paths, store),
            new FileGoalReports(profile.Paths, store)).StartAsync(default);
        // Finds the tool by id, invokes it with the input object and parses its string result as a
        // JSON object.
        async Task<JsonObject> Call(string tool, object input) =>
            JsonNode.Parse((string)(await catalog.All().Single(t => t.ToolId == tool).Invoke(input, default))!)!.AsObject();

        var now = DateTimeOffset.UtcNow;
        var goal = await store.CreateOrJoinAsync(new ContinualObjectiveStart("lanverel-code", "c1", "k1", "coding.goal.v1", "Announce the release"), now);
        await mailbox.SendAsync(goal.Id, new GoalMessageCommand("m1", "Mention the new CLI", GoalMessageKind.Instruction,
            new GoalMessageOrigin("chat", "u1", "owner")));
        var lease = (await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5)))!;
        var turn = new AsyncLocalCurrentTurnContextAccessor();
        // The turn names the goal with a stale lease token, so the first record call must throw.
        turn.Current = new CurrentTurnContext { ConversationId = "c1", GoalMessageGoalId = goal.Id, GoalMessageLeaseToken = "stale" };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Call("goal_results.record", new GoalResultInput("Post", "Release post")));
        turn.Current = turn.Current with { GoalMessageLeaseToken = lease.LeaseToken };

        // An unknown kind "Poem" is refused with ok false rather than an exception.
        Assert.False((await Call("goal_results.record", new GoalResultInput("Poem", "x")))["ok"]!.GetValue<bool>());
        // A non-web URL scheme is refused the same way.
        Assert.False((await Call("goal_results.record", new GoalResultInput("Post", "x", Url: "ftp://host/x")))["ok"]!.GetValue<bool>());
        var first = await Call("goal_results.record", new GoalResultInput("Post", "Release post", Url: "https://example.com/p/1", ExternalId: "p1", State: "Pending"));
        // Recording the same external id again updates the existing result: same id, revision 2,
        // state Verified.
        var updated = await Call("goal_results.record", new GoalResultInput("Post", "Release post", Url: "https://example.com/p/1", ExternalId: "p1", State: "Verified"));
        Assert.Equal(first["id"]!.ToString(), updated["id"]!.ToString());
        Assert.Equal(2, updated["revision"]!.GetValue<long>());
        var results = await Call("goal_results.list", new GoalResultsListInput());
        Assert.Equal(1, results["total"]!.GetValue<int>());
        Assert.Equal("Verified", results["results"]![0]!["state"]!.ToString());

        // The first report holds one item. The second replaces it, giving revision 2, no held
        // items and one report in total.
        await Call("goal_reports.record", new GoalReportInput("Posted the release", Held: [new GoalHeldInput("Tweet it", "No account")]));
        var report = await Call("goal_reports.record", new GoalReportInput("Posted and verified the release", ResultIds: ["p1"]));
        Assert.Equal(2, report["revision"]!.GetValue<long>());
        Assert.Equal(0, report["heldItemCount"]!.GetValue<int>());
        Assert.Equal(1, (await Call("goal_reports.list", new GoalReportsListInput()))["total"]!.GetValue<int>());

        var read = await Call("goal_messages.read", new GoalReadInput());
        var message = read["thread"]!["messages"]![0]!;
        Assert.Equal("Mention the new CLI", message["text"]!.ToString());
        // The read also lists attachment entries; here one has id "m1".
        Assert.Equal("m1", Assert.Single(read["attachments"]!.AsArray())!["id"]!.ToString());
        turn.Current = turn.Current with { GoalMessageLeaseToken = "stale" };
        // A stale lease token cannot reply, and the message stays pending.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Call("goal_messages.reply", new GoalReplyInput("m1", "m1", "Added to the post.")));
        Assert.True(FileGoalMailbox.HasPending(profile.Paths, goal.Id));
        turn.Current = turn.Current with { GoalMessageLeaseToken = lease.LeaseToken };
        var reply = await Call("goal_messages.reply", new GoalReplyInput("m1", "m1", "Added to the post."));
        Assert.Equal("m1", reply["messageId"]!.ToString());
        // A reply under the live lease clears the pending message.
        Assert.False(FileGoalMailbox.HasPending(profile.Paths, goal.Id));
    }

    [Fact]
    public async Task The_ledger_lists_a_goals_steps_newest_first_with_files_resolved_against_its_repository()
    {
        using var profile = new TempProfile();
        var store = new FileCodingGoalStore(profile.Paths);
        var repo = Path.Combine(profile.Paths.RootDirectory, "repo");
        var now = DateTimeOffset.UtcNow;
        // The goal's payload names a repository directory that relative file paths resolve
        // against.
        var goal = await store.CreateOrJoinAsync(new ContinualObjectiveStart("lanverel-code", "c1", "k1", "coding.goal.v1", "Fix the parser",
            System.Text.Json.JsonSerializer.Serialize(new CodingGoalPayload([], repo))), now);
        var lease = (await store.TryClaimAsync(goal.Id, goal.Version, "worker", now, now.AddMinutes(5)))!;
        ContinualToolReceipt Receipt(int sequence, string tool, ContinualSideEffectClass effect, string input, string result) =>
            new(goal.Id, lease.Attempt, sequence, "call-" + sequence, tool, ContinualToolReceiptState.Completed, effect, input, result, false, now, now);
        await store.UpsertReceiptAsync(goal.Id, lease.LeaseToken, Receipt(1, "files.read", ContinualSideEffectClass.ReadOnly, "{\"path\":\"src/a.cs\"}", "text"));
        await store.UpsertReceiptAsync(goal.Id, lease.LeaseToken, Receipt(2, "files.write", ContinualSideEffectClass.LocalWrite, "{\"path\":\"src/a.cs\"}", "Wrote src/a.cs"));
        await store.UpsertReceiptAsync(goal.Id, lease.LeaseToken, Receipt(3, "shell.run", ContinualSideEffectClass.LocalWrite, "{}", "12 passed, see https://ci.example.com/run/7"));

        var ledger = new FileGoalLedger(store);
        var page = (await ledger.ReadAsync(goal.Id))!;
        // By default the read-only file read is left out, and entries come newest first: the shell
        // test run, then the edit.
        Assert.Equal([CodingGoalLedgerKind.Test, CodingGoalLedgerKind.Edit], page.Entries.Select(e => e.Kind));
        // The URL in the test output becomes the entry's link.
        Assert.Equal("https://ci.example.com/run/7", Assert.Single(page.Entries[0].Links).Url);
        // The relative path "src/a.cs" resolves to a full path under the repository.
        Assert.Equal(Path.Combine(repo, "src", "a.cs"), Assert.Single(page.Entries[1].Files));
        // Including observations counts all three receipts.
        Assert.Equal(3, (await ledger.ReadAsync(goal.Id, includeObservations: true))!.Total);
        // A one-entry page from offset 0 reports more entries.
        Assert.True((await ledger.ReadAsync(goal.Id, 0, 1))!.HasMore);
        // An unknown goal id gives null.
        Assert.Null(await ledger.ReadAsync(Guid.NewGuid()));
    }
}
